/*
 * Sets SnapMode in the shared settings to 0 or 1 from ON/OFF or a number. Parsing and the range
 * check are separate steps, so an integer out of range gets its own message. Finish writes the
 * value, echoes it and redraws.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class SnapModeCommand : CadCommandBase
{
    public override string Name => "SNAPMODE";

    public override void Start(CommandContext ctx)
    {
        // Shown as stored, without clamping; FormatSnapMode prints any other value, e.g. 3, as
        // plain "3".
        var current = ctx.Settings.SnapMode;
        Prompt = "SNAPMODE (0=off, 1=on, ON/OFF):";
        ctx.Msg("SNAPMODE hiện tại: " + FormatSnapMode(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        if (!TryParseInput(trimmed, out var value))
        {
            ctx.Msg("SNAPMODE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        // TryParseInput accepts any integer, so "2" reaches this check and is refused with the
        // 0-or-1 message.
        if (!IsValidSnapMode(value))
        {
            ctx.Msg("SNAPMODE: giá trị phải là 0 hoặc 1.");
            return CommandResult.Continue;
        }

        return Finish(ctx, value);
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>
    /// Writes without validation, so callers of Set or Finish must pass 0 or 1 themselves.
    /// </summary>
    public static void Set(DraftingSettings settings, int snapMode)
    {
        settings.SnapMode = snapMode;
    }

    public static CommandResult Finish(CommandContext ctx, int snapMode)
    {
        Set(ctx.Settings, snapMode);
        ctx.Msg("SNAPMODE: " + FormatSnapMode(snapMode));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static bool TryParseInput(string input, out int snapMode)
    {
        snapMode = 0;
        if (input.Length == 0) return false;

        // The keywords are case-insensitive, but "1" and "0" must match exactly; forms such as
        // "01" fall through to the integer parse below.
        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            snapMode = 1;
            return true;
        }

        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            snapMode = 0;
            return true;
        }

        if (int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out snapMode)
            || int.TryParse(input, out snapMode))
            return true;

        return false;
    }

    public static bool IsValidSnapMode(int snapMode) => snapMode is 0 or 1;

    public static string FormatSnapMode(int snapMode) => snapMode switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => snapMode.ToString(CultureInfo.InvariantCulture)
    };
}
