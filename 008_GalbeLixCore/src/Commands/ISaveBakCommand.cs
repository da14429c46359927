/*
 * Lets the user switch the ISaveBak setting between 1 (shown as ON) and 0 (OFF) by typing ON, OFF,
 * TOGGLE, 1 or 0. OnText trims the input and hands it to TryParseInput with the current setting,
 * and a valid result goes through SetISaveBak, which stores it, echoes it and redraws.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// AutoCAD ISAVEBAK — maintain a .bak backup of the previously saved DWG on save.
/// </summary>
public sealed class ISaveBakCommand : CadCommandBase
{
    public override string Name => "ISAVEBAK";

    public override void Start(CommandContext ctx)
    {
        Prompt = "ISAVEBAK [ON/OFF/TOGGLE] <ON>:";
        ctx.Msg("ISAVEBAK hiện tại: " + FormatISaveBak(ctx.Settings.ISaveBak));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = text.Trim();
        // Blank text keeps the command waiting; a bare Enter goes to OnEnter instead, which
        // finishes without changing the setting.
        if (t.Length == 0)
            return CommandResult.Continue;

        if (!TryParseInput(t, ctx.Settings.ISaveBak, out var value))
        {
            ctx.Msg("ISAVEBAK: dùng ON, OFF, TOGGLE, hoặc 1/0.");
            return CommandResult.Continue;
        }

        return SetISaveBak(value, ctx);
    }

    public static CommandResult SetISaveBak(int iSaveBak, CommandContext ctx)
    {
        ctx.Settings.ISaveBak = iSaveBak;
        ctx.Msg("ISAVEBAK: " + FormatISaveBak(iSaveBak));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static bool TryParseInput(string input, int current, out int iSaveBak)
    {
        // The out value starts as the current setting, so a failed parse hands back the unchanged
        // value.
        iSaveBak = current;
        if (input.Length == 0)
            return false;

        // Words match in any letter case, but the digits must be exactly 1 or 0, so "01" is
        // rejected.
        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            iSaveBak = 1;
            return true;
        }

        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            iSaveBak = 0;
            return true;
        }

        if (input.Equals("TOGGLE", StringComparison.OrdinalIgnoreCase))
        {
            // Any current value other than 1, even an out-of-range one such as 5, toggles to 1.
            iSaveBak = current == 1 ? 0 : 1;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Only 1 reads as ON; every other number prints OFF.
    /// </summary>
    public static string FormatISaveBak(int iSaveBak) => iSaveBak == 1 ? "ON" : "OFF";

    public static bool IsValidISaveBak(int iSaveBak) => iSaveBak is 0 or 1;

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}
