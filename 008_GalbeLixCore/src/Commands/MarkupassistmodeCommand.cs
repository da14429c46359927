/*
 * Handles the 0/1 switch kept in DraftingSettings.MarkupassistmodeCount. On start, the command
 * shows the effective value in its prompt and prints a status line. Typed text must pass
 * TryParseCount before it is stored and Finish runs. Finish repairs the setting, sets
 * MarkupassistmodeLastRun, reports and redraws. Enter or blank input only reports. Readers go
 * through ResolveCount, so a stored value outside 0..1 is always presented as DefaultCount.
 */
namespace GalbeLix.Core.Commands;

/// <summary>
/// MARKUPASSISTMODE - toggle the registered system-variable setting `markupassistmode
/// <0 to 1>`. Enter alone reports the current value.
/// </summary>
public sealed class MarkupassistmodeCommand : CadCommandBase
{
    /// <summary>
    /// Fallback for out-of-range stored values; a stored 9 is read as 0.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;
    public override string Name => "MARKUPASSISTMODE";

    public override void Start(CommandContext ctx)
    {
        // Reads through ResolveCount, so the prompt never shows an invalid raw number even though
        // the setting itself is not repaired here.
        int cur = ResolveCount(ctx.Settings);
        Prompt = $"MARKUPASSISTMODE (markupassistmode 0-1) <{cur}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        if (t.Length == 0) return OnEnter(ctx);
        // A failed parse or a value outside 0..1 returns Continue and leaves the setting
        // unchanged, so the prompt stays open.
        if (!TryParseCount(t, out var count))
        {
            ctx.Msg("MARKUPASSISTMODE: markupassistmode phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.MarkupassistmodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MARKUPASSISTMODE: đã hủy.");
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
        // Recorded only after a valid value has been stored.
        ctx.Settings.MarkupassistmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Applies the current effective value again: a stored 1 stays 1, and a stored 9 becomes 0;
    /// either way Finish runs.
    /// </summary>
    public static CommandResult RunMarkupassistmode(CommandContext ctx)
        => RunMarkupassistmode(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunMarkupassistmode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("MARKUPASSISTMODE: markupassistmode phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }
        ctx.Settings.MarkupassistmodeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(GalbeLix.Core.Drafting.DraftingSettings settings)
    {
        // Only writes when the value is invalid, so a valid 0 or 1 is left as it is.
        if (!IsValidCount(settings.MarkupassistmodeCount))
            settings.MarkupassistmodeCount = DefaultCount;
    }

    public static int ResolveCount(GalbeLix.Core.Drafting.DraftingSettings settings)
        => IsValidCount(settings.MarkupassistmodeCount) ? settings.MarkupassistmodeCount : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input)) return false;
        string t = input.Trim();
        // Invariant culture is tried first, then current culture. Spaces and a leading sign are
        // accepted, so " -0 " yields 0. Decimals such as "0.5" fail both parses, and the range
        // check runs last.
        if (!int.TryParse(t, System.Globalization.NumberStyles.Integer,
                          System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, System.Globalization.NumberStyles.Integer,
                             System.Globalization.CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    /// <summary>
    /// The count shown is the resolved value, so it can differ from the raw stored setting until
    /// EnsureDefaults runs.
    /// </summary>
    public static string FormatStatus(GalbeLix.Core.Drafting.DraftingSettings settings)
        => $"MARKUPASSISTMODE hiện tại: count={ResolveCount(settings)}, " +
           $"lastRun={(settings.MarkupassistmodeLastRun ? "true" : "false")}";

    public static string FormatRecorded(GalbeLix.Core.Drafting.DraftingSettings settings)
        => $"MARKUPASSISTMODE = {ResolveCount(settings)}.";
}
