/*
 * Reads, validates and stores the integer `DraftingSettings.DbcstateCount`, which is limited to
 * 0–1. `Start` shows the resolved current value in the prompt. Typed text is trimmed, parsed and
 * range-checked. A valid value is written, and `Finish` sets `DbcstateLastRun`, reports and
 * redraws. Blank input or Enter only reports the state and leaves `LastRun` unchanged. An
 * out-of-range stored value is shown as `DefaultCount`, and `EnsureDefaults` overwrites it
 * whenever `ReportCurrent` or `Finish` runs.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>DBCSTATE — trạng thái <c>dbConnect</c> (database connectivity); AutoCAD 0–1.</summary>
public sealed class DbcstateCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "DBCSTATE";

    public override void Start(CommandContext ctx)
    {
        // `ResolveCount` is used instead of the raw field, so a bad stored value such as 7 shows
        // as `<0>` without being written back yet.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"DBCSTATE (trang thai dbConnect 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty, and blank input after trimming goes to `OnEnter`, which
        // reports without changing anything.
        string s = (text ?? "").Trim();
        if (string.IsNullOrEmpty(s))
            return OnEnter(ctx);
        if (!TryParseCount(s, out int count))
        {
            ctx.Msg("DBCSTATE: trang thai dbConnect phải là số nguyên từ 0 đến 1.");
            // `Continue` keeps the command open for another try, and the setting stays untouched.
            return CommandResult.Continue;
        }
        ctx.Settings.DbcstateCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DBCSTATE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Even a plain status report can write to settings, because an invalid stored count is
        // replaced by the default here.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // `LastRun` is set only on the path that stores a value, never by `ReportCurrent`.
        ctx.Settings.DbcstateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// With no argument the resolved current value is written back: a stored 5 becomes 0, then the
    /// command finishes.
    /// </summary>
    public static CommandResult RunDbcstate(CommandContext ctx)
        => RunDbcstate(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunDbcstate(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("DBCSTATE: trang thai dbConnect phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.DbcstateCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DbcstateCount))
            settings.DbcstateCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DbcstateCount))
            return DefaultCount;
        return settings.DbcstateCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        // The out value is set before any early return, so callers never see an unassigned count.
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // Invariant culture is tried first, and current culture only if that fails. Both use
        // `NumberStyles.Integer`, which allows surrounding whitespace and a leading sign.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        // A number that parses but is out of range returns false while `count` keeps the parsed
        // value, e.g. "2" gives false with `count` = 2.
        return IsValidCount(count);
    }

    /// <summary>
    /// Both bounds are inclusive, so only 0 and 1 pass.
    /// </summary>
    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"DBCSTATE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.DbcstateLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"DBCSTATE = {ResolveCount(settings)}.";
}
