/*
 * Shows or sets a positive annotation scale size stored in DraftingSettings. Start shows the
 * stored value, falling back to 1 without writing it. Typed text goes through TryParseValue, then
 * SetAnnoscalesize stores it, and Finish sets the last-run flag, prints the result and redraws.
 * Enter or blank input only reports and completes, replacing an invalid stored value with the
 * default along the way. The static Set and Run methods let other code take the same
 * store-and-finish path without the prompt.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class AnnoscalesizeCommand : CadCommandBase
{
    public const double DefaultValue = 1.0;

    public override string Name => "ANNOSCALESIZE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveValue(ctx.Settings);
        Prompt = $"ANNOSCALESIZE kích thước scale chú thích <{FormatNumber(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    /// <summary>
    /// Blank input behaves like Enter. A bad number returns Continue, so the prompt stays open for
    /// another try.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        if (!TryParseValue(trimmed, out var value))
        {
            ctx.Msg("ANNOSCALESIZE: kích thước scale chú thích phải là số > 0.");
            return CommandResult.Continue;
        }

        return SetAnnoscalesize(value, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ANNOSCALESIZE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Đặt <see cref="DraftingSettings.AnnoscalesizeValue"/>, đánh dấu đã chạy.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // Finish can be called directly with an invalid stored value, so that value is reset to 1
        // before it is printed.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.AnnoscalesizeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetAnnoscalesize(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("ANNOSCALESIZE: kích thước scale chú thích phải là số > 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.AnnoscalesizeValue = value;
        return Finish(ctx);
    }

    /// <summary>
    /// Re-applies the current value, or 1 when the stored value is invalid, through the validating
    /// overload. The resolved value is then written back as a valid setting.
    /// </summary>
    public static CommandResult RunAnnoscalesize(CommandContext ctx)
    {
        return RunAnnoscalesize(ResolveValue(ctx.Settings), ctx);
    }

    public static CommandResult RunAnnoscalesize(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("ANNOSCALESIZE: kích thước scale chú thích phải là số > 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.AnnoscalesizeValue = value;
        return Finish(ctx);
    }

    public static bool TryParseValue(string? input, out double value)
    {
        value = 0;
        if (!TryParseDouble(input, out value))
            return false;
        return IsValidValue(value);
    }

    /// <summary>
    /// Invariant culture is tried first, then the current culture. "1.5" parses either way. "0,5"
    /// fails the invariant try, because Float does not allow thousands separators, and then parses
    /// as 0.5 under a culture that uses a comma for decimals.
    /// </summary>
    public static bool TryParseDouble(string? input, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        return double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// Rejects zero, negative numbers, NaN and both infinities.
    /// </summary>
    public static bool IsValidValue(double value)
    {
        return value > 0 && !double.IsNaN(value) && !double.IsInfinity(value);
    }

    /// <summary>
    /// A read-only fallback: unlike EnsureDefaults, it never writes the default back into settings.
    /// </summary>
    public static double ResolveValue(DraftingSettings settings)
    {
        return IsValidValue(settings.AnnoscalesizeValue)
            ? settings.AnnoscalesizeValue
            : DefaultValue;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidValue(settings.AnnoscalesizeValue))
            settings.AnnoscalesizeValue = DefaultValue;
    }

    /// <summary>
    /// Shows up to four decimals with a dot, so 2.54321 prints as "2.5432" and 3 prints as "3".
    /// </summary>
    public static string FormatNumber(double value)
    {
        return value.ToString("0.####", CultureInfo.InvariantCulture);
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        return "ANNOSCALESIZE hiện tại: value=" + FormatNumber(ResolveValue(settings)) +
               ", lastRun=" + (settings.AnnoscalesizeLastRun ? "true" : "false");
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"ANNOSCALESIZE = {FormatNumber(ResolveValue(settings))}.";
    }
}
