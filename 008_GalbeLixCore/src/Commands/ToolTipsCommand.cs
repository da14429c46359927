/*
 * Reads and sets the ToolTips integer in the settings. It accepts 0, 1, ON or OFF and redraws
 * after a change.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>TOOLTIPS — bật/tắt tooltip UI (0–1).</summary>
public sealed class ToolTipsCommand : CadCommandBase
{
    public override string Name => "TOOLTIPS";

    public override void Start(CommandContext ctx)
    {
        // The stored value is shown as it is, so an out-of-range value prints as its number, e.g.
        // 3 prints "3".
        var current = ctx.Settings.ToolTips;
        Prompt = "TOOLTIPS (0=off, 1=on, ON/OFF):";
        ctx.Msg($"TOOLTIPS hiện tại: {FormatToolTips(current)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        // Blank input keeps the command waiting instead of finishing it.
        if (trimmed.Length == 0)
            return CommandResult.Continue;

        if (!TryParseInput(trimmed, out var toolTips))
        {
            ctx.Msg("TOOLTIPS: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        if (!IsValidToolTips(toolTips))
        {
            ctx.Msg("TOOLTIPS: giá trị phải là 0 hoặc 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.ToolTips = toolTips;
        ctx.Msg($"TOOLTIPS: {FormatToolTips(toolTips)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Enter ends the command without changing the setting.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool TryParseInput(string input, out int toolTips)
    {
        toolTips = 0;
        if (input.Length == 0)
            return false;

        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            toolTips = 1;
            return true;
        }

        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            toolTips = 0;
            return true;
        }

        // Any other integer parses here, and the current culture is tried when the invariant parse
        // fails. So "2" returns true with 2, and OnText then rejects it through IsValidToolTips
        // with the range message.
        if (int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out toolTips)
            || int.TryParse(input, out toolTips))
            return true;

        return false;
    }

    /// <summary>
    /// These are the only values OnText will store.
    /// </summary>
    public static bool IsValidToolTips(int toolTips) => toolTips is 0 or 1;

    public static string FormatToolTips(int toolTips) => toolTips switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => toolTips.ToString(CultureInfo.InvariantCulture),
    };
}
