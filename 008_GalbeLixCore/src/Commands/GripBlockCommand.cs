/*
 * Turns the GRIPBLOCK flag in the shared drafting settings on or off from typed text. OnText
 * passes the current value to TryParseInput so TOGGLE can flip it, then SetGripBlock stores,
 * echoes and redraws. Unrecognised text prints a hint and keeps the prompt open.
 */
namespace GalbeLix.Core.Commands;

public sealed class GripBlockCommand : CadCommandBase
{
    public override string Name => "GRIPBLOCK";

    public override void Start(CommandContext ctx)
    {
        Prompt = "GRIPBLOCK [ON/OFF/TOGGLE] <OFF>:";
        ctx.Msg("GRIPBLOCK hiện tại: " + FormatGripBlock(ctx.Settings.GripBlock));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Blank text keeps the prompt waiting; Enter goes through OnEnter, which completes without
        // changing the flag.
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return CommandResult.Continue;
        }

        if (!TryParseInput(trimmed, ctx.Settings.GripBlock, out var gripBlock))
        {
            ctx.Msg("GRIPBLOCK: dùng ON, OFF, TOGGLE, hoặc 1/0.");
            return CommandResult.Continue;
        }

        return SetGripBlock(gripBlock, ctx);
    }

    public static CommandResult SetGripBlock(bool gripBlock, CommandContext ctx)
    {
        ctx.Settings.GripBlock = gripBlock;
        ctx.Msg("GRIPBLOCK: " + FormatGripBlock(gripBlock));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// gripBlock starts as current, so a failed parse hands back the unchanged flag. ON, OFF and
    /// TOGGLE match case-insensitively, while "1" and "0" must match exactly; with current true,
    /// "toggle" gives false.
    /// </summary>
    public static bool TryParseInput(string input, bool current, out bool gripBlock)
    {
        gripBlock = current;
        if (input.Length == 0)
        {
            return false;
        }

        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            gripBlock = true;
            return true;
        }

        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            gripBlock = false;
            return true;
        }

        if (input.Equals("TOGGLE", StringComparison.OrdinalIgnoreCase))
        {
            gripBlock = !current;
            return true;
        }

        return false;
    }

    public static string FormatGripBlock(bool gripBlock) => gripBlock ? "ON" : "OFF";

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}
