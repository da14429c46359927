/*
 * Stores an angle in degrees in DraftingSettings.AngleValue and reports it. Typed text is parsed
 * with TryParseValue and stored through SetAngle, while Enter only reports. Finish sets
 * AngleLastRun, prints the value and requests a redraw. The only rule kept is that the value be
 * finite. NaN and infinities are rejected on input and replaced by 0.0 on read or repair, while
 * negative values and values beyond 360 pass unchanged.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class AngleCommand : CadCommandBase
{
    public const double DefaultValue = 0.0;

    public override string Name => "ANGLE";

    public override void Start(CommandContext ctx)
    {
        var value = ResolveValue(ctx.Settings);
        // FormatNumber keeps at most four decimals, so a stored 12.345678 shows as <12.3457>.
        Prompt = "ANGLE angle (degrees) <" + FormatNumber(value) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // Fails both for text that is not a number and for text that parses to NaN or infinity.
        if (!TryParseValue(trimmed, out var value))
        {
            ctx.Msg("ANGLE: góc phải là số (độ).");
            return CommandResult.Continue;
        }

        return SetAngle(value, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ANGLE: đã hủy.");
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
        ctx.Settings.AngleLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetAngle(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("ANGLE: góc phải là số (độ).");
            return CommandResult.Continue;
        }

        ctx.Settings.AngleValue = value;
        return Finish(ctx);
    }

    public static CommandResult RunAngle(CommandContext ctx)
        => RunAngle(ResolveValue(ctx.Settings), ctx);

    public static CommandResult RunAngle(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("ANGLE: góc phải là số (độ).");
            return CommandResult.Continue;
        }

        ctx.Settings.AngleValue = value;
        return Finish(ctx);
    }

    public static bool TryParseValue(string? input, out double value)
    {
        value = DefaultValue;
        if (!TryParseDouble(input, out value))
            return false;
        // A string such as "NaN" parses under invariant culture but is rejected here, because
        // IsValidValue excludes it.
        return IsValidValue(value);
    }

    public static bool TryParseDouble(string? input, out double value)
    {
        value = DefaultValue;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // Invariant culture is tried first, so "1.5" means 1.5 in any locale. The current-culture
        // fallback lets "1,5" parse as 1.5 where comma is the decimal separator. Float style
        // allows whitespace, a sign and an exponent such as "9e1", but no thousands separators.
        return double.TryParse(trimmed, System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out value)
               || double.TryParse(trimmed, System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// Only finiteness is checked, so -45 and 720 are both valid and kept as typed, with no
    /// wrapping.
    /// </summary>
    public static bool IsValidValue(double value)
        => !double.IsNaN(value) && !double.IsInfinity(value);

    public static double ResolveValue(DraftingSettings settings)
        => IsValidValue(settings.AngleValue) ? settings.AngleValue : DefaultValue;

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidValue(settings.AngleValue))
            settings.AngleValue = DefaultValue;
    }

    /// <summary>
    /// The pattern drops trailing zeros and the decimal point, so 90.0 prints as "90" and 0.00001
    /// prints as "0".
    /// </summary>
    public static string FormatNumber(double value)
        => value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

    public static string FormatStatus(DraftingSettings settings)
        => "ANGLE hiện tại: value=" + FormatNumber(ResolveValue(settings)) +
           ", lastRun=" + (settings.AngleLastRun ? "true" : "false");

    public static string FormatRecorded(DraftingSettings settings)
        => "ANGLE = " + FormatNumber(ResolveValue(settings)) + ".";
}
