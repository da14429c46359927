/*
 * Sets either the point-snap aperture in pixels or the polar angle increment from a single prompt.
 * OnText tries the POLAR form first and stores a positive angle in PolarIncrementDeg. Otherwise,
 * an integer from 1 to 50 goes into SnapApertureMm. Any other text reprints the usage and keeps
 * the prompt open, and Enter completes with nothing changed.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// APERTURE — bán kính bắt điểm (pixel).
/// </summary>
public sealed class ApertureCommand : CadCommandBase
{
    public override string Name => "APERTURE";

    public override void Start(CommandContext ctx)
    {
        var s = ctx.Settings;
        Prompt =
            $"Bán kính bắt điểm (pixel, {1}–{50}) " +
            $"hoặc POLAR <độ> [{s.SnapApertureMm:0}]:";
        // The :0 format rounds both values to whole numbers for display.
        ctx.Msg($"APERTURE: {s.SnapApertureMm:0} px  PolarInc={s.PolarIncrementDeg:0}°");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        // This is checked first. Text without a POLAR or P prefix returns false here and falls
        // through to the pixel parse.
        if (TryParsePolar(trimmed, out var polarDeg))
        {
            // Zero and negative angles are refused while the prompt stays open.
            if (polarDeg <= 0)
            {
                ctx.Msg("APERTURE: POLAR phải > 0°.");
                return CommandResult.Continue;
            }

            ctx.Settings.PolarIncrementDeg = polarDeg;
            ctx.Msg($"PolarInc={polarDeg:0}°");
            return CommandResult.Completed;
        }

        // Only invariant integers are accepted here, so "10.5" fails and gets the usage message.
        if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out var px))
        {
            if (px < 1 || px > 50)
            {
                ctx.Msg($"APERTURE: phải từ {1} tới {50} pixel.");
                return CommandResult.Continue;
            }

            ctx.Settings.SnapApertureMm = px;
            ctx.Msg($"APERTURE: {px} px");
            return CommandResult.Completed;
        }

        ctx.Msg(
            $"APERTURE: gõ số nguyên {1}–{50} (pixel) hoặc POLAR <độ>.");
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return CommandResult.Completed;
    }

    /// <summary>
    /// Accepts "POLAR 15", "POLAR=15", "P 15" and "P=15", each giving 15. A P followed directly by
    /// a digit, such as "P5", is not treated as a prefix and returns false. A prefix with no number
    /// after it, such as "POLAR" alone, also returns false.
    /// </summary>
    public static bool TryParsePolar(string input, out double deg)
    {
        deg = 0;
        input = input.Trim();
        if (input.Length == 0)
            return false;

        string rest;
        if (input.StartsWith("POLAR", StringComparison.OrdinalIgnoreCase))
            rest = input[5..].TrimStart();
        else if (input.Length > 1 && input.StartsWith("P", StringComparison.OrdinalIgnoreCase) && !char.IsDigit(input[1]))
            rest = input[1..].TrimStart();
        else
            return false;

        // An optional equals sign between the prefix and the number is skipped, along with any
        // spaces after it.
        if (rest.StartsWith('='))
            rest = rest[1..].TrimStart();

        return double.TryParse(rest, NumberStyles.Float, CultureInfo.InvariantCulture, out deg)
            || double.TryParse(rest, NumberStyles.Float, CultureInfo.CurrentCulture, out deg);
    }
}
