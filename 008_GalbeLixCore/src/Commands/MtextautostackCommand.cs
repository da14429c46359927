/*
 * Reads and sets the MTEXTAUTOSTACK switch in DraftingSettings, an integer limited to 0..1 with
 * default 1. Start puts the resolved value in the prompt and prints the status. Typed text is
 * parsed and stored; Enter or blank text only reports. Storing goes through Finish, which repairs
 * an out-of-range value, sets MtextautostackLastRun, echoes the value and redraws. Bad input
 * returns Continue instead of Completed.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>MTEXTAUTOSTACK</c> — mtextautostack (0–1, mặc định 1).
/// </summary>
public sealed class MtextautostackCommand : CadCommandBase
{
    /// <summary>
    /// With the default at 1, a stored value outside 0..1 is treated as on.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "MTEXTAUTOSTACK";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"MTEXTAUTOSTACK (mtextautostack 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null becomes empty, and whitespace-only input reports through OnEnter instead of being
        // parsed.
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        if (TryParseCount(trimmed, out int count) == false)
        {
            ctx.Msg("MTEXTAUTOSTACK: mtextautostack phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // Only values already confirmed to lie in 0..1 reach settings on this path.
        ctx.Settings.MtextautostackCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MTEXTAUTOSTACK: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Reporting also repairs: a stored 4 is overwritten with 1 before the status is printed.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // The LastRun flag records that a value was stored through this command; reports and
        // cancels leave it alone.
        ctx.Settings.MtextautostackLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunMtextautostack(CommandContext ctx)
    {
        // Re-applies the resolved stored value, e.g. a stored -2 becomes 1 and is recorded.
        return RunMtextautostack(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunMtextautostack(int count, CommandContext ctx)
    {
        // The validation is repeated here because callers can pass any int directly, bypassing
        // TryParseCount.
        if (!IsValidCount(count))
        {
            ctx.Msg("MTEXTAUTOSTACK: mtextautostack phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.MtextautostackCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.MtextautostackCount))
            settings.MtextautostackCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        // Reads without writing; the repair happens only in EnsureDefaults.
        if (!IsValidCount(settings.MtextautostackCount))
            return DefaultCount;
        return settings.MtextautostackCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // The invariant parse runs first and the current culture second; a parsed value outside
        // 0..1, e.g. "9", still makes the method return false.
        if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) == false
            && int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count) == false)
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        return count >= MinCount && count <= MaxCount;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        // The status uses the resolved count, so it can show 1 while settings still hold an
        // invalid value.
        return $"MTEXTAUTOSTACK hiện tại: count={ResolveCount(settings)}, lastRun={(settings.MtextautostackLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"MTEXTAUTOSTACK = {ResolveCount(settings)}.";
    }
}
