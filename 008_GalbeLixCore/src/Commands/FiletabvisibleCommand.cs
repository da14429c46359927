/*
 * Reads or sets DraftingSettings.FiletabvisibleCount, an integer kept to 0 or 1 with 1 used when
 * the stored value is outside that range. OnText trims and parses the entry, stores a valid value
 * and calls Finish, which repairs the setting, marks FiletabvisibleLastRun, prints the recorded
 * value and redraws. A blank entry reports through ReportCurrent instead. RunFiletabvisible gives
 * non-interactive callers the same validate and finish path.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// FILETABVISIBLE: bật/tắt filetabvisible (0=off, 1=on).
/// </summary>
public sealed class FiletabvisibleCommand : CadCommandBase
{
    /// <summary>
    /// Used whenever FiletabvisibleCount is outside 0–1, both for display through ResolveCount and
    /// when written back through EnsureDefaults.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "FILETABVISIBLE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"FILETABVISIBLE (filetabvisible 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Trimming first means "  " is treated as Enter and reports, rather than being rejected as
        // an invalid number.
        var value = (text ?? "").Trim();
        if (string.IsNullOrEmpty(value))
            return OnEnter(ctx);
        if (!TryParseCount(value, out var count))
        {
            ctx.Msg("FILETABVISIBLE: filetabvisible phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.FiletabvisibleCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("FILETABVISIBLE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Settings are repaired before printing, so the ResolveCount call inside FormatStatus then
        // finds the stored value unchanged.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.FiletabvisibleLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved current value; it cannot fail the range check and always ends in
    /// Finish.
    /// </summary>
    public static CommandResult RunFiletabvisible(CommandContext ctx) =>
        RunFiletabvisible(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunFiletabvisible(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("FILETABVISIBLE: filetabvisible phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.FiletabvisibleCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.FiletabvisibleCount))
            settings.FiletabvisibleCount = DefaultCount;
    }

    /// <summary>
    /// Reads only; unlike EnsureDefaults it never writes the fallback into settings.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.FiletabvisibleCount) ? settings.FiletabvisibleCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var value = input.Trim();
        // A sign is allowed, so "-0" parses to 0 and is accepted, while "-1" parses but fails the
        // range check.
        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(value, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) =>
        count >= MinCount && count <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"FILETABVISIBLE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.FiletabvisibleLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"FILETABVISIBLE = {ResolveCount(settings)}.";
}
