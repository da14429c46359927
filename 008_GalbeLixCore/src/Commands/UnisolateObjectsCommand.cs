/*
 * Ends object isolation as soon as the command starts: ApplyUnisolate runs, then the command
 * releases itself as the active one and never waits for input. A stored restore snapshot is
 * reapplied if there is one; otherwise every active entity is unhidden. The isolation flag and
 * snapshot are cleared in both cases, and one undo step is pushed.
 */
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// UNISOLATEOBJECTS — restore từ snapshot ISOLATEOBJECTS hoặc hiện tất cả.
    /// AutoCAD: nếu không isolate → "not isolated".
    /// </summary>
    public sealed class UnisolateObjectsCommand : CadCommandBase
    {
        public override string Name => "UNISOLATEOBJECTS";

        public override void Start(CommandContext ctx)
        {
            ApplyUnisolate(ctx);

            ctx.Commands?.ReleaseActive();
        }

        public override CommandResult OnEnter(CommandContext ctx)
            => CommandResult.Completed;

        public static CommandResult ApplyUnisolate(CommandContext ctx)
        {
            var doc = ctx.Document;
            var entities = doc.ActiveEntities.ToList();
            bool anyHidden = entities.Any(e => e.IsHidden);
            var restoreSnap = doc.ObjectIsolationRestore;

            // If nothing is isolated, no snapshot is stored and nothing is hidden, only a message
            // is sent and no undo entry is made.
            if (!doc.ObjectIsolationActive && restoreSnap == null && !anyHidden)
            {
                ctx.Msg("UNISOLATEOBJECTS: not isolated");
                return CommandResult.Completed;
            }

            var before = ObjectIsolationSnapshot.Capture(entities, doc.ObjectIsolationActive);

            if (restoreSnap != null)
            {
                restoreSnap.Apply(doc);
            }
            else
            {
                foreach (var ent in entities)
                    ent.IsHidden = false;
                doc.ObjectIsolationActive = false;
            }

            // This is cleared after either branch, so the flag ends false whatever the applied
            // snapshot set.
            doc.ObjectIsolationActive = false;
            doc.ObjectIsolationRestore = null;

            var after = ObjectIsolationSnapshot.Capture(entities, false);

            ctx.Undo.Push(new LambdaUndo(
                "UNISOLATEOBJECTS",
                () =>
                {
                    before.Apply(doc);
                    // Undo also puts the restore snapshot back, so a later UNISOLATEOBJECTS can
                    // use it again.
                    doc.ObjectIsolationRestore = restoreSnap;
                    ctx.Redraw();
                },
                () =>
                {
                    after.Apply(doc);
                    doc.ObjectIsolationRestore = null;
                    ctx.Redraw();
                }));

            ctx.Msg("UNISOLATEOBJECTS: restored");
            ctx.Redraw();
            return CommandResult.Completed;
        }
    }
}
