/*
 * Stores a positive thumbnail size in DraftingSettings.ThumbsizeCount, with 1 as the fallback for
 * any value below 1. OnText parses typed text with TryParseCount and writes the result directly,
 * then Finish repairs the stored value, sets ThumbsizeLastRun, reports and redraws. Blank input or
 * Enter only reports. RunThumbsize offers the same set-and-finish path to other callers, and
 * without an argument it re-records the resolved current size.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// THUMBSIZE — đặt kích thước thumbnail (số nguyên dương > 0).
///
/// <para>
/// Giá trị chỉ được ghi nhận vào
/// <see cref="DraftingSettings.ThumbsizeCount"/>. Enter trống giữ kích thước hiện tại;
/// nhập số <c>≤ 0</c> hoặc không phải số → báo lỗi.
/// </para>
/// </summary>
public sealed class ThumbsizeCommand : CadCommandBase
{
    /// <summary>
    /// Used both as the starting size and as the replacement for stored values of 0 or below.
    /// </summary>
    public const int DefaultCount = 1;

    public override string Name => "THUMBSIZE";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"THUMBSIZE thumbnail size count <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed)) return OnEnter(ctx);

        if (!TryParseCount(trimmed, out int count)) {
            ctx.Msg("THUMBSIZE: kích thước thumbnail phải là số nguyên ≥ 1.");
            return CommandResult.Continue;
        }

        // No extra range check is needed here, because TryParseCount only succeeds for values of 1
        // or more.
        ctx.Settings.ThumbsizeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("THUMBSIZE: đã hủy.");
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
        ctx.Settings.ThumbsizeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunThumbsize(CommandContext ctx)
        => RunThumbsize(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunThumbsize(int count, CommandContext ctx)
    {
        if (!IsValidCount(count)) {
            ctx.Msg("THUMBSIZE: kích thước thumbnail phải là số nguyên ≥ 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.ThumbsizeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // A stored 0 or -3 is overwritten with 1; valid values are left as they are.
        if (!IsValidCount(settings.ThumbsizeCount))
            settings.ThumbsizeCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.ThumbsizeCount) ? settings.ThumbsizeCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string s = input.Trim();

        // "12" and "+12" both give 12. "1.5" fails both parses, and "0" parses but fails
        // IsValidCount.
        if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(s, NumberStyles.Integer, CultureInfo.CurrentCulture, out count)) return false;

        return IsValidCount(count);
    }

    /// <summary>
    /// There is only a lower bound, so any size from 1 up to int.MaxValue is valid.
    /// </summary>
    public static bool IsValidCount(int count) => count >= 1;

    /// <summary>
    /// Shows the resolved size, so a stored 0 reads as count=1 without being repaired.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"THUMBSIZE hiện tại: count={ResolveCount(settings)}, " +
           $"lastRun={(settings.ThumbsizeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"THUMBSIZE = {ResolveCount(settings)}.";
}
