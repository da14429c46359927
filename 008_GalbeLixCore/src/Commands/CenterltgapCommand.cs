/*
 * Reads and stores CenterltgapValue, a non-negative finite double with 0.05 as the fallback. Start
 * prompts with the formatted current value, and Enter only reports it. Typed text is parsed and
 * range-checked, then handed to SetCenterltgap, which stores it and calls Finish to mark
 * CenterltgapLastRun, echo the value and redraw. Invalid input keeps the prompt open by returning
 * Continue. Unlike the integer settings, there is no upper bound.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>Giống AutoCAD CENTERLTGAP — khoảng hở giữa bộ centerline khi dùng linetype.</summary>
public sealed class CenterltgapCommand : CadCommandBase
{
    public const double DefaultValue = 0.05;

    public override string Name => "CENTERLTGAP";

    public override void Start(CommandContext ctx)
    {
        double current = ResolveValue(ctx.Settings);
        Prompt = $"CENTERLTGAP khoảng hở centerline <{FormatNumber(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // TryParseValue combines parsing with the range check, so "-1" fails here even though it
        // is a number.
        if (!TryParseValue(raw, out var value))
        {
            ctx.Msg("CENTERLTGAP: khoảng hở phải là số ≥ 0.");
            return CommandResult.Continue;
        }

        return SetCenterltgap(value, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CENTERLTGAP: đã hủy.");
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
        ctx.Settings.CenterltgapLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetCenterltgap(double value, CommandContext ctx)
    {
        // The value is checked again because this public method can be reached with numbers that
        // did not come through TryParseValue.
        if (!IsValidValue(value))
        {
            ctx.Msg("CENTERLTGAP: khoảng hở phải là số ≥ 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.CenterltgapValue = value;
        return Finish(ctx);
    }

    public static CommandResult RunCenterltgap(CommandContext ctx)
    {
        // Re-applies the resolved value, which is always valid, so this only marks the last run
        // and redraws.
        return RunCenterltgap(ResolveValue(ctx.Settings), ctx);
    }

    public static CommandResult RunCenterltgap(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("CENTERLTGAP: khoảng hở phải là số ≥ 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.CenterltgapValue = value;
        return Finish(ctx);
    }

    public static bool TryParseValue(string? input, out double value)
    {
        value = 0;
        if (!TryParseDouble(input, out value))
            return false;
        return IsValidValue(value);
    }

    public static bool TryParseDouble(string? input, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var raw = input.Trim();
        // Example: "0.5" parses under the invariant culture. "0,5" fails there and is then tried
        // under the current culture, which yields 0.5 only where a comma is the decimal separator.
        return double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// NaN already fails value &gt;= 0, and infinities are excluded, so a stored gap is always a
    /// finite number of zero or more.
    /// </summary>
    public static bool IsValidValue(double value) =>
        value >= 0 && !double.IsNaN(value) && !double.IsInfinity(value);

    /// <summary>
    /// Reads without writing back, so an invalid stored value keeps showing as 0.05 until
    /// EnsureDefaults or a new value replaces it.
    /// </summary>
    public static double ResolveValue(DraftingSettings settings)
    {
        if (!IsValidValue(settings.CenterltgapValue))
            return DefaultValue;

        return settings.CenterltgapValue;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidValue(settings.CenterltgapValue))
            settings.CenterltgapValue = DefaultValue;
    }

    /// <summary>
    /// Up to four decimals, trailing zeros dropped, invariant culture: 0.05 shows as 0.05, 0.123456
    /// as 0.1235, and 2.0 as 2.
    /// </summary>
    public static string FormatNumber(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);

    public static string FormatStatus(DraftingSettings settings) =>
        $"CENTERLTGAP hiện tại: value={FormatNumber(ResolveValue(settings))}, lastRun={(settings.CenterltgapLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"CENTERLTGAP = {FormatNumber(ResolveValue(settings))}.";
}
