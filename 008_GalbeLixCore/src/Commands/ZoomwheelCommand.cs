/*
 * Handles the ZOOMWHEEL command, which reads, checks and stores a value of 0 or 1 in
 * DraftingSettings.ZoomwheelCount. Start shows the current value in the prompt. An empty entry
 * reports it through ReportCurrent, while typed text goes through TryParseCount and then Finish,
 * which sets ZoomwheelLastRun, prints the new value and redraws. RunZoomwheel reaches the same
 * store-and-finish path without typed input, and invalid stored counts fall back to DefaultCount.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

public sealed class ZoomwheelCommand : CadCommandBase
{
    public override string Name => "ZOOMWHEEL";

    public const int DefaultCount = 0;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override void Start(CommandContext ctx)
    {
        int current = ResolveCount(ctx.Settings);
        Prompt = $"ZOOMWHEEL (zoom bánh xe 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text counts as empty, so it reports the current value instead of throwing.
        string normalized = (text ?? "").Trim();
        if (string.IsNullOrEmpty(normalized))
            return OnEnter(ctx);

        if (!TryParseCount(normalized, out int count))
        {
            ctx.Msg("ZOOMWHEEL: zoom bánh xe phải là số nguyên từ 0 đến 1.");
            // Continue keeps the command waiting for another entry rather than ending it on bad
            // input.
            return CommandResult.Continue;
        }

        ctx.Settings.ZoomwheelCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ZOOMWHEEL: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo zoom bánh xe hiện tại.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Hoàn tất phiên set ZOOMWHEEL đã nhập — ghi vào cài đặt.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ZoomwheelLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Lệnh ZOOMWHEEL thực hiện: ghi vào cài đặt, dùng count hiện có.</summary>
    public static CommandResult RunZoomwheel(CommandContext ctx)
    {
        // ResolveCount turns an out-of-range stored count into DefaultCount, so this overload
        // stores 0 rather than rejecting it.
        return RunZoomwheel(ResolveCount(ctx.Settings), ctx);
    }

    /// <summary>Lệnh ZOOMWHEEL thực hiện với count cụ thể.</summary>
    public static CommandResult RunZoomwheel(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("ZOOMWHEEL: zoom bánh xe phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.ZoomwheelCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Unlike ResolveCount, this writes the default back into settings; for a stored 5,
        // settings end up holding 0.
        if (!IsValidCount(settings.ZoomwheelCount))
            settings.ZoomwheelCount = DefaultCount;
    }

    public static int ResolveCount(DraftingSettings settings)
    {
        return IsValidCount(settings.ZoomwheelCount) ? settings.ZoomwheelCount : DefaultCount;
    }

    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string s = input.Trim();
        // Tries invariant culture first and falls back to the current culture only when that parse
        // fails.
        if (!int.TryParse(s, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count))
        {
            if (!int.TryParse(s, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.CurrentCulture, out count))
            {
                return false;
            }
        }

        // Range is checked after parsing, so "2" parses but returns false while count still holds
        // 2.
        return IsValidCount(count);
    }

    public static bool IsValidCount(int count)
    {
        return count >= MinCount && count <= MaxCount;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        int count = ResolveCount(settings);
        // The shown count is resolved, so an invalid stored value prints as 0 even though settings
        // still hold it.
        return $"ZOOMWHEEL hiện tại: count={count}, lastRun={(settings.ZoomwheelLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"ZOOMWHEEL = {ResolveCount(settings)} (vùng vẽ dùng).";
    }
}
