/*
 * Keeps one calendar-time number in DraftingSettings.CaltimeValue along with the CaltimeLastRun
 * flag. Start puts the current value in the prompt and prints the status. Enter or blank text only
 * reports, while numeric text goes TryParseValue → SetCaltime → Finish, which stores the value,
 * sets the flag, prints it and redraws. NaN or infinity counts as unset: ResolveValue reads it as
 * 0 and EnsureDefaults writes 0 back, while any finite number, negative included, is accepted.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>CALTIME — xem / đặt giá trị calendar time và ghi nhận lần chạy.</summary>
public sealed class CaltimeCommand : CadCommandBase
{
    public const double DefaultValue = 0.0;

    public override string Name => "CALTIME";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveValue(ctx.Settings);
        Prompt = $"CALTIME calendar time <{FormatNumber(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated the same as blank text.
        var value = (text ?? "").Trim();
        if (string.IsNullOrEmpty(value))
            return OnEnter(ctx);
        // Unparseable text returns Continue, so the command stays open for another try.
        if (!TryParseValue(value, out var calendarTime))
        {
            ctx.Msg("CALTIME: giá trị calendar time phải là số.");
            return CommandResult.Continue;
        }
        return SetCaltime(calendarTime, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CALTIME: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        var s = ctx.Settings;
        EnsureDefaults(s);
        ctx.Msg(FormatStatus(s));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        var s = ctx.Settings;
        EnsureDefaults(s);
        // The flag is set on every successful store, whether or not the value changed.
        s.CaltimeLastRun = true;
        ctx.Msg(FormatRecorded(s));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetCaltime(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("CALTIME: giá trị calendar time phải là số.");
            return CommandResult.Continue;
        }

        var s = ctx.Settings;
        s.CaltimeValue = value;
        return Finish(ctx);
    }

    public static CommandResult RunCaltime(CommandContext ctx)
    {
        // Re-stores the resolved value, so a stored NaN becomes 0 and is recorded as a run.
        return RunCaltime(ResolveValue(ctx.Settings), ctx);
    }

    public static CommandResult RunCaltime(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("CALTIME: giá trị calendar time phải là số.");
            return CommandResult.Continue;
        }

        var s = ctx.Settings;
        s.CaltimeValue = value;
        return Finish(ctx);
    }

    public static bool TryParseValue(string input, out double value)
    {
        value = 0;
        if (!TryParseDouble(input, out value))
            return false;
        return IsValidValue(value);
    }

    /// <summary>
    /// Tries the invariant culture first, then the current culture. '2.5' always reads as 2.5,
    /// while '2,5' fails the invariant parse, because Float does not allow thousands separators,
    /// and succeeds only where the comma is the decimal separator.
    /// </summary>
    public static bool TryParseDouble(string input, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var s = input.Trim();
        return double.TryParse(s, System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out value)
            || double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture, out value);
    }

    public static bool IsValidValue(double value)
    {
        return !double.IsNaN(value) && !double.IsInfinity(value);
    }

    public static double ResolveValue(DraftingSettings settings)
    {
        var value = settings.CaltimeValue;
        return IsValidValue(value) ? value : DefaultValue;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidValue(settings.CaltimeValue))
            settings.CaltimeValue = DefaultValue;
    }

    /// <summary>
    /// Prints up to four decimals with trailing zeros dropped: 2.123456 prints 2.1235 and 3.0
    /// prints 3.
    /// </summary>
    public static string FormatNumber(double value) =>
        value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

    public static string FormatStatus(DraftingSettings settings) =>
        $"CALTIME hiện tại: value={FormatNumber(ResolveValue(settings))}, lastRun={(settings.CaltimeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"CALTIME = {FormatNumber(ResolveValue(settings))}.";
}
