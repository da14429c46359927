/*
 * Freezes or thaws a single layer in the active viewport only, by adding its name to or removing
 * it from that viewport's frozen set in ViewportLayerOverrides. Input is either one line such as
 * "F Walls", or two steps: the mode first, then the layer name at the next prompt. The layer
 * lookup ignores case, but the layer's own spelling is what gets stored.
 */
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Commands;

public sealed class VplayerCommand : CadCommandBase
{
    public override string Name => "VPLAYER";

    private enum Phase { Mode, LayerName }
    /// <summary>
    /// In Mode the next line chooses Freeze or Thaw; in LayerName it is a layer name applied with
    /// the remembered _freezeMode.
    /// </summary>
    private Phase _phase;
    private bool _freezeMode;

    public override void Start(CommandContext ctx)
    {
        _phase = Phase.Mode;
        Prompt = "VPLAYER [Freeze/Thaw] <layer>:";
        ctx.Msg("VPLAYER — đóng băng/mở băng layer theo viewport");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = text.Trim();
        if (t.Length == 0)
            return CommandResult.Continue;

        if (_phase == Phase.Mode)
        {
            // Splits on whitespace and drops empty parts; only the second token is used as the
            // layer name, so "F A B" acts on layer A.
            var modeParts = t.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
            if (modeParts.Length >= 2 && TryParseMode(modeParts[0], out var folded))
                return Apply(ctx, folded, modeParts[1]);

            // The whole line is tried again as a bare mode; a multi-token line whose first token
            // is not a mode falls through to the hint.
            if (TryParseMode(t, out folded))
            {
                _freezeMode = folded;
                _phase = Phase.LayerName;
                Prompt = folded
                    ? "Nhập tên layer đóng băng trong viewport:"
                    : "Nhập tên layer mở băng trong viewport:";
                return CommandResult.Continue;
            }
            ctx.Msg("VPLAYER: tùy chọn Freeze (F) hoặc Thaw (T).");
            return CommandResult.Continue;
        }

        // Apply returns Continue for a blank or unknown layer name, so the command stays in the
        // LayerName step and reads the next line as a name again.
        return Apply(ctx, _freezeMode, t);
    }

    public static CommandResult Apply(CommandContext ctx, bool freeze, string layerName)
    {
        var name = layerName.Trim();
        if (name.Length == 0)
        {
            ctx.Msg("VPLAYER: cần tên layer.");
            return CommandResult.Continue;
        }

        var layer = ctx.Document.Layers.FirstOrDefault(l =>
            string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));
        if (layer is null)
        {
            ctx.Msg($"VPLAYER: không thấy layer '{name}'.");
            return CommandResult.Continue;
        }

        var key = ViewportLayerOverrides.ActiveViewportKey(ctx.Settings, ctx.Document);
        // Add and Remove report whether the set changed, so freezing a frozen layer or thawing an
        // unfrozen one only prints a message and skips the redraw.
        var frozen = ViewportLayerOverrides.GetFrozenSet(ctx.Document, key);

        if (freeze)
        {
            if (!frozen.Add(layer.Name))
            {
                ctx.Msg($"VPLAYER: layer '{layer.Name}' đã đóng băng trong viewport {key}.");
                return CommandResult.Completed;
            }

            ctx.Msg($"VPLAYER: freeze '{layer.Name}' in viewport {key}.");
        }
        else
        {
            if (!frozen.Remove(layer.Name))
            {
                ctx.Msg($"VPLAYER: layer '{layer.Name}' chưa đóng băng trong viewport {key}.");
                return CommandResult.Completed;
            }

            // Thawing the last frozen layer removes the viewport's entry from ViewportLayerFrozen
            // instead of leaving an empty set.
            if (frozen.Count == 0)
                ctx.Document.ViewportLayerFrozen.Remove(key);
            ctx.Msg($"VPLAYER: thaw '{layer.Name}' in viewport {key}.");
        }

        ctx.Redraw();
        return CommandResult.Completed;
    }

    private static bool TryParseMode(string token, out bool freezeMode)
    {
        // Accepts F/FREEZE and T/THAW in any case; any other token returns false.
        freezeMode = false;
        switch (token.Trim().ToUpperInvariant())
        {
            case "F":
            case "FREEZE":
                freezeMode = true;
                return true;
            case "T":
            case "THAW":
                freezeMode = false;
                return true;
            default:
                return false;
        }
    }
}
