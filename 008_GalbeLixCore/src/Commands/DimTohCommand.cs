/*
 * Sets the DIMTOH flag (0 or 1) both in ctx.Settings.DimToh and as a DIMTOH entry on the
 * document's dim styles via DatDe. Start reports the settings value. OnText parses ON/OFF or an
 * integer, keeps only 0 or 1, writes both places and redraws. No undo step is recorded.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMTOH — giá trị 0/1, lưu vào cài đặt và ghi đè kiểu kích thước hiện hành.
/// </summary>
public sealed class DimTohCommand : CadCommandBase
{
    public const int DefaultDimToh = 0;

    public override string Name => "DIMTOH";

    public override void Start(CommandContext ctx)
    {
        int current = ctx.Settings.DimToh;
        Prompt = "DIMTOH (0=off, 1=on, ON/OFF):";
        ctx.Msg("DIMTOH hiện tại: " + FormatDimToh(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = text.Trim();
        // Blank input answers Continue, the same as bad input.
        if (string.IsNullOrEmpty(input))
        {
            return CommandResult.Continue;
        }

        if (!TryParseInput(input, out int parsed))
        {
            ctx.Msg("DIMTOH: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        // A value such as "3" parses in TryParseInput and is refused here.
        if (!IsValidDimToh(parsed))
        {
            ctx.Msg("DIMTOH: giá trị phải là 0 hoặc 1.");
            return CommandResult.Continue;
        }

        // Settings is written first and the style entry second, with the same value, so both hold
        // it after a successful entry.
        ctx.Settings.DimToh = parsed;
        ctx.Document.DimStyles.DatDe("DIMTOH", parsed);
        ctx.Msg("DIMTOH: " + FormatDimToh(parsed));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => CommandResult.Completed;

    /// <summary>
    /// "ON"/"OFF" match in any case, and "1"/"0" match exactly. Other text goes through integer
    /// parsing, invariant first and then current culture. E.g. "+1" → 1, "2" → 2 (rejected later by
    /// IsValidDimToh), "yes" → false with dimToh 0.
    /// </summary>
    public static bool TryParseInput(string input, out int dimToh)
    {
        dimToh = 0;
        if (input.Length == 0)
        {
            return false;
        }

        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            dimToh = 1;
            return true;
        }

        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            dimToh = 0;
            return true;
        }

        return int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out dimToh)
            || int.TryParse(input, out dimToh);
    }

    public static bool IsValidDimToh(int dimToh) => dimToh is 0 or 1;

    /// <summary>
    /// Out-of-range values are shown as the bare number.
    /// </summary>
    public static string FormatDimToh(int dimToh) => dimToh switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => dimToh.ToString(CultureInfo.InvariantCulture),
    };
}
