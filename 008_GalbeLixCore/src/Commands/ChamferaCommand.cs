/*
 * Keeps the first chamfer distance in DraftingSettings.ChamferaValue as a finite double, with a
 * default of 0. Typed text is trimmed, parsed and checked, then written through SetChamfera, which
 * hands off to Finish; Finish sets ChamferaLastRun, prints the value and redraws. Enter or blank
 * text only reports, after EnsureDefaults has replaced a NaN or infinite stored value with 0. Any
 * finite number is accepted, including zero and negatives.
 */
using GalbeLix.Core.Drafting;
using System.Globalization;

namespace GalbeLix.Core.Commands;

public sealed class ChamferaCommand : CadCommandBase
{
    public const double DefaultValue = 0.0;

    public override string Name => "CHAMFERA";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveValue(ctx.Settings);
        Prompt = "CHAMFERA chamfer distance A <" + FormatNumber(current) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // A parse failure keeps the prompt open (Continue), so the user can retype without
        // restarting the command.
        if (!TryParseValue(trimmed, out var value))
        {
            ctx.Msg("CHAMFERA: khoảng cách A phải là số.");
            return CommandResult.Continue;
        }

        return SetChamfera(value, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CHAMFERA: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Callers write ChamferaValue first; EnsureDefaults here only repairs a non-finite value
    /// before it is marked as run and echoed.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ChamferaLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Repeats the finiteness check so callers that bypass TryParseValue cannot store NaN or
    /// infinity.
    /// </summary>
    public static CommandResult SetChamfera(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("CHAMFERA: khoảng cách A phải là số.");
            return CommandResult.Continue;
        }

        ctx.Settings.ChamferaValue = value;
        return Finish(ctx);
    }

    /// <summary>
    /// Re-applies the resolved value, so a non-finite stored value is written back as 0 and the
    /// command counts as run.
    /// </summary>
    public static CommandResult RunChamfera(CommandContext ctx) => RunChamfera(ResolveValue(ctx.Settings), ctx);

    public static CommandResult RunChamfera(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("CHAMFERA: khoảng cách A phải là số.");
            return CommandResult.Continue;
        }

        ctx.Settings.ChamferaValue = value;
        return Finish(ctx);
    }

    public static bool TryParseValue(string? input, out double value)
    {
        value = 0.0;
        if (!TryParseDouble(input, out value))
            return false;

        return IsValidValue(value);
    }

    public static bool TryParseDouble(string? input, out double value)
    {
        value = 0.0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // The invariant culture is tried first, so "1.5" reads as 1.5 everywhere; the current
        // culture then accepts forms like "1,5" where comma is the decimal separator.
        return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    public static bool IsValidValue(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Falls back to 0 without writing to settings, unlike EnsureDefaults.
    /// </summary>
    public static double ResolveValue(DraftingSettings settings)
    {
        return IsValidValue(settings.ChamferaValue) ? settings.ChamferaValue : DefaultValue;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidValue(settings.ChamferaValue))
        {
            settings.ChamferaValue = DefaultValue;
        }
    }

    /// <summary>
    /// Prints up to four decimals with no trailing zeros: 2.5000 shows as "2.5" and 0.123456 as
    /// "0.1235".
    /// </summary>
    public static string FormatNumber(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);

    public static string FormatStatus(DraftingSettings settings) =>
        $"CHAMFERA hiện tại: value={FormatNumber(ResolveValue(settings))}, lastRun={(settings.ChamferaLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"CHAMFERA = {FormatNumber(ResolveValue(settings))} (khoảng vát thứ nhất của CHAMFER).";
}
