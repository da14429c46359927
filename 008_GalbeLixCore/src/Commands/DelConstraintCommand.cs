/*
 * Deletes recorded constraints as one undoable step. Clicks add entities to the document
 * selection; Enter removes the constraints that RemoveFor finds for those ids, or clears both the
 * geometric and dimensional lists when nothing is selected. Whole-store snapshots taken before and
 * after the change let undo and redo copy a state back instead of replaying the removal.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DELCONSTRAINT — removes every recorded constraint that touches the current
/// selection, or all constraints when nothing is selected.
/// </summary>
public sealed class DelConstraintCommand : CadCommandBase
{
    public override string Name => "DELCONSTRAINT";

    public override void Start(CommandContext ctx)
    {
        Prompt = "Chọn đối tượng cần gỡ ràng buộc rồi Enter (Enter ngay = gỡ tất cả):";
        ctx.Msg("DELCONSTRAINT — gỡ ràng buộc");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // The pick tolerance follows the camera Scale: Scale 0.5 passes a tolerance of 4 to
        // PickEntity.
        double tol = ctx.Camera.Scale * 8;
        var hit = SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings);
        if (hit != null)
        {
            // A hit only sets IsSelected and never clears it, so repeated clicks grow the
            // selection that OnEnter reads.
            hit.IsSelected = true;
            ctx.Redraw();
        }
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        var store = ctx.Document.Constraints;
        if (store.Count == 0)
        {
            ctx.Msg("DELCONSTRAINT: bản vẽ chưa có ràng buộc nào.");
            return CommandResult.Completed;
        }

        // Taken before anything is removed, so undo can restore the exact prior lists.
        var before = store.Clone();
        var ids = ctx.Document.SelectedEntities().Select(e => e.Id).ToList();
        int removed;
        if (ids.Count == 0)
        {
            // Counted before the lists are cleared, because Count would read zero afterwards.
            removed = store.Count;
            store.Geometric.Clear();
            store.Dimensional.Clear();
        }
        else
        {
            removed = store.RemoveFor(ids);
        }

        // Nothing changed, so no undo entry is pushed and the before snapshot is dropped.
        if (removed == 0)
        {
            ctx.Msg("DELCONSTRAINT: các đối tượng đã chọn không có ràng buộc nào.");
            return CommandResult.Completed;
        }

        var after = store.Clone();
        ctx.Undo.Push(new Undo.LambdaUndo("DELCONSTRAINT",
            () =>
            {
                store.CopyFrom(before);
                ctx.Redraw();
            },
            () =>
            {
                store.CopyFrom(after);
                ctx.Redraw();
            }));

        ctx.Msg($"DELCONSTRAINT: đã gỡ {removed} ràng buộc.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
