/*
 * Keeps an integer, TimezoneCount, in DraftingSettings within MinCount..MaxCount, plus a flag
 * showing that the command has run. Typed text is checked by TryParseCount and headless calls by
 * RunTimezone. Accepted values are stored, and Finish normalizes settings, sets TimezoneLastRun,
 * reports and redraws. Enter or blank text only reports, and a stored value outside the range
 * reads as DefaultCount.
 */
using System.Globalization;

namespace GalbeLix.Core.Commands;

/// <summary>
/// TIMEZONE — timezone count. Count -12000..12000. Default: -8000. Headless path: <see cref="RunTimezone"/>.
/// </summary>
public sealed class TimezoneCommand : CadCommandBase
{
    /// <summary>
    /// DefaultCount lies inside MinCount..MaxCount, so normalizing always produces a valid count.
    /// </summary>
    public const int DefaultCount = -8000;
    public const int MinCount = -12000;
    public const int MaxCount = 12000;

    public override string Name => "TIMEZONE";

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        Prompt = $"TIMEZONE (múi giờ -12000..12000) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // A rejected entry returns Continue, keeping the prompt open for another value.
        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("TIMEZONE: múi giờ phải là số nguyên từ -12000 đến 12000.");
            return CommandResult.Continue;
        }

        ctx.Settings.TimezoneCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TIMEZONE: đã hủy.");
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
        ctx.Settings.TimezoneLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Headless: sets timezone count (-12000..12000) and records last run.
    /// </summary>
    public static CommandResult RunTimezone(CommandContext ctx) =>
        RunTimezone(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Invalid counts return Continue and leave settings as they are. RunTimezone(ctx) passes the
    /// resolved current count here, so it re-stores that count and marks the run.
    /// </summary>
    public static CommandResult RunTimezone(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("TIMEZONE: múi giờ phải là số nguyên từ -12000 đến 12000.");
            return CommandResult.Continue;
        }

        ctx.Settings.TimezoneCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.TimezoneCount))
            settings.TimezoneCount = DefaultCount;
    }

    /// <summary>
    /// Read-only: an out-of-range stored count is reported as DefaultCount without being written
    /// back, unlike EnsureDefaults.
    /// </summary>
    public static int ResolveCount(Drafting.DraftingSettings settings)
    {
        if (!IsValidCount(settings.TimezoneCount))
            return DefaultCount;

        return settings.TimezoneCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // Invariant parsing is tried first, then the current culture; text beyond int range, such
        // as "99999999999", fails both and returns false.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // The range check comes after parsing, so "13000" parses but returns false with count left
        // at 13000; callers must use the return value, not count.
        return IsValidCount(count);
    }

    /// <summary>
    /// Both bounds are inclusive: -12000 and 12000 are accepted, while -12001 is not.
    /// </summary>
    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(Drafting.DraftingSettings settings) =>
        $"TIMEZONE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.TimezoneLastRun ? "true" : "false")}";

    public static string FormatRecorded(Drafting.DraftingSettings settings) =>
        $"TIMEZONE = {ResolveCount(settings)}.";
}
