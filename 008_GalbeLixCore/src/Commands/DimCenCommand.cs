/*
 * Reads one number from the user and stores it in ctx.Settings.DimCen. TryParseDimCen tries the
 * invariant culture before the current one, IsValidDimCen then rejects non-finite results, and
 * FormatDimCen echoes the stored value before a redraw.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMCEN: kích thước dấu tâm/đường tâm — dương = dấu tâm cho kích thước bán kính/
/// đường kính, âm = đường tâm đi qua điểm tâm, 0 = tắt.
/// Lưu thẳng vào settings.
/// </summary>
public sealed class DimCenCommand : CadCommandBase
{
    public const double DefaultDimCen = 2.5;

    public override string Name => "DIMCEN";

    public override void Start(CommandContext ctx)
    {
        var current = ctx.Settings.DimCen;
        Prompt = "DIMCEN (kích thước dấu tâm/đường tâm; +dấu tâm, -đường tâm, 0=tắt):";
        ctx.Msg($"DIMCEN hiện tại: {FormatDimCen(current)}");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        if (!TryParseDimCen(trimmed, out var value))
        {
            ctx.Msg("DIMCEN: nhập số (kích thước dấu tâm/đường tâm).");
            return CommandResult.Continue;
        }

        // The invariant parser accepts "NaN" and "Infinity", so this check is what keeps them out
        // of settings.
        if (!IsValidDimCen(value))
        {
            ctx.Msg("DIMCEN: giá trị phải là số hữu hạn.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimCen = value;
        ctx.Msg($"DIMCEN: {FormatDimCen(value)}");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static bool IsValidDimCen(double dimCen) => double.IsFinite(dimCen);

    /// <summary>
    /// Example: "2.5" succeeds on the invariant pass; "2,5" fails there because NumberStyles.Float
    /// allows no thousands separator, then succeeds under a current culture whose decimal separator
    /// is a comma.
    /// </summary>
    public static bool TryParseDimCen(string input, out double dimCen) =>
        double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out dimCen)
        || double.TryParse(input, NumberStyles.Float, CultureInfo.CurrentCulture, out dimCen);

    /// <summary>
    /// Prints up to four decimals with trailing zeros dropped and a point separator: 2.5 gives
    /// "2.5", -1.23456 gives "-1.2346", and 0 gives "0".
    /// </summary>
    public static string FormatDimCen(double dimCen) =>
        dimCen.ToString("0.####", CultureInfo.InvariantCulture);
}
