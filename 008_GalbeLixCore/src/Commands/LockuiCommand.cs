/*
 * Holds the LOCKUI count in DraftingSettings and lets the user view or change it from the command
 * line. Start shows the stored value without writing it. Typed text is parsed and range-checked,
 * and then Finish writes it, marks LockuiLastRun and redraws. Enter or blank text just reports.
 * The static helpers let other callers do the same without the prompt. Reads go through
 * ResolveCount, so a stored value outside the range displays as DefaultCount.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LOCKUI: giao diện khóa; lưu count 0..15.
/// </summary>
public sealed class LockuiCommand : CadCommandBase
{
    /// <summary>
    /// DefaultCount lies inside MinCount..MaxCount, so substituting it can never leave an invalid
    /// value in settings.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 15;

    public override string Name => "LOCKUI";

    public override void Start(CommandContext ctx)
    {
        int count = ResolveCount(ctx.Settings);
        Prompt = $"LOCKUI (khóa giao diện 0-{MaxCount}) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null or whitespace-only text trims to empty and is treated like Enter, so it reports
        // without changing the setting.
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg($"LOCKUI: khóa giao diện phải là số nguyên từ {MinCount} đến {MaxCount}.");
            // Continue keeps the prompt open so the user can retype. For example, "16" parses but
            // fails the range check and lands here.
            return CommandResult.Continue;
        }

        ctx.Settings.LockuiCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LOCKUI: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Repairs a stored value outside 0..15 before printing, so even a plain report can write
        // DefaultCount back into settings.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.LockuiLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunLockui(CommandContext ctx)
    {
        // Re-applies the resolved count, so a stored 20 becomes 0 and LockuiLastRun is set even
        // though no new value was given.
        return RunLockui(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunLockui(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"LOCKUI: khóa giao diện phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.LockuiCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.LockuiCount))
            settings.LockuiCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.LockuiCount) ? settings.LockuiCount : DefaultCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // The invariant culture is tried before the current culture. If both fail, the out value
        // is reset to 0 and false is returned.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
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
        return $"LOCKUI hiện tại: count={ResolveCount(settings)}, " +
               $"lastRun={(settings.LockuiLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"LOCKUI = {ResolveCount(settings)}.";
    }
}
