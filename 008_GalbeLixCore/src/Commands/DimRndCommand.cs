/*
 * Command that shows the current dimension rounding value and stores a new non-negative number
 * typed by the user into DraftingSettings.DimRnd, then redraws.
 */
using System.Globalization;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>Ghi <see cref="Drafting.DraftingSettings.DimRnd"/> (làm tròn giá trị kích thước trước khi vẽ).</summary>
public sealed class DimRndCommand : CadCommandBase
{
    public const double DefaultDimRnd = 0.0;

    public override string Name => "DIMRND";

    public override void Start(CommandContext ctx)
    {
        /* Real / AutoCAD: DIMRND có thể nhận giá trị decimal dương (làm tròn văn bản kích thước). */
        var cur = ctx.Settings.DimRnd;
        Prompt = "DIMRND (giá trị làm tròn kích thước >= 0; 0 = không làm tròn):";
        ctx.Msg("DIMRND hiện tại: " + FormatDimRnd(cur));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = text.Trim();
        // Blank or whitespace text keeps the prompt open without a message; OnEnter is what
        // completes without a change.
        if (string.IsNullOrEmpty(t))
        {
            return CommandResult.Continue;
        }

        // Invariant culture is tried first so "0.5" always works; a comma form like "0,5" only
        // parses if the current culture uses a comma decimal separator.
        if (!double.TryParse(
                t,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out var parsed)
            && !double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out parsed))
        {
            ctx.Msg("DIMRND: nhập số giá trị làm tròn (>= 0).");
            return CommandResult.Continue;
        }

        if (parsed < 0)
        {
            ctx.Msg("DIMRND: giá trị làm tròn phải >= 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimRnd = parsed;
        ctx.Msg("DIMRND: " + FormatDimRnd(parsed));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) =>
        CommandResult.Completed;

    /// <summary>
    /// Invariant, up to four decimals: 0.125 gives "0.125", 0.123456 gives "0.1235", 0 gives "0".
    /// </summary>
    public static string FormatDimRnd(double rnd) =>
        rnd.ToString("0.####", CultureInfo.InvariantCulture);
}
