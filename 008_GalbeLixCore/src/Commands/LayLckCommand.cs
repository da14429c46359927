/*
 * Locks one layer, chosen by a typed name (case-insensitive) or by picking an object on it, and
 * finishes once a layer is found. ApplyByName and ApplyFromPick each resolve the layer and both
 * end in ApplyToLayer. ApplyToLayer records the lock through LayerLockCommands.PushLockChange, so
 * it can be undone as one step.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>LAYLCK — khóa layer chống tác động vô ý.</summary>
public sealed class LayLckCommand : CadCommandBase
{
    public override string Name => "LAYLCK";

    public override void Start(CommandContext ctx)
    {
        Prompt = "Nhập tên layer hoặc chọn đối tượng:";
        ctx.Msg("LAYLCK — khóa layer theo tên hoặc pick");
    }

    public override CommandResult OnText(string text, CommandContext ctx) =>
        ApplyByName(text.Trim(), ctx);

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx) =>
        ApplyFromPick(point, ctx);

    /// <summary>
    /// A blank or unmatched name returns Continue, which keeps the prompt open for another try.
    /// </summary>
    public static CommandResult ApplyByName(string name, CommandContext ctx)
    {
        if (string.IsNullOrEmpty(name))
        {
            ctx.Msg("LAYLCK: cần tên layer.");
            return CommandResult.Continue;
        }

        var layer = ctx.Document.Layers.FirstOrDefault(
            l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
        if (layer == null)
        {
            ctx.Msg($"LAYLCK: không thấy layer '{name}'.");
            return CommandResult.Continue;
        }

        return ApplyToLayer(layer, ctx);
    }

    public static CommandResult ApplyFromPick(Vec2 point, CommandContext ctx)
    {
        // Picks with includeLockedLayers left false, so an object on an already locked layer gives
        // null here and the command keeps waiting.
        var layer = LayerLockCommands.PickLayer(ctx, point);
        if (layer == null)
            return CommandResult.Continue;

        return ApplyToLayer(layer, ctx);
    }

    public static CommandResult ApplyToLayer(Layer layer, CommandContext ctx)
    {
        if (layer.IsLocked)
        {
            ctx.Msg($"Layer '{layer.Name}' đã khóa.");
            // A layer that is already locked still completes the command, with a notice and no
            // undo entry.
            return CommandResult.Completed;
        }

        LayerLockCommands.PushLockChange(ctx, () => layer.IsLocked = true, "LAYLCK");
        ctx.Msg($"Layer '{layer.Name}' đã khóa (IsLocked=true).");
        return CommandResult.Completed;
    }
}
