/*
 * Command that sets DraftingSettings.DimSd2, the switch for hiding the second dimension line.
 * OnText trims the input, parses it with TryParseInput, checks it with IsValidDimSd2 and only then
 * stores it and redraws; each failing step prints its own message and leaves the command running.
 * Enter alone completes with the setting unchanged.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>Ghi <see cref="Drafting.DraftingSettings.DimSd2"/> (0=vẽ, 1=ẩn đường kích thước 2, AutoCAD DIMSD2).</summary>
public sealed class DimSd2Command : CadCommandBase
{
    public const int DefaultDimSd2 = 0;

    public override string Name => "DIMSD2";

    public override void Start(CommandContext ctx)
    {
        var cur = ctx.Settings.DimSd2;
        Prompt = "DIMSD2 (0=vẽ, 1=ẩn đường kích thước 2, ON/OFF):";
        ctx.Msg("DIMSD2 hiện tại: " + FormatDimSd2(cur));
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
            ctx.Msg("DIMSD2: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        if (!IsValidDimSd2(value))
        {
            ctx.Msg("DIMSD2: giá trị phải là 0 hoặc 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimSd2 = value;
        ctx.Msg("DIMSD2: " + FormatDimSd2(value));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool TryParseInput(string input, out int dimSd2)
    {
        dimSd2 = 0;
        if (input.Length == 0)
        {
            return false;
        }

        // The words ON and OFF, in any case, and the digits 1 and 0 are mapped directly.
        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            dimSd2 = 1;
            return true;
        }

        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            dimSd2 = 0;
            return true;
        }

        // Fallback integer parse, invariant then current culture: "-1" parses to -1 and returns
        // true, then OnText rejects it as not 0 or 1.
        return int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out dimSd2) ||
               int.TryParse(input, out dimSd2);
    }

    public static bool IsValidDimSd2(int dimSd2) => dimSd2 is 0 or 1;

    /// <summary>
    /// Stored values other than 0 or 1 are shown as the bare number.
    /// </summary>
    public static string FormatDimSd2(int dimSd2) => dimSd2 switch
    {
        0 => "0 (draw)",
        1 => "1 (suppress)",
        _ => dimSd2.ToString(CultureInfo.InvariantCulture),
    };
}
