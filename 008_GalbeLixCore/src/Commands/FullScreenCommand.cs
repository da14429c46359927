/*
 * Sets a boolean full-screen flag in DraftingSettings from ON, OFF, TOGGLE, 1 or 0, then echoes
 * the new state and redraws through SetFullScreen. TryParseInput is given the current flag so that
 * TOGGLE can invert it. Unrecognised or blank text keeps the command prompting, and Enter
 * completes it without changing anything.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// FULLSCREEN — full-screen mode flag (ON/OFF/TOGGLE). Stores
/// <see cref="DraftingSettings.FullScreen"/>; independent of CLEANSCREEN.
/// </summary>
public sealed class FullScreenCommand : CadCommandBase
{
    public override string Name => "FULLSCREEN";

    public override void Start(CommandContext ctx)
    {
        Prompt = "FULLSCREEN [ON/OFF/TOGGLE] <OFF>:";
        ctx.Msg("FULLSCREEN hiện tại: " + FormatFullScreen(ctx.Settings.FullScreen));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Blank input neither reports nor finishes here. It returns Continue and waits for more
        // text.
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
            return CommandResult.Continue;
        if (!TryParseInput(trimmed, ctx.Settings.FullScreen, out var fullScreen))
        {
            ctx.Msg("FULLSCREEN: dùng ON, OFF, TOGGLE, hoặc 1/0.");
            return CommandResult.Continue;
        }
        return SetFullScreen(fullScreen, ctx);
    }

    public static CommandResult SetFullScreen(bool fullScreen, CommandContext ctx)
    {
        ctx.Settings.FullScreen = fullScreen;
        ctx.Msg(FormatStatus(fullScreen));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static bool TryParseInput(string input, bool current, out bool fullScreen)
    {
        // The out value starts as the current flag, so on a false return it still holds the
        // unchanged setting.
        fullScreen = current;
        if (input.Length == 0)
            return false;
        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            fullScreen = true;
            return true;
        }
        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            fullScreen = false;
            return true;
        }
        if (input.Equals("TOGGLE", StringComparison.OrdinalIgnoreCase))
        {
            // TOGGLE inverts whatever was passed as current: true becomes false and false becomes
            // true.
            fullScreen = !current;
            return true;
        }
        return false;
    }

    public static string FormatFullScreen(bool fullScreen) =>
        fullScreen ? "ON" : "OFF";

    public static string FormatStatus(bool fullScreen)
    {
        if (!fullScreen)
            return "FULLSCREEN: OFF — tắt chế độ toàn màn hình";
        return "FULLSCREEN: ON — chế độ toàn màn hình (OS fullscreen, khác CLEANSCREEN)";
    }

    /// <summary>
    /// Enter ends the command with the flag left as it was; the &lt;OFF&gt; shown in the prompt is
    /// not applied.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) =>
        CommandResult.Completed;
}
