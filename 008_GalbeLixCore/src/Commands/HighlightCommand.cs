/*
 * Switches the boolean Highlight setting with ON, OFF, TOGGLE, 1 or 0. Valid input writes the
 * setting, echoes it, redraws and completes at once. Empty text keeps prompting. Enter completes
 * without writing anything, and no last-run flag is kept.
 */
namespace GalbeLix.Core.Commands;

public sealed class HighlightCommand : CadCommandBase
{
    public override string Name => "HIGHLIGHT";

    public override void Start(CommandContext ctx)
    {
        Prompt = "HIGHLIGHT [ON/OFF/TOGGLE] <ON>:";
        ctx.Msg("HIGHLIGHT hiện tại: " + FormatHighlight(ctx.Settings.Highlight));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Empty input returns Continue, so the prompt stays open instead of reporting or
        // completing.
        var input = text.Trim();
        if (input.Length == 0)
            return CommandResult.Continue;

        // The current value is passed in so that TOGGLE can flip it. For example, current ON gives
        // OFF.
        if (!TryParseInput(input, ctx.Settings.Highlight, out var highlight))
        {
            ctx.Msg("HIGHLIGHT: dùng ON, OFF, TOGGLE, hoặc 1/0.");
            return CommandResult.Continue;
        }

        return SetHighlight(highlight, ctx);
    }

    public static CommandResult SetHighlight(bool highlight, CommandContext ctx)
    {
        // Writes the setting directly and redraws immediately.
        ctx.Settings.Highlight = highlight;
        ctx.Msg("HIGHLIGHT: " + FormatHighlight(highlight));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static bool TryParseInput(string input, bool current, out bool highlight)
    {
        // On any failure the output keeps the current value, so a caller that ignores the result
        // still sees no change.
        highlight = current;
        if (input.Length == 0)
            return false;

        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase)
            || input == "1")
        {
            highlight = true;
            return true;
        }

        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase)
            || input == "0")
        {
            highlight = false;
            return true;
        }

        // TOGGLE matches without regard to case. Any other word falls through to false.
        if (input.Equals("TOGGLE", StringComparison.OrdinalIgnoreCase))
        {
            highlight = !current;
            return true;
        }

        return false;
    }

    public static string FormatHighlight(bool highlight) => highlight ? "ON" : "OFF";

    /// <summary>
    /// Enter ends the command without writing Highlight, so the stored value stays as it was.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}
