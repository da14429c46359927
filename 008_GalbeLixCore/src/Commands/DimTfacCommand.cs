using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMTFAC: hệ số tỷ lệ cho chữ dung sai (<c>DIMTFAC</c>, system variable dimension).
/// Lưu trong <see cref="GalbeLix.Core.Drafting.DraftingSettings.DimTfac"/>; số thực &gt; 0.
/// Giá trị &lt; 1 giảm chiều cao chữ dung sai so với chữ kích thước, &gt; 1 thì tăng.
/// </summary>
public sealed class DimTfacCommand : CadCommandBase
{
    /// <summary>
    /// Used only as a reference default; Start reads the current value from settings.
    /// </summary>
    public const double DefaultDimTfac = 1.0;

    public override string Name => "DIMTFAC";

    public override void Start(CommandContext ctx)
    {
        double current = ctx.Settings.DimTfac;
        Prompt = "DIMTFAC (hệ số scale dung sai so với chiều cao chữ kích thước > 0):";
        ctx.Msg($"DIMTFAC hiện tại: {FormatDimTfac(current)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = text.Trim();
        if (t.Length == 0)
            return CommandResult.Continue;

        // A zero, negative or non-finite value that parses falls through to IsValidDimTfac so it
        // gets its own message.
        if (!TryParseDimTfac(t, out double value))
        {
            ctx.Msg("DIMTFAC: nhập số hệ số scale (> 0).");
            return CommandResult.Continue;
        }

        if (!IsValidDimTfac(value))
        {
            ctx.Msg("DIMTFAC: hệ số scale phải là số hữu hạn > 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimTfac = value;
        ctx.Msg($"DIMTFAC: {FormatDimTfac(value)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>
    /// NaN and infinities fail the finite check, and zero or negative values are rejected.
    /// </summary>
    public static bool IsValidDimTfac(double tfac) => double.IsFinite(tfac) && tfac > 0;

    public static bool TryParseDimTfac(string input, out double tfac)
    {
        tfac = 0;
        // NumberStyles.Float allows exponents, so "1e-1" parses as 0.1.
        return double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out tfac)
               || double.TryParse(input, NumberStyles.Float, CultureInfo.CurrentCulture, out tfac);
    }

    /// <summary>
    /// Formats with up to four decimals, e.g. 0.66666 becomes "0.6667".
    /// </summary>
    public static string FormatDimTfac(double tfac) =>
        tfac.ToString("0.####", CultureInfo.InvariantCulture);
}
