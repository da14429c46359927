/*
 * Lets the user view or set DraftingSettings.DimaltrndValue, any finite double. Typed text is
 * parsed by TryParseValue and handed to SetDimaltrnd, which stores it and calls Finish to mark
 * DimaltrndLastRun, echo the value and redraw. Blank input or Enter only reports status. A stored
 * NaN or infinity is read as DefaultValue by ResolveValue and written back by EnsureDefaults
 * before any report or finish.
 */
using System.Globalization;

using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMALTRND — alternate units rounding value for dimension display.
/// </summary>
public sealed class DimaltrndCommand : CadCommandBase
{
    /// <summary>
    /// Repair value for a stored NaN or infinity.
    /// </summary>
    public const double DefaultValue = 0.0;

    public override string Name => "DIMALTRND";

    public override void Start(CommandContext ctx)
    {
        // Uses the resolved value, so the prompt never shows NaN.
        var cur = ResolveValue(ctx.Settings);
        Prompt = $"DIMALTRND alternate rounding <{FormatNumber(cur)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null text is treated as empty, so it reports status instead of throwing.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // Fails for non-numbers and for parsed NaN or infinity, and keeps the prompt open through
        // Continue.
        if (!TryParseValue(trimmed, out var value))
        {
            ctx.Msg("DIMALTRND: giá trị làm tròn đơn vị thay thế phải là số.");
            return CommandResult.Continue;
        }

        return SetDimaltrnd(value, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DIMALTRND: đã hủy.");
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
        ctx.Settings.DimaltrndLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Checks again so that callers outside OnText cannot store a non-finite value.
    /// </summary>
    public static CommandResult SetDimaltrnd(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("DIMALTRND: giá trị làm tròn đơn vị thay thế phải là số.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimaltrndValue = value;
        return Finish(ctx);
    }

    /// <summary>
    /// Re-applies the resolved value, so a stored NaN becomes 0 and is recorded as a run.
    /// </summary>
    public static CommandResult RunDimaltrnd(CommandContext ctx)
        => RunDimaltrnd(ResolveValue(ctx.Settings), ctx);

    public static CommandResult RunDimaltrnd(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("DIMALTRND: giá trị làm tròn đơn vị thay thế phải là số.");
            return CommandResult.Continue;
        }

        ctx.Settings.DimaltrndValue = value;
        return Finish(ctx);
    }

    /// <summary>
    /// Accepts zero and negative values. Only non-finite results are rejected.
    /// </summary>
    public static bool TryParseValue(string input, out double value)
    {
        value = 0.0;
        if (!TryParseDouble(input, out value))
            return false;

        return IsValidValue(value);
    }

    /// <summary>
    /// Tries invariant culture, then current culture. NumberStyles.Float allows exponents such as
    /// "1e-3".
    /// </summary>
    public static bool TryParseDouble(string input, out double value)
    {
        value = 0.0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
               || double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// Only finiteness is required, so any sign or magnitude is accepted.
    /// </summary>
    public static bool IsValidValue(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value);

    public static double ResolveValue(DraftingSettings settings)
        => IsValidValue(settings.DimaltrndValue) ? settings.DimaltrndValue : DefaultValue;

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidValue(settings.DimaltrndValue))
            settings.DimaltrndValue = DefaultValue;
    }

    /// <summary>
    /// Prints at most four decimals without trailing zeros: 2.0 gives "2" and 0.123456 gives
    /// "0.1235".
    /// </summary>
    public static string FormatNumber(double value)
        => value.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Reports the resolved value next to the raw lastRun flag.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"DIMALTRND hiện tại: value={FormatNumber(ResolveValue(settings))}, lastRun={(settings.DimaltrndLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"DIMALTRND = {FormatNumber(ResolveValue(settings))}.";
}
