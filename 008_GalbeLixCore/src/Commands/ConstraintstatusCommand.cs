/*
 * Reads and records one integer setting, ConstraintstatusCount, which is limited to 0 or 1 and
 * kept in DraftingSettings. A typed value is parsed by TryParseCount and, when valid, stored and
 * passed to Finish, which also sets ConstraintstatusLastRun. An empty entry only reports the
 * current state through ReportCurrent. The static helpers apply the same range rule for callers
 * outside the prompt flow.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class ConstraintstatusCommand : CadCommandBase
{
    /// <summary>
    /// Valid values run from MinCount to MaxCount inclusive; any stored value outside that range is
    /// treated as DefaultCount.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "CONSTRAINTSTATUS";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount shows an out-of-range stored value as 0 in the prompt without changing the
        // setting.
        int current = ResolveCount(ctx.Settings);
        Prompt = $"CONSTRAINTSTATUS (trạng thái ràng buộc 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx); // Enter không tham số: chỉ báo trạng thái hiện tại

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
        {
            return OnEnter(ctx);
        }
        if (!TryParseCount(raw, out int count))
        {
            ctx.Msg("CONSTRAINTSTATUS: trạng thái ràng buộc phải là số nguyên từ 0 đến 1.");
            // Continue keeps the command open so the user can type again after an invalid entry.
            return CommandResult.Continue;
        }
        ctx.Settings.ConstraintstatusCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CONSTRAINTSTATUS: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// EnsureDefaults writes 0 over an out-of-range stored value before printing, but
    /// ConstraintstatusLastRun is left as it was.
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ConstraintstatusLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-records the current value, or 0 when the stored one is out of range, and marks the run.
    /// </summary>
    public static CommandResult RunConstraintstatus(CommandContext ctx)
        => RunConstraintstatus(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunConstraintstatus(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("CONSTRAINTSTATUS: trạng thái ràng buộc phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.ConstraintstatusCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ConstraintstatusCount))
        {
            settings.ConstraintstatusCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.ConstraintstatusCount) ? settings.ConstraintstatusCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }
        string raw = input.Trim();
        // The invariant culture is tried first and the current culture only when that fails.
        if (!int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(raw, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }
        // "2" parses but fails this range check, so count can hold a number while the method
        // returns false; callers must rely on the return value.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"CONSTRAINTSTATUS hiện tại: count={ResolveCount(settings)}, lastRun={(settings.ConstraintstatusLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"CONSTRAINTSTATUS = {ResolveCount(settings)}.";
}
