/*
 * Holds the XeditCount setting, 0 or 1 with default 1, and the XeditLastRun flag. A typed value,
 * or a count passed to RunXedit, is validated, stored and handed to Finish, which sets the flag,
 * prints the recorded value and redraws. Enter or blank input goes to ReportCurrent, which only
 * repairs an out-of-range stored count to 1 and prints the status without touching the flag.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class XeditCommand : CadCommandBase
{
    public override string Name => "XEDIT";
    /// <summary>
    /// The fallback is the range maximum, not the minimum, so an invalid stored value such as -2
    /// reads as 1.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        // Shows the resolved count as the default, e.g. <1> when nothing valid is stored.
        Prompt = $"XEDIT (chỉnh sửa xref tại chỗ {MinCount}-{MaxCount}) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        // Empty text is treated as Enter: report and complete.
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        if (!TryParseCount(input, out var count))
        {
            ctx.Msg($"XEDIT: chỉnh sửa xref tại chỗ phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        // TryParseCount has already checked the range, so the value is stored directly.
        ctx.Settings.XeditCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("XEDIT: đã hủy.");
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
        // The flag is set only when a count is accepted, never by ReportCurrent.
        ctx.Settings.XeditLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunXedit(CommandContext ctx) =>
        RunXedit(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunXedit(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"XEDIT: chỉnh sửa xref tại chỗ phải là số nguyên từ {MinCount} đến {MaxCount}.");
            // Settings stay unchanged for an invalid explicit count, and Continue is returned.
            return CommandResult.Continue;
        }

        ctx.Settings.XeditCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.XeditCount))
            settings.XeditCount = DefaultCount;
    }

    /// <summary>
    /// Reads with a fallback and never writes; EnsureDefaults is the method that writes.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.XeditCount) ? settings.XeditCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // Invariant parse first, current culture as fallback; text such as 1.0 fails both.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"XEDIT hiện tại: count={ResolveCount(settings)}, lastRun={(settings.XeditLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"XEDIT = {ResolveCount(settings)}.";
}
