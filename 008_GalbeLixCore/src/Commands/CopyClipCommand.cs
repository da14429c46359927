/*
 * Copies entities to the clipboard service using a base point that
 * ClipboardService.ComputeCopyClipBase derives from the entities. A selection that exists at Start
 * is copied immediately. Otherwise the command enters a selection stage, routes points to
 * ImpliedSelect and copies the resulting selection when Enter is pressed.
 */
namespace GalbeLix.Core.Commands;

using System.Linq;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

/// <summary>COPYCLIP — copy đối tượng đã chọn vào clipboard nội bộ.</summary>
public sealed class CopyClipCommand : CadCommandBase
{
    public override bool NhaTapChonSauKhiXong => true;
    public override bool ChonQuaImpliedSelect => true;

    public override string Name => "COPYCLIP";

    private bool _selecting;
    private Vec2? _boxStart;

    public override void Start(CommandContext ctx)
    {
        _selecting = false;
        _boxStart = null;
        var existing = ctx.Document.SelectedEntities().ToList();
        if (existing.Count == 0)
        {
            _selecting = true;
            Prompt = "Chọn đối tượng:";
            ctx.Msg("COPYCLIP");
            return;
        }

        ApplyCopyClip(ctx, existing);
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Once a preselection has been copied in Start, later points are ignored.
        if (!_selecting)
        {
            return CommandResult.Continue;
        }

        return ImpliedSelect.OnPoint(ctx, point, ref _boxStart, p => RubberBandFrom = p);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (!_selecting)
        {
            // Without a selection stage, Enter simply completes the command.
            return CommandResult.Completed;
        }

        if (ImpliedSelect.OnEnter(ctx, () => { }) == CommandResult.Cancelled)
        {
            return CommandResult.Cancelled;
        }

        return ApplyCopyClip(ctx, ctx.Document.SelectedEntities().ToList());
    }

    public static CommandResult ApplyCopyClip(
        CommandContext ctx,
        IReadOnlyList<Entity> sources)
    {
        if (sources.Count == 0)
        {
            ctx.Msg("COPYCLIP: không có đối tượng.");
            return CommandResult.Cancelled;
        }

        // The base point is computed rather than picked; COPYBASE passes a user-picked point into
        // the same CopyBase call.
        var basePoint = ClipboardService.ComputeCopyClipBase(sources, ctx.Document);
        ClipboardService.Instance.CopyBase(basePoint, sources, ctx.Document);
        ctx.Msg($"COPYCLIP: {sources.Count} đối tượng → clipboard.");
        return CommandResult.Completed;
    }
}
