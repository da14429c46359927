/*
 * Reads or sets one number in the drafting settings, TdcreateValue, which the prompt calls total
 * editing time in days. Start prints the current value. Enter or blank input reports it and
 * completes, while a number is parsed and stored through SetTdcreate, which also sets
 * TdcreateLastRun and prints the new value. A stored NaN or infinite value reads as 0, and
 * EnsureDefaults writes 0 over it.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// TDCREATE: xem/đặt tổng thời gian chỉnh sửa (ngày).
/// Một lệnh thuần text: Enter = báo giá trị hiện tại, số = đổi.
/// </summary>
public sealed class TdcreateCommand : CadCommandBase
{
    public const double DefaultValue = 0;

    public override string Name => "TDCREATE";

    public override void Start(CommandContext ctx)
    {
        // The prompt shows the resolved value, so an invalid stored value appears as 0.
        double value = ResolveValue(ctx.Settings);
        Prompt = "TDCREATE total editing time (days) <"
            + FormatNumber(value) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        // Blank input behaves exactly like Enter.
        if (string.IsNullOrEmpty(t))
        {
            return OnEnter(ctx);
        }

        // Unparseable input prints a message and keeps the command waiting for another entry.
        if (!TryParseValue(t, out double val))
        {
            ctx.Msg("TDCREATE: thời gian tạo phải là số (ngày).");
            return CommandResult.Continue;
        }

        return SetTdcreate(val, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TDCREATE: đã hủy.");
        base.OnCancel(ctx);
    }

    // ── Helpers ─────────────────────────────────────────────────────────────

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Reporting can still change settings by replacing an invalid value with 0, but it does
        // not set TdcreateLastRun.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // TdcreateLastRun becomes true only here, that is after a value has been stored.
        ctx.Settings.TdcreateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetTdcreate(double value, CommandContext ctx)
    {
        // Only NaN and infinity are rejected; negative and zero values are stored as given.
        if (!IsValidValue(value))
        {
            ctx.Msg("TDCREATE: thời gian tạo phải là số (ngày).");
            return CommandResult.Continue;
        }

        ctx.Settings.TdcreateValue = value;
        return Finish(ctx);
    }

    public static CommandResult RunTdcreate(CommandContext ctx)
        => RunTdcreate(ResolveValue(ctx.Settings), ctx);

    public static CommandResult RunTdcreate(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("TDCREATE: thời gian tạo phải là số (ngày).");
            return CommandResult.Continue;
        }

        ctx.Settings.TdcreateValue = value;
        return Finish(ctx);
    }

    public static bool TryParseValue(string input, out double value)
    {
        value = DefaultValue;
        if (!TryParseDouble(input, out value)) return false;
        return IsValidValue(value);
    }

    public static bool TryParseDouble(string? input, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        string text = input.Trim();
        // The invariant culture is tried first ("1.5"), then the current culture ("1,5" in comma
        // locales). NumberStyles.Float also accepts exponents, so "1e2" gives 100.
        return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    public static bool IsValidValue(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>Giá trị TDCREATE hiện có, fallback <see cref="DefaultValue"/>.</summary>
    public static double ResolveValue(DraftingSettings settings)
    {
        if (!IsValidValue(settings.TdcreateValue))
            return DefaultValue;
        return settings.TdcreateValue;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidValue(settings.TdcreateValue))
            settings.TdcreateValue = DefaultValue;
    }

    /// <summary>
    /// Up to four decimals with the invariant culture: 2.123456 gives "2.1235" and 3 gives "3".
    /// </summary>
    public static string FormatNumber(double value)
        => value.ToString("0.####", CultureInfo.InvariantCulture);

    public static string FormatStatus(DraftingSettings settings)
        => "TDCREATE hiện tại: value=" + FormatNumber(ResolveValue(settings))
           + ", lastRun=" + (settings.TdcreateLastRun ? "true" : "false");

    public static string FormatRecorded(DraftingSettings settings)
        => "TDCREATE = " + FormatNumber(ResolveValue(settings)) + ".";
}
