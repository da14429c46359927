/*
 * Reads and records the LAYEREVALCTL value, an integer limited to 0..1 with a default of 1, kept
 * in DraftingSettings.LayerevalctlCount. Interactive use goes through Start, which prompts with
 * the current value, then OnText to parse and store, or OnEnter to report only. The static Run
 * overloads record a value without the prompt. Every successful record passes through Finish,
 * which repairs an out-of-range stored value and sets LayerevalctlLastRun.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LAYEREVALCTL — layer evaluation-control setting. Default 1.
/// Accepts 0 or 1; records into DraftingSettings.LayerevalctlCount.
/// </summary>
public sealed class LayerevalctlCommand : CadCommandBase
{
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "LAYEREVALCTL";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount does not write, so an invalid stored value shows as 1 in the prompt while
        // the setting itself stays unchanged.
        int cur = ResolveCount(ctx.Settings);
        Prompt = $"LAYEREVALCTL (điều khiển đánh giá layer 0-1) <{cur}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        // Blank input is handled like Enter: the value is reported and LayerevalctlLastRun is left
        // as it was.
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        // Rejected text returns Continue rather than Completed and leaves the stored value
        // untouched.
        if (!TryParseCount(t, out var n))
        {
            ctx.Msg("LAYEREVALCTL: điều khiển đánh giá layer phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.LayerevalctlCount = n;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LAYEREVALCTL: đã hủy.");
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
        ctx.Settings.LayerevalctlLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunLayerevalctl(CommandContext ctx)
    {
        // This overload re-records the resolved value, which is always in range, so its range
        // check cannot fail.
        return RunLayerevalctl(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunLayerevalctl(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("LAYEREVALCTL: điều khiển đánh giá layer phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.LayerevalctlCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Unlike ResolveCount, this writes back: a stored 5 becomes 1.
        if (!IsValidCount(settings.LayerevalctlCount))
            settings.LayerevalctlCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.LayerevalctlCount)
            ? settings.LayerevalctlCount
            : DefaultCount;

    /// <summary>
    /// The invariant culture is tried first, then the current culture. NumberStyles.Integer allows
    /// surrounding spaces and a sign, so "+1" gives 1, while "2" parses but fails the range check
    /// and returns false.
    /// </summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var s = input.Trim();
        if (!int.TryParse(s, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(s, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"LAYEREVALCTL hiện tại: count={ResolveCount(settings)}, lastRun={(settings.LayerevalctlLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"LAYEREVALCTL = {ResolveCount(settings)}.";
}
