/*
 * Stores the selection-preview limit as an integer between MinCount and MaxCount, and marks it
 * last-run when a value is accepted. OnText trims the reply, TryParseCount converts and
 * range-checks it, and Finish normalises, flags, reports and redraws. RunSelectionpreviewlimit
 * takes the same route for a number supplied by code. ResolveCount falls back to DefaultCount for
 * an out-of-range stored value without writing it. EnsureDefaults writes the fallback into the
 * settings.
 */
using GalbeLix.Core;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// SELECTIONPREVIEWLIMIT — count; persists on last-run. ARCH-923.
/// </summary>
public sealed class SelectionpreviewlimitCommand : CadCommandBase
{
    public override string Name => "SELECTIONPREVIEWLIMIT";

    /// <summary>
    /// The default sits inside the range, so a stored -5 or 30000 is shown and repaired as 2000.
    /// </summary>
    public const int DefaultCount = 2000;
    public const int MinCount = 0;
    /// <summary>
    /// Both bounds are inclusive, so 0 and 20000 are accepted and 20001 is rejected.
    /// </summary>
    public const int MaxCount = 20000;

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"{Name} (giới hạn selection preview {MinCount}-{MaxCount}) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        // Null or blank replies report the current limit and complete rather than prompting again.
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        if (!TryParseCount(input, out var count))
        {
            ctx.Msg($"{Name}: giới hạn selection preview phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.SelectionpreviewlimitCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg($"{Name}: đã hủy.");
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
        ctx.Settings.SelectionpreviewlimitLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Reapplying the resolved limit repairs an out-of-range stored value to 2000 and sets the
    /// last-run flag.
    /// </summary>
    public static CommandResult RunSelectionpreviewlimit(CommandContext ctx) =>
        RunSelectionpreviewlimit(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunSelectionpreviewlimit(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"SELECTIONPREVIEWLIMIT: giới hạn selection preview phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.SelectionpreviewlimitCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SelectionpreviewlimitCount))
            settings.SelectionpreviewlimitCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.SelectionpreviewlimitCount)
            ? settings.SelectionpreviewlimitCount
            : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        var t = input.Trim();
        // Integers only, with the invariant culture tried before the current culture. "+500"
        // yields 500, while "1,000" or "1.5" fails both parses under NumberStyles.Integer.
        if (!int.TryParse(t, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out count))
            return false;

        // "25000" parses but is refused here, returning false with count left at 25000.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"SELECTIONPREVIEWLIMIT hiện tại: count={ResolveCount(settings)}, lastRun={(settings.SelectionpreviewlimitLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"SELECTIONPREVIEWLIMIT = {ResolveCount(settings)}.";
}
