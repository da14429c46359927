/*
 * Edits the DIMFRAC setting, which picks how stacked fractions are laid out. Start prints the
 * current value with its label. OnText parses an integer, checks that it lies between 0 and 2, and
 * stores it only in ctx.Settings; no document style is touched. Input that fails to parse and
 * input that is out of range give different messages, and both keep the prompt open.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMFRAC — fractional-stack orientation for MTEXT stacks
/// (0 = Horizontal, 1 = Diagonal, 2 = Not stacked).
/// </summary>
public sealed class DimFracCommand : CadCommandBase
{
    /// <summary>Default value 0 (Horizontal).</summary>
    public const int DefaultDimFrac = 0;

    public override string Name => "DIMFRAC";

    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.DimFrac;
        Prompt = "DIMFRAC (0=Horizontal, 1=Diagonal, 2=Not stacked):";
        ctx.Msg("DIMFRAC hiện tại: " + FormatDimFrac(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        // Blank text keeps the prompt open; Enter is what ends the command without a change.
        if (string.IsNullOrEmpty(input)) return CommandResult.Continue;

        // Decimal text such as "1.5" fails the integer parse, so it gets the integer message, not
        // the range message.
        if (!TryParseDimFrac(input, out var parsed))
        {
            ctx.Msg("DIMFRAC: nhập số nguyên (0–2).");
            return CommandResult.Continue;
        }
        // A number that parses but is outside 0..2, such as 3, is reported here with the range
        // message.
        if (!IsValidDimFrac(parsed))
        {
            ctx.Msg("DIMFRAC: giá trị phải từ 0 đến 2.");
            return CommandResult.Continue;
        }

        // Only the drafting settings hold this value; the document's dimension styles are not
        // written.
        ctx.Settings.DimFrac = parsed;
        ctx.Msg("DIMFRAC: " + FormatDimFrac(parsed));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>
    /// Inclusive bounds: 0, 1 and 2 pass; -1 and 3 fail.
    /// </summary>
    public static bool IsValidDimFrac(int dimFrac) => dimFrac >= 0 && dimFrac <= 2;

    public static bool TryParseDimFrac(string input, out int dimFrac)
    {
        dimFrac = 0;
        // The invariant parse runs first; the fallback uses the current culture with the default
        // integer style.
        return int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out dimFrac)
               || int.TryParse(input, out dimFrac);
    }

    /// <summary>Formats the DIMFRAC value with its orientation label.</summary>
    public static string FormatDimFrac(int dimFrac) => dimFrac switch
    {
        0 => "0 (Horizontal)",
        1 => "1 (Diagonal)",
        2 => "2 (Not stacked)",
        _ => dimFrac.ToString(CultureInfo.InvariantCulture),
    };
}
