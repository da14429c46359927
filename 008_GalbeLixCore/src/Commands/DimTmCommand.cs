/*
 * Reads and sets the lower tolerance value held in ctx.Settings.DimTm. Start shows the current
 * value and sets the prompt. OnText parses a number, rejects negatives, stores the value, reports
 * it and asks for a redraw. OnEnter completes without changing anything.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMTM — lower tolerance. Prompts for dimension text tolerance (length, m).
/// </summary>
public sealed class DimTmCommand : CadCommandBase
{
    public const double DefaultDimTm = 0d;

    public override string Name => "DIMTM";

    public override void Start(CommandContext ctx)
    {
        double current = ctx.Settings.DimTm;
        Prompt = "DIMTM (dung sai kích thước trừ >= 0; 0 = không dung sai trừ):";
        ctx.Msg("DIMTM hiện tại: " + FormatDimTm(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = text.Trim();
        // Blank input answers Continue, as bad input does, rather than Completed.
        if (string.IsNullOrEmpty(input))
        {
            return CommandResult.Continue;
        }

        // The invariant culture is tried first and the current culture second. So "2.5" always
        // parses, and "2,5" also parses where the comma is the decimal separator.
        if (!double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
            && !double.TryParse(input, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed))
        {
            ctx.Msg("DIMTM: nhập số dung sai trừ (>= 0).");
            return CommandResult.Continue;
        }

        // Zero is stored as a valid value. Only values below zero are refused, and they leave the
        // setting unchanged.
        if (parsed < 0d)
        {
            ctx.Msg("DIMTM: dung sai trừ phải >= 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimTm = parsed;
        ctx.Msg("DIMTM: " + FormatDimTm(parsed));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return CommandResult.Completed;
    }

    /// <summary>
    /// Shows up to four decimals in invariant form, e.g. 0.123456 → "0.1235", 0.05 → "0.05", 2 →
    /// "2".
    /// </summary>
    public static string FormatDimTm(double tm)
        => tm.ToString("0.####", CultureInfo.InvariantCulture);
}
