/*
 * Keeps a prompt line count between 0 and 100 in DraftingSettings, falling back to 3, without
 * touching the native clipboard. The prompt shows the resolved count. Typed text is parsed by
 * TryParseCount, stored in ClipromptlinesCount and finished by Finish, which sets
 * ClipromptlinesLastRun, prints the count and redraws. Enter only reports. ResolveCount maps an
 * out-of-range stored count to 3 without writing it, and EnsureDefaults writes 3 back, running
 * inside both Finish and ReportCurrent.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// CLIPROMPTLINES — AutoCAD InputType: <b>integer</b> (Clipboard prompt line count: 0-100).
/// MVP GalbeLix: lưu <see cref="DraftingSettings.ClipromptlinesCount"/> / LastRun; không đụng native clipboard.
/// </summary>
public sealed class ClipromptlinesCommand : CadCommandBase
{
    public const int DefaultCount = 3;
    public const int MinCount = 0;
    public const int MaxCount = 100;

    public override string Name => "CLIPROMPTLINES";

    public override void Start(CommandContext ctx)
    {
        int count = ResolveCount(ctx.Settings);
        Prompt = $"CLIPROMPTLINES (clipromptlines {MinCount}-{MaxCount}) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // For example, "100" is stored, while "101" or "12a" gets the range message and the
        // command keeps waiting via Continue.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg($"CLIPROMPTLINES: clipromptlines phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.ClipromptlinesCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CLIPROMPTLINES: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Chỉ đọc — không đổi setting.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // A stored count of 250 is replaced by 3 here, before the status line reads it.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ClipromptlinesLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Gọi tắt — không hỏi thêm.</summary>
    public static CommandResult RunClipromptlines(CommandContext ctx) =>
        RunClipromptlines(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// When called directly, this form skips TryParseCount, so it repeats the range check; the
    /// no-argument form feeds it ResolveCount, whose result always passes, and so re-records the
    /// current count.
    /// </summary>
    public static CommandResult RunClipromptlines(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"CLIPROMPTLINES: clipromptlines phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.ClipromptlinesCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ClipromptlinesCount))
            settings.ClipromptlinesCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ClipromptlinesCount))
            return DefaultCount;
        return settings.ClipromptlinesCount;
    }

    /// <summary>Parse integer — InvariantCulture trước, rồi CurrentCulture.</summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string s = input.Trim();
        // NumberStyles.Integer allows a leading sign and surrounding spaces, so "+5" becomes 5;
        // values beyond the int range fail both parses and return false.
        return (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                || int.TryParse(s, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
               && IsValidCount(count);
    }

    /// <summary>
    /// Inclusive on both ends: 0 and 100 are valid.
    /// </summary>
    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>
    /// Uses ResolveCount, so an out-of-range stored count is shown as 3 even when it has not been
    /// rewritten.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"CLIPROMPTLINES hiện tại: count={ResolveCount(settings)}, " +
        $"lastRun={(settings.ClipromptlinesLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"CLIPROMPTLINES = {ResolveCount(settings)}.";
}
