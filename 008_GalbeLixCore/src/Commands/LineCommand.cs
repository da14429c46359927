using System.Linq;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Vẽ đoạn thẳng.
/// <para>
/// Mỗi lần nhấp chuột là một đỉnh. Mỗi đoạn là một <see cref="CadLine"/> riêng.
/// </para>
/// <para>
/// <c>C</c> đóng đa giác bằng đoạn cạnh cuối. <c>U</c> bỏ đoạn vừa vẽ. Mọi đoạn của lệnh được
/// gói trong một nhóm Undo nên cả lệnh chỉ hoàn tác bằng MỘT cú Ctrl+Z.
/// </para>
/// </summary>
public sealed class LineCommand : CadCommandBase
{
    /// <summary>
    /// Vertices in click order; _pts[0] is the close target and _pts[^1] the start of the next
    /// segment.
    /// </summary>
    private readonly List<Vec2> _pts = new();
    /// <summary>
    /// One entry per drawn segment, kept in step with _pts so U can drop both the line and its end
    /// vertex.
    /// </summary>
    private readonly List<CadLine> _drawn = new();

    /// <summary>
    /// True only while waiting for a length after continuing from an arc; set together with
    /// _huongNoiTiep.
    /// </summary>
    private bool _dangHoiChieuDaiNoiTiep;
    private Vec2? _huongNoiTiep;

    public override bool BoTapChonSanKhiBatDau => true;

    public override string Name => "LINE";

    /// <summary>
    /// Hãy vẽ dây lượn từ đuôi đoạn trước đến chuột.
    /// </summary>
    public override Vec2? RubberBandPrevious
    {
        get
        {
            var anchor = RubberBandFrom;
            // Only meaningful once a segment exists, i.e. with two or more vertices.
            return (anchor != null && _pts.Count >= 2) ? _pts[^2] : null;
        }
    }

    public override void Start(CommandContext ctx)
    {
        _pts.Clear();
        _drawn.Clear();
        RubberBandFrom = null;
        _dangHoiChieuDaiNoiTiep = false;
        _huongNoiTiep = null;
        ExpectsNumericText = false;

        // The group opened here must be closed on every exit path (Enter, close, cancel), or later
        // edits would join this group.
        ctx.Undo.BeginGroup();
        Prompt = "Chỉ điểm đầu:";
        ctx.Msg("LINE");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_pts.Count > 0)
        {
            var last = _pts[^1];
            Draw(last, point, ctx);
        }

        _dangHoiChieuDaiNoiTiep = false;
        _huongNoiTiep = null;
        ExpectsNumericText = false;
        _pts.Add(point);
        RubberBandFrom = point;
        PromptNext();
        return CommandResult.Continue;
    }

    private void PromptNext()
    {
        // Close is offered only from three vertices, matching the check in the C branch.
        Prompt = _pts.Count >= 3
            ? "Chỉ điểm tiếp hoặc [C=đóng/U=hoàn tác] <kết thúc>:"
            : "Chỉ điểm tiếp hoặc [U=hoàn tác] <kết thúc>:";
    }

    private void Draw(Vec2 from, Vec2 to, CommandContext ctx)
    {
        var line = new CadLine
        {
            Start = from,
            End = to,
            LayerId = ctx.Document.CurrentLayerId,
            LevelId = ctx.Document.ActiveLevelId
        };

        // Kiểu/màu/độ dày hiện hành phục vụ mọi đoạn LINE. Bước này gán trực tiếp lên nét mới.
        LinetypeCommand.ApplyCurrentLinetype(line, ctx);
        ColorCommand.ApplyCurrentColor(line, ctx);
        LweightCommand.ApplyCurrentLineweight(line, ctx);

        ctx.AddWithUndo(line, "LINE");
        _drawn.Add(line);
    }

    /// <summary>
    /// Enter khi chưa có điểm nào: nối tiếp theo tiếp tuyến tại đầu mút cung vừa vẽ, hoặc từ điểm
    /// cuối gần nhất; không có gì để nối thì hủy. Đã có điểm thì Enter kết thúc lệnh.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_pts.Count == 0)
        {
            if (TryLastArcTangent(ctx, out var from, out var dir))
            {
                _pts.Add(from);
                RubberBandFrom = from;
                _dangHoiChieuDaiNoiTiep = true;
                _huongNoiTiep = dir;
                ExpectsNumericText = true;
                Prompt = "Chiều dài đoạn nối tiếp theo hướng cũ:";
                // Numeric text is expected next, so the typed value is read as a length along the
                // arc's end tangent.
                ctx.Msg($"LINE: nối tiếp từ {from.X:0.####},{from.Y:0.####}, theo tiếp tuyến của cung.");
                return CommandResult.Continue;
            }

            var last = ctx.Commands?.LastPoint;
            if (last != null)
            {
                _pts.Add(last.Value);
                RubberBandFrom = last.Value;
                PromptNext();
                ctx.Msg(
                    $"LINE: nối tiếp từ {last.Value.X:0.####},{last.Value.Y:0.####}.");
                return CommandResult.Continue;
            }

            // Nothing to continue from, so the empty group is still closed before cancelling.
            ChotNhom(ctx);
            return CommandResult.Cancelled;
        }

        RubberBandFrom = null;
        RubberBandTo = null;
        ChotNhom(ctx);
        return CommandResult.Completed;
    }

    private static bool TryLastArcTangent(
        CommandContext ctx,
        out Vec2 from,
        out Vec2 dir)
    {
        from = default;
        dir = default;
        // Only the last line-or-arc entity counts: if a line was drawn after the arc, there is no
        // tangent continuation.
        if (ctx.Document.ActiveEntities.LastOrDefault(
                e => e is CadLine or CadArc) is not CadArc arc)
        {
            return false;
        }
        from = arc.End;
        // from is set even when the tangent fails; the caller only uses it when this returns true.
        return arc.TryEndTangent(out dir);
    }

    private static void ChotNhom(CommandContext ctx)
    {
        ctx.Undo.EndGroup("LINE");
    }

    public override void OnCancel(CommandContext ctx)
    {
        ChotNhom(ctx);
        base.OnCancel(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0)
            return OnEnter(ctx);

        if (_dangHoiChieuDaiNoiTiep)
        {
            // Zero and negative lengths are rejected, keeping the length prompt active.
            if (!NumberInput.TryParse(t, out var d) || d <= 0)
            {
                ctx.Msg("LINE: chiều dài phải là số > 0.");
                return CommandResult.Continue;
            }
            _dangHoiChieuDaiNoiTiep = false;
            ExpectsNumericText = false;
            // Assumes the arc tangent is a unit vector so d is the drawn length: from (2,0) with
            // direction (0,1) and d = 5 the end is (2,5).
            var next = _pts[^1] + (_huongNoiTiep!.Value * d);
            Draw(_pts[^1], next, ctx);
            _pts.Add(next);
            RubberBandFrom = next;
            PromptNext();
            return CommandResult.Continue;
        }

        if (t.Equals("C", StringComparison.OrdinalIgnoreCase)
            || t.Equals("CLOSE", StringComparison.OrdinalIgnoreCase))
        {
            if (_pts.Count < 3)
            {
                ctx.Msg("LINE: cần ít nhất 3 điểm mới đóng được hình.");
                return CommandResult.Continue;
            }
            // The closing segment ends at the first vertex but no vertex is added, since the
            // command completes here.
            Draw(_pts[^1], _pts[0], ctx);
            RubberBandFrom = null;
            RubberBandTo = null;
            ChotNhom(ctx);
            return CommandResult.Completed;
        }

        if (t.Equals("U", StringComparison.OrdinalIgnoreCase)
            || t.Equals("UNDO", StringComparison.OrdinalIgnoreCase))
        {
            return UndoSegment(ctx);
        }

        ctx.Msg("LINE: chỉ một điểm, hoặc C / U.");
        return CommandResult.Continue;
    }

    /// <summary>
    /// Hoàn tác đoạn cuối rồi bỏ nó và đỉnh cuối khỏi đa giác đang vẽ.
    /// </summary>
    private CommandResult UndoSegment(CommandContext ctx)
    {
        if (_drawn.Count == 0)
        {
            ctx.Msg("LINE: chưa có đoạn nào để hoàn tác.");
            return CommandResult.Continue;
        }

        // Ưu tiên hoàn tác bước cuối trong nhóm; không được thì dùng Undo thường.
        if (!ctx.Undo.HoanTacBuocTrongNhom() && ctx.Undo.CanUndo)
            ctx.Undo.Undo();
        _drawn.RemoveAt(_drawn.Count - 1);
        // Removes the vertex that ended the undone segment; the start vertex stays, so the rubber
        // band resumes from it.
        _pts.RemoveAt(_pts.Count - 1);
        RubberBandFrom = _pts.Count > 0 ? _pts[^1] : null;
        PromptNext();
        ctx.Msg($"LINE: đã bỏ đoạn vừa vẽ, còn {_drawn.Count}.");
        ctx.Redraw();
        return CommandResult.Continue;
    }
}
