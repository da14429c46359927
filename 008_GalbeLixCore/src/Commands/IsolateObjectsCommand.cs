/*
 * Hides every entity in the active space except a chosen set and records how to reverse it. The
 * set comes from a single click in OnPoint or, on Enter, from the document's current selection.
 * ApplyIsolate snapshots visibility before and after, flips IsHidden, stores the earlier snapshot
 * as the document's isolation restore point and pushes an undo entry.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

/// <summary>AutoCAD ISOLATEOBJECTS — keep selection visible, hide the rest in active space.</summary>
public sealed class IsolateObjectsCommand : CadCommandBase
{
    public override string Name => "ISOLATEOBJECTS";

    public override void Start(CommandContext ctx)
    {
        Prompt = "Chọn đối tượng (hoặc Enter nếu đã chọn):";
        ctx.Msg("ISOLATEOBJECTS — chỉ hiện đối tượng chọn");
    }

    public override CommandResult OnPoint(GalbeLix.Core.Geometry.Vec2 point, CommandContext ctx)
    {
        // The pick tolerance is eight times Camera.Scale; a miss keeps the prompt open.
        var tol = ctx.Camera.Scale * 8;
        var entity = SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings);
        if (entity is null)
            return CommandResult.Continue;

        return ApplyIsolate(ctx, new[] { entity.Id });
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        var keep = CollectIdsFromSelection(ctx);
        if (keep.Count == 0)
        {
            ctx.Msg("ISOLATEOBJECTS: chọn đối tượng hoặc chọn trước.");
            return CommandResult.Continue;
        }

        return ApplyIsolate(ctx, keep);
    }

    internal static HashSet<Guid> CollectIdsFromSelection(CommandContext ctx)
    {
        var set = new HashSet<Guid>();
        foreach (var e in ctx.Document.SelectedEntities())
            set.Add(e.Id);
        return set;
    }

    public static CommandResult ApplyIsolate(CommandContext ctx, IEnumerable<Guid> keepEntityIds)
    {
        // An empty keep set cancels the command before any entity is touched.
        var keep = keepEntityIds.ToHashSet();
        if (keep.Count == 0)
        {
            ctx.Msg("ISOLATEOBJECTS: không có đối tượng.");
            return CommandResult.Cancelled;
        }

        // The list is materialized so both snapshots and the hiding loop work on the same
        // entities.
        var entities = ctx.Document.ActiveEntities.ToList();
        var before = ObjectIsolationSnapshot.Capture(entities, ctx.Document.ObjectIsolationActive);
        var hidden = 0;
        foreach (var e in entities)
        {
            if (keep.Contains(e.Id))
                e.IsHidden = false;
            else
            {
                e.IsHidden = true;
                hidden++;
            }
        }

        // ObjectIsolationRestore keeps the state captured before hiding, and both undo and redo
        // set it back to that same snapshot.
        ctx.Document.ObjectIsolationRestore = before;
        ctx.Document.ObjectIsolationActive = true;
        var after = ObjectIsolationSnapshot.Capture(entities, true);

        // Undo reapplies the before snapshot and redo reapplies the after snapshot; neither one
        // changes ObjectIsolationActive.
        ctx.Undo.Push(new Undo.LambdaUndo("ISOLATEOBJECTS", () =>
        {
            before.Apply(ctx.Document);
            ctx.Document.ObjectIsolationRestore = before;
            ctx.Redraw();
        }, () =>
        {
            after.Apply(ctx.Document);
            ctx.Document.ObjectIsolationRestore = before;
            ctx.Redraw();
        }));

        ctx.Msg($"ISOLATEOBJECTS: hiện {keep.Count} đối tượng, ẩn {hidden} đối tượng.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
