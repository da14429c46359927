/*
 * Sets the RolloverTips setting to 0 or 1 from typed input. It does not use the report and Finish
 * helpers the similar commands use. Start shows the current value, but the prompt carries no
 * default. Blank input keeps prompting. Enter completes without changing anything. A successful
 * set stores the value, prints it and redraws. Parsing and range checks are split, so each failure
 * gets its own message.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

public sealed class RolloverTipsCommand : CadCommandBase
{
    public override string Name => "ROLLOVERTIPS";

    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.RolloverTips;
        Prompt = $"ROLLOVERTIPS (0=off, 1=on, ON/OFF):";
        ctx.Msg($"ROLLOVERTIPS hiện tại: {FormatRolloverTips(current)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = text.Trim();
        if (string.IsNullOrEmpty(raw))
        {
            return CommandResult.Continue;
        }

        // This check fails only for non-numeric text other than ON/OFF.
        if (!TryParseInput(raw, out var rolloverTips))
        {
            ctx.Msg("ROLLOVERTIPS: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        // Any integer passes parsing, so a value like "2" is rejected here with the 0-or-1 message
        // instead.
        if (!IsValidRolloverTips(rolloverTips))
        {
            ctx.Msg("ROLLOVERTIPS: giá trị phải là 0 hoặc 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.RolloverTips = rolloverTips;
        ctx.Msg($"ROLLOVERTIPS: {FormatRolloverTips(rolloverTips)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => CommandResult.Completed;

    public static bool TryParseInput(string input, out int rolloverTips)
    {
        rolloverTips = 0;
        if (input.Length == 0)
        {
            return false;
        }

        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            rolloverTips = 1;
            return true;
        }

        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            rolloverTips = 0;
            return true;
        }

        // Falls back to int.TryParse without a format provider, which uses the current culture,
        // after the invariant parse fails.
        if (int.TryParse(
                input,
                NumberStyles.Integer,
                CultureInfo.InvariantCulture,
                out rolloverTips) ||
            int.TryParse(input, out rolloverTips))
        {
            return true;
        }

        return false;
    }

    public static bool IsValidRolloverTips(int rolloverTips)
        => rolloverTips is 0 or 1;

    /// <summary>
    /// Values other than 0 and 1 are shown as the plain number.
    /// </summary>
    public static string FormatRolloverTips(int rolloverTips)
        => rolloverTips switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => rolloverTips.ToString(CultureInfo.InvariantCulture),
        };
}
