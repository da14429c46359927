/*
 * Holds the autosnap marker size as a whole-number setting and lets the user read or change it at
 * the command prompt. Start puts the current value in the prompt. Enter or blank text only reports
 * it. Other text must pass TryParseCount; if it does, it is stored and Finish sets the last-run
 * flag, prints the value and redraws. Rejected text prints a message and returns Continue so
 * another value can be typed. The static Run overloads use the same check and store path without
 * the prompt.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// AUTOSNAPMARKERSIZE — kích thước marker (pixel) vẽ quanh điểm bắt trong vùng vẽ.
/// Count stub (GalbeLix-specific). Default 5.
/// </summary>
public sealed class AutosnapmarkersizeCommand : CadCommandBase
{
    /// <summary>
    /// Used in place of any stored size below 1: ResolveCount reads it instead of such a value, and
    /// EnsureDefaults writes it back.
    /// </summary>
    public const int DefaultCount = 5;

    public override string Name => "AUTOSNAPMARKERSIZE";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount does not change settings, so Start only displays the size; a stored 0 is
        // shown as 5.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"AUTOSNAPMARKERSIZE marker pixel size <{current}>:";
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
            ctx.Msg("AUTOSNAPMARKERSIZE: kích thước marker (pixel) phải là số nguyên ≥ 1.");
            return CommandResult.Continue;
        }

        // TryParseCount has already required at least 1, so EnsureDefaults inside Finish leaves
        // this value as typed.
        ctx.Settings.AutosnapmarkersizeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("AUTOSNAPMARKERSIZE: đã hủy.");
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
        ctx.Settings.AutosnapmarkersizeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved size, which always passes IsValidCount. This overload therefore
    /// always completes and marks the last run, turning an invalid stored size into 5.
    /// </summary>
    public static CommandResult RunAutosnapmarkersize(CommandContext ctx)
        => RunAutosnapmarkersize(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunAutosnapmarkersize(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("AUTOSNAPMARKERSIZE: kích thước marker (pixel) phải là số nguyên ≥ 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.AutosnapmarkersizeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.AutosnapmarkersizeCount))
        {
            settings.AutosnapmarkersizeCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.AutosnapmarkersizeCount) ? settings.AutosnapmarkersizeCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
        // Invariant culture is tried first and the current culture only as a fallback.
        // NumberStyles.Integer allows surrounding whitespace and a leading sign, so "-3" parses
        // but is then refused by IsValidCount. Text beyond the int range fails both parses.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    /// <summary>
    /// Only a lower bound is checked, so any positive int is accepted as a pixel size.
    /// </summary>
    public static bool IsValidCount(int count) => count >= 1;

    public static string FormatStatus(DraftingSettings settings)
        => $"AUTOSNAPMARKERSIZE hiện tại: count={ResolveCount(settings)}, " +
           $"lastRun={(settings.AutosnapmarkersizeLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"AUTOSNAPMARKERSIZE = {ResolveCount(settings)} (vùng vẽ dùng).";
}
