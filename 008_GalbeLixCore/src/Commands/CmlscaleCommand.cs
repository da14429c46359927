/*
 * Keeps the CMLSCALE floating-point factor in ctx.Settings.CmlscaleValue, defaulting to 1.0. Typed
 * text is parsed by TryParseValue and passed to SetCmlscale, which stores it and calls Finish to
 * mark the setting as run, report and redraw; Enter or blank text only reports. The only validity
 * rule is that the number be finite, so zero and negative factors are stored as given, while NaN
 * or infinity reads as 1.0 and is replaced by EnsureDefaults.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>CMLSCALE</c> — multiline scale factor.
/// </summary>
public sealed class CmlscaleCommand : CadCommandBase
{
    public const double DefaultValue = 1.0;

    public override string Name => "CMLSCALE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveValue(ctx.Settings);
        Prompt = $"CMLSCALE multiline scale <{FormatNumber(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        if (!TryParseValue(t, out var value))
        {
            ctx.Msg("CMLSCALE: hệ số scale phải là số.");
            return CommandResult.Continue;
        }

        return SetCmlscale(value, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CMLSCALE: đã hủy.");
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
        ctx.Settings.CmlscaleLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetCmlscale(double value, CommandContext ctx)
    {
        // This is the same finite check as in RunCmlscale(double), so values from either entry
        // point are held to one rule.
        if (!IsValidValue(value))
        {
            ctx.Msg("CMLSCALE: hệ số scale phải là số.");
            return CommandResult.Continue;
        }

        ctx.Settings.CmlscaleValue = value;
        return Finish(ctx);
    }

    /// <summary>
    /// Re-stores the resolved value, so a stored NaN is replaced by 1.0 and LastRun becomes true.
    /// </summary>
    public static CommandResult RunCmlscale(CommandContext ctx) =>
        RunCmlscale(ResolveValue(ctx.Settings), ctx);

    public static CommandResult RunCmlscale(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("CMLSCALE: hệ số scale phải là số.");
            return CommandResult.Continue;
        }

        ctx.Settings.CmlscaleValue = value;
        return Finish(ctx);
    }

    public static bool TryParseValue(string input, out double value)
    {
        value = 0;
        if (!TryParseDouble(input, out value))
            return false;
        // Text such as "NaN" can parse under invariant rules but is refused here, so TryParseValue
        // succeeds only for finite numbers.
        return IsValidValue(value);
    }

    public static bool TryParseDouble(string input, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // NumberStyles.Float allows a sign, a decimal point and an exponent but no thousands
        // separator, so "1e3" gives 1000. "2,5" fails the invariant attempt and falls to
        // current-culture rules, which give 2.5 where the decimal separator is a comma.
        return double.TryParse(trimmed, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out value)
            || double.TryParse(trimmed, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture, out value);
    }

    public static bool IsValidValue(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);

    public static double ResolveValue(DraftingSettings settings) =>
        IsValidValue(settings.CmlscaleValue) ? settings.CmlscaleValue : DefaultValue;

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidValue(settings.CmlscaleValue))
            settings.CmlscaleValue = DefaultValue;
    }

    /// <summary>
    /// Rounds to at most four decimals and drops trailing zeros: 1.23456 shows as 1.2346 and 2.0
    /// shows as 2.
    /// </summary>
    public static string FormatNumber(double value) =>
        value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

    public static string FormatStatus(DraftingSettings settings) =>
        $"CMLSCALE hiện tại: value={FormatNumber(ResolveValue(settings))}, lastRun={(settings.CmlscaleLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"CMLSCALE = {FormatNumber(ResolveValue(settings))}.";
}
