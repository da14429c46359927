/*
 * Reads and sets the upper tolerance value held in ctx.Settings.DimTp. Start reports the current
 * value. OnText parses a number, refuses negatives, stores the value, reports it and redraws.
 * OnEnter completes without a change.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMTP — upper tolerance. Prompts for dimension text tolerance (length, m).
/// </summary>
public sealed class DimTpCommand : CadCommandBase
{
    public const double DefaultDimTp = 0d;

    public override string Name => "DIMTP";

    public override void Start(CommandContext ctx)
    {
        double current = ctx.Settings.DimTp;
        Prompt = "DIMTP (dung sai cộng >= 0; 0 = không dung sai cộng):";
        ctx.Msg("DIMTP hiện tại: " + FormatDimTp(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = text.Trim();
        // Blank input answers Continue rather than Completed.
        if (string.IsNullOrEmpty(input))
        {
            return CommandResult.Continue;
        }

        // The invariant culture comes first, then the current culture. "0.02" always parses, and
        // "0,02" parses only where the comma is the decimal separator.
        if (!double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out double parsed)
            && !double.TryParse(input, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed))
        {
            ctx.Msg("DIMTP: nhập số dung sai cộng (>= 0).");
            return CommandResult.Continue;
        }

        // Zero is accepted and stored. Only negative values are refused, and the setting stays
        // unchanged.
        if (parsed < 0d)
        {
            ctx.Msg("DIMTP: dung sai cộng phải >= 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimTp = parsed;
        ctx.Msg("DIMTP: " + FormatDimTp(parsed));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return CommandResult.Completed;
    }

    /// <summary>
    /// Up to four decimals in invariant form, e.g. 0.00005 → "0.0001", 0.1 → "0.1".
    /// </summary>
    public static string FormatDimTp(double tp)
        => tp.ToString("0.####", CultureInfo.InvariantCulture);
}
