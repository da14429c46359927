/*
 * Sets the boolean CmdDia setting from ON, OFF, TOGGLE or 1/0 typed at the command line, then
 * redraws. OnText parses through TryParseInput, which needs the current value for TOGGLE, and
 * hands the result to SetCmdDia; SetCmdDia can also be called directly.
 */
namespace GalbeLix.Core.Commands;

/// <summary>
/// CMDDIA (9661) - dynamic input toggle. GALBELIX_COMMAND_MAP bucket full_both_ui.
/// </summary>
public sealed class CmdDiaCommand : CadCommandBase
{
    public override string Name => "CMDDIA";

    public override void Start(CommandContext ctx)
    {
        Prompt = "CMDDIA [ON/OFF/TOGGLE] <ON>:";
        ctx.Msg("CMDDIA hiện tại: " + FormatCmdDia(ctx.Settings.CmdDia));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = text.Trim();
        // Blank text keeps the command waiting; only Enter ends it, and Enter changes nothing.
        if (input.Length == 0)
            return CommandResult.Continue;

        if (!TryParseInput(input, ctx.Settings.CmdDia, out bool cmdDia))
        {
            ctx.Msg("CMDDIA: dùng ON, OFF, TOGGLE, hoặc 1/0.");
            return CommandResult.Continue;
        }

        return SetCmdDia(cmdDia, ctx);
    }

    public static CommandResult SetCmdDia(bool cmdDia, CommandContext ctx)
    {
        ctx.Settings.CmdDia = cmdDia;
        ctx.Msg("CMDDIA: " + FormatCmdDia(cmdDia));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static bool TryParseInput(string input, bool current, out bool cmdDia)
    {
        // Starts from the current value, so a failed parse leaves cmdDia equal to it. TOGGLE flips
        // it; for example, current true gives false.
        cmdDia = current;
        if (input.Length == 0)
            return false;

        if (input.Equals("ON", System.StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            cmdDia = true;
            return true;
        }

        if (input.Equals("OFF", System.StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            cmdDia = false;
            return true;
        }

        if (input.Equals("TOGGLE", System.StringComparison.OrdinalIgnoreCase))
        {
            cmdDia = !current;
            return true;
        }

        return false;
    }

    public static string FormatCmdDia(bool cmdDia) => cmdDia ? "ON" : "OFF";

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}
