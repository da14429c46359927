/*
 * Collects fence vertices one click at a time, lets U drop the last one, and on Enter passes the
 * whole list to SelectionService.SelectByFence, which adds to or replaces the selection depending
 * on PickAdd. _diem is the only state. Start clears it, and RubberBandFrom always follows the last
 * vertex, so the rubber band and PreviewAt both draw from there.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// FENCE: chỉ các điểm của một đường gấp khúc, Enter để chọn mọi đối tượng nó chạm (cộng vào tập chọn;
/// PICKADD tắt thì thay tập chọn). U bỏ điểm vừa chỉ.
/// </summary>
public sealed class FenceCommand : CadCommandBase
{
    private readonly List<Vec2> _diem = [];

    public override string Name => "FENCE";

    public override void Start(CommandContext ctx)
    {
        _diem.Clear();
        RubberBandFrom = null;
        Prompt = "Điểm đầu hàng rào:";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // A click within 1e-9 of the previous vertex is ignored, so consecutive duplicates never
        // produce zero-length fence segments.
        if (_diem.Count > 0 && Vec2.Distance(_diem[^1], point) < 1e-9) return CommandResult.Continue;
        _diem.Add(point);
        RubberBandFrom = point;
        Prompt = "Điểm tiếp (U = bỏ điểm, Enter để chọn):";
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim().ToUpperInvariant();
        if (t.Length == 0) return OnEnter(ctx);
        // When no points remain, U falls through to the hint message and removes nothing.
        if (t is "U" or "UNDO" && _diem.Count > 0)
        {
            _diem.RemoveAt(_diem.Count - 1);
            RubberBandFrom = _diem.Count > 0 ? _diem[^1] : null;
            return CommandResult.Continue;
        }
        ctx.Msg("FENCE: chỉ điểm, U hoặc Enter.");
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_diem.Count < 2)
        {
            ctx.Msg("Hàng rào cần ít nhất 2 điểm khác nhau — 0 found.");
            return CommandResult.Cancelled;
        }
        var mode = ctx.Settings.PickAdd ? SelectionMode.Add : SelectionMode.Replace;
        int n = SelectionService.SelectByFence(ctx.Document, _diem, mode, ctx.Settings);
        ctx.Msg($"{n} found");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// The preview is an open polyline through the stored vertices and the cursor. n vertices give
    /// n segments, so one zero bulge per stored vertex matches the segment count.
    /// </summary>
    public override IReadOnlyList<Entity> PreviewAt(Vec2 cursor, CommandContext ctx)
        => _diem.Count == 0 ? Array.Empty<Entity>()
           : new Entity[] { new CadPolyline { Vertices = [.. _diem, cursor], Bulges = [.. _diem.Select(_ => 0.0)] } };
}
