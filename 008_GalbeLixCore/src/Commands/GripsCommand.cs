/*
 * Switches the grip display mode in ctx.Settings.Grips between Off, On and OnExceptBlocks. OnText
 * trims the input and hands it to TryParseInput, which accepts the keywords or the digits 0, 1 and
 * 2. A match goes to SetGripsMode, which stores the mode, echoes it and redraws; unknown text
 * re-prompts. Blank text keeps waiting, and Enter ends the command without a change.
 */
using System;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class GripsCommand : CadCommandBase
{
    public override string Name => "GRIPS";

    public override void Start(CommandContext ctx)
    {
        Prompt = "GRIPS [OFF/ON/ON EXCEPT BLOCKS] <ON>:";
        ctx.Msg("GRIPS hiện tại: " + FormatGripsMode(ctx.Settings.Grips));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = text.Trim();
        if (string.IsNullOrEmpty(input))
            return CommandResult.Continue;
        if (!TryParseInput(input, out GripsMode gripsMode))
        {
            ctx.Msg("GRIPS: dùng OFF, ON, ON EXCEPT BLOCKS, hoặc 0/1/2.");
            return CommandResult.Continue;
        }

        return SetGripsMode(gripsMode, ctx);
    }

    /// <summary>
    /// Static, so other callers can set the mode directly without going through text parsing.
    /// </summary>
    public static CommandResult SetGripsMode(GripsMode gripsMode, CommandContext ctx)
    {
        ctx.Settings.Grips = gripsMode;
        ctx.Msg("GRIPS: " + FormatGripsMode(gripsMode));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static bool TryParseInput(string input, out GripsMode gripsMode)
    {
        gripsMode = GripsMode.On;
        if (input.Length == 0)
            return false;

        // Keywords are compared without regard to case, but the digits must match exactly, so "01"
        // or "+1" is rejected.
        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            gripsMode = GripsMode.Off;
            return true;
        }

        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            gripsMode = GripsMode.On;
            return true;
        }

        // Both the spaced and the joined forms are accepted, but the spacing inside must match, so
        // a double space between words fails.
        if (input.Equals("ON EXCEPT BLOCKS", StringComparison.OrdinalIgnoreCase)
            || input.Equals("ONEXCEPTBLOCKS", StringComparison.OrdinalIgnoreCase)
            || input == "2")
        {
            gripsMode = GripsMode.OnExceptBlocks;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Any value other than Off or On is shown as ON EXCEPT BLOCKS.
    /// </summary>
    public static string FormatGripsMode(GripsMode gripsMode) => gripsMode switch
    {
        GripsMode.Off => "OFF",
        GripsMode.On => "ON",
        _ => "ON EXCEPT BLOCKS",
    };

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;
}
