/*
 * Edits DIMGAP, the clearance around dimension text. Start prints the value from ctx.Settings.
 * OnText parses a decimal under the invariant culture and then the current culture, rejects values
 * below zero, and stores the result in the settings only before redrawing. Failed input keeps the
 * prompt open.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMGAP — dim_gap: clearance khi text nằm ngoài dimension line hoặc dim line không cắt text (mm paper, 0.01 mm).
/// </summary>
public sealed class DimGapCommand : CadCommandBase
{
    /// <summary>Giá trị mặc định dim_gap 0.625 mm (Z13).</summary>
    public const double DefaultDimGapMm = 0.625;

    public override string Name => "DIMGAP";

    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.DimGap;
        Prompt = "DIMGAP (khoảng cách dimension line gap mm >= 0):";
        ctx.Msg("DIMGAP hiện tại: " + FormatDimGap(current) + " mm");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        if (string.IsNullOrEmpty(input)) return CommandResult.Continue;

        // The parse and the sign check are written inline here rather than through separate
        // helpers.
        if (!double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out var gapMm)
            && !double.TryParse(input, NumberStyles.Float, CultureInfo.CurrentCulture, out gapMm))
        {
            ctx.Msg("DIMGAP: nhập số khoảng cách gap (>= 0 mm).");
            return CommandResult.Continue;
        }

        // Only values below zero are rejected, so 0 is accepted as no gap.
        if (gapMm < 0)
        {
            ctx.Msg("DIMGAP: khoảng cách gap phải >= 0 mm.");
            return CommandResult.Continue;
        }

        // Only the drafting settings change; the document's dimension styles are left as they are.
        ctx.Settings.DimGap = gapMm;
        ctx.Msg("DIMGAP: " + FormatDimGap(gapMm) + " mm");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>
    /// Four decimals with trailing zeros dropped: 0.625 gives "0.625" and 2 gives "2".
    /// </summary>
    public static string FormatDimGap(double gapMm) => gapMm.ToString("0.####", CultureInfo.InvariantCulture);
}
