/*
 * Shows and changes the DIMTZIN setting, a 0–15 bit-flag value kept in ctx.Settings.DimTzin. Start
 * prints the current value; OnText parses, range-checks and stores typed input, then redraws and
 * completes.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>Hiển thị suppress trailing zeros — State.
/// Bit flags: 1=leading decimal, 2=trailing decimal, 4=leading ft-in, 8=trailing ft-in.</summary>
public sealed class DimTzinCommand : CadCommandBase
{
    public const int DefaultDimTzin = 8;

    public override string Name => "DIMTZIN";

    public override void Start(CommandContext ctx)
    {
        int current = ctx.Settings.DimTzin;
        Prompt = "DIMTZIN (0–15, bit flags: 1=leading decimal, 2=trailing decimal, 4=leading ft-in, 8=trailing ft-in):";
        ctx.Msg("DIMTZIN hiện tại: " + FormatDimTzin(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = text.Trim();
        // Blank input keeps the prompt open. Only Enter ends the command without changing the
        // setting.
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        if (!TryParseDimTzin(trimmed, out int tzin))
        {
            ctx.Msg("DIMTZIN: nhập số nguyên (0–15).");
            return CommandResult.Continue;
        }
        // Parsing and range are checked separately, so "abc" and an out-of-range number such as 16
        // get different messages. Both leave the prompt open.
        if (!IsValidDimTzin(tzin))
        {
            ctx.Msg("DIMTZIN: giá trị phải từ 0 đến 15.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimTzin = tzin;
        ctx.Msg("DIMTZIN: " + FormatDimTzin(tzin));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool IsValidDimTzin(int tzin) => tzin is >= 0 and <= 15;

    public static bool TryParseDimTzin(string input, out int tzin)
    {
        tzin = 0;
        // Invariant culture is tried first, then the current culture. If both fail, tzin is 0 and
        // the caller reports a non-number.
        return int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out tzin)
            || int.TryParse(input, out tzin);
    }

    /// <summary>
    /// Only some flag sums get a label; others such as 5 (1+4) or 12 (4+8) print as the bare
    /// number.
    /// </summary>
    public static string FormatDimTzin(int tzin) => tzin switch
    {
        0 => "0 (show all zeros)",
        1 => "1 (suppress leading decimal zeros)",
        2 => "2 (suppress trailing decimal zeros)",
        3 => "3 (leading + trailing decimal zeros)",
        4 => "4 (suppress leading ft-in zeros)",
        8 => "8 (suppress trailing ft-in zeros)",
        15 => "15 (all flags)",
        _ => tzin.ToString(CultureInfo.InvariantCulture)
    };
}
