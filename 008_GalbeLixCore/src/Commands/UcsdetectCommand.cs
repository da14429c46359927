/*
 * Manages the UCSDETECT switch in settings as an integer count limited to 0..1, plus a last-run
 * flag. Typed text is parsed by TryParseCount, which takes on/off aliases first and then integers.
 * A valid value is stored, and Finish then sets the last-run flag, reports and redraws. Enter or
 * blank text only reports through ReportCurrent, which writes the default back if the stored count
 * is out of range. The static Set and Run helpers repeat the same validate, store and finish path
 * for callers that already hold a number.
 */
namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>UCSDETECT</c> — bật/tắt việc tự động phát hiện UCS. Lệnh lưu cấu hình và đánh dấu đã chạy.
///
/// Giá trị: `0` (tắt) hoặc `1` (bật). Mặc định 1.
/// </summary>
public sealed class UcsdetectCommand : CadCommandBase
{
    /// <summary>Mặc định detect bật.</summary>
    public const int DefaultCount = 1;

    /// <summary>
    /// Inclusive bounds checked by IsValidCount.
    /// </summary>
    public const int MinCount = 0;
    public const int MaxCount = 1;

    public override string Name => "UCSDETECT";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount shows 1 in the prompt when the stored value is out of range, without
        // writing it back.
        var xet = ResolveCount(ctx.Settings);
        Prompt = $"UCSDETECT (phát hiện UCS 0=off, 1=on) <{xet}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as blank, which reports and completes like Enter.
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        // Invalid input keeps the prompt open for another try.
        if (!TryParseCount(input, out var count))
        {
            ctx.Msg("UCSDETECT: phát hiện UCS phải là 0 (off) hoặc 1 (on).");
            return CommandResult.Continue;
        }

        ctx.Settings.UcsdetectCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("UCSDETECT: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Unlike Finish, this path does not set the last-run flag.
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Ghi <c>lastrun=1</c> và báo giá trị <c>count</c> đã ghi nhận.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set on every successful store, even when the count is unchanged.
        ctx.Settings.UcsdetectLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetUcsdetect(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("UCSDETECT: phát hiện UCS phải là 0 (off) hoặc 1 (on).");
            return CommandResult.Continue;
        }

        ctx.Settings.UcsdetectCount = count;
        return Finish(ctx);
    }

    public static CommandResult RunUcsdetect(CommandContext ctx)
    {
        // ResolveCount always returns 0 or 1, so this overload stores a valid count and marks the
        // run.
        return RunUcsdetect(ResolveCount(ctx.Settings), ctx);
    }

    public static CommandResult RunUcsdetect(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("UCSDETECT: phát hiện UCS phải là 0 (off) hoặc 1 (on).");
            return CommandResult.Continue;
        }
        ctx.Settings.UcsdetectCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(GalbeLix.Core.Drafting.DraftingSettings settings)
    {
        // An out-of-range stored count, such as 5 or -1, is overwritten with 1.
        if (!IsValidCount(settings.UcsdetectCount))
            settings.UcsdetectCount = DefaultCount;
    }

    public static int ResolveCount(GalbeLix.Core.Drafting.DraftingSettings settings)
    {
        return IsValidCount(settings.UcsdetectCount) ? settings.UcsdetectCount : DefaultCount;
    }

    /// <summary>Parse "0" hoặc "1" (số thuần). Hỗ trợ alias off/on. Không hỗ trợ decimal hay chuỗi dài.</summary>
    public static bool TryParseCount(string input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();

        // Alias off/on (không phân biệt hoa thường).
        if (TryParseSwitchName(trimmed, out var switchCount))
        {
            count = switchCount;
            return true;
        }

        // Invariant parsing comes first, then the current culture. A parsed integer outside 0..1,
        // such as 2, still returns false, with count left holding 2.
        if (!int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.CurrentCulture, out count))
        {
            return false;
        }

        return IsValidCount(count);
    }

    /// <summary>Nhận alias off/on.</summary>
    public static bool TryParseSwitchName(string input, out int count)
    {
        // Count is 1 when this returns false, and TryParseCount reads it only on true.
        count = 1;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        var trimmed = input.Trim();

        // The comparisons ignore case, so "off", "Off" and "OFF" all match.
        if (trimmed.Equals("OFF", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("Off", StringComparison.OrdinalIgnoreCase))
        {
            count = 0;
            return true;
        }

        if (trimmed.Equals("ON", StringComparison.OrdinalIgnoreCase) ||
            trimmed.Equals("On", StringComparison.OrdinalIgnoreCase))
        {
            count = 1;
            return true;
        }

        return false;
    }

    public static bool IsValidCount(int count) =>
        count is >= MinCount and <= MaxCount;

    public static string CountToLabel(int count)
    {
        return count switch
        {
            0 => "off",
            1 => "on",
            _ => count.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };
    }

    /// <summary>Định dạng hiển thị số ra cả off/on.</summary>
    public static string FormatCount(int count) =>
        count switch
        {
            0 => "0 (off)",
            1 => "1 (on)",
            _ => count.ToString(System.Globalization.CultureInfo.InvariantCulture),
        };

    /// <summary>
    /// Both the count and its label use the resolved value, so an invalid stored count is reported
    /// as 1 (on), while lastRun is read as stored.
    /// </summary>
    public static string FormatStatus(GalbeLix.Core.Drafting.DraftingSettings settings) =>
        $"UCSDETECT hiện tại: count={ResolveCount(settings)} ({CountToLabel(ResolveCount(settings))}), lastRun={(settings.UcsdetectLastRun ? "true" : "false")}";

    public static string FormatRecorded(GalbeLix.Core.Drafting.DraftingSettings settings) =>
        $"UCSDETECT = {FormatCount(ResolveCount(settings))}.";
}
