/*
 * Records a typed distance as a plain number in ctx.Settings.DistanceValue, alongside a
 * DistanceLastRun flag; no geometry is read or measured. Any finite double is accepted, including
 * negatives and zero, while NaN and infinities are refused at parse time and again in SetDistance
 * and RunDistance. Reads go through ResolveValue, which shows a non-finite stored value as 0
 * without changing it. Finish and ReportCurrent call EnsureDefaults to write 0 back.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>DISTANCE — ghi nhận khoảng cách theo số học. State-only.</summary>
public sealed class DistanceCommand : CadCommandBase
{
    public const double DefaultValue = 0.0;

    public override string Name => "DISTANCE";

    public override void Start(CommandContext ctx)
    {
        double value = ResolveValue(ctx.Settings);
        Prompt = "DISTANCE khoảng cách <" + FormatNumber(value) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        // Blank text reports the current value and completes without storing anything.
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        if (!TryParseValue(trimmed, out double value))
        {
            ctx.Msg("DISTANCE: khoảng cách phải là số.");
            return CommandResult.Continue;
        }

        // SetDistance repeats the finiteness check, which matters for callers that pass a value
        // without parsing it.
        return SetDistance(value, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DISTANCE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // The last-run flag is set only on the store path, not by ReportCurrent.
        ctx.Settings.DistanceLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetDistance(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("DISTANCE: khoảng cách phải là số.");
            return CommandResult.Continue;
        }

        ctx.Settings.DistanceValue = value;
        return Finish(ctx);
    }

    /// <summary>
    /// The no-value form stores the resolved current value again, so a non-finite stored value
    /// becomes 0 and the last-run flag is set.
    /// </summary>
    public static CommandResult RunDistance(CommandContext ctx) => RunDistance(ResolveValue(ctx.Settings), ctx);

    public static CommandResult RunDistance(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("DISTANCE: khoảng cách phải là số.");
            return CommandResult.Continue;
        }

        ctx.Settings.DistanceValue = value;
        return Finish(ctx);
    }

    public static bool TryParseValue(string input, out double value)
    {
        value = DefaultValue;
        if (!TryParseDouble(input, out value))
            return false;

        // Text such as "NaN" or "Infinity" parses as a double under invariant culture, so this
        // finiteness check is what rejects it.
        return IsValidValue(value);
    }

    public static bool TryParseDouble(string input, out double value)
    {
        value = DefaultValue;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // NumberStyles.Float allows a sign, a decimal point and an exponent but no group
        // separator. So "1,5" fails the invariant parse and falls to the current culture, where a
        // comma decimal separator reads it as 1.5.
        return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    public static bool IsValidValue(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    public static double ResolveValue(DraftingSettings settings) =>
        IsValidValue(settings.DistanceValue) ? settings.DistanceValue : DefaultValue;

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidValue(settings.DistanceValue))
            settings.DistanceValue = DefaultValue;
    }

    /// <summary>
    /// Display only: at most four decimals, rounded, with trailing zeros dropped, e.g. 2.123456
    /// gives "2.1235" and 3.0 gives "3". The stored value keeps full precision.
    /// </summary>
    public static string FormatNumber(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);

    public static string FormatStatus(DraftingSettings settings) =>
        "DISTANCE hiện tại: value=" + FormatNumber(ResolveValue(settings)) +
        ", lastRun=" + (settings.DistanceLastRun ? "true" : "false");

    public static string FormatRecorded(DraftingSettings settings) =>
        "DISTANCE = " + FormatNumber(ResolveValue(settings)) + ".";
}
