/*
 * Handles the DYNPROMPT setting by reading 0, 1, ON or OFF from the command line and storing the
 * chosen integer in ctx.Settings.DynPrompt. Start shows the current value. OnText trims the input,
 * parses it, range-checks it, then stores the value, redraws and completes. Unreadable or
 * out-of-range input prints a message and leaves the command waiting for more text. Enter
 * completes without changing anything.
 */
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>DYNPROMPT: bật (1) / tắt (0) prompt động trong ô command line.</summary>
public sealed class DynPromptCommand : CadCommandBase
{
    public override string Name => "DYNPROMPT";

    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.DynPrompt;
        Prompt = "DYNPROMPT (0=off, 1=on, ON/OFF):";
        ctx.Msg("DYNPROMPT hiện tại: " + FormatDynPrompt(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = text.Trim();
        if (input.Length == 0)
            return CommandResult.Continue;

        // Parsing and range checking are separate steps: TryParseInput accepts any integer, so "2"
        // parses and is only turned away by IsValidDynPrompt below.
        if (!TryParseInput(input, out var value))
        {
            ctx.Msg("DYNPROMPT: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        if (!IsValidDynPrompt(value))
        {
            ctx.Msg("DYNPROMPT: giá trị phải là 0 hoặc 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.DynPrompt = value;
        ctx.Msg("DYNPROMPT: " + FormatDynPrompt(value));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return CommandResult.Completed;
    }

    /// <summary>
    /// Keywords are matched first, ignoring case; other text falls through to a general integer
    /// parse. An empty string is refused.
    /// </summary>
    public static bool TryParseInput(string input, out int dynPrompt)
    {
        dynPrompt = 0;
        if (input.Length == 0)
            return false;

        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            dynPrompt = 1;
            return true;
        }

        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            dynPrompt = 0;
            return true;
        }

        // The invariant culture is tried first, then the current culture, so a number written in
        // either form is read.
        if (int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out dynPrompt) ||
            int.TryParse(input, out dynPrompt))
        {
            return true;
        }

        return false;
    }

    public static bool IsValidDynPrompt(int dynPrompt) => dynPrompt is 0 or 1;

    /// <summary>
    /// Values outside 0 and 1 are printed as plain numbers, so a stored out-of-range value still
    /// shows in the status message.
    /// </summary>
    public static string FormatDynPrompt(int dynPrompt) => dynPrompt switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => dynPrompt.ToString(CultureInfo.InvariantCulture)
    };
}
