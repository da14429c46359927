/*
 * Holds the DIMTOL on/off flag (0 or 1) in ctx.Settings.DimTol only. Start shows the stored value.
 * OnText accepts ON/OFF or an integer, refuses anything other than 0 or 1, stores the flag and
 * redraws. OnEnter completes without a change.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMTOL — hiển thị dung sai bổ sung theo DIMTP/DIMTM (preview render). 0 = tắt, 1 = bật.
/// </summary>
public sealed class DimTolCommand : CadCommandBase
{
    public const int DefaultDimTol = 0;

    public override string Name => "DIMTOL";

    public override void Start(CommandContext ctx)
    {
        int current = ctx.Settings.DimTol;
        Prompt = "DIMTOL (0=off, 1=on, ON/OFF):";
        ctx.Msg("DIMTOL hiện tại: " + FormatDimTol(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = text.Trim();
        // Blank input answers Continue rather than Completed.
        if (string.IsNullOrEmpty(input))
        {
            return CommandResult.Continue;
        }

        if (!TryParseInput(input, out int parsed))
        {
            ctx.Msg("DIMTOL: dùng 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        // Integers such as "2" or "-1" pass parsing but stop here with the 0-or-1 message.
        if (!IsValidDimTol(parsed))
        {
            ctx.Msg("DIMTOL: giá trị phải là 0 hoặc 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimTol = parsed;
        ctx.Msg("DIMTOL: " + FormatDimTol(parsed));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => CommandResult.Completed;

    /// <summary>
    /// The same parse rules as the other ON/OFF commands: case-insensitive ON/OFF, exact "1"/"0",
    /// then integer parsing, invariant first and then current culture. E.g. " off" never reaches
    /// here with the space, because OnText trims first.
    /// </summary>
    public static bool TryParseInput(string input, out int dimTol)
    {
        dimTol = 0;
        // Only direct callers can pass empty text, since OnText filters it.
        if (input.Length == 0)
        {
            return false;
        }

        if (input.Equals("ON", StringComparison.OrdinalIgnoreCase) || input == "1")
        {
            dimTol = 1;
            return true;
        }

        if (input.Equals("OFF", StringComparison.OrdinalIgnoreCase) || input == "0")
        {
            dimTol = 0;
            return true;
        }

        return int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out dimTol)
            || int.TryParse(input, out dimTol);
    }

    public static bool IsValidDimTol(int dimTol) => dimTol is 0 or 1;

    /// <summary>
    /// Any other integer is shown plainly.
    /// </summary>
    public static string FormatDimTol(int dimTol) => dimTol switch
    {
        0 => "0 (off)",
        1 => "1 (on)",
        _ => dimTol.ToString(CultureInfo.InvariantCulture),
    };
}
