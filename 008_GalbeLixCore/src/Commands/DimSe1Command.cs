/*
 * Command that stores the DIMSE1 switch, 0 to draw or 1 to hide the first extension line, in
 * DraftingSettings.DimSe1. Input flows through TryParseInput, which turns words and digits into an
 * integer, and IsValidDimSe1, which limits it to 0 or 1; only a value passing both is written and
 * followed by a redraw.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>Ghi <see cref="Drafting.DraftingSettings.DimSe1"/> (0=vẽ, 1=ẩn đường gióng 1, AutoCAD DIMSE1).</summary>
public sealed class DimSe1Command : CadCommandBase
{
    public const int DefaultDimSe1 = 0;

    public override string Name => "DIMSE1";

    public override void Start(CommandContext ctx)
    {
        var cur = ctx.Settings.DimSe1;
        Prompt = "DIMSE1 (0=vẽ, 1=ẩn đường gióng 1, ON/OFF):";
        ctx.Msg("DIMSE1 hiện tại: " + FormatDimSe1(cur));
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
            ctx.Msg("DIMSE1: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        if (!IsValidDimSe1(value))
        {
            ctx.Msg("DIMSE1: giá trị phải là 0 hoặc 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimSe1 = value;
        ctx.Msg("DIMSE1: " + FormatDimSe1(value));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool TryParseInput(string input, out int dimSe1)
    {
        // Starts at 0 so the out value is defined on the empty-input path.
        dimSe1 = 0;
        if (input.Length == 0)
        {
            return false;
        }

        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            dimSe1 = 1;
            return true;
        }

        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            dimSe1 = 0;
            return true;
        }

        // Reached only for text other than ON, OFF, 0 or 1: "3" returns true with 3 for OnText to
        // reject, while "x" returns false.
        return int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out dimSe1) ||
               int.TryParse(input, out dimSe1);
    }

    public static bool IsValidDimSe1(int dimSe1) => dimSe1 is 0 or 1;

    /// <summary>
    /// Unknown values are echoed as plain numbers, e.g. 3 gives "3".
    /// </summary>
    public static string FormatDimSe1(int dimSe1) => dimSe1 switch
    {
        0 => "0 (draw)",
        1 => "1 (suppress)",
        _ => dimSe1.ToString(CultureInfo.InvariantCulture),
    };
}
