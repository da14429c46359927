/*
 * Keeps an integer clean screen state in DraftingSettings, limited to 0–1 with 0 as the fallback.
 * Start shows the resolved value as the prompt default. Typed text goes through TryParseCount and
 * is stored in CleanscreenstateCount, then Finish marks CleanscreenstateLastRun, prints the new
 * value and redraws. Enter only reports. ResolveCount reads a stored out-of-range value as the
 * default without writing it, while EnsureDefaults overwrites it, so Finish and ReportCurrent both
 * leave the setting in range.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// CLEANSCREENSTATE — AutoCAD InputType: <b>integer</b> (Clean screen state: 0-1).
/// MVP GalbeLix: lưu <see cref="DraftingSettings.CleanscreenstateCount"/> / LastRun.
/// </summary>
public sealed class CleanscreenstateCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "CLEANSCREENSTATE";

    public override void Start(CommandContext ctx)
    {
        int count = ResolveCount(ctx.Settings);
        Prompt = $"CLEANSCREENSTATE (trang thai clean screen {MinCount}-{MaxCount}) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // Rejected input, such as "2" or "abc", returns Continue, so the same prompt is shown
        // again and nothing is stored.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg($"CLEANSCREENSTATE: trang thai clean screen phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.CleanscreenstateCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CLEANSCREENSTATE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Chỉ đọc — không đổi setting.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // A stored value outside 0–1, for example 5, is rewritten to 0 here before the status line
        // is printed.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set to true on each successful store, and nothing here sets it back to false.
        ctx.Settings.CleanscreenstateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Gọi tắt — không hỏi thêm.</summary>
    public static CommandResult RunCleanscreenstate(CommandContext ctx) =>
        RunCleanscreenstate(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunCleanscreenstate(int count, CommandContext ctx)
    {
        // Validation is repeated here because this overload takes the number directly and bypasses
        // TryParseCount.
        if (!IsValidCount(count))
        {
            ctx.Msg($"CLEANSCREENSTATE: trang thai clean screen phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.CleanscreenstateCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.CleanscreenstateCount))
            settings.CleanscreenstateCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.CleanscreenstateCount))
            return DefaultCount;
        return settings.CleanscreenstateCount;
    }

    /// <summary>Parse integer — InvariantCulture trước, rồi CurrentCulture.</summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string s = input.Trim();
        // The range check applies to whichever culture parsed the text. NumberStyles.Integer
        // allows surrounding spaces and a sign, so "-0" gives 0 and passes, while an overflowing
        // value like "99999999999" fails both parses.
        return (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                || int.TryParse(s, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
               && IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"CLEANSCREENSTATE hiện tại: count={ResolveCount(settings)}, " +
        $"lastRun={(settings.CleanscreenstateLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"CLEANSCREENSTATE = {ResolveCount(settings)}.";
}
