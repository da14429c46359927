/*
 * Handles the CMDECHO command, which reads one typed value, turns it into 0 or 1, and stores it in
 * ctx.Settings.CmdEcho. Start shows the prompt and the current value. OnText parses, validates,
 * stores, reports and redraws, and returns Completed only after a successful store.
 */
using System;

namespace GalbeLix.Core.Commands;

/// <summary>
/// AutoCAD-style <c>CMDECHO</c>: 0 = off, 1 = on.
/// </summary>
public sealed class CmdEchoCommand : CadCommandBase
{
    public override string Name => "CMDECHO";

    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.CmdEcho;
        Prompt = "CMDECHO (0=off, 1=on, ON/OFF):";
        ctx.Msg($"CMDECHO hiện tại: {FormatCmdEcho(current)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Blank input returns Continue, so the command keeps waiting. Only Enter, through OnEnter,
        // ends it without changing the setting.
        var t = text.Trim();
        if (string.IsNullOrEmpty(t))
            return CommandResult.Continue;
        if (!TryParseInput(t, out var value))
        {
            ctx.Msg("CMDECHO: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        // Parsing and range are checked separately so each gets its own message: "abc" fails
        // TryParseInput, while "2" parses to 2 and is rejected here.
        if (!IsValidCmdEcho(value))
        {
            ctx.Msg("CMDECHO: giá trị phải là 0 hoặc 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.CmdEcho = value;
        ctx.Msg($"CMDECHO: {FormatCmdEcho(value)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool TryParseInput(string input, out int cmdEcho)
    {
        cmdEcho = 0;
        if (input.Length == 0)
            return false;
        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            cmdEcho = 1;
            return true;
        }

        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            cmdEcho = 0;
            return true;
        }

        // Any other integer text is accepted here, first under invariant rules and then under
        // current-culture rules. IsValidCmdEcho then decides whether it is in range.
        if (int.TryParse(input, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out cmdEcho))
            return true;
        if (int.TryParse(input, out cmdEcho))
            return true;
        return false;
    }

    public static bool IsValidCmdEcho(int cmdEcho) => cmdEcho is 0 or 1;

    public static string FormatCmdEcho(int cmdEcho) => cmdEcho switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => cmdEcho.ToString(System.Globalization.CultureInfo.InvariantCulture),
    };
}
