/*
 * Sets the DIMTVP vertical text offset in ctx.Settings.DimTvp. Negative values and zero are both
 * valid. Start reports the stored value. OnText parses a number, rejects non-finite results,
 * stores the value and redraws. OnEnter completes without a change.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMTVP — số thực tương đối: offset dọc chữ so với dim line (text above/below). Có thể âm hoặc 0.
/// </summary>
public sealed class DimTvpCommand : CadCommandBase
{
    public const double DefaultDimTvp = 0d;

    public override string Name => "DIMTVP";

    public override void Start(CommandContext ctx)
    {
        double current = ctx.Settings.DimTvp;
        Prompt = "DIMTVP (offset dọc chữ kích thước tương đối dim line):";
        ctx.Msg("DIMTVP hiện tại: " + FormatDimTvp(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = text.Trim();
        // Blank input answers Continue rather than Completed.
        if (string.IsNullOrEmpty(input))
        {
            return CommandResult.Continue;
        }

        if (!TryParseDimTvp(input, out double parsed))
        {
            ctx.Msg("DIMTVP: nhập số (offset dọc tương đối).");
            return CommandResult.Continue;
        }

        // A separate finiteness check is needed because double.TryParse succeeds on "NaN" or
        // values beyond double range. The sign is not checked.
        if (!IsValidDimTvp(parsed))
        {
            ctx.Msg("DIMTVP: giá trị phải là số hữu hạn.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimTvp = parsed;
        ctx.Msg("DIMTVP: " + FormatDimTvp(parsed));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => CommandResult.Completed;

    /// <summary>
    /// True for any finite number, including negatives and zero.
    /// </summary>
    public static bool IsValidDimTvp(double dimTvp) => double.IsFinite(dimTvp);

    /// <summary>
    /// Invariant culture first, then the current culture, so "-0,5" parses only where the comma is
    /// the decimal separator.
    /// </summary>
    public static bool TryParseDimTvp(string input, out double dimTvp)
    {
        return double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out dimTvp)
            || double.TryParse(input, NumberStyles.Float, CultureInfo.CurrentCulture, out dimTvp);
    }

    /// <summary>
    /// Up to four decimals, e.g. -0.70001 → "-0.7".
    /// </summary>
    public static string FormatDimTvp(double dimTvp)
        => dimTvp.ToString("0.####", CultureInfo.InvariantCulture);
}
