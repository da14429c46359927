/*
 * Reads and records one 0-or-1 setting kept in DraftingSettings.ReporterrorCount, either through
 * the interactive command flow or through the static RunReporterror entry points. Start shows the
 * current value in the prompt. Enter only reports that value, while typed text is parsed,
 * range-checked and stored before Finish sets the last-run flag, prints the result and redraws. An
 * out-of-range stored value is never displayed: ResolveCount shows DefaultCount in its place, and
 * EnsureDefaults writes DefaultCount back when the command reports or finishes.
 */
using System.Globalization;
using GalbeLix.Core;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// REPORTERROR.
/// One-shot. Valid values: 0 (off) , 1 (on). Persist qua
/// <see cref="DraftingSettings.ReporterrorCount"/>.
/// </summary>
public sealed class ReporterrorCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "REPORTERROR";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount leaves settings untouched, so a stored 5 shows as 1 in the prompt but stays
        // stored until ReportCurrent or Finish calls EnsureDefaults.
        int count = ResolveCount(ctx.Settings);
        Prompt = $"REPORTERROR (báo cáo lỗi 0=tắt 1=bật) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        // Blank input counts as pressing Enter: it reports the value and changes nothing.
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        if (!TryParseCount(t, out int count))
        {
            ctx.Msg("REPORTERROR: báo cáo lỗi phải là số nguyên từ 0 đến 1.");
            // Returning Continue keeps the command waiting, so after a rejected entry such as "2"
            // or "abc" the user can type again.
            return CommandResult.Continue;
        }

        ctx.Settings.ReporterrorCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("REPORTERROR: đã hủy.");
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
        // The flag is set on every successful record, even when the stored value did not change.
        ctx.Settings.ReporterrorLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunReporterror(CommandContext ctx) =>
        RunReporterror(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunReporterror(int count, CommandContext ctx)
    {
        // An invalid argument returns Continue instead of Completed, the same result as a rejected
        // typed value.
        if (!IsValidCount(count))
        {
            ctx.Msg("REPORTERROR: báo cáo lỗi phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.ReporterrorCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ReporterrorCount))
            settings.ReporterrorCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.ReporterrorCount) ? settings.ReporterrorCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string trimmed = input.Trim();
        // The invariant culture is tried first and the current culture only as a fallback.
        // Whichever parse succeeds fills count, and the range check below still decides the
        // result.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"REPORTERROR hiện tại: count={ResolveCount(settings)}, lastRun={(settings.ReporterrorLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"REPORTERROR = {ResolveCount(settings)}.";
}
