using System.Globalization;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Lệnh <c>HIGHLIGHTSMOOTHING</c> — tham số lưu cục bộ (settings) ("làm mịn highlight"):
/// số nguyên 0..1, mặc định 1.
/// </summary>
public sealed class HighlightsmoothingCommand : CadCommandBase
{
    /// <summary>
    /// HIGHLIGHTSMOOTHING is stored as an integer clamped to 0..1, so it acts as an on/off flag
    /// even though the setting is named Count.
    /// </summary>
    public override string Name => "HIGHLIGHTSMOOTHING";

    public const int DefaultCount = 1;
    public const int MinCount = 0;
    public const int MaxCount = 1;

    /// <inheritdoc />
    public override void Start(CommandContext ctx)
    {
        // ResolveCount only reads and never writes, so the prompt can show the default 1 while an
        // out-of-range stored value stays in settings until EnsureDefaults runs.
        var current = ResolveCount(ctx.Settings);
        Prompt = $"HIGHLIGHTSMOOTHING (làm mịn highlight 0-1) <{current}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>Enter = in giá trị hiện tại.</summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>Số nguyên 0..1.</summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null or whitespace-only line counts as Enter: it reports the current value and changes
        // nothing, and lastRun is left untouched.
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
        {
            return OnEnter(ctx);
        }

        // TryParseCount already rejects values outside 0..1, so "2" fails here and the command
        // stays open for another try.
        if (!TryParseCount(t, out var count))
        {
            ctx.Msg("HIGHLIGHTSMOOTHING: làm mịn highlight phải là số nguyên từ 0 đến 1.");
            // Continue keeps the prompt active after bad input instead of ending the command.
            return CommandResult.Continue;
        }

        ctx.Settings.HighlightsmoothingCount = count;
        return Finish(ctx);
    }

    /// <inheritdoc />
    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HIGHLIGHTSMOOTHING: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>In giá trị hiện tại mà KHÔNG đổi (Enter / giá trị rỗng).</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Đánh dấu lastRun + in kết quả + Redraw.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // EnsureDefaults writes the default back to settings, so after Finish the stored value is
        // always in 0..1.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.HighlightsmoothingLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Thực thi có tham số (số nguyên 0..1).</summary>
    public static CommandResult RunHighlightsmoothing(CommandContext ctx)
    {
        var count = ResolveCount(ctx.Settings);
        return RunHighlightsmoothing(count, ctx);
    }

    /// <summary>Thực thi với số nguyên 0..1 tường minh.</summary>
    public static CommandResult RunHighlightsmoothing(int count, CommandContext ctx)
    {
        // The explicit overload checks the range again, because callers can pass any int without
        // going through the parser.
        if (!IsValidCount(count))
        {
            ctx.Msg("HIGHLIGHTSMOOTHING: làm mịn highlight phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.HighlightsmoothingCount = count;
        return Finish(ctx);
    }

    /// <summary>Đảm bảo các setting ở giá trị hợp lệ.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.HighlightsmoothingCount))
        {
            settings.HighlightsmoothingCount = DefaultCount;
        }
    }

    /// <summary>Số hiện tại ∈ [0..1]; giá trị cũ ngoài dải thì trả mặc định 1.</summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        var count = settings.HighlightsmoothingCount;
        return IsValidCount(count) ? count : DefaultCount;
    }

    /// <summary>Phân tích chuỗi người dùng → số nguyên 0..1 (invariant/current culture).</summary>
    public static bool TryParseCount(string? input, out int count)
    {
        // count may already hold a parsed value that is out of range; callers must rely only on
        // the bool result.
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
        {
            return false;
        }

        var t = input.Trim();
        // The invariant culture is tried first so digits parse the same everywhere; the current
        // culture is a fallback for locale-specific input.
        if (!int.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(t, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
        {
            return false;
        }
        return IsValidCount(count);
    }

    /// <summary>HIGHLIGHTSMOOTHING hợp lệ — số nguyên trong [0..1].</summary>
    public static bool IsValidCount(int count) =>
        count >= MinCount && count <= MaxCount;

    /// <summary>Dòng trạng thái ghi CommandLine.</summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"HIGHLIGHTSMOOTHING hiện tại: count={ResolveCount(settings)}, " +
        $"lastRun={(settings.HighlightsmoothingLastRun ? "true" : "false")}";

    /// <summary>Câu xác nhận sau khi thực thi/Enter.</summary>
    public static string FormatRecorded(DraftingSettings settings) =>
        $"HIGHLIGHTSMOOTHING = {ResolveCount(settings)}.";
}
