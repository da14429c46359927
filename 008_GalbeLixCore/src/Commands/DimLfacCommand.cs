/*
 * Sets the DIMLFAC measurement factor. Start shows the effective scale from the document dimension
 * styles, falling back to 1.0. OnText parses the input with the invariant culture and then the
 * current culture, and rejects zero, NaN and infinity. A valid factor is always stored in
 * settings, but only a positive one is also written into the dimension styles. A negative one is
 * only reported.
 */
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// AutoCAD-style <c>DIMLFAC</c> scalar expression.
/// </summary>
public sealed class DimLfacCommand : CadCommandBase
{
    public override string Name => "DIMLFAC";

    /// <summary>Default AutoCAD value.</summary>
    public const double DefaultDimLfac = 1.0;

    public override void Start(CommandContext ctx)
    {
        double current = ctx.Document.DimStyles.GetEffectiveMeasurementScale(DefaultDimLfac);
        ExpectsNumericText = true;
        Prompt = "DIMLFAC — hệ số nhân trị số đo, giá trị mới <" + FormatDimLfac(current) + ">:";
        ctx.Msg("DIMLFAC hiện tại: " + FormatDimLfac(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = text.Trim();
        // Blank input leaves the prompt open instead of ending the command.
        if (string.IsNullOrEmpty(t))
            return CommandResult.Continue;

        if (!TryParseDimLfac(t, out double lfac))
        {
            ctx.Msg("DIMLFAC: nhập số hệ số nhân trị số đo (≠ 0).");
            return CommandResult.Continue;
        }

        if (!IsValidDimLfac(lfac))
        {
            ctx.Msg("DIMLFAC: hệ số phải ≠ 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimLfac = lfac;
        // For example, "-2" sets Settings.DimLfac to -2 but leaves DimStyles unchanged.
        bool paperNegative = !(lfac > 0);
        if (!paperNegative)
        {
            ctx.Document.DimStyles.DatDe("DIMLFAC", lfac);
            ctx.Msg("DIMLFAC: " + FormatDimLfac(lfac));
        }
        else
        {
            ctx.Msg("DIMLFAC: " + FormatDimLfac(lfac) + " — hệ số âm chỉ dành cho khung nhìn trên giấy, kích thước trong mô hình không áp.");
        }

        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return CommandResult.Completed;
    }

    public static bool IsValidDimLfac(double lfac)
    {
        return lfac != 0 && !double.IsNaN(lfac) && !double.IsInfinity(lfac);
    }

    public static bool TryParseDimLfac(string input, out double lfac)
    {
        lfac = 0;
        if (double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out lfac))
            return true;
        return double.TryParse(input, NumberStyles.Float, CultureInfo.CurrentCulture, out lfac);
    }

    public static string FormatDimLfac(double lfac)
    {
        // The value is shown with up to four decimals and no trailing zeros, so 1.23456 becomes
        // "1.2346" and 2 becomes "2".
        return lfac.ToString("0.####", CultureInfo.InvariantCulture);
    }
}
