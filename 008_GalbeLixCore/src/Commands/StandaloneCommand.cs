/*
 * Keeps a 0-to-1 integer setting in the shared DraftingSettings, defaulting to 1, and lets the
 * user view or change it at a prompt. Start shows the current value in the prompt and prints the
 * status. An empty reply reports the value. A numeric reply inside the range is stored, and Finish
 * marks the last run, prints the value and requests a redraw. Any other reply prints an error and
 * returns Continue so the prompt stays open. An invalid stored value reads as 1 and is reset to 1
 * by EnsureDefaults on each report or finish.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class StandaloneCommand : CadCommandBase
{
    /// <summary>
    /// The fallback is 1, not the range minimum, so a stored value such as -4 both displays and
    /// resets as 1.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "STANDALONE";

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        Prompt = $"STANDALONE (ứng dụng độc lập 0-1) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty, so it behaves like pressing Enter.
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
        {
            return OnEnter(ctx);
        }

        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("STANDALONE: ứng dụng độc lập phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // The value was already range-checked by TryParseCount, so Finish keeps it as entered.
        ctx.Settings.StandaloneCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("STANDALONE: đã hủy.");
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
        ctx.Settings.StandaloneLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Writes back the resolved value, so an invalid stored value becomes 1 before being recorded.
    /// </summary>
    public static CommandResult RunStandalone(CommandContext ctx) =>
        RunStandalone(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunStandalone(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("STANDALONE: ứng dụng độc lập phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.StandaloneCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.StandaloneCount))
        {
            settings.StandaloneCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.StandaloneCount)
            ? settings.StandaloneCount
            : DefaultCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        // A failed int.TryParse also leaves count at 0. When a parse succeeds but falls outside
        // 0..1, as with "-3", count holds -3 and false is returned.
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var text = input.Trim();
        if (!int.TryParse(text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(text, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        var last = settings.StandaloneLastRun ? "true" : "false";
        return $"STANDALONE hiện tại: count={count}, lastRun={last}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"STANDALONE = {ResolveCount(settings)}.";
    }
}
