/*
 * Keeps the sketch record increment in the drafting settings as a positive, finite number, and
 * SketchCommand reads it when it starts. Typed text goes through TryParseValue, which parses and
 * validates it, and then through SetSketchinc, which stores it and calls Finish. Finish sets the
 * last-run flag, prints the value and redraws. ResolveValue substitutes DefaultValue for any
 * stored value that is not positive and finite, and EnsureDefaults writes that substitute back. An
 * empty Enter only reports.
 */
namespace GalbeLix.Core.Commands;

using GalbeLix.Core.Drafting;
using System.Globalization;

/// <summary>System SKETCHINC: shared sketch record increment (default 0.1 model units).</summary>
public sealed class SketchincCommand : CadCommandBase
{
    /// <summary>
    /// SketchCommand starts from ResolveValue, so this is the increment a sketch gets when the
    /// stored value is invalid.
    /// </summary>
    public const double DefaultValue = 0.1;

    public override string Name => "SKETCHINC";

    public override void Start(CommandContext ctx)
    {
        double current = ResolveValue(ctx.Settings);
        Prompt = "SKETCHINC sketch record increment <" + FormatNumber(current) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (t.Length == 0)
            return OnEnter(ctx);

        if (!TryParseValue(t, out double value))
        {
            ctx.Msg("SKETCHINC: bước ghi sketch phải là số > 0.");
            return CommandResult.Continue;
        }

        // SetSketchinc checks validity again, but values reaching it from here have already passed
        // TryParseValue.
        return SetSketchinc(value, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SKETCHINC: đã hủy.");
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
        ctx.Settings.SketchincLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetSketchinc(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("SKETCHINC: bước ghi sketch phải là số > 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.SketchincValue = value;
        return Finish(ctx);
    }

    public static CommandResult RunSketchinc(CommandContext ctx)
    {
        // Re-applies the resolved value, so an invalid stored value becomes 0.1 and Finish runs.
        return RunSketchinc(ResolveValue(ctx.Settings), ctx);
    }

    public static CommandResult RunSketchinc(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("SKETCHINC: bước ghi sketch phải là số > 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.SketchincValue = value;
        return Finish(ctx);
    }

    public static bool TryParseValue(string? input, out double value)
    {
        // TryParseDouble also resets value, so a failed parse always leaves 0 in it.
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

        string t = input.Trim();
        // The float style accepts a decimal point and an exponent but not group separators, and
        // "1e-2" gives 0.01. Because group separators are refused, "0,5" fails in the invariant
        // culture and is then read through the current culture, giving 0.5 where the comma is the
        // decimal mark.
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    public static bool IsValidValue(double value)
    {
        // NaN already fails value > 0, but positive infinity passes it. The IsInfinity test
        // rejects input such as "1e400", which parses to infinity.
        return value > 0 && !double.IsNaN(value) && !double.IsInfinity(value);
    }

    public static double ResolveValue(DraftingSettings settings)
    {
        if (!IsValidValue(settings.SketchincValue))
            return DefaultValue;

        return settings.SketchincValue;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidValue(settings.SketchincValue))
            settings.SketchincValue = DefaultValue;
    }

    /// <summary>
    /// Prints at most four decimals in the invariant culture, so 0.00001 shows as "0".
    /// </summary>
    public static string FormatNumber(double value) =>
        value.ToString("0.####", CultureInfo.InvariantCulture);

    public static string FormatStatus(DraftingSettings settings)
    {
        return "SKETCHINC hiện tại: value=" + FormatNumber(ResolveValue(settings)) + ", lastRun="
            + (settings.SketchincLastRun ? "true" : "false");
    }

    public static string FormatRecorded(DraftingSettings settings) =>
        "SKETCHINC = " + FormatNumber(ResolveValue(settings)) + " (SKETCH dùng).";
}
