/*
 * Reads and sets the OFFSETDIST value, a double stored in DraftingSettings.OffsetdistValue with
 * 1.0 as the fallback. Start prompts with the current value and Enter reports it. Typed text
 * passes through TryParseValue and SetOffsetdist, which writes the value and hands off to Finish.
 * Finish marks OffsetdistLastRun, reports the value and redraws. ResolveValue substitutes the
 * default for a stored NaN or infinity without writing it, whereas EnsureDefaults stores the
 * default.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// OFFSETDIST — CAD 2017+ parameter (default 1.0).
/// Sets the default offset distance used by OFFSET when no distance was typed this session.
/// </summary>
public sealed class OffsetdistCommand : CadCommandBase
{
    public const double DefaultValue = 1.0;

    public override string Name => "OFFSETDIST";

    public override void Start(CommandContext ctx)
    {
        var value = ResolveValue(ctx.Settings);
        Prompt = $"OFFSETDIST offset distance <{FormatNumber(value)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // Only NaN and infinities are rejected here. Zero and negative distances are stored as
        // given.
        if (!TryParseValue(input, out var value))
        {
            ctx.Msg("OFFSETDIST: khoảng cách offset phải là số.");
            return CommandResult.Continue;
        }

        return SetOffsetdist(value, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("OFFSETDIST: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Reporting repairs a NaN or infinite stored value but leaves LastRun untouched.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.OffsetdistLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetOffsetdist(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("OFFSETDIST: khoảng cách offset phải là số.");
            return CommandResult.Continue;
        }

        ctx.Settings.OffsetdistValue = value;
        return Finish(ctx);
    }

    public static CommandResult RunOffsetdist(CommandContext ctx)
    {
        // This re-applies the resolved current value. It marks LastRun and replaces a NaN or
        // infinite stored value with 1.0.
        return RunOffsetdist(ResolveValue(ctx.Settings), ctx);
    }

    public static CommandResult RunOffsetdist(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("OFFSETDIST: khoảng cách offset phải là số.");
            return CommandResult.Continue;
        }

        ctx.Settings.OffsetdistValue = value;
        return Finish(ctx);
    }

    public static bool TryParseValue(string input, out double value)
    {
        value = 0;
        if (!TryParseDouble(input, out value))
            return false;

        return IsValidValue(value);
    }

    public static bool TryParseDouble(string input, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // The invariant culture is tried first, so "2.5" reads as 2.5 everywhere. Under a current
        // culture whose decimal separator is a comma, "2,5" fails the invariant parse, because
        // NumberStyles.Float allows no group separators, and is then read as 2.5.
        return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
               double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// Text such as "NaN" or "Infinity" can parse successfully, so this check is what keeps those
    /// values out of the setting.
    /// </summary>
    public static bool IsValidValue(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);

    public static double ResolveValue(DraftingSettings settings)
    {
        if (!IsValidValue(settings.OffsetdistValue))
            return DefaultValue;
        return settings.OffsetdistValue;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidValue(settings.OffsetdistValue))
            settings.OffsetdistValue = DefaultValue;
    }

    /// <summary>
    /// Shows up to four decimals and drops trailing zeros: 1.0 shows as "1", 2.5 as "2.5", and
    /// 0.123456 as "0.1235".
    /// </summary>
    public static string FormatNumber(double value) =>
        value.ToString("0.####", CultureInfo.InvariantCulture);

    public static string FormatStatus(DraftingSettings settings) =>
        $"OFFSETDIST hiện tại: value={FormatNumber(ResolveValue(settings))}, lastRun={(settings.OffsetdistLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"OFFSETDIST = {FormatNumber(ResolveValue(settings))} (OFFSET dùng làm khoảng mặc định).";
}
