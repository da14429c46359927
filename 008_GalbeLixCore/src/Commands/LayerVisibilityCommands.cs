/*
 * Shared helpers for layer visibility changes: finding the layer under a picked point, and
 * recording a change in both LayerStateHistory and the undo stack.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

public static class LayerVisibilityCommands
{
    public static void PushVisibilityChange(CommandContext ctx, Action apply, string name)
    {
        // Each call adds exactly one history entry and one undo entry; the repeat-by-layer base
        // relies on this pair when its U undoes a single layer.
        LayerStateHistory.Push(ctx.Document);
        var before = LayerVisibilitySnapshot.Capture(ctx.Document.Layers);
        apply();
        var after = LayerVisibilitySnapshot.Capture(ctx.Document.Layers);
        ctx.Undo.Push(new LambdaUndo(name,
            undo: () => { before.Apply(ctx.Document); ctx.Redraw(); },
            redo: () => { after.Apply(ctx.Document); ctx.Redraw(); }));
        ctx.Redraw();
    }

    public static Layer? ResolveLayerFromEntity(ProjectDocument doc, GalbeLix.Core.Entities.Entity entity)
    {
        return doc.Layers.FirstOrDefault(l => l.Id == entity.LayerId);
    }

    public static Layer? PickLayer(CommandContext ctx, Vec2 point, bool includeOffLayers = false)
    {
        // Locked layers are always excluded from the pick, and off layers only unless the caller
        // asks for them.
        double tol = ctx.Camera.Scale * 8;
        var hit = SelectionService.PickEntity(
            ctx.Document, point, tol,
            ctx.Settings,
            includeOffLayers: includeOffLayers,
            includeLockedLayers: false,
            false);
        return hit != null ? ResolveLayerFromEntity(ctx.Document, hit) : null;
    }
}
