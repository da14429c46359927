/*
 * Shows or stores a base angle in degrees as a double in DraftingSettings. Any finite number is
 * accepted as typed, and it is not wrapped into 0–360, so 450 stays 450. Text is parsed with the
 * invariant culture, then the current culture. A finite result goes into AngbaseValue, and Finish
 * sets LastRun, reports and redraws. Enter or blank input only reports the value. NaN or infinite
 * stored values read as 0, and EnsureDefaults writes 0 back.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>AutoCAD ANGBASE — góc gốc định dạng góc (độ), lưu giá trị.</summary>
public sealed class AngbaseCommand : CadCommandBase
{
    /// <summary>
    /// This default stands in for any NaN or infinite stored value and is the starting value of the
    /// out parameters.
    /// </summary>
    public const double DefaultValue = 0d;

    public override string Name => "ANGBASE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveValue(ctx.Settings);
        Prompt = $"ANGBASE base angle (degrees) <{FormatNumber(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
        {
            return OnEnter(ctx);
        }

        // TryParseValue fails both on text that is not a number and on text that parses to NaN or
        // infinity. Either way the prompt stays open.
        if (!TryParseValue(t, out var value))
        {
            ctx.Msg("ANGBASE: góc gốc phải là số (độ).");
            return CommandResult.Continue;
        }

        return SetAngbase(value, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ANGBASE: đã hủy.");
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
        ctx.Settings.AngbaseLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Validates again because callers can pass any double, such as NaN from a calculation.
    /// </summary>
    public static CommandResult SetAngbase(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("ANGBASE: góc gốc phải là số (độ).");
            return CommandResult.Continue;
        }

        ctx.Settings.AngbaseValue = value;
        return Finish(ctx);
    }

    /// <summary>
    /// Re-stores the resolved angle, so a NaN or infinite stored value becomes 0 and the run is
    /// recorded.
    /// </summary>
    public static CommandResult RunAngbase(CommandContext ctx)
    {
        var value = ResolveValue(ctx.Settings);
        return RunAngbase(value, ctx);
    }

    public static CommandResult RunAngbase(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("ANGBASE: góc gốc phải là số (độ).");
            return CommandResult.Continue;
        }

        ctx.Settings.AngbaseValue = value;
        return Finish(ctx);
    }

    /// <summary>
    /// The TryParseDouble call overwrites value, so the initial assignment matters only for the
    /// compiler.
    /// </summary>
    public static bool TryParseValue(string? input, out double value)
    {
        value = DefaultValue;
        if (!TryParseDouble(input, out value))
        {
            return false;
        }

        return IsValidValue(value);
    }

    /// <summary>
    /// NumberStyles.Float allows a sign, a decimal point and an exponent, but not thousands
    /// separators. "1e2" reads as 100, and "1,5" fails the invariant parse and succeeds only under
    /// a culture whose decimal separator is a comma.
    /// </summary>
    public static bool TryParseDouble(string? input, out double value)
    {
        value = DefaultValue;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var t = input.Trim();
        return double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
            || double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>
    /// Infinity can come from overflowing input such as "1e400", and NaN from text parsed as the
    /// NaN symbol. Both are rejected.
    /// </summary>
    public static bool IsValidValue(double value) => !double.IsNaN(value) && !double.IsInfinity(value);

    public static double ResolveValue(DraftingSettings settings)
    {
        if (!IsValidValue(settings.AngbaseValue))
        {
            return DefaultValue;
        }

        return settings.AngbaseValue;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidValue(settings.AngbaseValue))
        {
            settings.AngbaseValue = DefaultValue;
        }
    }

    /// <summary>
    /// Prints at most four decimals and drops trailing zeros, with a period as the decimal
    /// separator in every culture. For example, 30 gives "30" and 12.345678 gives "12.3457".
    /// </summary>
    public static string FormatNumber(double value) =>
        value.ToString("0.####", CultureInfo.InvariantCulture);

    public static string FormatStatus(DraftingSettings settings)
    {
        var value = ResolveValue(settings);
        var lastRun = settings.AngbaseLastRun ? "true" : "false";
        return $"ANGBASE hiện tại: value={FormatNumber(value)}, lastRun={lastRun}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var value = ResolveValue(settings);
        return $"ANGBASE = {FormatNumber(value)} (hướng được coi là 0° khi hiện góc, cùng ANGDIR và AUPREC).";
    }
}
