/*
 * Holds the VPMAXIMIZEDSTATE value, an integer 0 or 1, in DraftingSettings. A typed number must
 * parse and fall within the range before it is stored. Finish then resets any bad stored value,
 * sets the last-run flag, echoes the value and redraws. Enter reports the value and the flag, and
 * the static Run overloads apply a value through the same check and finish steps.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// VPMAXIMIZEDSTATE — cấu hình hiển thị, lưu trạng thái viewport đang phóng to.
/// Lưu trạng thái viewport đang phóng to/không.
/// </summary>
public sealed class VpmaximizedstateCommand : CadCommandBase
{
    public override string Name => "VPMAXIMIZEDSTATE";

    /// <summary>
    /// Accepted values run from MinCount to MaxCount; anything else stored reads as DefaultCount.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override void Start(CommandContext ctx)
    {
        // The prompt default is the resolved value, so an out-of-range stored value shows as 0
        // while the settings are left as they are.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"VPMAXIMIZEDSTATE (trạng thái viewport phóng to 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        if (!TryParseCount(t, out var v))
        {
            ctx.Msg("VPMAXIMIZEDSTATE: trạng thái viewport phóng to phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // The value has passed the range check in TryParseCount, so it is written directly.
        ctx.Settings.VpmaximizedstateCount = v;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("VPMAXIMIZEDSTATE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // A report also repairs an out-of-range stored value by writing the default, so Enter is
        // not read-only.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.VpmaximizedstateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunVpmaximizedstate(CommandContext ctx)
    {
        // Uses the current resolved value, which always passes the range check, so this re-records
        // it and sets the last-run flag.
        return RunVpmaximizedstate(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunVpmaximizedstate(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("VPMAXIMIZEDSTATE: trạng thái viewport phóng to phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.VpmaximizedstateCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.VpmaximizedstateCount))
            settings.VpmaximizedstateCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.VpmaximizedstateCount)
            ? settings.VpmaximizedstateCount
            : DefaultCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var trimmed = input.Trim();
        // Invariant culture first, then the current culture; "-1" parses but is below the range,
        // so the method returns false with count left at -1.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        return count >= MinCount && count <= MaxCount;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        // Prints the resolved value, so an invalid stored count appears as 0.
        return $"VPMAXIMIZEDSTATE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.VpmaximizedstateLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"VPMAXIMIZEDSTATE = {ResolveCount(settings)}.";
    }
}
