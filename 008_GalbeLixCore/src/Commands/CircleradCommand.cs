/*
 * Keeps the default circle radius in DraftingSettings.CircleradValue and reports it. Start shows
 * the current value and prompts for a new one. Enter only reports the value. Typed text is parsed,
 * checked and stored, and Finish then sets the last-run flag, prints the recorded value and
 * redraws. A stored value that is negative, NaN or infinite is read as DefaultValue by
 * ResolveValue, and EnsureDefaults writes that default back before any report or finish. The
 * static helpers take the context or settings as arguments, so other code can run the same
 * set-and-finish path without an instance.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// CIRCLERAD: default circle radius.
/// </summary>
public sealed class CircleradCommand : CadCommandBase
{
    /// <summary>
    /// Fallback used whenever the stored radius fails IsValidValue. Zero itself passes that check,
    /// so a stored 0 is kept as a real value.
    /// </summary>
    public const double DefaultValue = 0.0;

    public override string Name => "CIRCLERAD";

    public override void Start(CommandContext ctx)
    {
        var value = ResolveValue(ctx.Settings);
        // The prompt uses the resolved value, so a corrupt stored radius is shown as 0 here
        // without being overwritten yet.
        Prompt = $"CIRCLERAD bán kính mặc định circle <{FormatNumber(value)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null is treated as empty. Empty or all-whitespace input goes to OnEnter, which reports
        // and completes without changing the radius.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // On a failed parse the command returns Continue, which leaves it running so the user can
        // type again. Settings are not touched.
        if (!TryParseValue(trimmed, out var value))
        {
            ctx.Msg("CIRCLERAD: bán kính phải là số ≥ 0.");
            return CommandResult.Continue;
        }

        return SetCirclerad(value, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CIRCLERAD: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// EnsureDefaults runs before formatting, so an invalid stored radius is replaced by 0 in
    /// settings, not only shown as 0.
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Common end step for every successful set. It marks CircleradLastRun true even when the new
    /// radius equals the old one.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.CircleradLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Checks the value again because callers may pass numbers that never went through
    /// TryParseValue. A rejected value returns Continue and leaves settings unchanged.
    /// </summary>
    public static CommandResult SetCirclerad(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("CIRCLERAD: bán kính phải là số ≥ 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.CircleradValue = value;
        return Finish(ctx);
    }

    /// <summary>
    /// Re-applies the current resolved radius through the full finish path. If the stored value was
    /// invalid, this stores 0.
    /// </summary>
    public static CommandResult RunCirclerad(CommandContext ctx)
    {
        return RunCirclerad(ResolveValue(ctx.Settings), ctx);
    }

    public static CommandResult RunCirclerad(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("CIRCLERAD: bán kính phải là số ≥ 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.CircleradValue = value;
        return Finish(ctx);
    }

    /// <summary>
    /// Example: "2.5" gives true and 2.5. "-1" parses, but IsValidValue rejects it, so the result
    /// is false while value still holds -1.
    /// </summary>
    public static bool TryParseValue(string input, out double value)
    {
        value = 0;
        if (!TryParseDouble(input, out value))
            return false;

        return IsValidValue(value);
    }

    /// <summary>
    /// Invariant culture is tried first, so "2.5" always means 2.5. Input the invariant rules
    /// reject gets a second try with the current culture's separators.
    /// </summary>
    public static bool TryParseDouble(string input, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               || double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    public static bool IsValidValue(double value)
    {
        // Any comparison with NaN is false, so value >= 0 already rejects NaN. Positive infinity
        // passes >= 0 and is rejected only by the IsInfinity test.
        return value >= 0 && !double.IsNaN(value) && !double.IsInfinity(value);
    }

    public static double ResolveValue(DraftingSettings settings)
    {
        if (!IsValidValue(settings.CircleradValue))
            return DefaultValue;

        return settings.CircleradValue;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidValue(settings.CircleradValue))
            settings.CircleradValue = DefaultValue;
    }

    public static string FormatNumber(double value)
    {
        // Shows at most four decimals, drops trailing zeros and always uses a dot. For example,
        // 2.50000 gives "2.5" and 1.23456 gives "1.2346".
        return value.ToString("0.####", CultureInfo.InvariantCulture);
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        var value = ResolveValue(settings);
        return $"CIRCLERAD hiện tại: value={FormatNumber(value)}, lastRun={(settings.CircleradLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var value = ResolveValue(settings);
        return $"CIRCLERAD = {FormatNumber(value)} (CIRCLE dùng).";
    }
}
