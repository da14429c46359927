/*
 * Shared helpers for the lock commands: finding the layer under a picked point, and applying a
 * lock change as one undo entry.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

public static class LayerLockCommands
{
    public static void PushLockChange(CommandContext ctx, Action apply, string name)
    {
        var before = LayerLockSnapshot.Capture(ctx.Document.Layers);
        apply();
        // Deselecting runs after apply because it reads the new lock state; any selected entity
        // now on a locked layer is dropped from the selection.
        BoChonTrenLayerKhoa(ctx.Document);
        var after = LayerLockSnapshot.Capture(ctx.Document.Layers);
        ctx.Undo.Push(new LambdaUndo(name,
            undo: () => { before.Apply(ctx.Document); ctx.Redraw(); },
            redo: () => { after.Apply(ctx.Document); BoChonTrenLayerKhoa(ctx.Document); ctx.Redraw(); }));
        ctx.Redraw();
    }

    public static void BoChonTrenLayerKhoa(ProjectDocument doc)
    {
        foreach (var entity in doc.ActiveEntities)
        {
            if (entity.IsSelected && doc.IsOnLockedLayer(entity))
                entity.IsSelected = false;
        }
    }

    public static Layer? ResolveLayerFromEntity(ProjectDocument doc, Entity entity)
    {
        return doc.Layers.FirstOrDefault(l => l.Id == entity.LayerId);
    }

    public static Layer? PickLayer(CommandContext ctx, Vec2 point, bool includeLockedLayers = false)
    {
        // The tolerance is eight times the camera scale, and objects on off layers are never
        // picked.
        double tol = ctx.Camera.Scale * 8;
        var hit = SelectionService.PickEntity(
            ctx.Document, point, tol,
            ctx.Settings,
            includeOffLayers: false,
            includeLockedLayers: includeLockedLayers,
            false);
        return hit != null ? ResolveLayerFromEntity(ctx.Document, hit) : null;
    }
}
