/*
 * Reads or sets DraftingSettings.FiletabstateCount, accepting only the integers 0 and 1 and using
 * 1 when the stored value is out of range. OnText trims, parses and stores typed input, then
 * Finish repairs the value, sets FiletabstateLastRun, prints the result and redraws. An empty line
 * goes to ReportCurrent, which repairs and prints the status without setting LastRun.
 * RunFiletabstate offers the same check, store and finish sequence to callers outside the prompt.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// FILETABSTATE: bật/tắt trạng thái file tab (0=off, 1=on).
/// </summary>
public sealed class FiletabstateCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "FILETABSTATE";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount reads without writing, so the prompt can show 1 while the setting still
        // holds an invalid number until ReportCurrent or Finish runs.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"FILETABSTATE (trang thai file tab 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var value = (text ?? "").Trim();
        if (string.IsNullOrEmpty(value))
            return OnEnter(ctx);
        if (!TryParseCount(value, out var count))
        {
            ctx.Msg("FILETABSTATE: trang thai file tab phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        // TryParseCount returns true only for 0 or 1, so the value stored here is already in
        // range.
        ctx.Settings.FiletabstateCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("FILETABSTATE: đã hủy.");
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
        // Finish can also be called without a new value; this repair then turns an out-of-range
        // stored value into 1 before it is reported.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.FiletabstateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunFiletabstate(CommandContext ctx) =>
        RunFiletabstate(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunFiletabstate(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("FILETABSTATE: trang thai file tab phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.FiletabstateCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.FiletabstateCount))
            settings.FiletabstateCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.FiletabstateCount) ? settings.FiletabstateCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        // count is reset to 0 first so that every false return leaves a defined value, except a
        // parsed out-of-range number, which stays in count.
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var value = input.Trim();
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
        $"FILETABSTATE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.FiletabstateLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"FILETABSTATE = {ResolveCount(settings)} (FILETABDISPLAY dùng).";
}
