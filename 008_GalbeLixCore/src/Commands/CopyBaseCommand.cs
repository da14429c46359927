/*
 * Copies entities to the clipboard service relative to a base point the user picks. The first
 * point becomes the base. If entities are already selected, they are copied at once; otherwise the
 * command switches to a selection stage. In that stage further points go to ImpliedSelect, and
 * Enter copies the resulting selection using the stored base.
 */
namespace GalbeLix.Core.Commands;

using System.Linq;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

/// <summary>COPYBASE — copy đối tượng vào clipboard quanh điểm gốc (như COPYCLIP + BASE).</summary>
public sealed class CopyBaseCommand : CadCommandBase
{
    public override bool NhaTapChonSauKhiXong => true;
    public override bool ChonQuaImpliedSelect => true;

    public override string Name => "COPYBASE";

    /// <summary>
    /// _base holds the picked base point and _selecting marks the selection stage. _boxStart is the
    /// pending corner that ImpliedSelect reads and updates by reference.
    /// </summary>
    private Vec2? _base;
    private bool _selecting;
    private Vec2? _boxStart;

    public override void Start(CommandContext ctx)
    {
        _base = null;
        _selecting = false;
        _boxStart = null;
        Prompt = "Chỉ điểm gốc:";
        ctx.Msg("COPYBASE");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_selecting)
        {
            return ImpliedSelect.OnPoint(ctx, point, ref _boxStart, p => RubberBandFrom = p);
        }

        var existing = ctx.Document.SelectedEntities().ToList();
        if (existing.Count > 0)
        {
            return ApplyCopyBase(ctx, existing, point);
        }

        _base = point;
        _selecting = true;
        Prompt = "Chọn đối tượng:";
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter before a base point is picked cancels the command.
        if (!_selecting || _base is not { } basePoint)
        {
            return CommandResult.Cancelled;
        }

        if (ImpliedSelect.OnEnter(ctx, () => { }) == CommandResult.Cancelled)
        {
            return CommandResult.Cancelled;
        }

        return ApplyCopyBase(ctx, ctx.Document.SelectedEntities().ToList(), basePoint);
    }

    public static CommandResult ApplyCopyBase(
        CommandContext ctx,
        IReadOnlyList<Entity> sources,
        Vec2 basePoint)
    {
        // An empty source list cancels the command, so CopyBase is never called with no entities.
        if (sources.Count == 0)
        {
            ctx.Msg("COPYBASE: không có đối tượng.");
            return CommandResult.Cancelled;
        }

        ClipboardService.Instance.CopyBase(basePoint, sources, ctx.Document);
        ctx.Msg($"COPYBASE: {sources.Count} đối tượng → clipboard (gốc {basePoint.X:0.###}, {basePoint.Y:0.###}).");
        return CommandResult.Completed;
    }
}
