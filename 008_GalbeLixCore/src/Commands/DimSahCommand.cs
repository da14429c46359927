/*
 * Command that reads a DIMSAH switch as 0, 1, ON or OFF and stores it in DraftingSettings.DimSah,
 * then redraws. Parsing and range checking are split: TryParseInput accepts any integer, and
 * IsValidDimSah then rejects anything but 0 or 1, so each failure gets its own message.
 */
using System.Globalization;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>Ghi <see cref="Drafting.DraftingSettings.DimSah"/> (0=off, 1=mũi tên gióng riêng, AutoCAD DIMSAH).</summary>
public sealed class DimSahCommand : CadCommandBase
{
    public const int DefaultDimSah = 0;

    public override string Name => "DIMSAH";

    public override void Start(CommandContext ctx)
    {
        var cur = ctx.Settings.DimSah;
        Prompt = "DIMSAH (0=off cùng DIMBLK, 1=mũi tên riêng từng đầu DIMBLK1/DIMBLK2, ON/OFF):";
        ctx.Msg("DIMSAH hiện tại: " + FormatDimSah(cur));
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
            ctx.Msg("DIMSAH: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        if (!IsValidDimSah(value))
        {
            ctx.Msg("DIMSAH: giá trị phải là 0 hoặc 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimSah = value;
        ctx.Msg("DIMSAH: " + FormatDimSah(value));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool TryParseInput(string input, out int dimSah)
    {
        dimSah = 0;
        if (input.Length == 0)
        {
            return false;
        }

        // ON and OFF match in any letter case; "1" and "0" are handled here before the general
        // integer parse.
        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            dimSah = 1;
            return true;
        }

        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            dimSah = 0;
            return true;
        }

        // Other integers fall through to invariant then current-culture parsing, so "2" returns
        // true with 2 and is rejected later by IsValidDimSah; text like "abc" returns false with
        // the out value reset to 0 by TryParse.
        return int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out dimSah) ||
               int.TryParse(input, out dimSah);
    }

    public static bool IsValidDimSah(int dimSah) => dimSah is 0 or 1;

    /// <summary>
    /// Values outside 0 and 1 print as the bare number, e.g. 2 gives "2".
    /// </summary>
    public static string FormatDimSah(int dimSah) => dimSah switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => dimSah.ToString(CultureInfo.InvariantCulture),
    };
}
