/*
 * Keeps the floating-point setting CaldateValue in DraftingSettings. Any finite number is
 * accepted, and the default is 0. Typed text is parsed in OnText and stored through SetCaldate,
 * while RunCaldate lets other code store a value without prompting. Both of these validate, store
 * and call Finish, which sets CaldateLastRun, sends a message and redraws. NaN or infinite stored
 * values read as DefaultValue, and EnsureDefaults overwrites them with it.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

public sealed class CaldateCommand : CadCommandBase
{
    public const double DefaultValue = 0;

    public override string Name => "CALDATE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveValue(ctx.Settings);
        // The prompt default comes from ResolveValue, so an invalid stored value appears as 0.
        Prompt = "CALDATE Julian date <" + FormatNumber(current) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // On failure the command keeps prompting and CaldateValue is left unchanged.
        if (!TryParseValue(trimmed, out var val))
        {
            ctx.Msg("CALDATE: ngày Julian phải là số.");
            return CommandResult.Continue;
        }

        return SetCaldate(val, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CALDATE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Repairs a NaN or infinite stored value before reporting, so the status and the settings
        // agree.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.CaldateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetCaldate(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("CALDATE: ngày Julian phải là số.");
            return CommandResult.Continue;
        }

        ctx.Settings.CaldateValue = value;
        return Finish(ctx);
    }

    public static CommandResult RunCaldate(CommandContext ctx)
    {
        // ResolveValue always yields a finite number, so this overload always passes validation
        // and re-records the current value.
        return RunCaldate(ResolveValue(ctx.Settings), ctx);
    }

    public static CommandResult RunCaldate(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("CALDATE: ngày Julian phải là số.");
            return CommandResult.Continue;
        }

        ctx.Settings.CaldateValue = value;
        return Finish(ctx);
    }

    public static bool TryParseValue(string input, out double value)
    {
        value = 0;
        // Text such as "NaN" or "Infinity" can parse as a double, so the finiteness check that
        // follows is what rejects it.
        if (!TryParseDouble(input, out value))
            return false;
        return IsValidValue(value);
    }

    public static bool TryParseDouble(string input, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var trimmed = input.Trim();
        // NumberStyles.Float allows exponents, so "2.45e6" parses. Because thousands separators
        // are not allowed, "2,5" fails in invariant culture and is then read as 2.5 under a
        // culture that uses a decimal comma.
        return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    public static bool IsValidValue(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    public static double ResolveValue(DraftingSettings settings)
    {
        if (!IsValidValue(settings.CaldateValue))
            return DefaultValue;
        return settings.CaldateValue;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidValue(settings.CaldateValue))
            settings.CaldateValue = DefaultValue;
    }

    public static string FormatNumber(double value)
    {
        // Display only: 2460000.123456 shows as 2460000.1235, while the stored value keeps full
        // precision.
        return value.ToString("0.####", CultureInfo.InvariantCulture);
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        // Reports the resolved value, so a NaN or infinite stored value is shown as 0.
        return "CALDATE hiện tại: value=" + FormatNumber(ResolveValue(settings)) + ", lastRun=" + (settings.CaldateLastRun ? "true" : "false");
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return "CALDATE = " + FormatNumber(ResolveValue(settings)) + ".";
    }
}
