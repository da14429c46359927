/*
 * Unlocks one layer, chosen by a typed name (case-insensitive) or by picking an object on it, then
 * finishes. ApplyByName and ApplyFromPick resolve the layer and both end in ApplyToLayer.
 * ApplyToLayer records the unlock through LayerLockCommands.PushLockChange as one undoable step.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>LAYULK — mở khóa layer.</summary>
public sealed class LayUlkCommand : CadCommandBase
{
    public override string Name => "LAYULK";

    public override void Start(CommandContext ctx)
    {
        Prompt = "Nhập tên layer hoặc chọn đối tượng:";
        ctx.Msg("LAYULK — mở khóa layer theo tên hoặc pick");
    }

    public override CommandResult OnText(string text, CommandContext ctx) =>
        ApplyByName(text.Trim(), ctx);

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx) =>
        ApplyFromPick(point, ctx);

    public static CommandResult ApplyByName(string name, CommandContext ctx)
    {
        // A blank name keeps the prompt open.
        if (string.IsNullOrEmpty(name))
        {
            ctx.Msg("LAYULK: cần tên layer.");
            return CommandResult.Continue;
        }

        // Matching ignores case, and if names differ only by case, the first layer in list order
        // wins.
        var layer = ctx.Document.Layers.FirstOrDefault(
            l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
        if (layer == null)
        {
            ctx.Msg($"LAYULK: không thấy layer '{name}'.");
            return CommandResult.Continue;
        }

        return ApplyToLayer(layer, ctx);
    }

    public static CommandResult ApplyFromPick(Vec2 point, CommandContext ctx)
    {
        // Locked layers must be pickable here; otherwise an object on the very layer to be
        // unlocked could never be hit.
        var layer = LayerLockCommands.PickLayer(ctx, point, includeLockedLayers: true);
        if (layer == null)
            return CommandResult.Continue;

        return ApplyToLayer(layer, ctx);
    }

    public static CommandResult ApplyToLayer(Layer layer, CommandContext ctx)
    {
        // A layer that is already unlocked still completes the command, with a notice and no undo
        // entry.
        if (!layer.IsLocked)
        {
            ctx.Msg($"Layer '{layer.Name}' chưa khóa.");
            return CommandResult.Completed;
        }

        LayerLockCommands.PushLockChange(ctx, () => layer.IsLocked = false, "LAYULK");
        ctx.Msg($"Layer '{layer.Name}' đã mở khóa (IsLocked=false).");
        return CommandResult.Completed;
    }
}
