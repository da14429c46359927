/*
 * Stores the DIMTOFL flag (0 or 1) only in ctx.Settings.DimTofl and writes nothing to the
 * document's dim styles. Start reports the current setting. OnText parses ON/OFF or an integer,
 * checks that the value is 0 or 1, stores it, reports it and redraws.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMTOFL — lưu giá trị DIMTOFL (0/1). Thực tế đường kích thước giữa hai đường gióng luôn vẽ ở preview render.
/// </summary>
public sealed class DimToflCommand : CadCommandBase
{
    public const int DefaultDimTofl = 1;

    public override string Name => "DIMTOFL";

    public override void Start(CommandContext ctx)
    {
        int current = ctx.Settings.DimTofl;
        Prompt = "DIMTOFL (0=off, 1=luôn vẽ đường kích thước giữa đường gióng, ON/OFF):";
        ctx.Msg("DIMTOFL hiện tại: " + FormatDimTofl(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = text.Trim();
        // Blank input answers Continue rather than Completed. Only OnEnter ends the command
        // without a value.
        if (string.IsNullOrEmpty(input))
        {
            return CommandResult.Continue;
        }

        // Parsing and range are checked apart. "7" parses, then fails IsValidDimTofl and gets the
        // 0-or-1 message.
        if (!TryParseInput(input, out int parsed))
        {
            ctx.Msg("DIMTOFL: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        if (!IsValidDimTofl(parsed))
        {
            ctx.Msg("DIMTOFL: giá trị phải là 0 hoặc 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimTofl = parsed;
        ctx.Msg("DIMTOFL: " + FormatDimTofl(parsed));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => CommandResult.Completed;

    /// <summary>
    /// Accepts ON/OFF in any letter case and the exact strings "1" and "0". Anything else falls
    /// back to integer parsing, so "01" yields 1. When false is returned, dimTofl is 0.
    /// </summary>
    public static bool TryParseInput(string input, out int dimTofl)
    {
        dimTofl = 0;
        // Guards direct callers, since OnText already drops empty input.
        if (input.Length == 0)
        {
            return false;
        }

        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            dimTofl = 1;
            return true;
        }

        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            dimTofl = 0;
            return true;
        }

        return int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out dimTofl)
            || int.TryParse(input, out dimTofl);
    }

    public static bool IsValidDimTofl(int dimTofl) => dimTofl is 0 or 1;

    /// <summary>
    /// Any value other than 0 or 1 is shown as the bare number.
    /// </summary>
    public static string FormatDimTofl(int dimTofl) => dimTofl switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => dimTofl.ToString(CultureInfo.InvariantCulture),
    };
}
