/*
 * Command that reads 0, 1, ON or OFF, stores the result in DraftingSettings.DimSoxd and redraws.
 * OnText ignores blank text without a message, answers unparsable text with a hint listing the
 * accepted forms and parsed integers other than 0 or 1 with a range message; the command stays
 * open in each of those cases.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>Ghi <see cref="Drafting.DraftingSettings.DimSoxd"/> (0=off, 1=ẩn đường kích thước ngoài khi không vừa, AutoCAD DIMSOXD).</summary>
public sealed class DimSoxdCommand : CadCommandBase
{
    public const int DefaultDimSoxd = 0;

    public override string Name => "DIMSOXD";

    public override void Start(CommandContext ctx)
    {
        var cur = ctx.Settings.DimSoxd;
        Prompt = "DIMSOXD (0=off, 1=ẩn đường kích thước ngoài khi không vừa, ON/OFF):";
        ctx.Msg("DIMSOXD hiện tại: " + FormatDimSoxd(cur));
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
            ctx.Msg("DIMSOXD: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        if (!IsValidDimSoxd(value))
        {
            ctx.Msg("DIMSOXD: giá trị phải là 0 hoặc 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimSoxd = value;
        ctx.Msg("DIMSOXD: " + FormatDimSoxd(value));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool TryParseInput(string input, out int dimSoxd)
    {
        // Reset first so the out value is 0 on every false return.
        dimSoxd = 0;
        if (input.Length == 0)
        {
            return false;
        }

        // Case-insensitive ON and the digit 1 both give 1; OFF and 0 give 0.
        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            dimSoxd = 1;
            return true;
        }

        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            dimSoxd = 0;
            return true;
        }

        // Any remaining integer, e.g. "10", returns true with that number and is caught by
        // IsValidDimSoxd; non-numeric text returns false.
        return int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out dimSoxd) ||
               int.TryParse(input, out dimSoxd);
    }

    public static bool IsValidDimSoxd(int dimSoxd) => dimSoxd is 0 or 1;

    /// <summary>
    /// 0 and 1 get on/off labels; anything else prints as its number.
    /// </summary>
    public static string FormatDimSoxd(int dimSoxd) => dimSoxd switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => dimSoxd.ToString(CultureInfo.InvariantCulture),
    };
}
