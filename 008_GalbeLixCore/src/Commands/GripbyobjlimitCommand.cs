/*
 * Holds the GRIPBYOBJLIMIT count in the shared drafting settings, valid from 0 to 100000 with 100
 * as the fallback. TryParseCount parses and range-checks typed text, which is then stored. Finish
 * then runs EnsureDefaults, sets GripbyobjlimitLastRun, echoes the value and redraws. Blank input,
 * null text or Enter reports the current state through ReportCurrent and completes without marking
 * a run. ResolveCount gives the stored value or the fallback without writing; EnsureDefaults
 * writes the fallback back.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>Đặt <c>GRIPBYOBJLIMIT</c> (giới hạn grip theo đối tượng 0–100000).</summary>
public sealed class GripbyobjlimitCommand : CadCommandBase
{
    public const int DefaultCount = 100;
    public const int MinCount = 0;
    public const int MaxCount = 100000;

    public override string Name => "GRIPBYOBJLIMIT";

    public override void Start(CommandContext ctx)
    {
        var current = ResolveCount(ctx.Settings);
        // The default in angle brackets is the resolved value, so a stored -1 is shown as 100.
        Prompt = $"GRIPBYOBJLIMIT (gioi han grip theo doi tuong 0-100000) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
        {
            return OnEnter(ctx);
        }

        // Values outside 0–100000, such as 100001, fail TryParseCount and print the same message
        // as text that is not a number.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("GRIPBYOBJLIMIT: gioi han grip theo doi tuong phải là số nguyên từ 0 đến 100000.");
            return CommandResult.Continue;
        }

        ctx.Settings.GripbyobjlimitCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("GRIPBYOBJLIMIT: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// EnsureDefaults runs first, so a report can rewrite an invalid stored value to 100 before it
    /// is printed.
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.GripbyobjlimitLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-applies the resolved current value: a stored 200000 becomes 100, is saved and is recorded
    /// as a run.
    /// </summary>
    public static CommandResult RunGripbyobjlimit(CommandContext ctx) =>
        RunGripbyobjlimit(ResolveCount(ctx.Settings), ctx);

    public static CommandResult RunGripbyobjlimit(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("GRIPBYOBJLIMIT: gioi han grip theo doi tuong phải là số nguyên từ 0 đến 100000.");
            return CommandResult.Continue;
        }

        ctx.Settings.GripbyobjlimitCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.GripbyobjlimitCount))
        {
            settings.GripbyobjlimitCount = DefaultCount;
        }
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.GripbyobjlimitCount)
            ? settings.GripbyobjlimitCount
            : DefaultCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var trimmed = input.Trim();
        // Tries the invariant culture first, then the current culture; both accept a leading sign
        // and surrounding whitespace, and a number too large for int fails to parse.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count) &&
            !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    public static string FormatStatus(DraftingSettings settings)
    {
        return $"GRIPBYOBJLIMIT hiện tại: count={ResolveCount(settings)}, lastRun={(settings.GripbyobjlimitLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"GRIPBYOBJLIMIT = {ResolveCount(settings)}.";
    }
}
