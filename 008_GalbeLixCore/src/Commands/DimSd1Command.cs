/*
 * Command that toggles suppression of the first dimension line: input of 0, 1, ON or OFF is
 * parsed, checked to be 0 or 1 and written to DraftingSettings.DimSd1, after which the view is
 * redrawn. Blank input keeps the prompt waiting and Enter finishes without a change.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>Ghi <see cref="Drafting.DraftingSettings.DimSd1"/> (0=vẽ, 1=ẩn đường kích thước 1, AutoCAD DIMSD1).</summary>
public sealed class DimSd1Command : CadCommandBase
{
    public const int DefaultDimSd1 = 0;

    public override string Name => "DIMSD1";

    public override void Start(CommandContext ctx)
    {
        var cur = ctx.Settings.DimSd1;
        Prompt = "DIMSD1 (0=vẽ, 1=ẩn đường kích thước 1, ON/OFF):";
        ctx.Msg("DIMSD1 hiện tại: " + FormatDimSd1(cur));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = text.Trim();
        if (string.IsNullOrEmpty(t))
        {
            return CommandResult.Continue;
        }

        if (!TryParseInput(t, out var value))
        {
            ctx.Msg("DIMSD1: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        if (!IsValidDimSd1(value))
        {
            ctx.Msg("DIMSD1: giá trị phải là 0 hoặc 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimSd1 = value;
        ctx.Msg("DIMSD1: " + FormatDimSd1(value));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool TryParseInput(string input, out int dimSd1)
    {
        dimSd1 = 0;
        if (input.Length == 0)
        {
            return false;
        }

        // The literal words and digits are checked first; ON and OFF ignore letter case, so "on"
        // sets 1.
        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            dimSd1 = 1;
            return true;
        }

        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            dimSd1 = 0;
            return true;
        }

        // Any other integer still parses, e.g. "5" yields 5 and true, leaving OnText to refuse it
        // through IsValidDimSd1 with its own message.
        return int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out dimSd1) ||
               int.TryParse(input, out dimSd1);
    }

    public static bool IsValidDimSd1(int dimSd1) => dimSd1 is 0 or 1;

    /// <summary>
    /// 1 prints as "1 (suppress)"; unexpected stored values print as their plain invariant number.
    /// </summary>
    public static string FormatDimSd1(int dimSd1) => dimSd1 switch
    {
        0 => "0 (draw)",
        1 => "1 (suppress)",
        _ => dimSd1.ToString(CultureInfo.InvariantCulture),
    };
}
