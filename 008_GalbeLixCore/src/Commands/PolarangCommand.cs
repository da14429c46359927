/*
 * Keeps PolarangValue, the polar angle increment in degrees, in DraftingSettings, with 90 as the
 * fallback. Any stored value that is zero, negative, NaN or infinite counts as invalid.
 * ResolveValue substitutes 90 when reading, and EnsureDefaults writes 90 back before reporting or
 * finishing. Typed text is parsed and range-checked by TryParseValue, after which SetPolarang
 * stores it and calls Finish to set the last-run flag, echo and redraw. RunPolarang does the same
 * for a value supplied in code.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// POLARANG — tham số số học giới hạn theo độ với giá trị lớn hơn 0.
/// </summary>
public sealed class PolarangCommand : CadCommandBase
{
    public const double DefaultValue = 90.0;

    public override string Name => "POLARANG";

    public override void Start(CommandContext ctx)
    {
        double current = ResolveValue(ctx.Settings);
        Prompt = $"POLARANG polar angle increment (degrees) <{FormatNumber(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // Failure covers both bad text and values not above 0, so "abc", "0" and "-15" all give
        // the same message.
        if (!TryParseValue(trimmed, out double value))
        {
            ctx.Msg("POLARANG: góc polar phải là số > 0 (độ).");
            return CommandResult.Continue;
        }

        return SetPolarang(value, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("POLARANG: đã hủy.");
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
        ctx.Settings.PolarangLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Validates again so that direct callers which skip TryParseValue are still held to the rule
    /// that the value must be greater than 0.
    /// </summary>
    public static CommandResult SetPolarang(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("POLARANG: góc polar phải là số > 0 (độ).");
            return CommandResult.Continue;
        }

        ctx.Settings.PolarangValue = value;
        return Finish(ctx);
    }

    /// <summary>
    /// With a stored 0, this resolves to 90, writes 90 back and records a completed run.
    /// </summary>
    public static CommandResult RunPolarang(CommandContext ctx)
        => RunPolarang(ResolveValue(ctx.Settings), ctx);

    public static CommandResult RunPolarang(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("POLARANG: góc polar phải là số > 0 (độ).");
            return CommandResult.Continue;
        }

        ctx.Settings.PolarangValue = value;
        return Finish(ctx);
    }

    public static bool TryParseValue(string input, out double value)
    {
        value = 0.0;
        if (!TryParseDouble(input, out value))
            return false;

        return IsValidValue(value);
    }

    public static bool TryParseDouble(string input, out double value)
    {
        value = 0.0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // The invariant culture comes first, so "22.5" is read as 22.5 in any locale; the current
        // culture is tried only if that parse fails.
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

    /// <summary>
    /// Positive and finite only: 0.5 passes, while 0, -1 and a parsed "Infinity" fail.
    /// </summary>
    public static bool IsValidValue(double value)
        => value > 0.0 && !double.IsNaN(value) && !double.IsInfinity(value);

    public static double ResolveValue(DraftingSettings settings)
    {
        if (!IsValidValue(settings.PolarangValue))
            return DefaultValue;
        return settings.PolarangValue;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidValue(settings.PolarangValue))
            settings.PolarangValue = DefaultValue;
    }

    /// <summary>
    /// Prints at most four decimals with a dot, so 22.5 shows as "22.5", 1/3 as "0.3333" and 90 as
    /// "90".
    /// </summary>
    public static string FormatNumber(double value)
        => value.ToString("0.####", CultureInfo.InvariantCulture);

    public static string FormatStatus(DraftingSettings settings)
        => $"POLARANG hiện tại: value={FormatNumber(ResolveValue(settings))}, lastRun={(settings.PolarangLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"POLARANG = {FormatNumber(ResolveValue(settings))}.";
}
