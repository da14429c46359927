/*
 * Keeps the integer setting UpdatethumbnailCount within 0 to 15 in the shared DraftingSettings and
 * lets the user view or change it at the prompt. Start shows the current value. Empty input only
 * reports it, and valid text is stored and passed to Finish, which sets UpdatethumbnailLastRun,
 * prints the value and redraws. Reads go through ResolveCount, which substitutes DefaultCount for
 * an out-of-range stored value, while EnsureDefaults writes that default back. The static helpers
 * repeat the same steps for callers outside the prompt.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// UPDATETHUMBNAIL — tham số số nguyên 0-15, mặc định 15.
/// </summary>
public sealed class UpdatethumbnailCommand : CadCommandBase
{
    /// <summary>
    /// Used whenever the stored UpdatethumbnailCount lies outside MinCount to MaxCount, e.g. a
    /// stored -1 or 16 resolves to 15.
    /// </summary>
    public const int DefaultCount = 15;
    public const int MinCount = 0;
    public const int MaxCount = 15;

    public override string Name => "UPDATETHUMBNAIL";

    public override void Start(CommandContext ctx)
    {
        int defaultCount = ResolveCount(ctx.Settings);
        // Shows the resolved value, so an out-of-range stored value appears as <15> without being
        // changed yet.
        Prompt = $"UPDATETHUMBNAIL (cờ cập nhật thumbnail 0-15) <{defaultCount}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed)) return OnEnter(ctx);

        // Failed parsing or a value such as 16 returns Continue, leaving the prompt open.
        if (!TryParseCount(trimmed, out int parsed))
        {
            ctx.Msg("UPDATETHUMBNAIL: cờ cập nhật thumbnail phải là số nguyên từ 0 đến 15.");
            return CommandResult.Continue;
        }

        ctx.Settings.UpdatethumbnailCount = parsed;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("UPDATETHUMBNAIL: đã hủy.");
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
        // The stored value has already been checked by both callers, so EnsureDefaults only acts
        // on a value that was out of range.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.UpdatethumbnailLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-stores the resolved value, so an out-of-range setting becomes 15 and the run is marked as
    /// done.
    /// </summary>
    public static CommandResult RunUpdatethumbnail(CommandContext ctx) => RunUpdatethumbnail(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunUpdatethumbnail(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("UPDATETHUMBNAIL: cờ cập nhật thumbnail phải là số nguyên từ 0 đến 15.");
            return CommandResult.Continue;
        }

        ctx.Settings.UpdatethumbnailCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.UpdatethumbnailCount))
            settings.UpdatethumbnailCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.UpdatethumbnailCount)) return DefaultCount;
        return settings.UpdatethumbnailCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        string trimmed = input.Trim();
        // Invariant culture is tried first, then the current culture; NumberStyles.Integer accepts
        // surrounding spaces and a leading sign, so " 07 " gives 7 and "7.5" fails.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // When the range check fails, count still holds the parsed number, so only the return
        // value tells success.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Uses ResolveCount, so the status line shows the fallback without storing it.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"UPDATETHUMBNAIL hiện tại: count={ResolveCount(settings)}, lastRun={(settings.UpdatethumbnailLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"UPDATETHUMBNAIL = {ResolveCount(settings)}.";
}
