/*
 * Reads and sets the DimTix on/off flag in the drafting settings. Start shows the current value.
 * OnText accepts 0, 1, ON or OFF, stores the value and redraws, and any unusable entry leaves the
 * command waiting for another. Unlike the DIMTIH handling, only the settings field is written
 * here.
 */
using System;
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Standard DimStyle override: place text between extension lines (0=off, 1=on).
/// Forces inside text placement unless arrows cannot fit.
/// </summary>
public sealed class DimTixCommand : CadCommandBase
{
    public const int DefaultDimTix = 0;

    public override string Name => "DIMTIX";

    public override void Start(CommandContext ctx)
    {
        int current = ctx.Settings.DimTix;
        Prompt = "DIMTIX (0=off, 1=luôn vẽ chữ giữa đường gióng, ON/OFF):";
        ctx.Msg($"DIMTIX hiện tại: {FormatDimTix(current)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Blank text keeps the prompt open. Enter goes to OnEnter, which completes without a
        // change.
        string t = text.Trim();
        if (t.Length == 0)
            return CommandResult.Continue;

        if (!TryParseInput(t, out int value))
        {
            ctx.Msg("DIMTIX: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        // Integers other than 0 and 1, such as "3", parse successfully and are rejected here with
        // a separate range message.
        if (!IsValidDimTix(value))
        {
            ctx.Msg("DIMTIX: giá trị phải là 0 hoặc 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimTix = value;
        ctx.Msg($"DIMTIX: {FormatDimTix(value)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool TryParseInput(string input, out int dimTix)
    {
        dimTix = 0;
        if (input.Length == 0)
            return false;

        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1") { dimTix = 1; return true; }
        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0") { dimTix = 0; return true; }
        // Tries invariant culture, then current culture. "ON" and "OFF" were already matched
        // case-insensitively above.
        if (int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out dimTix)
            || int.TryParse(input, out dimTix))
        {
            return true;
        }

        return false;
    }

    public static bool IsValidDimTix(int dimTix) => dimTix is 0 or 1;

    /// <summary>
    /// Values outside 0–1 print as the bare number.
    /// </summary>
    public static string FormatDimTix(int dimTix) => dimTix switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => dimTix.ToString(CultureInfo.InvariantCulture),
    };
}
