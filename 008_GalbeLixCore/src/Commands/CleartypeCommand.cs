/*
 * Stores a 0–1 cleartype integer in DraftingSettings with 1 as the fallback, without touching any
 * font. Start puts the resolved value in the prompt. Text is parsed by TryParseCount, written to
 * CleartypeCount and completed by Finish, which sets CleartypeLastRun, reports and redraws. Enter
 * reports the current value only. An out-of-range stored number reads as 1 through ResolveCount
 * and is overwritten with 1 by EnsureDefaults, which runs before every report.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// CLEARTYPE — AutoCAD InputType: <b>integer</b> (Cleartype: 0-1).
/// MVP GalbeLix: lưu <see cref="DraftingSettings.CleartypeCount"/> / LastRun; không đổi font UI.
/// </summary>
public sealed class CleartypeCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "CLEARTYPE";

    public override void Start(CommandContext ctx)
    {
        int count = ResolveCount(ctx.Settings);
        Prompt = $"CLEARTYPE (cleartype {MinCount}-{MaxCount}) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // Input such as "3" parses but fails the range check, and "1.0" fails to parse; both keep
        // the command waiting with Continue.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg($"CLEARTYPE: cleartype phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.CleartypeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CLEARTYPE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Chỉ đọc — không đổi setting.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // A stored -1 becomes 1 here, since the fallback for this setting is 1 rather than 0.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.CleartypeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Gọi tắt — không hỏi thêm.</summary>
    public static CommandResult RunCleartype(CommandContext ctx) =>
        RunCleartype(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// The overload without a count passes in ResolveCount's value, so it re-records the current
    /// value (or 1) and sets LastRun.
    /// </summary>
    public static CommandResult RunCleartype(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"CLEARTYPE: cleartype phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.CleartypeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.CleartypeCount))
            settings.CleartypeCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.CleartypeCount))
            return DefaultCount;
        return settings.CleartypeCount;
    }

    /// <summary>Parse integer — InvariantCulture trước, rồi CurrentCulture.</summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string s = input.Trim();
        // Invariant culture is tried first, and current culture is consulted only when that fails;
        // IsValidCount then limits the result to 0 or 1.
        return (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                || int.TryParse(s, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
               && IsValidCount(count);
    }

    /// <summary>
    /// Both bounds are inclusive.
    /// </summary>
    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"CLEARTYPE hiện tại: count={ResolveCount(settings)}, " +
        $"lastRun={(settings.CleartypeLastRun ? "true" : "false")}";

    /// <summary>
    /// FormatRecorded shows the resolved value, which equals the stored one after Finish has run
    /// EnsureDefaults.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings) =>
        $"CLEARTYPE = {ResolveCount(settings)}.";
}
