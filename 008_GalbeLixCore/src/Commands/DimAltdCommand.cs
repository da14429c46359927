/*
 * Lets the user view or set DraftingSettings.DimAltd, an integer from 0 to 8. Trimmed input is
 * parsed, range-checked, stored and echoed, then a redraw follows. Blank input keeps the prompt
 * open, and Enter completes without a change.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMALTD — decimal places for alternate units (0–8).
/// </summary>
public sealed class DimAltdCommand : CadCommandBase
{
    /// <summary>
    /// Lies inside the 0–8 range that IsValidDimAltd enforces.
    /// </summary>
    public const int DefaultDimAltd = 3;

    public override string Name => "DIMALTD";

    public override void Start(CommandContext ctx)
    {
        var cur = ctx.Settings.DimAltd;
        Prompt = "DIMALTD (số chữ số thập phân đơn vị thay thế 0–8):";
        ctx.Msg("DIMALTD hiện tại: " + FormatDimAltd(cur));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // text must not be null, because Trim is called on it directly.
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
            return CommandResult.Continue;

        // Non-numeric input and out-of-range numbers get separate messages, and both return
        // Continue.
        if (!TryParseDimAltd(trimmed, out var altd))
        {
            ctx.Msg("DIMALTD: nhập số nguyên (0–8).");
            return CommandResult.Continue;
        }

        if (!IsValidDimAltd(altd))
        {
            ctx.Msg("DIMALTD: giá trị phải từ 0 đến 8.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimAltd = altd;
        ctx.Msg("DIMALTD: " + FormatDimAltd(altd));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    // -----------------------------------------------------------------------
    // Pure helpers
    // -----------------------------------------------------------------------

    public static bool IsValidDimAltd(int altd) => altd >= 0 && altd <= 8;

    /// <summary>
    /// Tries invariant culture first, then current culture. altd is 0 when both fail, and "2.5"
    /// fails because only integer forms are allowed.
    /// </summary>
    public static bool TryParseDimAltd(string input, out int altd)
    {
        altd = 0;
        return int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out altd)
            || int.TryParse(input, out altd);
    }

    /// <summary>
    /// Echoes the number with invariant digits.
    /// </summary>
    public static string FormatDimAltd(int altd)
        => altd.ToString(CultureInfo.InvariantCulture);
}
