/*
 * Keeps a positive block count in DraftingSettings.ResetblockCount, with no upper limit beyond the
 * int range. Start puts the resolved count in the prompt. Enter only reports the value, while
 * valid text is stored and then passed to Finish, which sets ResetblockLastRun, prints the
 * recorded count and redraws. A stored count below 1 is shown as DefaultCount and written back as
 * DefaultCount when the command reports or finishes.
 */
using System.Globalization;
using GalbeLix.Core;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// RESETBLOCK.
/// One-shot. Default 1. Params in DraftingSettings.ResetblockCount
/// (ResetblockLastRun as last-call-seen flag).
/// </summary>
public sealed class ResetblockCommand : CadCommandBase
{
    public const int DefaultCount = 1;

    public override string Name => "RESETBLOCK";

    public override void Start(CommandContext ctx)
    {
        // A stored 0 or a negative number is shown here as 1, without changing settings.
        int count = ResolveCount(ctx.Settings);
        Prompt = $"RESETBLOCK block count <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        if (!TryParseCount(t, out int count))
        {
            // This message covers both text that is not a number and numbers below 1, such as "0"
            // or "-2".
            ctx.Msg("RESETBLOCK: số block phải là số nguyên ≥ 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.ResetblockCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("RESETBLOCK: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Mark the command run and emit the canonical recorded message.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ResetblockLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunResetblock(CommandContext ctx) =>
        RunResetblock(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunResetblock(int count, CommandContext ctx)
    {
        // This branch only runs for direct callers, because typed input has already passed
        // TryParseCount.
        if (!IsValidCount(count))
        {
            ctx.Msg("RESETBLOCK: số block phải là số nguyên ≥ 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.ResetblockCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.ResetblockCount))
            settings.ResetblockCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.ResetblockCount) ? settings.ResetblockCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string trimmed = input.Trim();
        // Any culture-valid integer up to int.MaxValue passes here. Values that overflow make both
        // parses fail and return false.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    /// <summary>
    /// There is only a lower bound, so large values such as 100000 are accepted unchanged.
    /// </summary>
    public static bool IsValidCount(int count) => count >= 1;

    public static string FormatStatus(DraftingSettings settings) =>
        $"RESETBLOCK hiện tại: count={ResolveCount(settings)}, lastRun={(settings.ResetblockLastRun ? "true" : "false")}";

    /// <summary>
    /// The recorded message uses the resolved value, so it can never show a count below 1.
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings) =>
        $"RESETBLOCK = {ResolveCount(settings)}.";
}
