/*
 * Handles the DIMEXO prompt for the gap between the measured point and the start of the extension
 * line. Start reads the effective gap from the document's dimension styles, flags the command as
 * expecting numeric text, and shows the current value as the bracketed default. OnText parses and
 * validates the input, then stores it in the document style and in ctx.Settings and redraws.
 * Rejected input keeps the prompt open.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMEXO — dim_exo: hở đường gióng (extension line) tới định kích thước (mm paper, 0.01 mm).
/// </summary>
public sealed class DimExoCommand : CadCommandBase
{
    /// <summary>Giá trị mặc định dim_exo 0.625 mm (Z07).</summary>
    public const double DefaultDimExoMm = 0.625;

    public override string Name => "DIMEXO";

    public override void Start(CommandContext ctx)
    {
        var current = ctx.Document.DimStyles.GetEffectiveExtLineOffsetMm(62.5);
        // Marks the text input as numeric before the prompt is shown.
        ExpectsNumericText = true;
        Prompt = "DIMEXO — hở đường gióng tới điểm đo (mm), giá trị mới <" + FormatDimExo(current) + ">:";
        ctx.Msg("DIMEXO hiện tại: " + FormatDimExo(current) + " mm");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        // Blank text returns Continue, so the command stays open rather than completing.
        if (string.IsNullOrEmpty(input)) return CommandResult.Continue;

        if (!TryParseDimExo(input, out var exoMm))
        {
            ctx.Msg("DIMEXO: nhập số không âm.");
            return CommandResult.Continue;
        }

        if (!IsValidDimExo(exoMm))
        {
            ctx.Msg("DIMEXO: khoảng hở đường gióng phải >= 0 mm.");
            return CommandResult.Continue;
        }

        // The document style and the drafting settings are both updated, so each reads back the
        // new gap.
        ctx.Document.DimStyles.DatDe("DIMEXO", exoMm);
        ctx.Settings.DimExo = exoMm;
        ctx.Msg("DIMEXO: " + FormatDimExo(exoMm) + " mm");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>
    /// Rejects negatives, NaN and either infinity. Of the three checks, the last two are what keep
    /// non-finite parses such as "Infinity" out of the settings.
    /// </summary>
    public static bool IsValidDimExo(double exoMm) => exoMm >= 0 && !double.IsNaN(exoMm) && !double.IsInfinity(exoMm);

    public static bool TryParseDimExo(string input, out double exoMm)
    {
        exoMm = 0;
        return double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out exoMm)
               || double.TryParse(input, NumberStyles.Float, CultureInfo.CurrentCulture, out exoMm);
    }

    /// <summary>
    /// Four decimals at most, so 0.625 prints as "0.625" and 0.62500001 prints as "0.625".
    /// </summary>
    public static string FormatDimExo(double exoMm) => exoMm.ToString("0.####", CultureInfo.InvariantCulture);
}
