/*
 * Switches the boolean DraftingSettings.FillMode using ON, OFF, TOGGLE, 1 or 0 typed at the
 * prompt. OnText parses the entry against the current mode and passes the result to SetFillMode,
 * which stores it, prints the new state and redraws. Unrecognised or empty input returns Continue
 * with nothing changed, and Enter completes without changing the mode.
 */
using System;

namespace GalbeLix.Core.Commands;

/// <summary>
/// FILL: bật/tắt hatch fill ON/OFF và vẽ lại.
/// </summary>
public sealed class FillCommand : CadCommandBase
{
    public override string Name => "FILL";

    public override void Start(CommandContext ctx)
    {
        Prompt = "FILL [ON/OFF/TOGGLE] <ON>:";
        ctx.Msg($"FILL hiện tại: {FormatFillMode(ctx.Settings.FillMode)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var value = text.Trim();
        if (string.IsNullOrEmpty(value))
            return CommandResult.Continue;

        if (!TryParseInput(value, ctx.Settings.FillMode, out var fillMode))
        {
            ctx.Msg("FILL: dùng ON, OFF, TOGGLE, hoặc 1/0.");
            return CommandResult.Continue;
        }

        return SetFillMode(fillMode, ctx);
    }

    public static CommandResult SetFillMode(bool fillMode, CommandContext ctx)
    {
        ctx.Settings.FillMode = fillMode;
        ctx.Msg("FILL: " + FormatFillMode(fillMode));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static bool TryParseInput(string input, bool current, out bool fillMode)
    {
        fillMode = current;
        if (input.Length == 0) return false;
        // Words match in any case but digits are compared exactly, so " 1" matches only after
        // OnText's Trim, and "01" is rejected.
        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1") { fillMode = true; return true; }
        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0") { fillMode = false; return true; }
        // TOGGLE inverts the value passed in: with FillMode ON it yields false.
        if (input.Equals("TOGGLE", StringComparison.OrdinalIgnoreCase)) { fillMode = !current; return true; }
        return false;
    }

    public static string FormatFillMode(bool fillMode) => fillMode ? "ON" : "OFF";

    public override CommandResult OnEnter(CommandContext ctx)
        => CommandResult.Completed;
}
