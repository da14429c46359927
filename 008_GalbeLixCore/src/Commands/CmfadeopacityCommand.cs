/*
 * Keeps the CMFADEOPACITY integer, from 0 to 90, in ctx.Settings.CmfadeopacityCount. Typed text is
 * parsed, range-checked and stored, then handed to Finish, which marks the setting as run, prints
 * the new value and redraws; Enter or blank text only reports. ResolveCount reads an out-of-range
 * stored value as 50, and EnsureDefaults, called first by ReportCurrent and Finish, writes 50 back
 * over it.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>CMFADEOPACITY</c> — độ mờ 0–90.
/// </summary>
public sealed class CmfadeopacityCommand : CadCommandBase
{
    public const int DefaultCount = 50;
    public const int MinCount = 0;
    public const int MaxCount = 90;

    public override string Name => "CMFADEOPACITY";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"CMFADEOPACITY (cmfadeopacity 0-90) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        // Blank text is treated as Enter: it reports and completes without storing a value or
        // setting LastRun.
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        // "95" parses but fails the range check inside TryParseCount, so it gets the same message
        // as "abc". The command returns Continue for another entry.
        if (!TryParseCount(t, out var count))
        {
            ctx.Msg("CMFADEOPACITY: cmfadeopacity phải là số nguyên từ 0 đến 90.");
            return CommandResult.Continue;
        }

        ctx.Settings.CmfadeopacityCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CMFADEOPACITY: đã hủy.");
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
        // LastRun is set only here, after a value has been stored.
        ctx.Settings.CmfadeopacityLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Stores and finishes with the resolved count, so a stored 120 becomes 50 and LastRun turns
    /// true.
    /// </summary>
    public static CommandResult RunCmfadeopacity(CommandContext ctx) =>
        RunCmfadeopacity(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunCmfadeopacity(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("CMFADEOPACITY: cmfadeopacity phải là số nguyên từ 0 đến 90.");
            return CommandResult.Continue;
        }

        ctx.Settings.CmfadeopacityCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.CmfadeopacityCount))
            settings.CmfadeopacityCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.CmfadeopacityCount) ? settings.CmfadeopacityCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var trimmed = input.Trim();
        // Text that is valid under invariant rules is taken first, and the current-culture attempt
        // runs only when that fails. Both outcomes still face IsValidCount.
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    /// <summary>
    /// Both bounds are inclusive: 0 and 90 pass, while -1 and 91 fail.
    /// </summary>
    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"CMFADEOPACITY hiện tại: count={ResolveCount(settings)}, lastRun={(settings.CmfadeopacityLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"CMFADEOPACITY = {ResolveCount(settings)}.";
}
