/*
 * Keeps a positive annotation scale factor in DraftingSettings.CannoscalevalueValue together with
 * the CannoscalevalueLastRun flag. Start shows the current value in the prompt and prints the
 * status, and Enter or blank text only reports it. Numeric text passes TryParseValue →
 * SetCannoscalevalue → Finish, which stores the factor, sets the flag, prints it and redraws. Any
 * value that is not a finite number above zero is treated as unset and read back as 1.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>Xem / đặt hệ số annotation scale.</summary>
public sealed class CannoscalevalueCommand : CadCommandBase
{
    public const double DefaultValue = 1.0;

    public override string Name => "CANNOSCALEVALUE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveValue(ctx.Settings);
        Prompt = $"CANNOSCALEVALUE annotation scale value <{FormatNumber(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var value = (text ?? "").Trim();
        if (string.IsNullOrEmpty(value))
            return OnEnter(ctx);
        // Zero, negative and non-numeric text all fail here with one message, and the command
        // stays open.
        if (!TryParseValue(value, out var scale))
        {
            ctx.Msg("CANNOSCALEVALUE: hệ số scale annotation phải là số > 0.");
            return CommandResult.Continue;
        }
        return SetCannoscalevalue(scale, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CANNOSCALEVALUE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        var s = ctx.Settings;
        EnsureDefaults(s);
        ctx.Msg(FormatStatus(s));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        var s = ctx.Settings;
        EnsureDefaults(s);
        // The flag is set on every successful store; the message built next prints the stored
        // factor through ResolveValue.
        s.CannoscalevalueLastRun = true;
        ctx.Msg(FormatRecorded(s));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetCannoscalevalue(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("CANNOSCALEVALUE: hệ số scale annotation phải là số > 0.");
            return CommandResult.Continue;
        }

        var s = ctx.Settings;
        s.CannoscalevalueValue = value;
        return Finish(ctx);
    }

    public static CommandResult RunCannoscalevalue(CommandContext ctx)
    {
        // Re-stores the resolved value, so an invalid stored factor such as 0 becomes 1 and is
        // recorded as a run.
        return RunCannoscalevalue(ResolveValue(ctx.Settings), ctx);
    }

    public static CommandResult RunCannoscalevalue(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("CANNOSCALEVALUE: hệ số scale annotation phải là số > 0.");
            return CommandResult.Continue;
        }

        var s = ctx.Settings;
        s.CannoscalevalueValue = value;
        return Finish(ctx);
    }

    /// <summary>Chỉ nhận hệ số scale annotation dương hữu hạn.</summary>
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

        var s = input.Trim();
        // Tries the invariant culture first, then the current culture, so '0.5' always works and
        // '0,5' works only where the comma is the decimal separator.
        return double.TryParse(s, System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out value)
            || double.TryParse(s, System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture, out value);
    }

    public static bool IsValidValue(double value)
    {
        // Zero, negatives, NaN and infinity all fail: 0 and -2 are rejected, while 0.25 passes.
        return value > 0 && !double.IsNaN(value) && !double.IsInfinity(value);
    }

    public static double ResolveValue(DraftingSettings settings)
    {
        var value = settings.CannoscalevalueValue;
        // A stored 0 or negative factor is reported as 1 without changing the settings;
        // EnsureDefaults is what writes the 1 back.
        return IsValidValue(value) ? value : DefaultValue;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidValue(settings.CannoscalevalueValue))
            settings.CannoscalevalueValue = DefaultValue;
    }

    public static string FormatNumber(double value) =>
        value.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);

    public static string FormatStatus(DraftingSettings settings) =>
        $"CANNOSCALEVALUE hiện tại: value={FormatNumber(ResolveValue(settings))}, lastRun={(settings.CannoscalevalueLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"CANNOSCALEVALUE = {FormatNumber(ResolveValue(settings))}.";
}
