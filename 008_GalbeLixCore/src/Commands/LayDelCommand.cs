// ============================================================
//  LayDelCommand.cs
//  LAYDEL — Xóa layer trống (MVP). File: Commands/LayDelCommand.cs
// ============================================================
using System;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands
{
    /// <summary>Helpers LAYDEL.</summary>
    public static class LayDelCommands
    {
        /// <summary>
        /// True for a name in DocumentLayers.ProtectedLayerNames, for the current layer, or for a
        /// locked layer. ApplyToLayer runs the same three tests one at a time so each can report
        /// its own message.
        /// </summary>
        public static bool IsProtected(Layer layer, ProjectDocument doc)
        {
            return DocumentLayers.ProtectedLayerNames.Contains(layer.Name)
                || layer.Id == doc.CurrentLayerId
                || layer.IsLocked;
        }

        /// <summary>
        /// Builds the full set of used layer ids for the document on each call, then checks whether
        /// this layer's id is in it.
        /// </summary>
        public static bool HasEntities(ProjectDocument doc, Layer layer)
        {
            return DocumentLayers.CollectUsedLayerIds(doc, null).Contains(layer.Id);
        }

        /// <summary>
        /// Checks run in a fixed order: protected name, current layer, locked, still has entities.
        /// The first that applies ends the command with Completed and leaves the document
        /// unchanged.
        /// </summary>
        public static CommandResult ApplyToLayer(Layer layer, CommandContext ctx)
        {
            ProjectDocument doc = ctx.Document;
            if (DocumentLayers.ProtectedLayerNames.Contains(layer.Name))
            {
                ctx.Msg("LAYDEL: layer '" + layer.Name + "' được bảo vệ (0/WALL/DOOR).");
                return CommandResult.Completed;
            }

            if (layer.Id == doc.CurrentLayerId)
            {
                ctx.Msg("LAYDEL: không xóa layer hiện tại '" + layer.Name + "'.");
                return CommandResult.Completed;
            }

            if (layer.IsLocked)
            {
                ctx.Msg("LAYDEL: layer '" + layer.Name + "' đang khóa.");
                return CommandResult.Completed;
            }

            if (HasEntities(doc, layer))
            {
                ctx.Msg("LAYDEL: layer '" + layer.Name + "' còn đối tượng — không xóa.");
                return CommandResult.Completed;
            }

            // The layer object itself is kept so undo can put back the same instance with its id
            // and properties.
            Layer removed = layer;
            Guid previousCurrentLayerId = doc.CurrentLayerId;
            doc.Layers.Remove(layer);

            // When the current layer id equals the removed layer's id, the layer named "0"
            // (case-insensitive) becomes current. If no such layer exists, the id is left as it
            // was.
            if (removed.Id == doc.CurrentLayerId)
            {
                Layer layer0 = doc.Layers.FirstOrDefault(l =>
                    string.Equals(l.Name, "0", StringComparison.OrdinalIgnoreCase));
                if (layer0 != null) doc.CurrentLayerId = layer0.Id;
            }

            // Undo re-adds the layer only if no layer with its id is present, which avoids a
            // duplicate entry. It then restores the current layer id captured before the removal.
            ctx.Undo.Push(new LambdaUndo("LAYDEL",
                () =>
                {
                    if (!doc.Layers.Any(l => l.Id == removed.Id)) doc.Layers.Add(removed);
                    doc.CurrentLayerId = previousCurrentLayerId;
                    ctx.Redraw();
                },
                () =>
                {
                    // Redo repeats the removal and the same fallback to layer "0" as the first
                    // run, then redraws.
                    doc.Layers.Remove(removed);
                    if (removed.Id == doc.CurrentLayerId)
                    {
                        Layer layer0 = doc.Layers.FirstOrDefault(l =>
                            string.Equals(l.Name, "0", StringComparison.OrdinalIgnoreCase));
                        if (layer0 != null) doc.CurrentLayerId = layer0.Id;
                    }
                    ctx.Redraw();
                }));

            ctx.Msg("LAYDEL: đã xóa layer '" + removed.Name + "'.");
            ctx.Redraw();
            return CommandResult.Completed;
        }
    }

    /// <summary>LAYDEL.</summary>
    public sealed class LayDelCommand : CadCommandBase
    {
        public override string Name => "LAYDEL";

        public override void Start(CommandContext ctx)
        {
            Prompt = "Nhập tên layer hoặc chọn đối tượng:";
            ctx.Msg("LAYDEL — xóa layer trống theo tên hoặc pick");
        }

        /// <summary>
        /// The trimmed text is used as the layer name without further parsing.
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
        /// Uses the same case-insensitive, first-match lookup as LAYCUR. An empty or unknown name
        /// returns Continue so the user can try again.
        /// </summary>
        public static CommandResult ApplyByName(string name, CommandContext ctx)
        {
            if (string.IsNullOrEmpty(name))
            {
                ctx.Msg("LAYDEL: cần tên layer.");
                return CommandResult.Continue;
            }

            Layer layer = ctx.Document.Layers.FirstOrDefault(
                l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
            if (layer == null)
            {
                ctx.Msg("LAYDEL: không thấy layer '" + name + "'.");
                return CommandResult.Continue;
            }

            return LayDelCommands.ApplyToLayer(layer, ctx);
        }

        /// <summary>
        /// LayerVisibilityCommands.PickLayer is called with true as its third argument. A null
        /// result returns Continue with no message.
        /// </summary>
        public static CommandResult ApplyFromPick(GalbeLix.Core.Geometry.Vec2 point, CommandContext ctx)
        {
            Layer layer = LayerVisibilityCommands.PickLayer(ctx, point, true);
            if (layer == null)
            {
                return CommandResult.Continue;
            }
            return LayDelCommands.ApplyToLayer(layer, ctx);
        }
    }
}
