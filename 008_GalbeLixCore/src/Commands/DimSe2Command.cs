/*
 * Command that writes the DIMSE2 switch for the second extension line into DraftingSettings.DimSe2
 * and redraws. A typed value is trimmed, parsed by TryParseInput and range-checked by
 * IsValidDimSe2; blank text or any failure keeps the command open, and Enter completes without a
 * change.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>Ghi <see cref="Drafting.DraftingSettings.DimSe2"/> (0=vẽ, 1=ẩn đường gióng 2, AutoCAD DIMSE2).</summary>
public sealed class DimSe2Command : CadCommandBase
{
    public const int DefaultDimSe2 = 0;

    public override string Name => "DIMSE2";

    public override void Start(CommandContext ctx)
    {
        var cur = ctx.Settings.DimSe2;
        Prompt = "DIMSE2 (0=vẽ, 1=ẩn đường gióng 2, ON/OFF):";
        ctx.Msg("DIMSE2 hiện tại: " + FormatDimSe2(cur));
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
            ctx.Msg("DIMSE2: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        if (!IsValidDimSe2(value))
        {
            ctx.Msg("DIMSE2: giá trị phải là 0 hoặc 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimSe2 = value;
        ctx.Msg("DIMSE2: " + FormatDimSe2(value));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool TryParseInput(string input, out int dimSe2)
    {
        dimSe2 = 0;
        if (input.Length == 0)
        {
            return false;
        }

        // ON or "1" sets 1 and OFF or "0" sets 0; word matching ignores letter case.
        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            dimSe2 = 1;
            return true;
        }

        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            dimSe2 = 0;
            return true;
        }

        // Other integer text is parsed with the invariant culture, then the current one; a value
        // such as 7 is returned as parsed so the range check in OnText can report it.
        return int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out dimSe2) ||
               int.TryParse(input, out dimSe2);
    }

    public static bool IsValidDimSe2(int dimSe2) => dimSe2 is 0 or 1;

    /// <summary>
    /// Values other than 0 and 1 format as the bare invariant number.
    /// </summary>
    public static string FormatDimSe2(int dimSe2) => dimSe2 switch
    {
        0 => "0 (draw)",
        1 => "1 (suppress)",
        _ => dimSe2.ToString(CultureInfo.InvariantCulture),
    };
}
