/*
 * Stores the BLOCKTESTTRANSPARENCY preference, an integer 0 or 1, in DraftingSettings and reports
 * it. Start puts the current value in the prompt. Enter or blank text reports it without changing
 * anything. Valid typed text is stored, then Finish sets the last-run flag, prints the value and
 * redraws. A stored value outside 0–1 reads as 0 through ResolveCount, and EnsureDefaults writes 0
 * back before reporting or finishing.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// BlockTestTransparencyCommand.cs — lệnh <c>BLOCKTESTTRANSPARENCY</c>.
///
/// Lưu trị số nguyên 0-1 (mặc định 0) vào DraftingSettings.BlocktesttransparencyCount.
/// </summary>
public sealed class BlocktesttransparencyCommand : CadCommandBase
{
    /// <summary>
    /// Limits checked by IsValidCount; the default also stands in for any out-of-range stored
    /// value.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "BLOCKTESTTRANSPARENCY";

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"BLOCKTESTTRANSPARENCY (độ trong suốt kiểm thử khối 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter chỉ đọc giá trị hiện tại.
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty, which only reports the current value.
        string raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
        {
            return OnEnter(ctx);
        }

        // Invalid input returns Continue, leaving the prompt open for another try.
        if (!TryParseCount(raw, out int count))
        {
            ctx.Msg("BLOCKTESTTRANSPARENCY: độ trong suốt kiểm thử khối phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.BlocktesttransparencyCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("BLOCKTESTTRANSPARENCY: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Normalizes settings, sets BlocktesttransparencyLastRun to true, reports and redraws; both
    /// the typed path and the Run methods end here.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.BlocktesttransparencyLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Re-stores the resolved value, so a stored -3 becomes 0, and then marks the command as run.
    /// </summary>
    public static CommandResult RunBlocktesttransparency(CommandContext ctx)
    {
        return RunBlocktesttransparency(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunBlocktesttransparency(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("BLOCKTESTTRANSPARENCY: độ trong suốt kiểm thử khối phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.BlocktesttransparencyCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.BlocktesttransparencyCount))
        {
            settings.BlocktesttransparencyCount = DefaultCount;
        }
    }

    /// <summary>
    /// Reads without changing settings; out-of-range values give the default.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        if (!IsValidCount(settings.BlocktesttransparencyCount))
        {
            return DefaultCount;
        }
        return settings.BlocktesttransparencyCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = default;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        string trimmed = input.Trim();
        // Parses with the invariant culture, then the current culture. A leading sign and
        // surrounding spaces are accepted, but the value must still be 0 or 1, so "2" and "-1"
        // fail.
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
        return $"BLOCKTESTTRANSPARENCY hiện tại: count={ResolveCount(settings)}, lastRun={(settings.BlocktesttransparencyLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"BLOCKTESTTRANSPARENCY = {ResolveCount(settings)}.";
    }
}
