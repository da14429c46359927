using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// Khôi phục các đối tượng vừa xóa bằng <c>ERASE</c> (<c>Document.LastErased</c>), giữ lại đúng
    /// <c>Entity.Id</c> đã mất. Đối tượng có <c>Id</c> đã có sẵn trong bản vẽ thì bỏ qua.
    /// </summary>
    public sealed class OopsCommand : CadCommandBase
    {
        public override string Name => "OOPS";

        public override void Start(CommandContext ctx)
        {
            // OOPS takes no input. It runs at Start and then releases the active slot so no prompt
            // stays open.
            ApplyOops(ctx);
            ctx.Commands?.ReleaseActive();
        }

        public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

        public static CommandResult ApplyOops(CommandContext ctx)
        {
            var erased = ctx.Document.LastErased;
            if (erased is null || erased.Count <= 0)
            {
                ctx.Msg("OOPS: không có đối tượng vừa xóa để khôi phục.");
                return CommandResult.Completed;
            }

            // The set is seeded with live ids. Add also catches duplicate ids within LastErased,
            // so only the first of each is restored.
            var existingIds = new HashSet<Guid>(ctx.Document.ActiveEntities.Select(e => e.Id));
            var added = new List<Entity>();
            int skipped = 0;
            foreach (var e in erased)
            {
                if (!existingIds.Add(e.Id))
                {
                    skipped++;
                    continue;
                }
                // A clone is added, not the erased object, and the clone is given the same Id so
                // later references still match.
                var copy = e.CloneEntity();
                copy.Id = e.Id;
                ctx.Document.AddEntity(copy);
                added.Add(copy);
            }
            // LastErased is cleared even when every item was skipped, so a second OOPS reports
            // nothing to restore.
            ctx.Document.LastErased = null; // one-shot: một lần ERASE chỉ OOPS được một lần
            if (added.Count == 0)
            {
                ctx.Msg($"OOPS: {skipped} đối tượng đã có sẵn trong bản vẽ — bỏ qua, không khôi phục gì.");
                return CommandResult.Completed;
            }

            // The undo closures capture a snapshot of the restored objects, so later changes to
            // the added list do not affect them.
            var restored = added.ToList();
            // The lambda labelled undo removes the objects and the lambda labelled redo re-adds
            // the same instances. The order follows LambdaUndo's parameter names.
            ctx.Undo.Push(new LambdaUndo("OOPS",
                redo: () => { foreach (var r in restored) ctx.Document.AddEntity(r); ctx.Redraw(); },
                undo: () => { ctx.Document.RemoveEntities(restored, true); ctx.Redraw(); }));

            ctx.Msg(skipped == 0
                ? $"OOPS: đã khôi phục {restored.Count} đối tượng."
                : $"OOPS: đã khôi phục {restored.Count} đối tượng ({skipped} đã có sẵn trong bản vẽ — bỏ qua).");
            ctx.Redraw();
            return CommandResult.Completed;
        }
    }
}
