/*
 * Sets the dimension text height in millimetres. The value is written as a DIMTXT entry on the
 * document's dim styles and also to ctx.Settings.DimTxt. Start shows the effective height reported
 * by the dim styles and marks the prompt as numeric. OnText parses, requires a finite value above
 * zero, writes both places and redraws.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMTXT (AutoCAD) — chiều cao chữ kích thước ở đơn vị bản vẽ đang dùng (ở đây V.Đơn = mm), preview / export.
/// </summary>
public sealed class DimTxtCommand : CadCommandBase
{
    public const double DefaultDimTxtMm = 2.5;

    public override string Name => "DIMTXT";

    public override void Start(CommandContext ctx)
    {
        // The current value shown comes from the dim styles' effective height, not from
        // Settings.DimTxt.
        double current = ctx.Document.DimStyles.GetEffectiveTextHeightMm(250);
        ExpectsNumericText = true;
        Prompt = "DIMTXT — chiều cao chữ kích thước (mm), giá trị mới <" + FormatDimTxt(current) + ">:";
        ctx.Msg("DIMTXT hiện tại: " + FormatDimTxt(current) + " mm");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = text.Trim();
        // Blank input answers Continue rather than Completed.
        if (string.IsNullOrEmpty(input))
        {
            return CommandResult.Continue;
        }

        // Invariant culture first, then the current culture. E.g. "3,5" becomes 3.5 only where the
        // comma is the decimal separator.
        if (!double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out double mm)
            && !double.TryParse(input, NumberStyles.Float, CultureInfo.CurrentCulture, out mm))
        {
            ctx.Msg("DIMTXT: nhập số chiều cao chữ (> 0 mm).");
            return CommandResult.Continue;
        }

        // NaN is checked explicitly because "mm <= 0" is false for NaN. Infinity is refused too,
        // so only finite positive heights pass.
        if (mm <= 0d || double.IsNaN(mm) || double.IsInfinity(mm))
        {
            ctx.Msg("DIMTXT: chiều cao chữ phải > 0 mm.");
            return CommandResult.Continue;
        }

        // The style entry is written before Settings, and both receive the same value.
        ctx.Document.DimStyles.DatDe("DIMTXT", mm);
        ctx.Settings.DimTxt = mm;
        ctx.Msg("DIMTXT: " + FormatDimTxt(mm) + " mm");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => CommandResult.Completed;

    /// <summary>
    /// Up to four decimals in invariant form, e.g. 2.5 → "2.5".
    /// </summary>
    public static string FormatDimTxt(double txtMm)
        => txtMm.ToString("0.####", CultureInfo.InvariantCulture);
}
