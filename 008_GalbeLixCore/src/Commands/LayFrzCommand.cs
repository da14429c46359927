/*
 * Freezes one layer by setting IsFrozen. There are three ways in: the base class's per-layer hook,
 * a name lookup, or a picked point. Each route ends in ApplyToLayer, which leaves an already
 * frozen layer alone and otherwise hands the flag change to
 * LayerVisibilityCommands.PushVisibilityChange.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LAYFRZ — "đóng băng" layer (IsFrozen=true); layer đã đóng băng thì chỉ báo lại.
/// </summary>
public sealed class LayFrzCommand : LapTheoLopCommandBase
{
    public override string Name => "LAYFRZ";
    protected override string DongTu => "đóng băng";

    protected override bool DaLam(Layer layer) => layer.IsFrozen;

    /// <summary>
    /// Delegating here keeps the base-class path and the static entry points on the same
    /// already-frozen check and the same message.
    /// </summary>
    protected override void LamTrenLop(Layer layer, CommandContext ctx) => ApplyToLayer(layer, ctx);

    protected override bool HoiLaiKhiHienHanh => false;

    public static CommandResult ApplyByName(string name, CommandContext ctx)
    {
        if (string.IsNullOrEmpty(name))
        {
            ctx.Msg("LAYFRZ: cần tên layer.");
            return CommandResult.Continue;
        }

        // Names match case-insensitively, and the first match in layer order wins. A null or empty
        // name and an unknown name each print a message and return Continue rather than Completed.
        var layer = ctx.Document.Layers.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
        if (layer == null)
        {
            ctx.Msg($"LAYFRZ: không thấy layer '{name}'.");
            return CommandResult.Continue;
        }

        return ApplyToLayer(layer, ctx);
    }

    public static CommandResult ApplyFromPick(Vec2 point, CommandContext ctx)
    {
        var layer = LayerVisibilityCommands.PickLayer(ctx, point, false);
        // A pick that yields no layer returns Continue, and this method prints no message of its
        // own.
        if (layer == null)
            return CommandResult.Continue;

        return ApplyToLayer(layer, ctx);
    }

    public static CommandResult ApplyToLayer(Layer layer, CommandContext ctx)
    {
        if (layer.IsFrozen)
        {
            ctx.Msg($"Layer '{layer.Name}' đã đóng băng.");
            return CommandResult.Completed;
        }

        LayerVisibilityCommands.PushVisibilityChange(ctx, () => layer.IsFrozen = true, "LAYFRZ");
        ctx.Msg($"Layer '{layer.Name}' đã đóng băng (IsFrozen=true).");
        return CommandResult.Completed;
    }
}
