/*
 * Cuts entities to the clipboard relative to a base point, either from an existing selection or by
 * picking a base and then selecting. Three fields carry state between calls: Start clears them,
 * OnPoint records the base and switches into selection mode, and OnEnter ends the selection and
 * cuts what is selected. Both the interactive route and ApplyCutClipImplicit end in ApplyCutClip.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

public sealed class CutClipCommand : CadCommandBase
{
    private Vec2? _base;
    private bool _selecting;
    private Vec2? _boxStart;

    public override bool NhaTapChonSauKhiXong => true;
    public override bool ChonQuaImpliedSelect => true;

    public override string Name => "CUTCLIP";

    public override void Start(CommandContext ctx)
    {
        _base = null;
        _selecting = false;
        _boxStart = null;
        Prompt = "Chỉ điểm gốc:";
        ctx.Msg("CUTCLIP");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // While selecting, points are handed to ImpliedSelect along with the shared box start and
        // a callback that sets the rubber-band origin.
        if (_selecting)
            return ImpliedSelect.OnPoint(ctx, point, ref _boxStart, p => RubberBandFrom = p);

        var preSelected = ctx.Document.SelectedEntities().ToList();
        // If entities are already selected, the first point becomes the base and the cut happens
        // at once, skipping the selection stage.
        if (preSelected.Count > 0)
            return ApplyCutClip(ctx, preSelected, point);

        _base = point;
        _selecting = true;
        Prompt = "Chọn đối tượng:";
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter before any base point was picked cancels the command.
        if (!_selecting || _base is not { } basePoint)
            return CommandResult.Cancelled;

        if (ImpliedSelect.OnEnter(ctx, () => { }) == CommandResult.Cancelled)
            return CommandResult.Cancelled;

        var sources = ctx.Document.SelectedEntities().ToList();
        return ApplyCutClip(ctx, sources, basePoint);
    }

    public static CommandResult ApplyCutClip(CommandContext ctx, IReadOnlyList<Entity> sources, Vec2 basePoint)
    {
        if (sources.Count == 0)
        {
            ctx.Msg("CUTCLIP: không có đối tượng.");
            return CommandResult.Cancelled;
        }

        // Copies before removing, so the clipboard receives the entities while they are still in
        // the document. The base is printed with up to three decimals, so (1.5, 2) shows as "1.5,
        // 2".
        ClipboardService.Instance.CopyBase(basePoint, sources, null);
        ctx.RemoveWithUndo(sources.ToList(), "CUTCLIP");
        ctx.Msg($"CUTCLIP: {sources.Count} đối tượng → clipboard (gốc {basePoint.X:0.###}, {basePoint.Y:0.###}).");
        return CommandResult.Completed;
    }

    public static CommandResult ApplyCutClipImplicit(CommandContext ctx, IReadOnlyList<Entity> sources)
    {
        var basePoint = ClipboardService.ComputeCopyClipBase(sources, ctx.Document);
        return ApplyCutClip(ctx, sources, basePoint);
    }
}
