/*
 * Stores the selection-offscreen setting as an integer between MinCount and MaxCount, and marks it
 * last-run once a value is accepted. OnText trims the reply, TryParseCount converts and
 * range-checks it, and Finish normalises, flags, reports and redraws. The static
 * RunSelectionoffscreen overloads take the same route for a value supplied by code. ResolveCount
 * reads without writing and falls back to DefaultCount, while EnsureDefaults writes that fallback
 * into the settings.
 */
using GalbeLix.Core;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// SELECTIONOFFSCREEN — selection of items off the screen (selectionoffscreen 0-1).
/// ARCH-920.
/// </summary>
public sealed class SelectionoffscreenCommand : CadCommandBase
{
    public override string Name => "SELECTIONOFFSCREEN";

    public const int DefaultCount = 0;
    /// <summary>
    /// The range is 0 to 1 inclusive. Because DefaultCount equals MinCount, an invalid stored value
    /// such as 4 falls back to 0.
    /// </summary>
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"{Name} (selectionoffscreen {MinCount}-{MaxCount}) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        // Null or blank input reports the current value and completes rather than waiting for
        // another reply.
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        if (!TryParseCount(input, out var count))
        {
            // An unparsable or out-of-range reply keeps the command open via Continue, leaving the
            // stored value unchanged.
            ctx.Msg($"{Name}: selectionoffscreen phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.SelectionoffscreenCount = count;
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
        ctx.Settings.SelectionoffscreenLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Reapplying the resolved value repairs an invalid stored value to 0 and sets the last-run
    /// flag.
    /// </summary>
    public static CommandResult RunSelectionoffscreen(CommandContext ctx) =>
        RunSelectionoffscreen(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunSelectionoffscreen(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"SELECTIONOFFSCREEN: selectionoffscreen phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.SelectionoffscreenCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SelectionoffscreenCount))
            settings.SelectionoffscreenCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.SelectionoffscreenCount)
            ? settings.SelectionoffscreenCount
            : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        var t = input.Trim();
        // Accepts integers only, trying the invariant culture and then the current culture. "+1"
        // is read as 1, while "on" fails both parses because there are no keywords here.
        if (!int.TryParse(t, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out count))
            return false;

        // "2" parses but is refused here, so the method returns false with count still 2.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    /// <summary>
    /// Shows the resolved value, so an invalid stored number appears as the default even before
    /// EnsureDefaults has written it back.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"SELECTIONOFFSCREEN hiện tại: count={ResolveCount(settings)}, lastRun={(settings.SelectionoffscreenLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"SELECTIONOFFSCREEN = {ResolveCount(settings)}.";
}
