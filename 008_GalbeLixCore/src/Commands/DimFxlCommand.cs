/*
 * Edits DIMFXL, the fixed extension-line length used when DIMFXLON is on. Start reports the value
 * stored in ctx.Settings. OnText parses a decimal number under the invariant culture and then the
 * current one, checks that it is finite and non-negative, and writes it back to the settings only.
 * Rejected input keeps the prompt open, and Enter completes with no change.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMFXL — dim_fxl: độ dài cố định extension line when dim_fxlon is on (mm paper, 0.01 mm).
/// </summary>
public sealed class DimFxlCommand : CadCommandBase
{
    /// <summary>Default fixed extension line length 1.0 mm.</summary>
    public const double DefaultDimFxlMm = 1.0;

    public override string Name => "DIMFXL";

    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.DimFxl;
        Prompt = "DIMFXL (độ dài cố định extension line mm >= 0):";
        ctx.Msg("DIMFXL hiện tại: " + FormatDimFxl(current) + " mm");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        // Blank text returns Continue, so only OnEnter ends the command without a new value.
        if (string.IsNullOrEmpty(input)) return CommandResult.Continue;

        if (!TryParseDimFxl(input, out var fxlMm))
        {
            ctx.Msg("DIMFXL: nhập số không âm.");
            return CommandResult.Continue;
        }

        if (!IsValidDimFxl(fxlMm))
        {
            ctx.Msg("DIMFXL: độ dài cố định extension phải >= 0 mm.");
            return CommandResult.Continue;
        }

        // The value goes to the drafting settings alone; the document's dimension styles are not
        // changed here.
        ctx.Settings.DimFxl = fxlMm;
        ctx.Msg("DIMFXL: " + FormatDimFxl(fxlMm) + " mm");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>
    /// The finite check runs first, so NaN and both infinities are rejected before the sign test; 0
    /// itself is allowed.
    /// </summary>
    public static bool IsValidDimFxl(double fxlMm) => double.IsFinite(fxlMm) && fxlMm >= 0;

    public static bool TryParseDimFxl(string input, out double fxlMm)
    {
        fxlMm = 0;
        // A culture that uses a comma as the decimal mark can still parse "1,5" through the
        // fallback after the invariant parse fails.
        return double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out fxlMm)
               || double.TryParse(input, NumberStyles.Float, CultureInfo.CurrentCulture, out fxlMm);
    }

    /// <summary>
    /// Up to four decimals: 1.0 prints as "1" and 1.23456 prints as "1.2346".
    /// </summary>
    public static string FormatDimFxl(double fxlMm) => fxlMm.ToString("0.####", CultureInfo.InvariantCulture);
}
