/*
 * Stores the HATCH pattern spacing as a positive finite double in DraftingSettings. Typed input
 * goes through TryParseValue and then SetHpspace, and RunHpspace applies the same validation for
 * direct callers. Both paths end in Finish, which normalizes, sets HpspaceLastRun, reports and
 * redraws. Values are printed through FormatNumber with at most four decimals, and an invalid
 * stored value reads as DefaultValue.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Drafting session HPSPACE — persist hatch pattern spacing value for HATCH.
/// Main-thread DI safe: no Document / CurrentDocument / SendCommandAsync.
/// </summary>
public sealed class HpspaceCommand : CadCommandBase
{
    /// <summary>
    /// Fallback for a stored spacing that is zero, negative, NaN or infinite.
    /// </summary>
    public const double DefaultValue = 50.0;

    public override string Name => "HPSPACE";

    public override void Start(CommandContext ctx)
    {
        var value = ResolveValue(ctx.Settings);
        Prompt = $"HPSPACE hatch pattern spacing <{FormatNumber(value)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // Input such as "0", "-5" or "abc" fails here, and the stored spacing is kept.
        if (!TryParseValue(raw, out double value))
        {
            ctx.Msg("HPSPACE: khoảng cách pattern hatch phải là số > 0.");
            return CommandResult.Continue;
        }
        return SetHpspace(value, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HPSPACE: đã hủy.");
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
        ctx.Settings.HpspaceLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Validates again because it is public and can be called with values that were never parsed.
    /// </summary>
    public static CommandResult SetHpspace(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("HPSPACE: khoảng cách pattern hatch phải là số > 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.HpspaceValue = value;
        return Finish(ctx);
    }

    /// <summary>
    /// Re-applies the resolved spacing, so a stored 0 is saved as 50 and a run is recorded.
    /// </summary>
    public static CommandResult RunHpspace(CommandContext ctx) =>
        RunHpspace(ResolveValue(ctx.Settings), ctx);

    public static CommandResult RunHpspace(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("HPSPACE: khoảng cách pattern hatch phải là số > 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.HpspaceValue = value;
        return Finish(ctx);
    }

    public static bool TryParseValue(string? input, out double value)
    {
        value = 0.0;
        if (!TryParseDouble(input, out value))
            return false;
        return IsValidValue(value);
    }

    /// <summary>
    /// The invariant culture is tried first, so "2.5" always means 2.5. "2,5" fails that parse
    /// because thousands separators are not allowed, then is retried in the current culture, where
    /// a comma decimal separator gives 2.5. Exponents work too: "1e2" gives 100.
    /// </summary>
    public static bool TryParseDouble(string? input, out double value)
    {
        value = 0.0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value) ||
               double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// Infinity passes the &gt; 0 test, so the IsInfinity check is what rejects input like
    /// "Infinity". NaN already fails the comparison.
    /// </summary>
    public static bool IsValidValue(double value) =>
        value > 0.0 && !double.IsNaN(value) && !double.IsInfinity(value);

    public static double ResolveValue(DraftingSettings settings)
    {
        if (!IsValidValue(settings.HpspaceValue))
            return DefaultValue;

        return settings.HpspaceValue;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidValue(settings.HpspaceValue))
            settings.HpspaceValue = DefaultValue;
    }

    /// <summary>
    /// Rounds to at most four decimals with no trailing zeros: 50 prints "50" and 12.345678 prints
    /// "12.3457", while the stored value keeps full precision.
    /// </summary>
    public static string FormatNumber(double value) =>
        value.ToString("0.####", CultureInfo.InvariantCulture);

    public static string FormatStatus(DraftingSettings settings) =>
        $"HPSPACE hiện tại: value={FormatNumber(ResolveValue(settings))}, lastRun={(settings.HpspaceLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"HPSPACE = {FormatNumber(ResolveValue(settings))} (HATCH dùng).";
}
