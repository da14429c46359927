/*
 * Holds the LONGFNAME flag in DraftingSettings as an integer 0 or 1, defaulting to 1. Typed text
 * must parse as an integer in 0..1. On success, Finish sets LongfnameLastRun, prints the value and
 * redraws; Enter or blank input just reports. The RunLongfname overloads apply a given value or
 * re-apply the current one under the same checks. Reads go through ResolveCount, so a stored value
 * outside the range shows as 1.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LONGFNAME: 0 / 1; mặc định 1.
/// </summary>
public sealed class LongfnameCommand : CadCommandBase
{
    /// <summary>
    /// The default is the upper bound, not the lower, so a bad stored value is repaired to 1, not
    /// 0.
    /// </summary>
    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "LONGFNAME";

    public override void Start(CommandContext ctx)
    {
        int count = ResolveCount(ctx.Settings);
        Prompt = $"LONGFNAME (ten file dai 0-{MaxCount}) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        // For example, "1" stores 1, while "2" or "yes" leaves the setting unchanged and keeps
        // prompting.
        if (!TryParseCount(trimmed, out int count))
        {
            ctx.Msg($"LONGFNAME: ten file dai phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.LongfnameCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LONGFNAME: đã hủy.");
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
        ctx.Settings.LongfnameLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunLongfname(CommandContext ctx)
    {
        // Writes the resolved value back, so a stored -3 becomes 1 and the run is recorded.
        return RunLongfname(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunLongfname(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg($"LONGFNAME: ten file dai phải là số nguyên từ {MinCount} đến {MaxCount}.");
            return CommandResult.Continue;
        }

        ctx.Settings.LongfnameCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Called before both reporting and finishing, so either can write the default into
        // settings.
        if (!IsValidCount(settings.LongfnameCount))
            settings.LongfnameCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.LongfnameCount) ? settings.LongfnameCount : DefaultCount;
    }

    public static bool TryParseCount(string? input, out int count)
    {
        // The out value starts at 0 rather than DefaultCount; callers use it only when true is
        // returned.
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        // Tries the invariant culture first, then the current culture. An integer outside 0..1
        // parses but makes the method return false.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        return count >= MinCount && count <= MaxCount;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        return $"LONGFNAME hiện tại: count={ResolveCount(settings)}, " +
               $"lastRun={(settings.LongfnameLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"LONGFNAME = {ResolveCount(settings)}.";
    }
}
