/*
 * Toggles DIMFXLON, the switch that makes extension lines use the fixed DIMFXL length. OnText
 * accepts ON/OFF words or digits through TryParseInput, then checks the result is 0 or 1 before
 * storing it in ctx.Settings and redrawing. Parsing and validation are separate steps, so a number
 * that parses but is not 0 or 1 gets its own message. Enter completes without a change.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMFXLON — dim_fxlon: bật/tắt extension line cố định độ dài (DIMFXL).
/// </summary>
public sealed class DimFxlonCommand : CadCommandBase
{
    /// <summary>Default 0 (off).</summary>
    public const int DefaultDimFxlon = 0;

    public override string Name => "DIMFXLON";

    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.DimFxlon;
        Prompt = "DIMFXLON (0=off, 1=on — bật chiều dài extension cố định DIMFXL, ON/OFF):";
        ctx.Msg("DIMFXLON hiện tại: " + FormatDimFxlon(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        // Blank text keeps the prompt open; Enter is the way to finish without editing.
        if (string.IsNullOrEmpty(input)) return CommandResult.Continue;

        if (!TryParseInput(input, out var dimFxlon))
        {
            ctx.Msg("DIMFXLON: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        // Other integers that parse, such as "2" or "-1", fail here with the 0-or-1 message rather
        // than the syntax message.
        if (!IsValidDimFxlon(dimFxlon))
        {
            ctx.Msg("DIMFXLON: giá trị phải là 0 hoặc 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimFxlon = dimFxlon;
        ctx.Msg("DIMFXLON: " + FormatDimFxlon(dimFxlon));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>
    /// Word forms are matched case-insensitively: "on", "On" and "ON" all give 1. Any other text
    /// falls through to a general integer parse. For example, "01" parses to 1 and passes, while
    /// "5" parses to 5 and is left for IsValidDimFxlon to reject.
    /// </summary>
    public static bool TryParseInput(string input, out int dimFxlon)
    {
        dimFxlon = 0;
        // OnText already trims and skips blank input, but this method is public, so it guards
        // empty strings itself.
        if (input.Length == 0) return false;
        // Only the exact digit strings are matched here; forms like "+1" reach the integer parse
        // below.
        if (input.Equals("ON", System.StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            dimFxlon = 1;
            return true;
        }
        if (input.Equals("OFF", System.StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            dimFxlon = 0;
            return true;
        }
        // Invariant parse first, then the current culture with the default integer style.
        return int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out dimFxlon)
               || int.TryParse(input, out dimFxlon);
    }

    public static bool IsValidDimFxlon(int dimFxlon) => dimFxlon is 0 or 1;

    /// <summary>
    /// An out-of-range value prints as the bare number, for example 7 gives "7".
    /// </summary>
    public static string FormatDimFxlon(int dimFxlon) => dimFxlon switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => dimFxlon.ToString(CultureInfo.InvariantCulture),
    };
}
