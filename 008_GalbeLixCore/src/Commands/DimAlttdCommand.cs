/*
 * Lets the user view or set DraftingSettings.DimAlttd, an integer from 0 to 8. Trimmed input is
 * parsed, range-checked, stored and echoed, then a redraw follows. Blank input keeps the prompt
 * open, and Enter completes without a change.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMALTTD — decimal places for alternate tolerance (0–8).
/// </summary>
public sealed class DimAlttdCommand : CadCommandBase
{
    /// <summary>
    /// Lies inside the 0–8 range that IsValidDimAlttd enforces.
    /// </summary>
    public const int DefaultDimAlttd = 3;

    public override string Name => "DIMALTTD";

    public override void Start(CommandContext ctx)
    {
        var cur = ctx.Settings.DimAlttd;
        Prompt = "DIMALTTD (số chữ số thập phân dung sai đơn vị thay thế 0–8):";
        ctx.Msg("DIMALTTD hiện tại: " + FormatDimAlttd(cur));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // text must not be null, because Trim is called on it directly.
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
            return CommandResult.Continue;

        // A parse failure and an out-of-range value such as 9 get different messages, and both
        // return Continue.
        if (!TryParseDimAlttd(trimmed, out var alttd))
        {
            ctx.Msg("DIMALTTD: nhập số nguyên (0–8).");
            return CommandResult.Continue;
        }

        if (!IsValidDimAlttd(alttd))
        {
            ctx.Msg("DIMALTTD: giá trị phải từ 0 đến 8.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimAlttd = alttd;
        ctx.Msg("DIMALTTD: " + FormatDimAlttd(alttd));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    // -----------------------------------------------------------------------
    // Pure helpers
    // -----------------------------------------------------------------------

    public static bool IsValidDimAlttd(int alttd) => alttd >= 0 && alttd <= 8;

    /// <summary>
    /// Tries invariant culture first, then current culture. alttd is 0 when both fail, and a
    /// decimal like "1.5" fails both.
    /// </summary>
    public static bool TryParseDimAlttd(string input, out int alttd)
    {
        alttd = 0;
        return int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out alttd)
            || int.TryParse(input, out alttd);
    }

    /// <summary>
    /// Echoes the number with invariant digits.
    /// </summary>
    public static string FormatDimAlttd(int alttd)
        => alttd.ToString(CultureInfo.InvariantCulture);
}
