/*
 * Stores the BLOCKTESTWINDOW preference, an integer 0 or 1, in DraftingSettings and reports it.
 * The prompt shows the current value as its default. Enter or an empty line reports the value and
 * ends. A valid typed number is stored, then Finish sets the last-run flag, prints the value and
 * redraws. Out-of-range stored values read as 0 through ResolveCount and are overwritten with 0 by
 * EnsureDefaults.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// BlockTestWindowCommand.cs — lệnh <c>BLOCKTESTWINDOW</c>.
///
/// Lưu trị số nguyên 0-1 (mặc định 0) vào DraftingSettings.BlocktestwindowCount.
/// </summary>
public sealed class BlocktestwindowCommand : CadCommandBase
{
    /// <summary>
    /// Limits checked by IsValidCount; the default also replaces any out-of-range stored value.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "BLOCKTESTWINDOW";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"BLOCKTESTWINDOW (cửa sổ kiểm thử khối 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter chỉ đọc giá trị hiện tại.
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty and only reports.
        string raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
        {
            return OnEnter(ctx);
        }

        // Invalid input returns Continue so the prompt stays open.
        if (!TryParseCount(raw, out int count))
        {
            ctx.Msg("BLOCKTESTWINDOW: cửa sổ kiểm thử khối phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.BlocktestwindowCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("BLOCKTESTWINDOW: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Normalizes settings, sets BlocktestwindowLastRun to true, reports and redraws; every
    /// successful store ends here.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.BlocktestwindowLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-stores the resolved value, so an invalid stored value becomes 0, and marks the command as
    /// run.
    /// </summary>
    public static CommandResult RunBlocktestwindow(CommandContext ctx)
    {
        return RunBlocktestwindow(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunBlocktestwindow(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("BLOCKTESTWINDOW: cửa sổ kiểm thử khối phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.BlocktestwindowCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.BlocktestwindowCount))
        {
            settings.BlocktestwindowCount = DefaultCount;
        }
    }

    /// <summary>
    /// Reads without changing settings; a stored 7 reads as 0.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.BlocktestwindowCount))
        {
            return DefaultCount;
        }
        return settings.BlocktestwindowCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = default;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        string trimmed = input.Trim();
        // Tries the invariant culture first, then the current one; "+1" and " 0 " parse, while "2"
        // parses but fails the range check and returns false.
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        if (count < MinCount)
        {
            return false;
        }
        if (count > MaxCount)
        {
            return false;
        }
        return true;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        return $"BLOCKTESTWINDOW hiện tại: count={ResolveCount(settings)}, lastRun={(settings.BlocktestwindowLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"BLOCKTESTWINDOW = {ResolveCount(settings)}.";
    }
}
