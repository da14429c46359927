/*
 * Reads a grid on/off value typed at the GRIDMODE prompt, stores it in the shared drafting
 * settings and redraws. OnText trims the input, converts it through TryParseInput, checks the
 * range with IsValidGridMode and then hands off to Finish. Finish is public, so other code can
 * apply a value the same way without the prompt. Bad input prints a hint and keeps the command
 * waiting.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class GridModeCommand : CadCommandBase
{
    public override string Name => "GRIDMODE";

    /// <summary>
    /// The current value is read only for the echo; the prompt lists the accepted forms and shows
    /// no default.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.GridMode;
        Prompt = "GRIDMODE (0=off, 1=on, ON/OFF):";
        ctx.Msg("GRIDMODE hiện tại: " + FormatGridMode(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Blank text returns Continue so the prompt stays open; a bare Enter goes through OnEnter
        // instead and ends the command with the setting unchanged.
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return CommandResult.Continue;
        }

        if (!TryParseInput(trimmed, out var gridMode))
        {
            ctx.Msg("GRIDMODE: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        if (!IsValidGridMode(gridMode))
        {
            ctx.Msg("GRIDMODE: giá trị phải là 0 hoặc 1.");
            return CommandResult.Continue;
        }

        return Finish(ctx, gridMode);
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static void Set(DraftingSettings settings, int gridMode)
    {
        settings.GridMode = gridMode;
    }

    public static CommandResult Finish(CommandContext ctx, int gridMode)
    {
        Set(ctx.Settings, gridMode);
        ctx.Msg("GRIDMODE: " + FormatGridMode(gridMode));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// ON and OFF match case-insensitively, but "1" and "0" must match exactly. Any other integer
    /// is passed through, so OnText can tell a number out of range, such as "2", from text that is
    /// not a number, such as "yes", and print a different message for each.
    /// </summary>
    public static bool TryParseInput(string input, out int gridMode)
    {
        gridMode = 0;
        if (input.Length == 0)
        {
            return false;
        }

        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            gridMode = 1;
            return true;
        }

        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            gridMode = 0;
            return true;
        }

        // The invariant culture is tried first, then the current culture; when both fail,
        // int.TryParse leaves gridMode at 0 and false is returned.
        if (int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out gridMode) ||
            int.TryParse(input, out gridMode))
        {
            return true;
        }

        return false;
    }

    public static bool IsValidGridMode(int gridMode) => gridMode is 0 or 1;

    /// <summary>
    /// Values other than 0 and 1 are shown as bare numbers, so an out-of-range value already stored
    /// in settings still displays at Start.
    /// </summary>
    public static string FormatGridMode(int gridMode) => gridMode switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => gridMode.ToString(CultureInfo.InvariantCulture)
    };
}
