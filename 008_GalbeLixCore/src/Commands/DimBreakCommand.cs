/*
 * Marks parts of dimension lines as broken by storing parameter spans in CadDimension.DimBreaks
 * and setting DimBreakEnabled. A preselected dimension is toggled at once through
 * ApplyToggleDimBreak. Otherwise _step drives the flow from picking one dimension, or gathering a
 * selection of several, to collecting cutter entities, then applying automatic, picked-cutter,
 * removal or two-point manual breaks. Cutter-based and removal changes go into one undo entry via
 * PushUndo, while toggle and manual breaks push a per-dimension geometry undo. _dims and _cutters
 * carry the state between steps and are cleared on every Start.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMBREAK: ngắt đường kích thước tại chỗ các nét cắt qua.
/// Workflow: chọn một (hoặc <b>M</b> = nhiều) kích thước → chọn nét cắt (hoặc <b>A</b>
/// = tự động: mọi nét trong bản vẽ, <b>R</b> = bỏ ngắt) → Enter. Option <b>M</b> (ngắt tay)
/// cho MỘT kích thước: hai điểm trên đường kích thước. Ngắt dùng chung engine
/// <see cref="DimBreakGeometry"/> với bật/tắt cờ "DIMBREAK" khi đã chọn sẵn kích thước.
/// </summary>
public sealed class DimBreakCommand : CadCommandBase
{
    public override string Name => "DIMBREAK";

    private enum Step
    {
        PickDim,        // chọn trong bản vẽ 1 kích thước (hoặc M = nhiều)
        SelectMany,     // chọn nhiều kích thước, Enter khi xong
        Cutters,        // chọn nét cắt (hoặc A/M/R)
        ManualFirst,    // M = ngắt tay: điểm 1
        ManualSecond    // điểm 2
    }

    private const string PromptChonKichThuoc = "Chọn kích thước cần ngắt hoặc [M=nhiều]:";
    private const string PromptChonNhieu = "Chọn đối tượng — các kích thước cần ngắt (Enter khi xong):";
    private const string PromptNetCat = "Chọn nét cắt kích thước hoặc [A=tự động/M=tay/R=bỏ ngắt] <A>:";

    private Step _step;
    /// <summary>
    /// Target dimensions: exactly one after a single pick, or whatever dimensions were selected
    /// when Enter ended SelectMany.
    /// </summary>
    private readonly List<CadDimension> _dims = [];
    /// <summary>
    /// Entities picked as cutters; dimensions are never added and repeated picks of the same entity
    /// are ignored.
    /// </summary>
    private readonly List<Entity> _cutters = [];
    private Vec2 _manualFirst;
    /// <summary>
    /// Set when the preselection toggle has already been applied, so a later Enter in PickDim
    /// reports Completed rather than Cancelled.
    /// </summary>
    private bool _done;

    public override bool NhaTapChonSauKhiXong => true;

    public override void Start(CommandContext ctx)
    {
        _done = false;
        _dims.Clear();
        _cutters.Clear();
        ExpectsSelection = false;

        // Đã chọn sẵn một kích thước: bật/tắt ngắt ngay cho kích thước đó.
        if (DimEditCommand.GetPreselectedDimension(ctx.Document.SelectedEntities()) is { } preselected)
        {
            // The toggle pushes its own undo and the step machine is skipped; _step is not
            // assigned on this path.
            ApplyToggleDimBreak(ctx, preselected);
            _done = true;
            return;
        }

        _step = Step.PickDim;
        Prompt = PromptChonKichThuoc;
        ctx.Msg("DIMBREAK — ngắt đường kích thước chỗ nét khác cắt qua");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_step)
        {
            case Step.PickDim:
                var dim = DimEditCommand.TryPickDimension(point, ctx, out var hit);
                if (dim is null)
                {
                    // A message appears only when nothing was hit at all; when hit is set but no
                    // dimension is returned, the command stays silent and waits for another pick.
                    if (!hit)
                        ctx.Msg("DIMBREAK: không trúng kích thước nào — chọn lại.");
                    return CommandResult.Continue;
                }
                _dims.Add(dim);
                AskCutters();
                return CommandResult.Continue;

            case Step.Cutters:
                var worldTolerance = ctx.Camera.Scale * 8.0;
                var cutter = SelectionService.PickEntity(ctx.Document, point, worldTolerance, ctx.Settings);
                // Dimensions cannot act as cutters; an empty pick and a dimension pick both get
                // the same hint.
                if (cutter is null or CadDimension)
                {
                    ctx.Msg("DIMBREAK: chọn một nét (không phải kích thước) cắt qua kích thước, hoặc Enter.");
                    return CommandResult.Continue;
                }
                if (!_cutters.Contains(cutter))
                    _cutters.Add(cutter);
                ctx.Msg($"DIMBREAK: {_cutters.Count} nét cắt.");
                return CommandResult.Continue;

            case Step.ManualFirst:
                _manualFirst = point;
                _step = Step.ManualSecond;
                Prompt = "Điểm ngắt thứ hai:";
                return CommandResult.Continue;

            case Step.ManualSecond:
                // _dims[0] is the only target, since M is accepted in the cutter step only when
                // exactly one dimension is held.
                return ApplyManual(ctx, _dims[0], _manualFirst, point);

            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // M means MULTIPLE while picking a dimension but MANUAL once cutters are being chosen;
        // tokens are upper-cased, so case does not matter.
        var token = text.Trim().ToUpperInvariant();
        if (token.Length == 0)
            return OnEnter(ctx);

        switch (_step)
        {
            case Step.PickDim when token is "M" or "MULTIPLE":
                _step = Step.SelectMany;
                ExpectsSelection = true;
                Prompt = PromptChonNhieu;
                return CommandResult.Continue;

            case Step.Cutters when token is "A" or "AUTO":
                return ApplyAuto(ctx);

            case Step.Cutters when token is "R" or "REMOVE":
                return ApplyRemove(ctx);

            case Step.Cutters when token is "M" or "MANUAL":
                if (_dims.Count != 1)
                {
                    ctx.Msg("DIMBREAK: ngắt tay (M) chỉ cho MỘT kích thước.");
                    return CommandResult.Continue;
                }
                _step = Step.ManualFirst;
                Prompt = "Điểm ngắt thứ nhất:";
                return CommandResult.Continue;
        }

        ctx.Msg($"DIMBREAK: không nhận \"{text.Trim()}\" ở bước này.");
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_step)
        {
            case Step.SelectMany:
                ExpectsSelection = false;
                // Only CadDimension entries of the selection are kept; other selected entities are
                // dropped without a message.
                _dims.AddRange(ctx.Document.SelectedEntities().OfType<CadDimension>());
                if (_dims.Count == 0)
                {
                    ctx.Msg("DIMBREAK: chưa chọn kích thước nào.");
                    return CommandResult.Cancelled;
                }
                AskCutters();
                return CommandResult.Continue;

            case Step.Cutters:
                // Enter with no cutters picked falls back to automatic mode, matching the <A>
                // default in the prompt.
                return _cutters.Count > 0 ? ApplyCutters(ctx, _cutters) : ApplyAuto(ctx);

            case Step.PickDim:
                return _done ? CommandResult.Completed : CommandResult.Cancelled;

            default:
                return CommandResult.Continue;
        }
    }

    public override void OnCancel(CommandContext ctx)
    {
        // Selection mode is switched off first, so an abandoned M step does not leave the host
        // collecting a selection.
        ExpectsSelection = false;
        base.OnCancel(ctx);
    }

    private void AskCutters()
    {
        _step = Step.Cutters;
        ExpectsSelection = false;
        Prompt = PromptNetCat;
    }

    private CommandResult ApplyAuto(CommandContext ctx) =>
        ApplyCutters(ctx, ctx.Document.ActiveEntities.ToList());

    private CommandResult ApplyCutters(CommandContext ctx,
        IReadOnlyList<Entity> cutters)
    {
        var changes = new List<(Entity Dim, Entity Before, Entity After)>();
        var totalBreaks = 0;
        foreach (var dim in _dims)
        {
            // The computed spans replace any existing DimBreaks rather than being merged with
            // them.
            var spans = DimBreakGeometry.Compute(dim, cutters, 80.0);
            // A dimension that no cutter crosses is left untouched and is not recorded for undo.
            if (spans.Count == 0) continue;
            var before = dim.CloneEntity();
            dim.DimBreakEnabled = true;
            dim.DimBreaks = spans;
            changes.Add((dim, before, dim.CloneEntity()));
            totalBreaks += spans.Count;
        }

        if (changes.Count == 0)
        {
            ctx.Msg("DIMBREAK: không có nét nào cắt qua kích thước — không ngắt gì.");
            // Nothing changed, so no undo entry is pushed, yet the command still ends as
            // Completed.
            return CommandResult.Completed;
        }

        PushUndo(ctx, changes);
        ctx.Msg($"DIMBREAK: ngắt {changes.Count} kích thước ({totalBreaks} chỗ).");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private CommandResult ApplyRemove(CommandContext ctx)
    {
        var changes = new List<(Entity Dim, Entity Before, Entity After)>();
        foreach (var dim in _dims)
        {
            // Dimensions with no breaks are skipped, so the undo entry holds only real changes;
            // when none change, only the count message appears.
            if (!dim.DimBreakEnabled && dim.DimBreaks.Count == 0) continue;
            var before = dim.CloneEntity();
            dim.DimBreakEnabled = false;
            dim.DimBreaks = [];
            changes.Add((dim, before, dim.CloneEntity()));
        }
        if (changes.Count > 0)
            PushUndo(ctx, changes);
        ctx.Msg($"DIMBREAK: bỏ ngắt ở {changes.Count} kích thước.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private static CommandResult ApplyManual(CommandContext ctx, CadDimension dim, Vec2 p1, Vec2 p2)
    {
        // Both points are projected onto the dimension line and expressed as a fraction t of its
        // length, clamped to [0,1]. Example: with endpoints (0,0) and (10,0), p1 (2,5) gives t1 =
        // 0.2, and p2 (15,-1) gives 1.5, clamped to 1.0, so the span runs from 0.2 to 1.0.
        var (a, b) = dim.DimLineEndpoints();
        var axis = b - a;
        var lengthSqr = Vec2.Dot(axis, axis);
        // A near-zero squared length would make the division below undefined, so degenerate
        // dimensions are rejected.
        if (lengthSqr < 1e-12)
        {
            ctx.Msg("DIMBREAK: kích thước suy biến (dài 0).");
            return CommandResult.Cancelled;
        }

        var t1 = Math.Clamp(Vec2.Dot(p1 - a, axis) / lengthSqr, 0.0, 1.0);
        var t2 = Math.Clamp(Vec2.Dot(p2 - a, axis) / lengthSqr, 0.0, 1.0);
        // This check runs after clamping, so two points that both lie beyond the same end collapse
        // to equal t and count as coincident.
        if (Math.Abs(t2 - t1) < 1e-6)
        {
            ctx.Msg("DIMBREAK: hai điểm ngắt trùng nhau — không ngắt gì.");
            return CommandResult.Completed;
        }

        var before = dim.CloneEntity();
        // Existing spans are kept only when breaking is already enabled; otherwise any stale spans
        // are discarded, and the resulting list is sorted by Start.
        var spans = dim.DimBreakEnabled ? dim.DimBreaks.ToList() : [];
        spans.Add(new DimBreakSpan(Math.Min(t1, t2), Math.Max(t1, t2)));
        dim.DimBreakEnabled = true;
        dim.DimBreaks = spans.OrderBy(s => s.Start).ToList();
        ctx.PushGeometryUndo(dim, before, dim.CloneEntity(), "DIMBREAK");
        ctx.Msg("DIMBREAK: đã ngắt tay một đoạn.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Undo/redo nhiều kích thước như một thao tác (không dùng undo toggle từng cái).</summary>
    private static void PushUndo(CommandContext ctx,
        List<(Entity Dim, Entity Before, Entity After)> changes)
    {
        ctx.Undo.Push(new LambdaUndo(
            "DIMBREAK",
            () =>
            {
                // The captured tuples reference the live dimension objects, so undo and redo write
                // the stored snapshots back into them through CopyGeom.
                foreach (var (dim, before, _) in changes)
                    EntityGeometry.CopyGeom(before, dim);
                ctx.Redraw();
            },
            () =>
            {
                foreach (var (dim, _, after) in changes)
                    EntityGeometry.CopyGeom(after, dim);
                ctx.Redraw();
            }));
    }

    /// <summary>
    /// Bật/tắt ngắt đường kích thước cho một kích thước: bật → <see cref="DimBreakGeometry.Compute"/>
    /// với mọi nét trong bản vẽ, lưu vào <see cref="CadDimension.DimBreaks"/>; tắt → xóa break.
    /// Ghi một undo duy nhất; trả <see cref="CommandResult.Completed"/>.
    /// </summary>
    public static CommandResult ApplyToggleDimBreak(CommandContext ctx, CadDimension dim)
    {
        var before = dim.CloneEntity();
        dim.DimBreakEnabled = !dim.DimBreakEnabled;
        // Turning breaks on recomputes them against every active entity, and turning them off
        // empties the spans, so the stored spans follow directly from the flipped flag.
        dim.DimBreaks = dim.DimBreakEnabled
            ? DimBreakGeometry.Compute(dim, ctx.Document.ActiveEntities, 80.0)
            : [];
        var after = dim.CloneEntity();
        ctx.PushGeometryUndo(dim, before, after, "DIMBREAK");
        var state = dim.DimBreakEnabled ? "bật" : "tắt";
        var kind = dim.IsLinear ? "linear" : DescribeDimensionKind(dim);
        ctx.Msg($"DIMBREAK — {kind}, DimBreakEnabled {state} ({dim.DimBreaks.Count} break segment(s)).");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Flags are tested in the order radius, diameter, angular, ordinate, so the first true flag
    /// wins; a null or unflagged dimension yields "dimension".
    /// </summary>
    private static string DescribeDimensionKind(CadDimension? dim) => dim switch
    {
        { IsRadius: true } => "radius",
        { IsDiameter: true } => "diameter",
        { IsAngular: true } => "angular",
        { IsOrdinate: true } => "ordinate",
        _ => "dimension",
    };
}
