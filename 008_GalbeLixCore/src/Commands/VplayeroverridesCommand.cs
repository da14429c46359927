/*
 * Reads and stores the VPLAYEROVERRIDES value, an integer from 0 to 1, in DraftingSettings. A
 * number typed at the prompt is parsed, range-checked and saved. Finish then resets any
 * out-of-range stored value, sets the last-run flag, echoes the value and redraws. Enter only
 * reports the value and the last-run flag. The static Run overloads let other code set the value
 * through the same check and finish path.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// VPLAYEROVERRIDES — cấu hình hiển thị, chế độ ghi đè layer viewport.
/// Giá trị 0/1, mặc định 0. Dòng input rỗng báo giá trị hiện tại.
/// Lưu trong drawing settings.
/// </summary>
public sealed class VplayeroverridesCommand : CadCommandBase
{
    public override string Name => "VPLAYEROVERRIDES";

    /// <summary>
    /// Default value and the bounds of the accepted range; a stored value outside the range reads
    /// as DefaultCount.
    /// </summary>
    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override void Start(CommandContext ctx)
    {
        // The prompt shows the resolved value, so an out-of-range stored value appears as 0 while
        // the stored value itself is not yet changed.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"VPLAYEROVERRIDES (ghi đè layer viewport 0-1) <{current}>:";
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
            ctx.Msg("VPLAYEROVERRIDES: ghi đè layer viewport phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        // TryParseCount has already range-checked v, so it is stored directly.
        ctx.Settings.VplayeroverridesCount = v;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("VPLAYEROVERRIDES: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Reporting also writes the default back when the stored value is out of range, so
        // pressing Enter can change the settings.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.VplayeroverridesLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult RunVplayeroverrides(CommandContext ctx)
    {
        // Passes the resolved current value, which always passes the range check, so this only
        // re-records it and sets the last-run flag.
        return RunVplayeroverrides(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunVplayeroverrides(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("VPLAYEROVERRIDES: ghi đè layer viewport phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.VplayeroverridesCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.VplayeroverridesCount))
            settings.VplayeroverridesCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.VplayeroverridesCount)
            ? settings.VplayeroverridesCount
            : DefaultCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var trimmed = input.Trim();
        // Invariant culture is tried first, then the current culture; a number that parses but is
        // out of range, such as "2", still returns false, with count left at 2.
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
        // Uses the resolved value, so an invalid stored count prints as 0 here.
        return $"VPLAYEROVERRIDES hiện tại: count={ResolveCount(settings)}, lastRun={(settings.VplayeroverridesLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"VPLAYEROVERRIDES = {ResolveCount(settings)}.";
    }
}
