/*
 * Sets IsHidden on chosen entities. The target is either a single entity clicked on the canvas or,
 * on Enter, the ids gathered from the current selection by
 * IsolateObjectsCommand.CollectIdsFromSelection. ApplyHide captures an ObjectIsolationSnapshot of
 * all active entities before and after the change. It then pushes one undo entry whose undo and
 * redo apply those snapshots and redraw, so a single HIDEOBJECTS can be reversed as a whole.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>HIDEOBJECTS — ẩn đối tượng (IsHidden).</summary>
public sealed class HideObjectsCommand : CadCommandBase
{
    public override string Name => "HIDEOBJECTS";

    public override void Start(CommandContext ctx)
    {
        Prompt = "Chọn đối tượng (hoặc Enter nếu đã chọn):";
        ctx.Msg("HIDEOBJECTS — ẩn đối tượng chọn");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // The pick tolerance passed to PickEntity is eight times Camera.Scale. For example, a
        // scale of 0.5 gives 4.0.
        var pick = ctx.Camera.Scale * 8.0;
        var ent = SelectionService.PickEntity(ctx.Document, point, pick, ctx.Settings, false, false, false);
        // A miss keeps the prompt open. A hit hides that one entity at once and completes the
        // command.
        return ent == null ? CommandResult.Continue : ApplyHide(ctx, new[] { ent.Id });
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        var ids = IsolateObjectsCommand.CollectIdsFromSelection(ctx);
        if (ids.Count == 0)
        {
            ctx.Msg("HIDEOBJECTS: chọn đối tượng hoặc chọn trước.");
            return CommandResult.Continue;
        }

        return ApplyHide(ctx, ids);
    }

    public static CommandResult ApplyHide(CommandContext ctx, IEnumerable<Guid> hideEntityIds)
    {
        // Duplicate ids collapse into one. An empty set cancels before any snapshot or undo entry
        // is made.
        var hideSet = hideEntityIds.ToHashSet();
        if (hideSet.Count == 0)
        {
            ctx.Msg("HIDEOBJECTS: không có đối tượng.");
            return CommandResult.Cancelled;
        }

        var entities = ctx.Document.ActiveEntities.ToList();
        var wasIsolated = ctx.Document.ObjectIsolationActive;
        // The before-snapshot must be taken before the loop changes IsHidden. Both captures
        // receive the same wasIsolated flag, so undo and redo restore visibility without changing
        // the isolation state.
        var before = ObjectIsolationSnapshot.Capture(entities, wasIsolated);

        var hidden = 0;
        foreach (var e in entities)
        {
            // Ids that do not belong to an active entity are skipped without any message.
            if (!hideSet.Contains(e.Id))
                continue;

            // Only entities that were visible are counted. Hiding three ids where one is already
            // hidden reports 2, though all three end up with IsHidden true.
            if (!e.IsHidden)
                hidden++;
            e.IsHidden = true;
        }

        var after = ObjectIsolationSnapshot.Capture(entities, wasIsolated);
        // The entry is pushed after the change is already applied. Its lambdas capture ctx and
        // re-apply the stored snapshots rather than recomputing them.
        ctx.Undo.Push(new LambdaUndo(
            "HIDEOBJECTS",
            undo: () =>
            {
                before.Apply(ctx.Document);
                ctx.Redraw();
            },
            redo: () =>
            {
                after.Apply(ctx.Document);
                ctx.Redraw();
            }));

        ctx.Msg($"HIDEOBJECTS: ẩn {hidden} đối tượng.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
