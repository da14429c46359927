/*
 * Keeps the CMLJUST integer, from 0 to 2, in ctx.Settings.CmljustCount, defaulting to 0. OnText
 * and the integer RunCmljust overload both validate, store and call Finish, which marks the
 * setting as run, prints the value and redraws; Enter or blank text only reports. Values outside
 * the range read as 0 through ResolveCount and are overwritten with 0 by EnsureDefaults, which
 * ReportCurrent and Finish call before printing.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>CMLJUST</c> — căn lề đa tuyến 0–2.
/// </summary>
public sealed class CmljustCommand : CadCommandBase
{
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 2;

    public override string Name => "CMLJUST";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"CMLJUST (căn chỉnh đa tuyến 0-2) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        // Blank text acts like Enter and completes without storing a value.
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        // "3" parses but fails the range check inside TryParseCount, so it shares the message for
        // "abc" and the command returns Continue.
        if (!TryParseCount(t, out var count))
        {
            ctx.Msg("CMLJUST: căn chỉnh đa tuyến phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.CmljustCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CMLJUST: đã hủy.");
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
        // Only this path sets LastRun, so reporting alone leaves it false.
        ctx.Settings.CmljustLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-stores the resolved value: a stored 7 resolves to 0, which is written back and finished.
    /// </summary>
    public static CommandResult RunCmljust(CommandContext ctx) =>
        RunCmljust(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunCmljust(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("CMLJUST: căn chỉnh đa tuyến phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.CmljustCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.CmljustCount))
            settings.CmljustCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.CmljustCount) ? settings.CmljustCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;
        var trimmed = input.Trim();
        // Invariant parsing is tried first, and current-culture parsing only if it fails. Either
        // way the result must still pass IsValidCount.
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    /// <summary>
    /// The bounds are inclusive: 0, 1 and 2 pass, while -1 and 3 fail.
    /// </summary>
    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"CMLJUST hiện tại: count={ResolveCount(settings)}, lastRun={(settings.CmljustLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"CMLJUST = {ResolveCount(settings)}.";
}
