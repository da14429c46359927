/*
 * Flattens drawing entities onto the XY plane by zeroing their Z. It acts on the current selection
 * or, when nothing is selected, on every active entity. Enter runs ResolveTargets and then
 * ApplyFlatten; both are static, so other code can flatten a chosen list directly. ApplyFlatten
 * snapshots the supported entities before and after the change and pushes one undo step that
 * copies those snapshots back onto the same entity instances.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

public sealed class FlattenCommand : CadCommandBase
{
    public override string Name => "FLATTEN";

    public override void Start(CommandContext ctx)
    {
        // The prompt only tells the user which set Enter will act on; ResolveTargets makes the
        // same choice again when Enter arrives.
        Prompt = ctx.Document.SelectedEntities().Any()
            ? "Enter để FLATTEN selection:"
            : "Chọn đối tượng (Enter = tất cả):";
        ctx.Msg("FLATTEN — project geometry về mặt phẳng XY (zero Z)");
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ApplyFlatten(ctx, ResolveTargets(ctx));

    public static IReadOnlyList<Entity> ResolveTargets(CommandContext ctx)
    {
        var selected = ctx.Document.SelectedEntities().ToList();
        return selected.Count > 0 ? selected : ctx.Document.ActiveEntities.ToList();
    }

    public static CommandResult ApplyFlatten(
        CommandContext ctx,
        IReadOnlyList<Entity> targets)
    {
        if (ctx.Document.ActiveConstruct == null)
        {
            ctx.Msg("FLATTEN: không có construct active.");
            return CommandResult.Completed;
        }

        if (targets.Count == 0)
        {
            ctx.Msg("FLATTEN: không có đối tượng.");
            return CommandResult.Completed;
        }

        var supported = targets.Where(EntityFlatten.IsSupported).ToList();
        if (supported.Count == 0)
        {
            ctx.Msg("FLATTEN: không có đối tượng hỗ trợ.");
            return CommandResult.Completed;
        }

        // The before snapshot has to be taken ahead of the loop; cloning after it would capture
        // already flattened geometry, and undo would have nothing to restore.
        var before = supported.Select(e => e.CloneEntity()).ToList();
        var changed = 0;
        foreach (var e in supported)
        {
            if (EntityFlatten.TryFlattenEntity(e))
                changed++;
        }

        // When no entity actually changed, no undo entry is pushed, so undo never gets a step that
        // does nothing.
        if (changed == 0)
        {
            ctx.Msg($"FLATTEN: đã phẳng ({supported.Count} đối tượng).");
            ctx.Redraw();
            return CommandResult.Completed;
        }

        var after = supported.Select(e => e.CloneEntity()).ToList();
        ctx.Undo.Push(new LambdaUndo("FLATTEN", () =>
        {
            EntityGeometry.CopyAll(before, supported);
            ctx.Redraw();
        }, () =>
        {
            EntityGeometry.CopyAll(after, supported);
            ctx.Redraw();
        }));

        ctx.Msg($"FLATTEN: {supported.Count} đối tượng ({changed} zero Z).");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
