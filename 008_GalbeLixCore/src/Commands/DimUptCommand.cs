/*
 * Shows and changes DIMUPT, an on/off value kept in ctx.Settings.DimUpt as 0 or 1. Typed input
 * goes through TryParseInput and then IsValidDimUpt before it is stored and the view is redrawn.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>Định vị chữ kích thước bằng con trỏ khi đặt dim — State.</summary>
public sealed class DimUptCommand : CadCommandBase
{
    public const int DefaultDimUpt = 0;

    public override string Name => "DIMUPT";

    public override void Start(CommandContext ctx)
    {
        int current = ctx.Settings.DimUpt;
        Prompt = "DIMUPT (0=off chữ giữa, 1=con trỏ định vị chữ kích thước khi đặt dim, ON/OFF):";
        ctx.Msg("DIMUPT hiện tại: " + FormatDimUpt(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = text.Trim();
        // Blank text leaves the prompt waiting; Enter, handled by OnEnter, completes with no
        // change.
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        if (!TryParseInput(trimmed, out int dimUpt))
        {
            ctx.Msg("DIMUPT: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }
        // TryParseInput accepts any integer, so text like "2" parses and is turned away here with
        // the 0-or-1 message.
        if (!IsValidDimUpt(dimUpt))
        {
            ctx.Msg("DIMUPT: giá trị phải là 0 hoặc 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimUpt = dimUpt;
        ctx.Msg("DIMUPT: " + FormatDimUpt(dimUpt));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool TryParseInput(string input, out int dimUpt)
    {
        dimUpt = 0;
        if (input.Length == 0)
            return false;

        // ON and OFF match in any letter case, while "1" and "0" must match exactly. Other
        // spellings fall through to the integer parse below.
        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            dimUpt = 1;
            return true;
        }
        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            dimUpt = 0;
            return true;
        }
        // Integer text such as "+1" or "01" is caught here (invariant culture, then current
        // culture) and returns true even when the number is out of range.
        if (int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out dimUpt)
            || int.TryParse(input, out dimUpt))
            return true;

        return false;
    }

    public static bool IsValidDimUpt(int dimUpt) => dimUpt is 0 or 1;

    public static string FormatDimUpt(int dimUpt) => dimUpt switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => dimUpt.ToString(CultureInfo.InvariantCulture)
    };
}
