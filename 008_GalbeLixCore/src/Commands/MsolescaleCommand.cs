/*
 * Reads and sets the MSOLESCALE factor in DraftingSettings, a finite double greater than 0 with
 * default 1. Start puts the resolved current value in the prompt. Typed text goes through
 * TryParseValue and then SetMsolescale, while Enter or blank text only reports. Finish repairs an
 * invalid stored value, sets MsolescaleLastRun, echoes the value and redraws. Every displayed
 * number is formatted with at most four decimals in invariant format.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>MSOLESCALE</c> — OLE scale (số > 0, mặc định 1).
/// </summary>
public sealed class MsolescaleCommand : CadCommandBase
{
    public const double DefaultValue = 1.0;

    public override string Name => "MSOLESCALE";

    public override void Start(CommandContext ctx)
    {
        double current = ResolveValue(ctx.Settings);
        // The prompt default is the resolved value, so an invalid stored factor shows as 1 without
        // being written yet.
        Prompt = "MSOLESCALE OLE scale <" + FormatNumber(current) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null becomes empty, and blank input falls through to the report path without changing
        // the factor.
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // A parse failure and an out-of-range number give the same message, and the prompt result
        // stays Continue.
        if (TryParseValue(trimmed, out double value) == false)
        {
            ctx.Msg("MSOLESCALE: hệ số OLE scale phải là số > 0.");
            return CommandResult.Continue;
        }

        return SetMsolescale(value, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MSOLESCALE: đã hủy.");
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
        ctx.Settings.MsolescaleLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// SetMsolescale and RunMsolescale(double) check and store the same way; 0, a negative value,
    /// NaN or infinity returns Continue and leaves settings unchanged.
    /// </summary>
    public static CommandResult SetMsolescale(double value, CommandContext ctx)
    {
        if (IsValidValue(value) == false)
        {
            ctx.Msg("MSOLESCALE: hệ số OLE scale phải là số > 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.MsolescaleValue = value;
        return Finish(ctx);
    }

    public static CommandResult RunMsolescale(CommandContext ctx)
    {
        // Re-applies the resolved stored value: a stored 0 resolves to 1, which is then written
        // and recorded through Finish.
        return RunMsolescale(ResolveValue(ctx.Settings), ctx);
    }

    public static CommandResult RunMsolescale(double value, CommandContext ctx)
    {
        if (IsValidValue(value) == false)
        {
            ctx.Msg("MSOLESCALE: hệ số OLE scale phải là số > 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.MsolescaleValue = value;
        return Finish(ctx);
    }

    public static bool TryParseValue(string? input, out double value)
    {
        value = 0;
        // A parsed "-2" returns false here, with value left at -2.
        if (TryParseDouble(input, out value) == false)
            return false;

        return IsValidValue(value);
    }

    public static bool TryParseDouble(string? input, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // Invariant culture is tried first, so "1.5" always reads as one and a half;
        // NumberStyles.Float allows no group separators, so "1,5" fails there and parses as 1.5
        // only where the current culture uses a decimal comma.
        return double.TryParse(
                   trimmed,
                   NumberStyles.Float,
                   CultureInfo.InvariantCulture,
                   out value)
               || double.TryParse(
                   trimmed,
                   NumberStyles.Float,
                   CultureInfo.CurrentCulture,
                   out value);
    }

    public static bool IsValidValue(double value)
    {
        // Positive infinity passes value > 0, so the infinity check is what turns it away.
        return value > 0
               && !double.IsNaN(value)
               && !double.IsInfinity(value);
    }

    public static double ResolveValue(DraftingSettings settings)
    {
        // Reading never writes: an invalid stored factor is reported as 1 but stays stored until
        // EnsureDefaults runs.
        if (IsValidValue(settings.MsolescaleValue) == false)
            return DefaultValue;
        return settings.MsolescaleValue;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (IsValidValue(settings.MsolescaleValue) == false)
            settings.MsolescaleValue = DefaultValue;
    }

    public static string FormatNumber(double value)
    {
        // "0.####" rounds to four decimals and drops trailing zeros: 1.0 prints "1", 0.123456
        // prints "0.1235".
        return value.ToString("0.####", CultureInfo.InvariantCulture);
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        return "MSOLESCALE hiện tại: value="
               + FormatNumber(ResolveValue(settings))
               + ", lastRun="
               + (settings.MsolescaleLastRun ? "true" : "false");
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return "MSOLESCALE = " + FormatNumber(ResolveValue(settings)) + ".";
    }
}
