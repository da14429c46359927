/*
 * Stores a finite floating-point value, TimemarkValue, in DraftingSettings and records that the
 * command ran. Typed text goes through TryParseValue and then SetTimemark, and the headless
 * RunTimemark overloads validate the same way. On success, both end in Finish, which normalizes
 * settings, sets TimemarkLastRun, reports and redraws. Enter or blank text only reports the
 * current value.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// TIMEMARK — numeric time mark parameter. Default: 0. Headless path: <see cref="RunTimemark"/>.
/// </summary>
public sealed class TimemarkCommand : CadCommandBase
{
    public const double DefaultValue = 0;

    public override string Name => "TIMEMARK";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveValue(ctx.Settings);
        Prompt = $"TIMEMARK time mark <{FormatNumber(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // Unparsable text and non-finite numbers get the same message, and the command stays open.
        if (!TryParseValue(input, out var value))
        {
            ctx.Msg("TIMEMARK: giá trị time mark phải là số.");
            return CommandResult.Continue;
        }

        return SetTimemark(value, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TIMEMARK: đã hủy.");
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
        ctx.Settings.TimemarkLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// An invalid value returns Continue and leaves settings untouched; a valid one is stored, and
    /// Finish marks the run.
    /// </summary>
    public static CommandResult SetTimemark(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("TIMEMARK: giá trị time mark phải là số.");
            return CommandResult.Continue;
        }

        ctx.Settings.TimemarkValue = value;
        return Finish(ctx);
    }

    /// <summary>Headless: uses <see cref="Drafting.DraftingSettings.TimemarkValue"/> as time mark; records last run.</summary>
    public static CommandResult RunTimemark(CommandContext ctx) =>
        RunTimemark(ResolveValue(ctx.Settings), ctx);

    /// <summary>
    /// RunTimemark(ctx) feeds the resolved current value back through here, so it re-stores that
    /// value and marks the run.
    /// </summary>
    public static CommandResult RunTimemark(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("TIMEMARK: giá trị time mark phải là số.");
            return CommandResult.Continue;
        }

        ctx.Settings.TimemarkValue = value;
        return Finish(ctx);
    }

    public static bool TryParseValue(string? input, out double value)
    {
        value = DefaultValue;
        // Parsing and the finiteness check are separate because the invariant culture parses "NaN"
        // as a number; IsValidValue then rejects it.
        if (!TryParseDouble(input, out value))
            return false;

        return IsValidValue(value);
    }

    public static bool TryParseDouble(string? input, out double value)
    {
        value = DefaultValue;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // NumberStyles.Float allows a sign, a decimal point and an exponent but no group
        // separators, so "1.5e3" reads as 1500. If the invariant parse fails, the current culture
        // gets a second try, which reads "1,5" as 1.5 where the comma is the decimal mark.
        return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               || double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// Any finite double is valid, including zero and negatives.
    /// </summary>
    public static bool IsValidValue(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Reads without writing, mapping a non-finite stored value to DefaultValue; EnsureDefaults
    /// does the same mapping but writes it back.
    /// </summary>
    public static double ResolveValue(Drafting.DraftingSettings settings)
    {
        if (!IsValidValue(settings.TimemarkValue))
            return DefaultValue;

        return settings.TimemarkValue;
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        if (!IsValidValue(settings.TimemarkValue))
            settings.TimemarkValue = DefaultValue;
    }

    /// <summary>
    /// Prints at most four decimals with trailing zeros dropped: 2.5 prints as "2.5" and 1.23456
    /// prints as "1.2346".
    /// </summary>
    public static string FormatNumber(double value) =>
        value.ToString("0.####", CultureInfo.InvariantCulture);

    public static string FormatStatus(Drafting.DraftingSettings settings) =>
        $"TIMEMARK hiện tại: value={FormatNumber(ResolveValue(settings))}, lastRun={(settings.TimemarkLastRun ? "true" : "false")}";

    public static string FormatRecorded(Drafting.DraftingSettings settings) =>
        $"TIMEMARK = {FormatNumber(ResolveValue(settings))}.";
}
