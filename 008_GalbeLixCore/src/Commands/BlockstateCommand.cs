/*
 * Stores the BLOCKSTATE preference, an integer 0 or 1, in DraftingSettings and reports it. Start
 * shows the current value as the prompt default. Enter or blank text reports the value and ends.
 * Valid text is stored and passed to Finish, which marks the last run and redraws. Stored values
 * outside the range read as the default through ResolveCount and are rewritten by EnsureDefaults.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// BlockStateCommand.cs — lệnh <c>BLOCKSTATE</c>.
///
/// Đọc/ghi trị số nguyên 0-1 (mặc định 0) vào DraftingSettings.BlockstateCount.
/// Phạm vi: chỉ lưu preference; CAD runtime/render chưa thực thi logic BlockState.
/// </summary>
public sealed class BlockstateCommand : CadCommandBase
{
    /// <summary>
    /// Limits checked by IsValidCount; the default also replaces any out-of-range stored value.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "BLOCKSTATE";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"BLOCKSTATE (blockstate 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter chỉ đọc giá trị hiện tại.
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text counts as empty, so it reports instead of failing.
        string raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
        {
            return OnEnter(ctx);
        }

        // Bad input keeps the prompt open with Continue so another value can be typed.
        if (!TryParseCount(raw, out int count))
        {
            ctx.Msg("BLOCKSTATE: blockstate phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.BlockstateCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("BLOCKSTATE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Normalizes settings, sets BlockstateLastRun to true, reports the value and redraws; every
    /// successful store ends here.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.BlockstateLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-stores the resolved value, so an out-of-range stored value becomes 0, and marks the
    /// command as run.
    /// </summary>
    public static CommandResult RunBlockstate(CommandContext ctx)
    {
        return RunBlockstate(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunBlockstate(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("BLOCKSTATE: blockstate phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.BlockstateCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.BlockstateCount))
        {
            settings.BlockstateCount = DefaultCount;
        }
    }

    /// <summary>
    /// Reads without changing settings; a stored 5 reads as 0.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.BlockstateCount))
        {
            return DefaultCount;
        }
        return settings.BlockstateCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = default;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        string trimmed = input.Trim();
        // Tries the invariant culture first, then the current one. NumberStyles.Integer allows
        // surrounding white space and a leading sign, so "+1" parses. A number that parses but
        // falls outside 0–1, such as 2, still returns false.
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
        return $"BLOCKSTATE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.BlockstateLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"BLOCKSTATE = {ResolveCount(settings)}.";
    }
}
