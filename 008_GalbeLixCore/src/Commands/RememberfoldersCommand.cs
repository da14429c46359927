/*
 * Records a 0/1 on-off value in the shared drafting settings. Start prompts with the resolved
 * value and prints the status line. Enter or blank input only reports the status. Typed input is
 * parsed and range-checked before it is stored, and a rejected entry returns Continue so the
 * prompt stays open. Every accepted value goes through Finish, which repairs an out-of-range
 * stored value, sets the last-run flag, prints the result and redraws.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>REMEMBERFOLDERS</c> — match BricsCAD visible setting (0 off, 1 on).
/// </summary>
public sealed class RememberfoldersCommand : CadCommandBase
{
    /// <summary>
    /// Valid values are 0 and 1. DefaultCount replaces any stored value outside that range.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "REMEMBERFOLDERS";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"REMEMBERFOLDERS (nhớ thư mục 0=tắt 1=bật) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("REMEMBERFOLDERS: nhớ thư mục phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.RememberfoldersCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("REMEMBERFOLDERS: đã hủy.");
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
        ctx.Settings.RememberfoldersLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the current value. For example, a stored 5 resolves to 1, so 1 is stored and the
    /// last-run flag is set.
    /// </summary>
    public static CommandResult RunRememberfolders(CommandContext ctx)
        => RunRememberfolders(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunRememberfolders(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("REMEMBERFOLDERS: nhớ thư mục phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.RememberfoldersCount = count;
        return Finish(ctx);
    }

    /// <summary>
    /// Writes the repair back into the settings, whereas ResolveCount only reads and never changes
    /// the stored value.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.RememberfoldersCount))
            settings.RememberfoldersCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.RememberfoldersCount) ? settings.RememberfoldersCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // Invariant culture is tried first, then the current culture. Input such as "2" parses but
        // fails the range check, so the method returns false while count still holds 2. Callers
        // must test the return value before using count.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
        => $"REMEMBERFOLDERS hiện tại: count={ResolveCount(settings)}, lastRun={(settings.RememberfoldersLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"REMEMBERFOLDERS = {ResolveCount(settings)}.";
}
