/*
 * Keeps a highlight color index, HighlightcolorCount, in DraftingSettings, limited to 1 to 255
 * with 7 as the default. Start prompts with the resolved value. Typed text is parsed by
 * TryParseCount and saved through Finish, which repairs invalid values, sets
 * HighlightcolorLastRun, echoes the value and redraws. Enter only reports. The RunHighlightcolor
 * overloads apply a value without the prompt, and any stored value outside the range is read as 7.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class HighlightcolorCommand : CadCommandBase
{
    /// <summary>
    /// MinCount and MaxCount are the inclusive bounds checked by IsValidCount, and DefaultCount
    /// replaces any stored value outside them.
    /// </summary>
    public const int DefaultCount = 7;
    public const int MinCount = 1;
    public const int MaxCount = 255;

    public override string Name => "HIGHLIGHTCOLOR";

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        // The prompt shows the resolved index, so a stored 0 appears as <7> while the field itself
        // is unchanged.
        Prompt = $"HIGHLIGHTCOLOR (màu highlight ACI {MinCount}–{MaxCount}) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty, and empty input reports the current value like Enter.
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // Parsing fails for 0 and for 256, since the range starts at 1 and ends at 255.
        if (!TryParseCount(input, out var count))
        {
            ctx.Msg($"HIGHLIGHTCOLOR: chỉ số màu highlight phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        // The index is already validated, so the EnsureDefaults call inside Finish keeps it.
        ctx.Settings.HighlightcolorCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HIGHLIGHTCOLOR: đã hủy.");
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
        ctx.Settings.HighlightcolorLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved index. A stored 0 becomes 7, which is written back and marked as the
    /// last run.
    /// </summary>
    public static CommandResult RunHighlightcolor(CommandContext ctx) =>
        RunHighlightcolor(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// For callers outside the prompt: an index outside 1 to 255 prints the error and returns
    /// Continue without changing settings.
    /// </summary>
    public static CommandResult RunHighlightcolor(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"HIGHLIGHTCOLOR: chỉ số màu highlight phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.HighlightcolorCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Repairs the stored index in place. For example, 0 or 300 becomes 7.
        if (!IsValidCount(settings.HighlightcolorCount))
            settings.HighlightcolorCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.HighlightcolorCount)
            ? settings.HighlightcolorCount
            : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        // The out value starts at 0 here rather than at DefaultCount. A failed parse also leaves
        // it at 0.
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // Invariant culture is tried first and the current culture only as a fallback. A sign is
        // accepted, so "-3" parses and is then rejected by the range check.
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // When this returns false after a successful parse, count still holds the out-of-range
        // number, such as 256.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) =>
        count is >= MinCount and <= MaxCount;

    /// <summary>
    /// Shows the resolved index rather than the raw field, together with the last-run flag.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"HIGHLIGHTCOLOR hiện tại: count={ResolveCount(settings)}, lastRun={(settings.HighlightcolorLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"HIGHLIGHTCOLOR = {ResolveCount(settings)}.";
}
