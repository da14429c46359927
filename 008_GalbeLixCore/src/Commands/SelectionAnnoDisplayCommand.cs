/*
 * Sets the boolean SelectionAnnoDisplay in the shared settings from ON, OFF, 1, 0 or TOGGLE, then
 * prints the new state and redraws. Enter and blank lines change nothing: Enter completes the
 * command, and a blank line keeps it waiting.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class SelectionAnnoDisplayCommand : CadCommandBase
{
    public override string Name => "SELECTIONANNODISPLAY";

    public override void Start(CommandContext ctx)
    {
        Prompt = "SELECTIONANNODISPLAY [ON/OFF/TOGGLE] <ON>:";
        ctx.Msg("SELECTIONANNODISPLAY hiện tại: " + FormatSelectionAnnoDisplay(ctx.Settings.SelectionAnnoDisplay));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        if (input.Length == 0)
            return CommandResult.Continue;

        // Passing the current value lets TOGGLE flip it, and it is also what the out value holds
        // when parsing fails.
        if (!TryParseInput(input, ctx.Settings.SelectionAnnoDisplay, out var selectionAnnoDisplay))
        {
            ctx.Msg("SELECTIONANNODISPLAY: dùng ON, OFF, TOGGLE, hoặc 1/0.");
            return CommandResult.Continue;
        }

        return SetSelectionAnnoDisplay(selectionAnnoDisplay, ctx);
    }

    public static CommandResult SetSelectionAnnoDisplay(bool selectionAnnoDisplay, CommandContext ctx)
    {
        ctx.Settings.SelectionAnnoDisplay = selectionAnnoDisplay;
        ctx.Msg(FormatStatus(selectionAnnoDisplay));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Words match case-insensitively but digits only as exact text, so "01" and "2" are rejected
    /// because no integer parsing is tried.
    /// </summary>
    public static bool TryParseInput(string input, bool current, out bool selectionAnnoDisplay)
    {
        selectionAnnoDisplay = current;
        if (input.Length == 0)
            return false;

        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            selectionAnnoDisplay = true;
            return true;
        }
        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            selectionAnnoDisplay = false;
            return true;
        }
        if (input.Equals("TOGGLE", StringComparison.OrdinalIgnoreCase))
        {
            // Flips the value given as current, so ON becomes OFF; the result depends on what
            // settings hold at the time of the call.
            selectionAnnoDisplay = !current;
            return true;
        }

        return false;
    }

    public static string FormatSelectionAnnoDisplay(bool selectionAnnoDisplay)
    {
        return selectionAnnoDisplay ? "ON" : "OFF";
    }

    public static string FormatStatus(bool selectionAnnoDisplay)
    {
        return selectionAnnoDisplay
            ? "SELECTIONANNODISPLAY: ON — hiện tất cả representation annotative khi chọn"
            : "SELECTIONANNODISPLAY: OFF — chỉ hiện representation khớp scale hiện tại khi chọn";
    }

    /// <summary>
    /// Ends the command without writing anything, so the setting keeps its current value.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        return CommandResult.Completed;
    }
}
