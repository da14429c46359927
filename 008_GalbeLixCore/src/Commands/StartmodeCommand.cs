/*
 * Keeps a 0-to-1 integer setting in the shared DraftingSettings, defaulting to 1; the prompt
 * labels 0 and 1 as hide and show. Start shows the current value in the prompt and prints the
 * status. An empty reply only reports. A numeric reply inside the range is stored, and Finish
 * marks the last run, prints the value and requests a redraw. Any other reply prints an error and
 * returns Continue so the prompt stays open. An out-of-range stored value reads as 1 and is reset
 * to 1 by EnsureDefaults whenever a report or finish runs.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class StartmodeCommand : CadCommandBase
{
    /// <summary>
    /// The fallback is 1, the top of the range, so an invalid stored value such as 3 reads and
    /// resets as 1.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "STARTMODE";

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        Prompt = $"STARTMODE (tab Start 0=ẩn, 1=hiện) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null reply is treated as empty and reported like Enter.
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
        {
            return OnEnter(ctx);
        }

        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("STARTMODE: giá trị phải là số nguyên từ 0 đến 1 (0=ẩn, 1=hiện).");
            return CommandResult.Continue;
        }

        // TryParseCount has already enforced 0..1, so the value is stored unchanged.
        ctx.Settings.StartmodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("STARTMODE: đã hủy.");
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
        ctx.Settings.StartmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-stores the resolved value; for example, a stored 9 is rewritten as 1 and recorded.
    /// </summary>
    public static CommandResult RunStartmode(CommandContext ctx) =>
        RunStartmode(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunStartmode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("STARTMODE: giá trị phải là số nguyên từ 0 đến 1 (0=ẩn, 1=hiện).");
            return CommandResult.Continue;
        }

        ctx.Settings.StartmodeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.StartmodeCount))
        {
            settings.StartmodeCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.StartmodeCount)
            ? settings.StartmodeCount
            : DefaultCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        // A failed parse also yields 0. A parse that succeeds out of range, such as "2", returns
        // false while count holds 2.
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

    /// <summary>
    /// Both ends of the range are inclusive, so only 0 and 1 pass.
    /// </summary>
    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        var count = ResolveCount(settings);
        var last = settings.StartmodeLastRun ? "true" : "false";
        return $"STARTMODE hiện tại: count={count}, lastRun={last}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"STARTMODE = {ResolveCount(settings)}.";
    }
}
