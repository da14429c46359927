/*
 * Copies the chosen entities along an open polyline. Start skips straight to the Path phase when
 * the document already has a selection; otherwise OnPoint gathers clicked entities until Enter
 * moves to the Path phase. OnPoint then takes and checks the path polyline, and OnText in the
 * Param phase reads either a spacing or a count. It samples points on the path with
 * PolylinePathGeometry and hands them to ApplyArrayPath, which adds the translated clones and
 * records a single undo step.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// ARRAYPATH — nhân đối tượng đã chọn dọc theo path (polyline mở).
///
/// Mỗi bản sao được đặt tại một vị trí trên polyline (theo khoảng cách hoặc số bản sao);
/// đối tượng gốc giữ nguyên vị trí ở đầu path.
/// </summary>
public sealed class ArrayPathCommand : CadCommandBase
{
    public override string Name => "ARRAYPATH";

    /// <summary>
    /// The phases only move forward, Pick to Path to Param; OnPoint acts only in Pick and Path, and
    /// OnText only in Param.
    /// </summary>
    private enum Phase { Pick, Path, Param }

    private Phase _phase = Phase.Pick;
    private CadPolyline? _path;
    /// <summary>
    /// Clicked entities, with duplicate clicks skipped by reference; ResolveTargets uses this list
    /// only when the document selection is empty.
    /// </summary>
    private readonly List<Entity> _picked = new();

    public override void Start(CommandContext ctx)
    {
        _picked.Clear();
        _path = null;
        if (ctx.Document.SelectedEntities().Any())
        {
            _phase = Phase.Path;
            Prompt = "Chọn CadPolyline mở (path):";
        }
        else
        {
            _phase = Phase.Pick;
            Prompt = "Chọn đối tượng (Enter khi xong):";
        }

        ctx.Msg("ARRAYPATH — clone selection dọc path pline (gồm đầu mut s=0; gốc giữ vị trí)");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        var aperture = ctx.Camera.Scale * 8;
        switch (_phase)
        {
            case Phase.Pick:
                var picked = SelectionService.PickEntity(ctx.Document, point, aperture, ctx.Settings);
                if (picked == null)
                    return CommandResult.Continue;
                picked.IsSelected = true;
                if (!_picked.Contains(picked))
                    _picked.Add(picked);
                return CommandResult.Continue;

            case Phase.Path:
                // The cast gives null both for an empty click and for a hit on a non-polyline
                // entity, so both cases get the same hint.
                var path = SelectionService.PickEntity(ctx.Document, point, aperture, ctx.Settings) as CadPolyline;
                if (path == null)
                {
                    ctx.Msg("ARRAYPATH: chọn CadPolyline mở (path).");
                    return CommandResult.Continue;
                }

                if (!TryValidatePath(path, out var pathError))
                {
                    ctx.Msg(pathError);
                    return CommandResult.Continue;
                }

                _path = path;
                _phase = Phase.Param;
                Prompt = "Số bản sao (≥2, gồm gốc) hoặc S=khoảng cách (mm):";
                return CommandResult.Continue;
        }

        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter in the Path or Param phase does nothing and keeps the command running.
        if (_phase == Phase.Pick)
        {
            if (ResolveTargets(ctx).Count == 0)
            {
                ctx.Msg("ARRAYPATH: chưa chọn đối tượng.");
                return CommandResult.Cancelled;
            }

            _phase = Phase.Path;
            Prompt = "Chọn CadPolyline mở (path):";
        }

        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_phase != Phase.Param)
            return CommandResult.Continue;

        var input = text.Trim();
        if (string.IsNullOrEmpty(input))
            return CommandResult.Continue;

        if (_path == null)
            return CommandResult.Cancelled;

        // The path is removed from the sources so it is never copied along itself, even when it is
        // part of the selection.
        var sources = ResolveTargets(ctx).Where(e => e.Id != _path.Id).ToList();
        if (sources.Count == 0)
        {
            ctx.Msg("ARRAYPATH: không có đối tượng nguồn.");
            return CommandResult.Cancelled;
        }

        // A spacing needs the S prefix, so a bare number like "5" is read as a count.
        if (TryParseSpacing(input, out var spacing))
        {
            var samples = PolylinePathGeometry.SamplePointsBySpacing(_path, spacing);
            return ApplyArrayPath(ctx, sources, _path, samples, spacingMode: true, spacing);
        }

        if (TryParseCount(input, out var count))
        {
            // ApplyArrayPath adds one clone set per sample after the first, so a count of 4 that
            // yields 4 samples adds 3 copies beside the original.
            var samples = PolylinePathGeometry.SamplePointsByCount(_path, count);
            return ApplyArrayPath(ctx, sources, _path, samples, spacingMode: false, count);
        }

        ctx.Msg("ARRAYPATH: nhập số bản sao (≥2) hoặc S=khoảng cách (mm).");
        return CommandResult.Continue;
    }

    /// <summary>
    /// The document selection wins over _picked; the else branch returns a copy of _picked.
    /// </summary>
    private List<Entity> ResolveTargets(CommandContext ctx)
    {
        var fromSelection = ctx.Document.SelectedEntities().ToList();
        if (fromSelection.Count > 0)
            return fromSelection;
        return _picked.ToList();
    }

    private static bool TryValidatePath(CadPolyline pl, out string message)
    {
        if (pl.IsClosed)
        {
            message = "ARRAYPATH: path phải là polyline mở (MVP).";
            return false;
        }

        if (pl.Vertices.Count < 2)
        {
            message = "ARRAYPATH: path cần ≥2 đỉnh.";
            return false;
        }

        // The 1e-9 tolerance rejects paths whose vertices all coincide, which would give no usable
        // positions.
        if (PolylinePathGeometry.ComputeLength(pl) < 1e-9)
        {
            message = "ARRAYPATH: path có độ dài 0.";
            return false;
        }

        message = string.Empty;
        return true;
    }

    /// <summary>
    /// Inputs such as "1", "0" or "-3" fail here, and OnText falls through to the hint message.
    /// </summary>
    private static bool TryParseCount(string input, out int count)
    {
        // Tối thiểu 2 bản sao (gồm gốc).
        if (int.TryParse(input, out count) && count >= 2)
            return true;
        count = 0;
        return false;
    }

    /// <summary>
    /// "S=993" and "S 993" both give 993, and "s12.5" gives 12.5. A lone "S", or "S=" with nothing
    /// after it, returns false, and input without an S prefix is never read as a spacing.
    /// </summary>
    private static bool TryParseSpacing(string input, out double spacing)
    {
        spacing = 0;
        var t = input.Trim();
        if (t.Length == 0)
            return false;

        // Cho phép S=993 hoặc S 993.
        if (t.StartsWith("S=", StringComparison.OrdinalIgnoreCase))
            t = t[2..].Trim();
        else if (t.StartsWith("S", StringComparison.OrdinalIgnoreCase))
            t = t[1..].Trim();
        else
            return false;

        if (t.Length == 0)
            return false;

        if (double.TryParse(t, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out spacing) ||
            NumberInput.TryParse(t, out spacing))
        {
            // A zero or negative spacing parses but is refused, so "S=0" falls through to the
            // count parser and then to the hint.
            return spacing > 0;
        }

        spacing = 0;
        return false;
    }

    /// <summary>
    /// Nhân bản <paramref name="sources"/> tới mọi điểm mẫu của <paramref name="path"/>,
    /// bỏ qua điểm mẫu đầu tiên (trùng đầu path — đối tượng nguồn giữ nguyên vị trí, chỉ thêm
    /// (n-1) bản sao). Mỗi bản sao là một clone độc lập, không ràng buộc sau khi tạo.
    /// </summary>
    public static CommandResult ApplyArrayPath(
        CommandContext ctx,
        IReadOnlyList<Entity> sources,
        CadPolyline path,
        IReadOnlyList<Vec2> samples,
        bool spacingMode,
        double spacingOrCount)
    {
        if (sources.Count == 0)
        {
            ctx.Msg("ARRAYPATH: không có đối tượng nguồn.");
            return CommandResult.Cancelled;
        }

        // The path is checked again because this public static method can be called without going
        // through OnPoint.
        if (!TryValidatePath(path, out var pathError))
        {
            ctx.Msg(pathError);
            return CommandResult.Cancelled;
        }

        // Fewer than two samples means there is no position beyond the original, so nothing is
        // added.
        if (samples.Count < 2)
        {
            if (spacingMode)
                ctx.Msg($"ARRAYPATH: khoảng cách {spacingOrCount:F2} mm chỉ cho 1 vị trí trên path.");
            else
                ctx.Msg("ARRAYPATH: cần ít nhất 2 bản sao (count ≥ 2).");
            return CommandResult.Cancelled;
        }

        // samples[0] là gốc path; bản sao đặt tại mọi mẫu bắt đầu từ samples[1].
        var basePos = samples[0];
        var created = new List<Entity>();
        for (var i = 1; i < samples.Count; i++)
        {
            // Clones are only translated, never rotated to follow the path: with samples[0]=(0,0)
            // and samples[2]=(20,5), each clone in that set moves by (20,5).
            var delta = samples[i] - basePos;
            // CloneSet is called again for every sample, so each position gets its own independent
            // set of entities.
            foreach (var clone in Entity.CloneSet(sources))
            {
                clone.Transform(p => p + delta);
                ctx.Document.AddEntity(clone);
                created.Add(clone);
            }
        }

        if (created.Count == 0)
        {
            ctx.Msg("ARRAYPATH: không tạo bản sao.");
            return CommandResult.Cancelled;
        }

        // The clones are already in the document when this step is pushed. Undo removes these same
        // instances and redo adds them back, so created must keep holding them.
        ctx.Undo.Push(new LambdaUndo(
            "ARRAYPATH",
            () =>
            {
                ctx.Document.RemoveEntities(created, true);
                ctx.Redraw();
            },
            () =>
            {
                foreach (var e in created)
                    ctx.Document.AddEntity(e);
                ctx.Redraw();
            }));

        if (spacingMode)
            ctx.Msg($"ARRAYPATH: {sources.Count} đối tượng → +{created.Count} bản sao ({samples.Count} vị trí, S={spacingOrCount:F2} mm).");
        else
            ctx.Msg($"ARRAYPATH: {sources.Count} đối tượng → +{created.Count} bản sao ({(int)spacingOrCount} vị trí dọc path).");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
