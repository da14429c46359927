/*
 * Holds the chamfer D distance in DraftingSettings.ChamferdValue; the interactive path and the
 * static helpers share one validation rule, a finite double. Parsed text reaches SetChamferd,
 * which stores the number and calls Finish. Finish repairs the setting if needed, sets
 * ChamferdLastRun, prints the recorded line and redraws. A blank reply only prints the status
 * line, and a bad number prints an error and keeps the prompt. Cancelling prints a message before
 * the base class handles the cancel. Reading, repairing and parsing all use the same 0 fallback.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>CHAMFERD — set CHAMFERD default (chamfer D distance; angle when CHAMMODE=1).</summary>
public sealed class ChamferdCommand : CadCommandBase
{
    public const double DefaultValue = 0d;

    public override string Name => "CHAMFERD";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveValue(ctx.Settings);
        // FormatNumber limits the default shown in the prompt to four decimals, so a stored
        // 12.345678 shows as <12.3457>.
        Prompt = $"CHAMFERD chamfer distance D <{FormatNumber(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        // Text such as "NaN" or "Infinity" can parse as a double but is refused by the validity
        // check, with the same message as text that is not a number.
        if (!TryParseValue(raw, out var value))
        {
            ctx.Msg("CHAMFERD: khoảng cách D phải là số.");
            return CommandResult.Continue;
        }

        return SetChamferd(value, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CHAMFERD: đã hủy.");
        // The message is printed before the base cancel logic runs.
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
        ctx.Settings.ChamferdLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetChamferd(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("CHAMFERD: khoảng cách D phải là số.");
            return CommandResult.Continue;
        }

        // Negative numbers are stored as given; the only range rule is that the value is finite.
        ctx.Settings.ChamferdValue = value;
        return Finish(ctx);
    }

    public static CommandResult RunChamferd(CommandContext ctx) => RunChamferd(ResolveValue(ctx.Settings), ctx);

    /// <summary>
    /// Follows the same validate, store and finish order as SetChamferd, but takes the value from
    /// the caller instead of from typed text.
    /// </summary>
    public static CommandResult RunChamferd(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("CHAMFERD: khoảng cách D phải là số.");
            return CommandResult.Continue;
        }

        ctx.Settings.ChamferdValue = value;
        return Finish(ctx);
    }

    public static bool TryParseValue(string? input, out double value)
    {
        value = DefaultValue;
        if (!TryParseDouble(input, out value))
            return false;

        return IsValidValue(value);
    }

    public static bool TryParseDouble(string? input, out double value)
    {
        value = DefaultValue;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var text = input.Trim();
        // If both parses fail, value ends as 0 from the failed TryParse and the method returns
        // false.
        return double.TryParse(
                   text,
                   NumberStyles.Float,
                   CultureInfo.InvariantCulture,
                   out value)
               || double.TryParse(
                   text,
                   NumberStyles.Float,
                   CultureInfo.CurrentCulture,
                   out value);
    }

    public static bool IsValidValue(double value) =>
        !double.IsNaN(value) && !double.IsInfinity(value);

    public static double ResolveValue(DraftingSettings settings) =>
        IsValidValue(settings.ChamferdValue) ? settings.ChamferdValue : DefaultValue;

    /// <summary>
    /// Writes only when a repair is needed, so a valid stored value is never touched.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidValue(settings.ChamferdValue))
            settings.ChamferdValue = DefaultValue;
    }

    public static string FormatNumber(double value) =>
        value.ToString("0.####", CultureInfo.InvariantCulture);

    public static string FormatStatus(DraftingSettings settings) =>
        $"CHAMFERD hiện tại: value={FormatNumber(ResolveValue(settings))}, lastRun={(settings.ChamferdLastRun ? "true" : "false")}";

    /// <summary>
    /// ResolveValue is used again here, so the line shows the repaired value.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings) =>
        $"CHAMFERD = {FormatNumber(ResolveValue(settings))} (CHAMFER dùng làm góc vát khi CHAMMODE=1).";
}
