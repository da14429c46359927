/*
 * Keeps the CMDINPUTHISTORYMAX integer, from 0 to 20, in ctx.Settings.CmdinputhistorymaxCount.
 * OnText parses and range-checks typed text, stores it and calls Finish, which marks the setting
 * as run, reports and redraws; blank input or Enter only reports. ResolveCount reads an
 * out-of-range stored value as 20, and EnsureDefaults, called first by ReportCurrent and Finish,
 * overwrites it with 20. The static Run overloads give the same store-and-finish path without the
 * prompt.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class CmdinputhistorymaxCommand : CadCommandBase
{
    public const int DefaultCount = 20;
    public const int MinCount = 0;
    public const int MaxCount = 20;

    public override string Name => "CMDINPUTHISTORYMAX";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"CMDINPUTHISTORYMAX (số lịch sử nhập 0-20) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        // TryParseCount fails for both unparsable text and out-of-range numbers, so "25" and "abc"
        // both land here. The command then stays active for another try.
        if (!TryParseCount(t, out var count))
        {
            ctx.Msg("CMDINPUTHISTORYMAX: số lịch sử nhập phải là số nguyên từ 0 đến 20.");
            return CommandResult.Continue;
        }

        ctx.Settings.CmdinputhistorymaxCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CMDINPUTHISTORYMAX: đã hủy.");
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
        // LastRun is set only here, so it becomes true once a value has been stored and never from
        // a plain report.
        ctx.Settings.CmdinputhistorymaxLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-stores the resolved count: a stored -5 resolves to 20, which is written back and
    /// finished.
    /// </summary>
    public static CommandResult RunCmdinputhistorymax(CommandContext ctx) =>
        RunCmdinputhistorymax(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunCmdinputhistorymax(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("CMDINPUTHISTORYMAX: số lịch sử nhập phải là số nguyên từ 0 đến 20.");
            return CommandResult.Continue;
        }

        ctx.Settings.CmdinputhistorymaxCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.CmdinputhistorymaxCount))
            settings.CmdinputhistorymaxCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.CmdinputhistorymaxCount) ? settings.CmdinputhistorymaxCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var trimmed = input.Trim();
        // Invariant rules are tried first, and current-culture rules only if those fail. Either
        // success still has to pass the 0 to 20 range check.
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"CMDINPUTHISTORYMAX hiện tại: count={ResolveCount(settings)}, lastRun={(settings.CmdinputhistorymaxLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"CMDINPUTHISTORYMAX = {ResolveCount(settings)}.";
}
