/*
 * Stores the selection-effect colour as an integer index from MinCount to MaxCount, and marks it
 * last-run when a value is accepted. OnText trims the reply and TryParseCount turns it into an
 * in-range number. Finish then normalises, flags, reports and redraws. RunSelectioneffectcolor
 * follows the same route for a number supplied by code. ResolveCount only reads, returning
 * DefaultCount for an out-of-range stored value, while EnsureDefaults writes that default into the
 * settings.
 */
using GalbeLix.Core;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// SELECTIONEFFECTCOLOR — count; persists on last-run. ARCH-925.
/// </summary>
public sealed class SelectioneffectcolorCommand : CadCommandBase
{
    public override string Name => "SELECTIONEFFECTCOLOR";

    public const int DefaultCount = 0;
    /// <summary>
    /// Both bounds are inclusive, so 0 and 255 are accepted while -1 and 256 are rejected.
    /// </summary>
    public const int MinCount = 0;
    public const int MaxCount = 255;

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        Prompt = $"{Name} (màu hiệu ứng chọn ACI {MinCount}–{MaxCount}) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        // Null or blank replies report the current value and complete instead of prompting again.
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        if (!TryParseCount(input, out var count))
        {
            ctx.Msg($"{Name}: chỉ số màu hiệu ứng chọn phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.SelectioneffectcolorCount = count;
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
        ctx.Settings.SelectioneffectcolorLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Running with the resolved value repairs an out-of-range stored index to the default and sets
    /// the last-run flag.
    /// </summary>
    public static CommandResult RunSelectioneffectcolor(CommandContext ctx) =>
        RunSelectioneffectcolor(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunSelectioneffectcolor(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"SELECTIONEFFECTCOLOR: chỉ số màu hiệu ứng chọn phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.SelectioneffectcolorCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.SelectioneffectcolorCount))
            settings.SelectioneffectcolorCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.SelectioneffectcolorCount)
            ? settings.SelectioneffectcolorCount
            : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;

        var t = input.Trim();
        // Only integers are accepted here, with no keywords. The invariant culture is tried first
        // and the current culture second. NumberStyles.Integer lets a leading sign through, so
        // "+7" gives 7, while "7.5" fails both parses.
        if (!int.TryParse(t, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out count))
            return false;

        // A successful parse can still be refused here. For example, "300" leaves count at 300 but
        // returns false, so OnText prints the range message.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings) =>
        $"SELECTIONEFFECTCOLOR hiện tại: count={ResolveCount(settings)}, lastRun={(settings.SelectioneffectcolorLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"SELECTIONEFFECTCOLOR = {ResolveCount(settings)}.";
}
