/*
 * Keeps the VPLAYEROVERRIDESMODE value, an integer 0 or 1, in DraftingSettings. Typed text is
 * parsed and range-checked before it is stored. Finish then resets any out-of-range stored value,
 * marks the last run, prints the value and redraws. Enter prints the current value and last-run
 * flag, and the static Run overloads give other callers the same validated path.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// VPLAYEROVERRIDESMODE — cấu hình hiển thị, chế độ ghi đè layer viewport.
/// Giá trị 0/1, mặc định 0. Dòng input rỗng báo giá trị hiện tại.
/// Lưu trong drawing settings.
/// </summary>
public sealed class VplayeroverridesmodeCommand : CadCommandBase
{
    public override string Name => "VPLAYEROVERRIDESMODE";

    /// <summary>
    /// The range is 0 to 1 inclusive, and any stored value outside it reads as the default 0.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override void Start(CommandContext ctx)
    {
        // Shows the resolved value, so a bad stored value appears as 0 in the prompt while the
        // settings stay unchanged.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"VPLAYEROVERRIDESMODE (chế độ ghi đè layer viewport 0-1) <{current}>:";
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
            ctx.Msg("VPLAYEROVERRIDESMODE: chế độ ghi đè layer viewport phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // The parsed value is known to be in range by now, so it is saved as is.
        ctx.Settings.VplayeroverridesmodeCount = v;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("VPLAYEROVERRIDESMODE: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Even a plain report resets a bad stored value to the default, so Enter can write to the
        // settings.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.VplayeroverridesmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunVplayeroverridesmode(CommandContext ctx)
    {
        // Re-records the current resolved value, which is always valid, so the only visible
        // effects are the last-run flag, the echo and the redraw.
        return RunVplayeroverridesmode(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunVplayeroverridesmode(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("VPLAYEROVERRIDESMODE: chế độ ghi đè layer viewport phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.VplayeroverridesmodeCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.VplayeroverridesmodeCount))
            settings.VplayeroverridesmodeCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.VplayeroverridesmodeCount)
            ? settings.VplayeroverridesmodeCount
            : DefaultCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var trimmed = input.Trim();
        // Tries invariant culture before the current culture; input like "5" parses but fails the
        // range check, so the method returns false with count set to 5.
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
        // The printed count is the resolved one, so an invalid stored value shows as 0.
        return $"VPLAYEROVERRIDESMODE hiện tại: count={ResolveCount(settings)}, lastRun={(settings.VplayeroverridesmodeLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"VPLAYEROVERRIDESMODE = {ResolveCount(settings)}.";
    }
}
