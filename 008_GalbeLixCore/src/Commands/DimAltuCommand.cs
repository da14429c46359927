/*
 * Lets the user view or set DraftingSettings.DimAltu, an integer format code from 1 to 8. Trimmed
 * input is parsed, range-checked, stored and echoed, then a redraw follows. Blank input keeps the
 * prompt open, and Enter completes without a change.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMALTU — alternate-unit format (1–8).
/// </summary>
public sealed class DimAltuCommand : CadCommandBase
{
    /// <summary>
    /// Lies inside the 1–8 range, unlike 0, which IsValidDimAltu rejects.
    /// </summary>
    public const int DefaultDimAltu = 2;

    public override string Name => "DIMALTU";

    public override void Start(CommandContext ctx)
    {
        var cur = ctx.Settings.DimAltu;
        Prompt = "DIMALTU (định dạng đơn vị thay thế 1–8):";
        ctx.Msg("DIMALTU hiện tại: " + FormatDimAltu(cur));
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // text must not be null, because Trim is called on it directly.
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
            return CommandResult.Continue;

        // "abc" gets the integer message, while "0" or "9" parses and then gets the range message.
        if (!TryParseDimAltu(trimmed, out var altu))
        {
            ctx.Msg("DIMALTU: nhập số nguyên (1–8).");
            return CommandResult.Continue;
        }

        if (!IsValidDimAltu(altu))
        {
            ctx.Msg("DIMALTU: giá trị phải từ 1 đến 8.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimAltu = altu;
        ctx.Msg("DIMALTU: " + FormatDimAltu(altu));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    // -----------------------------------------------------------------------
    // Pure helpers
    // -----------------------------------------------------------------------

    public static bool IsValidDimAltu(int altu) => altu >= 1 && altu <= 8;

    /// <summary>
    /// Tries invariant culture, then current culture. altu is 0 when both fail, and 0 is itself out
    /// of range.
    /// </summary>
    public static bool TryParseDimAltu(string input, out int altu)
    {
        altu = 0;
        return int.TryParse(input, NumberStyles.Integer, CultureInfo.InvariantCulture, out altu)
            || int.TryParse(input, out altu);
    }

    /// <summary>
    /// Echoes the number with invariant digits.
    /// </summary>
    public static string FormatDimAltu(int altu)
        => altu.ToString(CultureInfo.InvariantCulture);
}
