/*
 * Sets the `DIMDLE` value stored in `ctx.Settings`. `Start` shows the current value, and each
 * typed line is trimmed, parsed and validated. A valid value is stored, followed by a redraw and
 * completion, while invalid input only prints a message and keeps waiting.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// R6: DIMDLE option UI-only trên DraftingSettings.
/// </summary>
public sealed class DimDleCommand : CadCommandBase
{
    public override string Name => "DIMDLE";

    /// <summary>AutoCAD mặc định DIMDLE = 0.</summary>
    public const double DefaultDimDle = 0.0;

    public override void Start(CommandContext ctx)
    {
        var cur = ctx.Settings.DimDle;
        Prompt = "DIMDLE (độ dài dim line vượt extension line mm >= 0; oblique/arch tick):";
        ctx.Msg("DIMDLE hiện tại: " + FormatDimDle(cur));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        // Blank input neither errors nor completes; the prompt simply stays.
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        if (!TryParseDimDle(trimmed, out var dle))
        {
            ctx.Msg(Name + ": nhập số không âm (>= 0).");
            return CommandResult.Continue;
        }

        // Parsing can succeed for values such as NaN or infinity, so range checking is a separate
        // step.
        if (!IsValidDimDle(dle))
        {
            ctx.Msg(Name + ": giá trị phải là số hữu hạn >= 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimDle = dle;
        ctx.Msg($"{Name}: {FormatDimDle(dle)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Enter finishes without touching the stored value.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>
    /// Zero is allowed; NaN, infinities and negatives are rejected.
    /// </summary>
    public static bool IsValidDimDle(double dle) => double.IsFinite(dle) && dle >= 0.0;

    /// <summary>
    /// Invariant culture is tried first so "1.5" always parses; the current-culture fallback
    /// accepts input such as "1,5" under a comma-decimal culture.
    /// </summary>
    public static bool TryParseDimDle(string input, out double dle) =>
        double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out dle)
        || double.TryParse(input, NumberStyles.Float, CultureInfo.CurrentCulture, out dle);

    /// <summary>
    /// Up to four decimals with trailing zeros dropped, e.g. 1.23456 shows "1.2346" and 2 shows
    /// "2".
    /// </summary>
    public static string FormatDimDle(double dle) =>
        dle.ToString("0.####", CultureInfo.InvariantCulture);
}
