/*
 * Keeps a single 0–1 integer setting for STARTUPTODAY in the shared DraftingSettings and lets the
 * user view or change it at a command prompt. Start shows the current value without changing
 * settings. Enter or blank text reports the value. Valid text is stored, and then Finish marks the
 * command as run, echoes the value and asks for a redraw. ResolveCount reads stored values outside
 * 0–1 as DefaultCount, and EnsureDefaults overwrites them with it, so ReportCurrent and Finish
 * always leave a valid value behind.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class StartuptodayCommand : CadCommandBase
{
    /// <summary>
    /// Used whenever the stored value falls outside MinCount..MaxCount; for example, a stored 7 is
    /// shown and saved as 1.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "STARTUPTODAY";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount only reads, so opening the prompt never repairs an out-of-range stored
        // value; that repair happens later in EnsureDefaults.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"STARTUPTODAY (startup Today 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null is treated as empty, so a blank or whitespace-only line acts like pressing Enter
        // and just reports the current value.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return OnEnter(ctx);
        }

        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("STARTUPTODAY: startup Today phải là số nguyên từ 0 đến 1.");
            // Invalid input leaves the setting untouched and returns Continue rather than
            // Completed.
            return CommandResult.Continue;
        }

        ctx.Settings.StartuptodayCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("STARTUPTODAY: đã hủy.");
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
        // EnsureDefaults runs first, so the flag and the echoed message refer to a valid count
        // even when Finish is called directly.
        ctx.Settings.StartuptodayLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved value: a stored 5 resolves to 1, is written back as 1, and then goes
    /// through Finish.
    /// </summary>
    public static CommandResult RunStartuptoday(CommandContext ctx)
        => RunStartuptoday(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunStartuptoday(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("STARTUPTODAY: startup Today phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.StartuptodayCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.StartuptodayCount))
        {
            settings.StartuptodayCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.StartuptodayCount) ? settings.StartuptodayCount : DefaultCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
        // Invariant culture is tried first and the current culture only as a fallback;
        // NumberStyles.Integer accepts surrounding whitespace and a leading sign, so "+1" is read
        // as 1.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // Parsing can succeed yet fail the range check: "2" parses but returns false, and OnText
        // then ignores the value left in count.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    /// <summary>
    /// Shows the resolved count rather than the raw field, so an invalid stored value displays as
    /// the default.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"STARTUPTODAY hiện tại: count={ResolveCount(settings)}, lastRun={(settings.StartuptodayLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"STARTUPTODAY = {ResolveCount(settings)}.";
}
