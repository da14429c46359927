/*
 * Lets the user view or set DraftingSettings.DimAlttz, a bit-flag value from 0 to 15. Trimmed
 * input is parsed as an integer, range-checked, stored, echoed with a label where one exists, and
 * followed by a redraw. Blank input keeps the prompt open, and Enter completes with no change.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMALTTZ — alternate-unit tolerance zero suppression (bit flags OR, 0–15).
/// Values: 0=show all, 1=suppress leading zeros in decimal tolerances,
/// 2=suppress trailing zeros in decimal tolerances, 4=suppress leading zeros in
/// feet-and-inches, 8=suppress trailing zeros in feet-and-inches.
/// </summary>
public sealed class DimAlttzCommand : CadCommandBase
{
    /// <summary>
    /// 0 sets no flags, so all zeros are shown.
    /// </summary>
    public const int DefaultDimAlttz = 0;

    public override string Name => "DIMALTTZ";

    public override void Start(CommandContext ctx)
    {
        var cur = ctx.Settings.DimAlttz;
        Prompt = "DIMALTTZ (0–15, bit flags: 1=leading decimal, 2=trailing decimal, 4=leading ft-in, 8=trailing ft-in):";
        ctx.Msg("DIMALTTZ hiện tại: " + FormatDimAlttz(cur));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // text must not be null, because Trim is called on it directly.
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
            return CommandResult.Continue;

        if (!TryParseDimAlttz(trimmed, out var alttz))
        {
            ctx.Msg("DIMALTTZ: nhập số nguyên (0–15).");
            return CommandResult.Continue;
        }

        // 15 is the sum of all four flags (1+2+4+8), so every combination lies in 0–15 and
        // anything above needs a bit that does not exist.
        if (!IsValidDimAlttz(alttz))
        {
            ctx.Msg("DIMALTTZ: giá trị phải từ 0 đến 15.");
            return CommandResult.Continue;
        }

        // Stored as given, with no normalisation of the flag combination.
        ctx.Settings.DimAlttz = alttz;
        ctx.Msg("DIMALTTZ: " + FormatDimAlttz(alttz));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    // -----------------------------------------------------------------------
    // Pure helpers
    // -----------------------------------------------------------------------

    public static bool IsValidDimAlttz(int alttz) => alttz >= 0 && alttz <= 15;

    /// <summary>
    /// Tries invariant culture, then current culture. alttz is 0 when both fail.
    /// </summary>
    public static bool TryParseDimAlttz(string input, out int alttz)
    {
        alttz = 0;
        return int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out alttz)
            || int.TryParse(input, out alttz);
    }

    /// <summary>
    /// Only some values get a label. A combination such as 5 (1+4) or 12 (4+8) prints as the bare
    /// number.
    /// </summary>
    public static string FormatDimAlttz(int alttz) => alttz switch
    {
        0 => "0 (show all zeros)",
        1 => "1 (suppress leading decimal zeros)",
        2 => "2 (suppress trailing decimal zeros)",
        3 => "3 (leading + trailing decimal zeros)",
        4 => "4 (suppress leading ft-in zeros)",
        8 => "8 (suppress trailing ft-in zeros)",
        15 => "15 (all flags)",
        _ => alttz.ToString(CultureInfo.InvariantCulture),
    };
}
