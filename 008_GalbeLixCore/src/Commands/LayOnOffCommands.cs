/*
 * Hides and shows drawing layers as undoable changes. LAYOFF reaches one layer by name, by picking
 * a point, or through its base class's per-layer hooks, and every route ends in ApplyToLayer.
 * LAYON gathers all layers that are off and switches them on together as one undo step, then
 * releases itself.
 */
using System;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands
{
    /// <summary>
    /// Lệnh ẩn/hiện layer AutoCAD-style.
    ///   - LAYOFF  : tắt (IsOn=false) layer.
    ///   - LAYON   : bật tất cả layer (set IsOn=true).
    ///
    /// Behavior:
    ///   * Ctrl+Z undo trạng thái visibility (push undo action).
    /// </summary>

    public sealed class LayOffCommand : LapTheoLopCommandBase
    {
        public override string Name => "LAYOFF";

        protected override string DongTu => "tắt";
        protected override bool DaLam(Layer layer) => !layer.IsOn;
        protected override void LamTrenLop(Layer layer, CommandContext ctx) => ApplyToLayer(layer, ctx);
        protected override bool HoiLaiKhiHienHanh => true;

        /// <summary>Tắt layer theo tên.</summary>
        public static CommandResult ApplyByName(string name, CommandContext ctx)
        {
            // A null or empty name only prints a message and returns Continue, not Completed.
            if (string.IsNullOrEmpty(name))
            {
                ctx.Msg("LAYOFF: cần tên layer.");
                return CommandResult.Continue;
            }
            // The match ignores case and takes the first hit, so "walls" finds a layer named
            // "Walls".
            var layer = ctx.Document.Layers.FirstOrDefault(l =>
                string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
            if (layer is null)
            {
                ctx.Msg($"LAYOFF: không thấy layer '{name}'.");
                return CommandResult.Continue;
            }
            return ApplyToLayer(layer, ctx);
        }

        /// <summary>
        /// Pick mode: nhận 1 điểm → tìm layer tại điểm đó → tắt layer đó.
        /// </summary>
        public static CommandResult ApplyFromPick(Vec2 point, CommandContext ctx)
        {
            var layer = LayerVisibilityCommands.PickLayer(ctx, point, false);
            // A pick that finds no layer changes nothing and returns Continue.
            if (layer is null) return CommandResult.Continue;  // empty space — bỏ qua
            return ApplyToLayer(layer, ctx);
        }

        public static CommandResult ApplyToLayer(Layer layer, CommandContext ctx)
        {
            // A layer that is already off pushes no undo action but still ends the command as
            // Completed.
            if (!layer.IsOn)
            {
                ctx.Msg($"Layer '{layer.Name}' đã tắt.");
                return CommandResult.Completed;
            }
            // The change goes in as a delegate so PushVisibilityChange can record it under
            // "LAYOFF" for Ctrl+Z.
            LayerVisibilityCommands.PushVisibilityChange(ctx, () => layer.IsOn = false, "LAYOFF");
            ctx.Msg($"Layer '{layer.Name}' đã tắt (IsVisible=false).");
            return CommandResult.Completed;
        }
    }

    public sealed class LayOnCommand : CadCommandBase
    {
        public override string Name => "LAYON";

        public override void Start(CommandContext ctx)
        {
            // ToList fixes the set now, so the undo step covers exactly the layers that were off;
            // with none off, no undo action is pushed.
            var offLayers = ctx.Document.Layers.Where(l => !l.IsOn).ToList();
            if (offLayers.Count > 0)
            {
                LayerVisibilityCommands.PushVisibilityChange(ctx, () =>
                {
                    foreach (var l in offLayers)
                        l.IsOn = true;
                }, "LAYON");
            }
            ctx.Msg("LAYON — đã bật lại toàn bộ layer.");
            // The null-conditional call skips the release when ctx.Commands is null.
            ctx.Commands?.ReleaseActive();
        }
    }
}
