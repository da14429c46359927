/*
 * Lets the user view or set DraftingSettings.DimAlt as 0 (off) or 1 (on). The input is trimmed,
 * read by TryParseInput, checked by IsValidDimAlt, then stored, echoed and followed by a redraw.
 * Blank input returns Continue and keeps prompting, while Enter completes with no change.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMALT — alternate units on/off for the active GalbeLix dimension style.
/// 0 = off, 1 = on.
/// </summary>
public sealed class DimAltCommand : CadCommandBase
{
    public const int DefaultDimAlt = 0;

    public override string Name => "DIMALT";

    public override void Start(CommandContext ctx)
    {
        var cur = ctx.Settings.DimAlt;
        Prompt = "DIMALT (0=off, 1=on, ON/OFF):";
        ctx.Msg("DIMALT hiện tại: " + FormatDimAlt(cur));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // text must not be null, because Trim is called on it directly.
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
            return CommandResult.Continue;

        // TryParseInput accepts any integer, so "2" passes here and is then rejected by the range
        // check below with a different message.
        if (!TryParseInput(trimmed, out var val))
        {
            ctx.Msg("DIMALT: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        if (!IsValidDimAlt(val))
        {
            ctx.Msg("DIMALT: giá trị phải là 0 hoặc 1.");
            return CommandResult.Continue;
        }

        // Only ctx.Settings.DimAlt is written, and only after both checks have passed.
        ctx.Settings.DimAlt = val;
        ctx.Msg("DIMALT: " + FormatDimAlt(val));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    // -----------------------------------------------------------------------
    // Pure helpers
    // -----------------------------------------------------------------------

    /// <summary>
    /// Parses user input into an integer value.
    /// Accepts: OFF, ON (and integers).
    /// </summary>
    public static bool TryParseInput(string input, out int dimAlt)
    {
        dimAlt = DefaultDimAlt;
        // Expects trimmed input: " ON " misses the word checks, but a padded " 1 " still parses
        // because NumberStyles.Integer allows surrounding white space.
        if (input.Length == 0)
            return false;

        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            dimAlt = 1;
            return true;
        }

        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            dimAlt = 0;
            return true;
        }

        // The second attempt uses the current culture.
        if (int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out dimAlt)
            || int.TryParse(input, out dimAlt))
        {
            return true;
        }

        return false;
    }

    public static bool IsValidDimAlt(int dimAlt) => dimAlt is 0 or 1;

    /// <summary>
    /// Values other than 0 and 1 are printed as the bare number.
    /// </summary>
    public static string FormatDimAlt(int dimAlt) => dimAlt switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => dimAlt.ToString(CultureInfo.InvariantCulture),
    };
}
