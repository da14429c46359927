/*
 * Runs the TASKBAR command, which keeps TaskbarCount in DraftingSettings within 0–1 and defaults
 * to 1. Input arrives through OnText, is parsed and range-checked, and on success Finish stores
 * it, sets TaskbarLastRun, reports it and asks for a redraw. The static Run overloads take the
 * same path without the prompt. The status and recorded messages both go through ResolveCount.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Parity skeleton for AutoCAD's TASKBAR.
/// </summary>
public sealed class TaskbarCommand : CadCommandBase
{
    /// <summary>
    /// Falls back to 1 here, so after a bare Enter an invalid stored TaskbarCount becomes 1.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "TASKBAR";

    public override void Start(CommandContext ctx)
    {
        var defaultCount = ResolveCount(ctx.Settings);
        Prompt = $"TASKBAR (thanh tác vụ 0=tắt 1=bật) <{defaultCount}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
        {
            return OnEnter(ctx);
        }

        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("TASKBAR: thanh tác vụ phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // The value is stored before Finish runs, so its EnsureDefaults check always sees a valid
        // value on this path.
        ctx.Settings.TaskbarCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TASKBAR: đã hủy.");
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
        // Normalizing first means FormatRecorded and the stored field agree. The message comes
        // before the redraw request.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.TaskbarLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the current resolved value. For example, a stored 7 resolves to 1, is written
    /// back as 1, and TaskbarLastRun is set.
    /// </summary>
    public static CommandResult RunTaskbar(CommandContext ctx)
        => RunTaskbar(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunTaskbar(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("TASKBAR: thanh tác vụ phải là số nguyên từ 0 đến 1.");
            // A caller passing 5 gets this message and Continue, and nothing is stored.
            return CommandResult.Continue;
        }
        ctx.Settings.TaskbarCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.TaskbarCount))
            settings.TaskbarCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.TaskbarCount) ? settings.TaskbarCount : DefaultCount;

    public static bool TryParseCount(string? input, out int count)
    {
        // If both parses fail, int.TryParse leaves count at 0. Callers must ignore count whenever
        // the method returns false.
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var text = input.Trim();
        var ok = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
                 || int.TryParse(text, NumberStyles.Integer, CultureInfo.CurrentCulture, out count);
        return ok && IsValidCount(count);
    }

    /// <summary>
    /// Inclusive on both ends, so only 0 and 1 pass.
    /// </summary>
    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"TASKBAR hiện tại: count={ResolveCount(settings)}, lastRun={(settings.TaskbarLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"TASKBAR = {ResolveCount(settings)}.";
}
