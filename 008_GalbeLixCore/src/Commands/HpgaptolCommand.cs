/*
 * Reads and sets the hatch gap tolerance, a finite non-negative double in
 * DraftingSettings.HpgaptolValue with 0 as the fallback. Start prompts with the resolved value and
 * prints status. Enter only reports, and typed text goes through TryParseValue and SetHpgaptol to
 * Finish. Finish repairs an invalid stored value, sets HpgaptolLastRun, prints the recorded value
 * and calls Redraw. SetHpgaptol and RunHpgaptol with a value validate the same way, so direct
 * callers follow the same rules as typed input.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class HpgaptolCommand : CadCommandBase
{
    public const double DefaultValue = 0.0;

    public override string Name => "HPGAPTOL";

    public override void Start(CommandContext ctx)
    {
        double display = ResolveValue(ctx.Settings);
        Prompt = "HPGAPTOL gap tolerance <" + FormatNumber(display) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0) return OnEnter(ctx);

        // Parsing and range are checked together here, and SetHpgaptol then checks the range again
        // before storing.
        if (!TryParseValue(trimmed, out var parsed))
        {
            ctx.Msg("HPGAPTOL: dung sai khe hở phải là số ≥ 0.");
            return CommandResult.Continue;
        }

        return SetHpgaptol(parsed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HPGAPTOL: đã hủy.");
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
        ctx.Settings.HpgaptolLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetHpgaptol(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("HPGAPTOL: dung sai khe hở phải là số ≥ 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.HpgaptolValue = value;
        return Finish(ctx);
    }

    public static CommandResult RunHpgaptol(CommandContext ctx)
        => RunHpgaptol(ResolveValue(ctx.Settings), ctx);

    public static CommandResult RunHpgaptol(double value, CommandContext ctx)
    {
        if (!IsValidValue(value))
        {
            ctx.Msg("HPGAPTOL: dung sai khe hở phải là số ≥ 0.");
            return CommandResult.Continue;
        }

        ctx.Settings.HpgaptolValue = value;
        return Finish(ctx);
    }

    public static bool TryParseValue(string? input, out double value)
    {
        // TryParseDouble overwrites this default. On a parse failure value ends as 0, and on a
        // range failure it keeps the parsed number, for example -2.
        value = DefaultValue;
        if (!TryParseDouble(input, out value))
            return false;

        return IsValidValue(value);
    }

    public static bool TryParseDouble(string? input, out double value)
    {
        value = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var t = input.Trim();
        // Invariant culture wins when both cultures would parse. NumberStyles.Float has no
        // thousands separator, so "1,5" fails the invariant parse and is retried with the current
        // culture, where a comma decimal separator yields 1.5. "1.5" parses invariantly first.
        return double.TryParse(
                   t,
                   NumberStyles.Float,
                   CultureInfo.InvariantCulture,
                   out value)
               || double.TryParse(
                   t,
                   NumberStyles.Float,
                   CultureInfo.CurrentCulture,
                   out value);
    }

    public static bool IsValidValue(double value)
        => value >= 0.0 && !double.IsNaN(value) && !double.IsInfinity(value);

    public static double ResolveValue(DraftingSettings settings)
        => IsValidValue(settings.HpgaptolValue) ? settings.HpgaptolValue : DefaultValue;

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidValue(settings.HpgaptolValue))
            settings.HpgaptolValue = DefaultValue;
    }

    public static string FormatNumber(double value)
        => value.ToString("0.####", CultureInfo.InvariantCulture);

    public static string FormatStatus(DraftingSettings settings)
    {
        double value = ResolveValue(settings);
        return "HPGAPTOL hiện tại: value=" + FormatNumber(value) + ", lastRun=" + (settings.HpgaptolLastRun ? "true" : "false");
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        double value = ResolveValue(settings);
        return "HPGAPTOL = " + FormatNumber(value) + " (HATCH tự đọc giá trị này khi cần dò biên hở).";
    }
}
