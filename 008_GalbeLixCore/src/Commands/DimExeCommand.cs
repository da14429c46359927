/*
 * Handles the DIMEXE prompt for the extension-line overshoot. Start shows the effective value
 * taken from the document's dimension styles. OnText trims, parses and range-checks the typed
 * number, then writes it to both the document style and ctx.Settings before redrawing. Bad or
 * blank text keeps the prompt open, and Enter ends the command with nothing changed.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMEXE — dim_exe: extension vượt quá đường gióng (mm paper, 0.01 mm).
/// </summary>
public sealed class DimExeCommand : CadCommandBase
{
    /// <summary>Giá trị mặc định dim_exe 1.25 mm (Z06).</summary>
    public const double DefaultDimExeMm = 1.25;

    public override string Name => "DIMEXE";

    public override void Start(CommandContext ctx)
    {
        var current = ctx.Document.DimStyles.GetEffectiveExtLineExtendMm(125d);
        Prompt = "DIMEXE (độ dài extension line vượt dim line mm >= 0):";
        ctx.Msg("DIMEXE hiện tại: " + FormatDimExe(current) + " mm");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        // Blank text returns Continue so the prompt stays open; only OnEnter ends the command
        // without changing anything.
        if (string.IsNullOrEmpty(input)) return CommandResult.Continue;

        if (!TryParseDimExe(input, out var exeMm))
        {
            ctx.Msg("DIMEXE: nhập số không âm.");
            return CommandResult.Continue;
        }

        if (!IsValidDimExe(exeMm))
        {
            ctx.Msg("DIMEXE: độ dài extension phải >= 0 mm.");
            return CommandResult.Continue;
        }

        // Both stores are written, so the document style and the drafting settings hold the same
        // value after a successful entry.
        ctx.Document.DimStyles.DatDe("DIMEXE", exeMm);
        ctx.Settings.DimExe = exeMm;
        ctx.Msg("DIMEXE: " + FormatDimExe(exeMm) + " mm");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>
    /// NaN fails the comparison, so it is rejected along with negative values.
    /// </summary>
    public static bool IsValidDimExe(double exeMm) => exeMm >= 0;

    public static bool TryParseDimExe(string input, out double exeMm)
    {
        exeMm = 0;
        // Invariant culture is tried first, then the current culture. "1.5" parses invariantly.
        // "1,5" fails there because the Float style allows no thousands separator, but it can
        // parse under a culture that uses a comma as the decimal mark.
        return double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out exeMm)
               || double.TryParse(input, NumberStyles.Float, CultureInfo.CurrentCulture, out exeMm);
    }

    /// <summary>
    /// Shows up to four decimals with trailing zeros dropped: 1.25 gives "1.25" and 1.0 gives "1".
    /// </summary>
    public static string FormatDimExe(double exeMm) => exeMm.ToString("0.####", CultureInfo.InvariantCulture);
}
