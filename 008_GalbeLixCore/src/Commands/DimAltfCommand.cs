using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMALTF — alternate-unit scale factor for the active GalbeLix dimension style.
/// Stored as a double (default 0.0393701).
/// </summary>
public sealed class DimAltfCommand : CadCommandBase
{
    public const double DefaultDimAltf = 0.0393701;

    public override string Name => "DIMALTF";

    public override void Start(CommandContext ctx)
    {
        // Shown through the four-decimal format, so the default 0.0393701 appears as 0.0394.
        var current = ctx.Settings.DimAltf;
        Prompt = "DIMALTF (hệ số scale đơn vị thay thế ≠ 0):";
        ctx.Msg("DIMALTF hiện tại: " + FormatDimAltf(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        if (input.Length == 0)
            return CommandResult.Continue;

        // NumberStyles.Float allows an exponent, so "3.937e-2" parses.
        if (!TryParseDimAltf(input, out var altf))
        {
            ctx.Msg("DIMALTF: nhập số hệ số scale (≠ 0).");
            return CommandResult.Continue;
        }

        // Only zero is rejected; NaN and infinities pass this check.
        if (!IsValidDimAltf(altf))
        {
            ctx.Msg("DIMALTF: hệ số scale phải ≠ 0.");
            return CommandResult.Continue;
        }

        // Stored at full precision; only the echo is rounded to four decimals.
        ctx.Settings.DimAltf = altf;
        ctx.Msg("DIMALTF: " + FormatDimAltf(altf));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    // -----------------------------------------------------------------------
    // Pure helpers
    // -----------------------------------------------------------------------

    /// <summary>Valid range: any non-zero double (negative scale allowed).</summary>
    public static bool IsValidDimAltf(double altf) => altf != 0.0;

    /// <summary>
    /// Parses a decimal number using invariant or current culture.
    /// </summary>
    public static bool TryParseDimAltf(string input, out double altf)
    {
        altf = 0.0;
        // Invariant first, so "0.5" always parses; a comma-decimal culture is tried only when that
        // fails.
        return double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out altf)
            || double.TryParse(input, NumberStyles.Float, CultureInfo.CurrentCulture, out altf);
    }

    /// <summary>Formats the scale for echo messages.</summary>
    public static string FormatDimAltf(double altf)
        => altf.ToString("0.####", CultureInfo.InvariantCulture);
}
