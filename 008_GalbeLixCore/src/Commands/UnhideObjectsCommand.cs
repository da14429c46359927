/*
 * Clears the hidden flag on chosen entities and records one undo step for the change. A clicked
 * point picks among all active entities, hidden ones included. Enter uses the current selection
 * or, when that is empty, every hidden entity. ApplyUnhide captures an ObjectIsolationSnapshot
 * before and after the change with the same isolation flag, and the undo and redo actions reapply
 * those snapshots.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// UNHIDE — hiện lại đối tượng bị ẩn bởi HIDEOBJECTS.
    /// Pick một đối tượng, hoặc nhấn Enter để hiện toàn bộ đối tượng ẩn.
    /// </summary>
    public sealed class UnhideObjectsCommand : CadCommandBase
    {
        public override string Name => "UNHIDE";

        public override void Start(CommandContext ctx)
        {
            Prompt = "Chọn đối tượng (hoặc Enter để hiện tất cả):";
            ctx.Msg("UNHIDE — hiện đối tượng ẩn");
        }

        public override CommandResult OnPoint(GalbeLix.Core.Geometry.Vec2 point, CommandContext ctx)
        {
            // The tolerance scales with Camera.Scale: with a scale of 0.5, tol is 4.
            var tol = ctx.Camera.Scale * 8.0;
            var entity = PickEntityIncludingHidden(ctx.Document, point, tol, ctx.Settings);
            // A click on empty space returns Continue and changes nothing.
            if (entity == null) return CommandResult.Continue;
            return ApplyUnhide(ctx, [entity.Id]);
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            // A non-empty existing selection takes priority over unhiding everything.
            var ids = IsolateObjectsCommand.CollectIdsFromSelection(ctx);
            if (ids.Count > 0) return ApplyUnhide(ctx, ids);
            return ApplyUnhideAll(ctx);
        }

        internal static GalbeLix.Core.Entities.Entity? PickEntityIncludingHidden(
            GalbeLix.Core.Document.ProjectDocument doc,
            GalbeLix.Core.Geometry.Vec2 world,
            double tol,
            GalbeLix.Core.Drafting.DraftingSettings? settings = null)
        {
            GalbeLix.Core.Entities.Entity? best = null;
            // IsHidden is not checked, so hidden entities can be picked. When several entities
            // hit, the last one in ActiveEntities order wins, not the nearest.
            foreach (var ent in doc.ActiveEntities)
            {
                if (!MatchesPhaseFilter(ent, settings))
                    continue;
                var layer = doc.Layers.FirstOrDefault(l => l.Id == ent.LayerId);
                // Entities on an invisible or locked layer are skipped; an entity whose LayerId
                // matches no layer can still be picked.
                if (layer != null && (!layer.IsVisible || layer.IsLocked)) continue;
                if (!ent.HitTest(world, tol)) continue;
                best = ent;
            }
            return best;
        }

        private static bool MatchesPhaseFilter(GalbeLix.Core.Entities.Entity ent,
            GalbeLix.Core.Drafting.DraftingSettings? settings)
        {
            return GalbeLix.Core.Drafting.PhaseSelectionFilter.IsSelectable(ent, settings);
        }

        public static CommandResult ApplyUnhide(CommandContext ctx, IEnumerable<Guid> unhideEntityIds)
        {
            // Duplicate ids collapse, and ids not found among the active entities are ignored
            // below.
            var unhideIds = unhideEntityIds.ToHashSet();
            if (unhideIds.Count == 0)
            {
                ctx.Msg("UNHIDE: không có đối tượng.");
                return CommandResult.Cancelled;
            }

            // The list is built once, so both snapshots and the loop see the same entities.
            var activeEntities = ctx.Document.ActiveEntities.ToList();
            bool hadIsolation = ctx.Document.ObjectIsolationActive;
            var beforeSnap =
                GalbeLix.Core.Document.ObjectIsolationSnapshot.Capture(activeEntities, hadIsolation);

            int count = 0;
            foreach (var ent in activeEntities)
            {
                if (!unhideIds.Contains(ent.Id)) continue;
                if (!ent.IsHidden) continue;
                ent.IsHidden = false;
                count++;
            }

            // None of the given ids was hidden, so no undo entry is pushed.
            if (count == 0)
            {
                ctx.Msg("UNHIDE: không có đối tượng ẩn.");
                return CommandResult.Completed;
            }

            var afterSnap =
                GalbeLix.Core.Document.ObjectIsolationSnapshot.Capture(activeEntities, hadIsolation);

            // The undo step is pushed after the change. Undo reapplies the before snapshot and
            // redo the after one, each followed by a redraw.
            ctx.Undo.Push(new GalbeLix.Core.Undo.LambdaUndo(
                "UNHIDE",
                () =>
                {
                    beforeSnap.Apply(ctx.Document);
                    ctx.Redraw();
                },
                () =>
                {
                    afterSnap.Apply(ctx.Document);
                    ctx.Redraw();
                }));

            ctx.Msg($"UNHIDE: hiện {count} đối tượng.");
            ctx.Redraw();
            return CommandResult.Completed;
        }

        public static CommandResult ApplyUnhideAll(CommandContext ctx)
        {
            var hidden = ctx.Document.ActiveEntities
                .Where(e => e.IsHidden)
                .Select(e => e.Id)
                .ToList();
            if (hidden.Count == 0)
            {
                ctx.Msg("UNHIDE: không có đối tượng ẩn.");
                return CommandResult.Completed;
            }
            return ApplyUnhide(ctx, hidden);
        }
    }
}
