// ============================================================
//  LayCurCommand.cs
//  LAYCUR — Đặt layer hiện tại từ đối tượng hoặc tên layer (MVP).
//  File: GalbeLix.Core/Commands/LayCurCommand.cs
// ============================================================
using System;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// LAYCUR — đặt layer hiện tại.
    /// </summary>
    public sealed class LayCurCommand : CadCommandBase
    {
        public override string Name => "LAYCUR";

        public override void Start(CommandContext ctx)
        {
            Prompt = "Nhập tên layer hoặc chọn đối tượng:";
            ctx.Msg("LAYCUR — đặt layer hiện tại theo tên hoặc pick");
        }

        /// <summary>
        /// The whole trimmed text is taken as a layer name. An empty result is handled by
        /// ApplyByName, which asks for a name and keeps the command going.
        /// </summary>
        public override CommandResult OnText(string text, CommandContext ctx)
        {
            return ApplyByName(text.Trim(), ctx);
        }

        public override CommandResult OnPoint(GalbeLix.Core.Geometry.Vec2 point, CommandContext ctx)
        {
            return ApplyFromPick(point, ctx);
        }

        /// <summary>
        /// Name lookup is case-insensitive and takes the first matching layer, so "wall" finds a
        /// layer named "WALL". A missing name returns Continue so another name or pick can be
        /// given.
        /// </summary>
        public static CommandResult ApplyByName(string name, CommandContext ctx)
        {
            if (string.IsNullOrEmpty(name))
            {
                ctx.Msg("LAYCUR: cần tên layer.");
                return CommandResult.Continue;
            }

            Layer layer = ctx.Document.Layers.FirstOrDefault(
                l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
            if (layer == null)
            {
                ctx.Msg("LAYCUR: không thấy layer '" + name + "'.");
                return CommandResult.Continue;
            }

            return ApplyToLayer(layer, ctx);
        }

        /// <summary>
        /// A pick that hits nothing, or hits an entity whose LayerId matches no layer, returns
        /// Continue with no message.
        /// </summary>
        public static CommandResult ApplyFromPick(GalbeLix.Core.Geometry.Vec2 point, CommandContext ctx)
        {
            Layer layer = PickLayer(ctx, point);
            if (layer == null)
            {
                return CommandResult.Continue;
            }
            return ApplyToLayer(layer, ctx);
        }

        /// <summary>
        /// A locked layer and the already-current layer both end the command with Completed and a
        /// message, without touching history or undo.
        /// </summary>
        public static CommandResult ApplyToLayer(Layer layer, CommandContext ctx)
        {
            if (layer.IsLocked)
            {
                ctx.Msg("LAYCUR: layer '" + layer.Name + "' đang khóa.");
                return CommandResult.Completed;
            }

            ProjectDocument doc = ctx.Document;
            if (layer.Id == doc.CurrentLayerId)
            {
                ctx.Msg("Layer hiện tại đã là '" + layer.Name + "'.");
                return CommandResult.Completed;
            }

            // LayerStateHistory.Push is called while CurrentLayerId still holds the old id.
            LayerStateHistory.Push(doc);
            // Both ids are captured into locals, so the undo and redo lambdas restore fixed values
            // rather than whatever the document holds later.
            Guid before = doc.CurrentLayerId;
            doc.CurrentLayerId = layer.Id;
            Guid after = doc.CurrentLayerId;

            ctx.Undo.Push(new LambdaUndo("LAYCUR",
                () => { doc.CurrentLayerId = before; ctx.Redraw(); },
                () => { doc.CurrentLayerId = after; ctx.Redraw(); }));

            ctx.Msg("Layer hiện tại = " + layer.Name);
            ctx.Redraw();
            return CommandResult.Completed;
        }

        private static Layer PickLayer(CommandContext ctx, GalbeLix.Core.Geometry.Vec2 point)
        {
            // Pick tolerance scales with the camera: a Scale of 0.5 gives tol = 4.0, and a Scale
            // of 2 gives 16.
            double tol = ctx.Camera.Scale * 8.0;
            GalbeLix.Core.Entities.Entity hit = SelectionService.PickEntity(
                ctx.Document, point, tol, ctx.Settings,
                true, true, false);
            if (hit == null) return null;
            // Maps the hit entity back to its layer by id. The result is null if no layer in the
            // document has that id.
            return ctx.Document.Layers.FirstOrDefault(l => l.Id == hit.LayerId);
        }
    }
}
