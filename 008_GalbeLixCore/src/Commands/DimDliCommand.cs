/*
 * Sets the `DIMDLI` spacing in millimetres stored in `ctx.Settings`. `Start` reports the current
 * value. Each typed line is trimmed, parsed with an invariant-then-current-culture fallback and
 * checked to be above zero. A valid value is stored and redrawn before the command completes,
 * while rejected input prints a message and keeps waiting.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// R6: DIMDLI setting — khoảng cách mặc định giữa các dim stack
/// (UI-only trên DraftingSettings).
/// </summary>
public sealed class DimDliCommand : CadCommandBase
{
    public override string Name => "DIMDLI";

    /// <summary>AutoCAD mặc định DIMDLI = 0.375in ≈ 3.75mm.</summary>
    public const double DefaultDimDliMm = 3.75;

    public override void Start(CommandContext ctx)
    {
        var cur = ctx.Settings.DimDli;
        Prompt = "DIMDLI (khoảng cách tăng dim line baseline mm > 0):";
        ctx.Msg($"DIMDLI hiện tại: {FormatDimDli(cur)} mm");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        // Empty input keeps the prompt open instead of failing.
        if (string.IsNullOrEmpty(trimmed))
            return CommandResult.Continue;

        if (!TryParseDimDli(trimmed, out var dli))
        {
            ctx.Msg($"{Name}: nhập số khoảng cách (> 0 mm).");
            return CommandResult.Continue;
        }

        // Parsing and range checking are separate so each failure gets its own message.
        if (!IsValidDimDli(dli))
        {
            ctx.Msg($"{Name}: khoảng cách phải > 0 mm.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimDli = dli;
        ctx.Msg($"{Name}: {FormatDimDli(dli)} mm");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Enter ends the command leaving the setting as it was.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>
    /// Strictly positive: 0 and negatives are rejected, and NaN fails the comparison.
    /// </summary>
    public static bool IsValidDimDli(double dliMm) => dliMm > 0.0;

    /// <summary>
    /// "3.75" parses through the invariant culture; "3,75" can still parse through a comma-decimal
    /// current culture.
    /// </summary>
    public static bool TryParseDimDli(string input, out double dliMm) =>
        double.TryParse(input, NumberStyles.Float, CultureInfo.InvariantCulture, out dliMm)
        || double.TryParse(input, NumberStyles.Float, CultureInfo.CurrentCulture, out dliMm);

    /// <summary>
    /// Formats with at most four decimals, e.g. 3.75 gives "3.75" and 4.0 gives "4".
    /// </summary>
    public static string FormatDimDli(double dliMm) =>
        dliMm.ToString("0.####", CultureInfo.InvariantCulture);
}
