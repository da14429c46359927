/*
 * Lets the user view or set DraftingSettings.FiledialogstyleCount, an integer limited to 0–2 that
 * falls back to 0. OnText trims and parses typed input, stores a valid value and hands off to
 * Finish, while an empty entry goes to OnEnter, which only reports. Finish and ReportCurrent both
 * repair an out-of-range stored value through EnsureDefaults first, so either path can write
 * settings. The static RunFiledialogstyle overloads apply the same validate, store and finish
 * steps without the prompt.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// FILEDIALOGSTYLE: chọn kiểu hộp thoại tệp (0–2).
/// </summary>
public sealed class FiledialogstyleCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override string Name => "FILEDIALOGSTYLE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        // The prompt shows the resolved value, not the raw setting: a stored 7 displays as <0>,
        // and Start does not write that repair back.
        Prompt = $"FILEDIALOGSTYLE (kiểu hộp thoại tệp 0-2) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null text is treated like an empty entry, so it reports the current value instead of
        // throwing.
        var value = (text ?? "").Trim();
        if (string.IsNullOrEmpty(value))
            return OnEnter(ctx);
        if (!TryParseCount(value, out var count))
        {
            ctx.Msg("FILEDIALOGSTYLE: kiểu hộp thoại tệp phải là số nguyên từ 0 đến 2.");
            // A rejected entry returns Continue rather than Completed and leaves the setting
            // unchanged.
            return CommandResult.Continue;
        }
        ctx.Settings.FiledialogstyleCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("FILEDIALOGSTYLE: đã hủy.");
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
        // EnsureDefaults runs before the flag is set, so the recorded message shows the stored,
        // in-range value.
        ctx.Settings.FiledialogstyleLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// The stored value is resolved first, so this overload always passes validation and re-records
    /// the current value, turning an invalid one into 0.
    /// </summary>
    public static CommandResult RunFiledialogstyle(CommandContext ctx) =>
        RunFiledialogstyle(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunFiledialogstyle(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("FILEDIALOGSTYLE: kiểu hộp thoại tệp phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }
        ctx.Settings.FiledialogstyleCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.FiledialogstyleCount))
            settings.FiledialogstyleCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.FiledialogstyleCount) ? settings.FiledialogstyleCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var value = input.Trim();
        // Invariant culture is tried first and current culture second; NumberStyles.Integer allows
        // surrounding spaces and a leading sign, so "+2" gives 2, while "3" parses but is then
        // rejected by the range check.
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(value, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) =>
        count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"FILEDIALOGSTYLE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.FiledialogstyleLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"FILEDIALOGSTYLE = {ResolveCount(settings)}.";
}
