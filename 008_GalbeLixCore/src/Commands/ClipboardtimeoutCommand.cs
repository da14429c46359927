/*
 * Holds a clipboard wait time in milliseconds in DraftingSettings, limited to 0–60000 with 15000
 * as the fallback; no native clipboard is involved. Start builds the prompt from the resolved
 * value. Typed text is checked by TryParseCount and written to ClipboardtimeoutCount, and Finish
 * then sets ClipboardtimeoutLastRun, prints the new value and redraws. Enter only reports. An
 * out-of-range stored value reads as 15000 through ResolveCount and is replaced by 15000 wherever
 * EnsureDefaults runs, which is before each report.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// CLIPBOARDTIMEOUT — AutoCAD InputType: <b>integer</b> (Wait for clipboard: 0-60000 ms).
/// MVP GalbeLix: lưu <see cref="DraftingSettings.ClipboardtimeoutCount"/> / LastRun; không đụng native clipboard.
/// </summary>
public sealed class ClipboardtimeoutCommand : CadCommandBase
{
    public const int DefaultCount = 15000;
    public const int MinCount = 0;
    public const int MaxCount = 60000;

    public override string Name => "CLIPBOARDTIMEOUT";

    public override void Start(CommandContext ctx)
    {
        int count = ResolveCount(ctx.Settings);
        // The range in this prompt is written out literally, unlike the messages that use MinCount
        // and MaxCount, so it has to be edited together with those constants.
        Prompt = $"CLIPBOARDTIMEOUT (thời gian chờ clipboard 0-60000) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // "60000" is accepted and "60001" rejected; "15,000" fails because NumberStyles.Integer
        // does not allow group separators in either culture.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg($"CLIPBOARDTIMEOUT: thời gian chờ clipboard phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.ClipboardtimeoutCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CLIPBOARDTIMEOUT: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Chỉ đọc — không đổi setting.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        // A stored 70000 would be reset to 15000 here before the recorded value is printed.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ClipboardtimeoutLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Gọi tắt — không hỏi thêm.</summary>
    public static CommandResult RunClipboardtimeout(CommandContext ctx) =>
        RunClipboardtimeout(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// This overload validates again because it receives the number directly; for example, a count
    /// of -5 gets the range message and Continue without any write.
    /// </summary>
    public static CommandResult RunClipboardtimeout(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"CLIPBOARDTIMEOUT: thời gian chờ clipboard phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.ClipboardtimeoutCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ClipboardtimeoutCount))
            settings.ClipboardtimeoutCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ClipboardtimeoutCount))
            return DefaultCount;
        return settings.ClipboardtimeoutCount;
    }

    /// <summary>Parse integer — InvariantCulture trước, rồi CurrentCulture.</summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string s = input.Trim();
        // Current culture is consulted only when invariant parsing fails, and the range test then
        // applies to whichever result was produced.
        return (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                || int.TryParse(s, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
               && IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"CLIPBOARDTIMEOUT hiện tại: count={ResolveCount(settings)}, " +
        $"lastRun={(settings.ClipboardtimeoutLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"CLIPBOARDTIMEOUT = {ResolveCount(settings)}.";
}
