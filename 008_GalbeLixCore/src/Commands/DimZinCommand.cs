/*
 * Shows and changes DIMZIN, a 0–15 bit-flag value kept in ctx.Settings.DimZin. Typed text is
 * parsed, range-checked and stored, followed by a redraw that completes the command.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>Ẩn số 0 trong giá trị dim chính — State.
/// Bit flags: 1=leading decimal, 2=trailing decimal, 4=leading ft-in, 8=trailing ft-in.</summary>
public sealed class DimZinCommand : CadCommandBase
{
    public const int DefaultDimZin = 8;

    public override string Name => "DIMZIN";

    public override void Start(CommandContext ctx)
    {
        int current = ctx.Settings.DimZin;
        Prompt = "DIMZIN (0–15, bit flags: 1=leading decimal, 2=trailing decimal, 4=leading ft-in, 8=trailing ft-in):";
        ctx.Msg("DIMZIN hiện tại: " + FormatDimZin(current));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = text.Trim();
        // Empty text keeps waiting for input; Enter completes without touching the setting.
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        if (!TryParseDimZin(trimmed, out int zin))
        {
            ctx.Msg("DIMZIN: nhập số nguyên (0–15).");
            return CommandResult.Continue;
        }
        // A parsed number outside 0–15, e.g. -1 or 20, is refused here and the prompt stays open.
        if (!IsValidDimZin(zin))
        {
            ctx.Msg("DIMZIN: giá trị phải từ 0 đến 15.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimZin = zin;
        ctx.Msg("DIMZIN: " + FormatDimZin(zin));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool IsValidDimZin(int dimZin) => dimZin is >= 0 and <= 15;

    public static bool TryParseDimZin(string input, out int dimZin)
    {
        dimZin = 0;
        // Invariant culture is tried before the current culture. A signed value like "-1" parses
        // here and is stopped only by IsValidDimZin.
        return int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out dimZin)
            || int.TryParse(input, out dimZin);
    }

    /// <summary>
    /// Labels cover 0–4, 8 and 15 only; a flag sum like 10 (2+8) shows as just "10".
    /// </summary>
    public static string FormatDimZin(int dimZin) => dimZin switch
    {
        0 => "0 (show all zeros)",
        1 => "1 (suppress leading decimal zeros)",
        2 => "2 (suppress trailing decimal zeros)",
        3 => "3 (leading + trailing decimal zeros)",
        4 => "4 (suppress leading ft-in zeros)",
        8 => "8 (suppress trailing ft-in zeros)",
        15 => "15 (all flags)",
        _ => dimZin.ToString(CultureInfo.InvariantCulture)
    };
}
