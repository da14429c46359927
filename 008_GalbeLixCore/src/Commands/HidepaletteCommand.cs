/*
 * Keeps a 0/1 setting, HidepaletteCount, in DraftingSettings. Input can be typed as a digit or as
 * ON or OFF. Start prompts with the resolved value. Typed text goes through TryParseCount and then
 * Finish, and Enter only reports the value. Values outside the range are read as DefaultCount and
 * repaired by EnsureDefaults on report or finish. Finish sets HidepaletteLastRun, echoes the value
 * and redraws, and the RunHidepalette overloads apply a value without prompting.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class HidepaletteCommand : CadCommandBase
{
    /// <summary>
    /// The inclusive range is 0 to 1, so the stored integer works as an off/on flag with off as the
    /// default.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "HIDEPALETTE";

    public override void Start(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        // The prompt shows the resolved value, so an invalid stored number appears as 0 without
        // being written back.
        Prompt = $"HIDEPALETTE (ẩn palette {MinCount}=tắt {MaxCount}=bật, ON/OFF) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty, and empty input reports the current value like Enter.
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        if (!TryParseCount(input, out var count))
        {
            // The command stays active after a rejected entry, and the setting is unchanged.
            ctx.Msg("HIDEPALETTE: ẩn palette phải là 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        // The parsed value is already in range, so the EnsureDefaults call inside Finish keeps it.
        ctx.Settings.HidepaletteCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HIDEPALETTE: đã hủy.");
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
        ctx.Settings.HidepaletteLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved value. A stored 3 becomes 0, which is written back and marked as the
    /// last run.
    /// </summary>
    public static CommandResult RunHidepalette(CommandContext ctx) =>
        RunHidepalette(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// For callers outside the prompt: an out-of-range value prints the error and returns Continue
    /// without changing settings.
    /// </summary>
    public static CommandResult RunHidepalette(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("HIDEPALETTE: ẩn palette phải là 0, 1, ON, hoặc OFF.");
            return CommandResult.Continue;
        }

        ctx.Settings.HidepaletteCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Repairs an out-of-range stored value in place. For example, 3 becomes 0.
        if (!IsValidCount(settings.HidepaletteCount))
            settings.HidepaletteCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings) =>
        IsValidCount(settings.HidepaletteCount)
            ? settings.HidepaletteCount
            : DefaultCount;

    public static bool TryParseCount(string input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();
        // The keywords match without regard to case, so "on" and "On" both give 1. The digits are
        // compared exactly against the trimmed text.
        if (trimmed.Equals("ON", StringComparison.OrdinalIgnoreCase)
            || trimmed == "1")
        {
            count = 1;
            return true;
        }
        if (trimmed.Equals("OFF", StringComparison.OrdinalIgnoreCase)
            || trimmed == "0")
        {
            count = 0;
            return true;
        }

        // Reached only for other numeric spellings. For example, "+1" or "01" parse to 1 and pass
        // the range check, while "2" parses and then fails it.
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        // When this returns false after a successful parse, count still holds the out-of-range
        // number, such as 2.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) =>
        count is >= MinCount and <= MaxCount;

    /// <summary>
    /// Shows the resolved value together with the last-run flag. For example: count=1,
    /// lastRun=true.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"HIDEPALETTE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.HidepaletteLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"HIDEPALETTE = {ResolveCount(settings)}.";
}
