/*
 * Edits DIMJOGANG, the angle of the transverse segment in a jogged radius dimension. Start prints
 * the value from ctx.Settings. OnText parses a decimal in degrees, requires it to be finite and
 * strictly between 0 and 180, and stores it in the settings only before redrawing. Rejected input
 * keeps the prompt open, and Enter ends the command without a change.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMJOGANG — dim_jogang: góc đoạn ngang của jog radius dimension (độ).
/// </summary>
public sealed class DimJogangCommand : CadCommandBase
{
    /// <summary>Giá trị mặc định dim_jogang 45° (Z09).</summary>
    public const double DefaultDimJogang = 45.0;

    public override string Name => "DIMJOGANG";

    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.DimJogang;
        Prompt = "DIMJOGANG (góc đoạn ngang dim radius jog, độ; 0 < góc < 180):";
        ctx.Msg("DIMJOGANG hiện tại: " + FormatDimJogang(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        // Blank text keeps the prompt; OnEnter is what completes with no change.
        if (string.IsNullOrEmpty(input)) return CommandResult.Continue;

        if (!TryParseDimJogang(input, out var dimJogang))
        {
            ctx.Msg("DIMJOGANG: nhập số góc (độ; 0 < góc < 180).");
            return CommandResult.Continue;
        }

        // Parsing and range checks are separate, so "abc" and "180" get different messages.
        if (!IsValidDimJogang(dimJogang))
        {
            ctx.Msg("DIMJOGANG: giá trị phải là số hữu hạn trong (0, 180).");
            return CommandResult.Continue;
        }

        // Only the drafting settings hold this angle; no document style is written.
        ctx.Settings.DimJogang = dimJogang;
        ctx.Msg("DIMJOGANG: " + FormatDimJogang(dimJogang));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>
    /// Open interval: 45 and 179.9 pass, while 0, 180, NaN and infinities fail.
    /// </summary>
    public static bool IsValidDimJogang(double dimJogang)
        => double.IsFinite(dimJogang) && dimJogang > 0 && dimJogang < 180;

    /// <summary>
    /// Invariant culture first, so "45.5" works everywhere; the current culture is the fallback,
    /// for example "45,5" under a comma-decimal culture.
    /// </summary>
    public static bool TryParseDimJogang(string input, out double dimJogang)
        => double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out dimJogang)
           || double.TryParse(input, NumberStyles.Float, CultureInfo.CurrentCulture, out dimJogang);

    /// <summary>
    /// Up to four decimals: 45 prints as "45" and 22.5 prints as "22.5".
    /// </summary>
    public static string FormatDimJogang(double dimJogang)
        => dimJogang.ToString("0.####", CultureInfo.InvariantCulture);
}
