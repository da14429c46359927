/*
 * Manages the stored DIMCONSTRAINTICON count, an integer from 0 to 3. Start and FormatStatus read
 * it through ResolveCount, which shows 3 for any stored value out of range. Typed input is parsed
 * and range checked by TryParseCount, stored, and passed to Finish, which also sets
 * DimconstrainticonLastRun. Enter only calls ReportCurrent. The static RunDimconstrainticon
 * overloads run the same store-and-finish path without prompting.
 */
using System.Globalization;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMCONSTRAINTICON — đặt số biểu tượng ràng buộc (0..3, mặc định <c>3</c>): prompt báo giá trị hiện tại,
/// nhận số nguyên 0..3 rồi ghi vào settings và đánh dấu đã chạy. Enter chỉ báo giá trị hiện tại.
/// </summary>
public sealed class DimconstrainticonCommand : CadCommandBase
{
    public const int DefaultCount = 3;
    public const int MinCount = 0;
    public const int MaxCount = 3;

    public override string Name => "DIMCONSTRAINTICON";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount only reads, so an invalid stored count shows as 3 here without changing the
        // setting.
        int dong = ResolveCount(ctx.Settings);
        Prompt = $"DIMCONSTRAINTICON (biểu tượng ràng buộc 0-3) <{dong}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string raw = (text ?? "").Trim();
        if (raw.Length == 0)
            return OnEnter(ctx);

        if (!TryParseCount(raw, out int count))
        {
            ctx.Msg("DIMCONSTRAINTICON: biểu tượng ràng buộc phải là số nguyên từ 0 đến 3.");
            return CommandResult.Continue;
        }

        // TryParseCount has already range checked the count, so any value stored here is between 0
        // and 3.
        ctx.Settings.DimconstrainticonCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DIMCONSTRAINTICON: đã hủy.");
        // The message is logged before the base cancel handling runs.
        base.OnCancel(ctx);
    }

    /// <summary>Chỉ báo cáo: chuẩn hóa giá trị đang lưu rồi log, không đụng <c>DimconstrainticonLastRun</c>.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // EnsureDefaults writes back, so reporting a stored 7 changes the setting to 3 before it
        // is logged.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Ghi <c>DimconstrainticonLastRun = true</c> + log giá trị đã ghi.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.DimconstrainticonLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// ResolveCount always returns a value from 0 to 3, so this overload always reaches Finish.
    /// </summary>
    public static CommandResult RunDimconstrainticon(CommandContext ctx) => RunDimconstrainticon(ResolveCount(ctx.Settings), ctx);
    public static CommandResult RunDimconstrainticon(int count, CommandContext ctx)
    {
        if (!IsValidCount(count))
        {
            ctx.Msg("DIMCONSTRAINTICON: biểu tượng ràng buộc phải là số nguyên từ 0 đến 3.");
            // An invalid count returns Continue rather than Cancelled and leaves the setting
            // untouched.
            return CommandResult.Continue;
        }
        ctx.Settings.DimconstrainticonCount = count;
        return Finish(ctx);
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (!IsValidCount(settings.DimconstrainticonCount))
            settings.DimconstrainticonCount = DefaultCount;
    }

    /// <summary>
    /// Đọc <c>DIMCONSTRAINTICON</c>; giá trị ngoài 0..3 → mặc định 3.
    /// </summary>
    public static int ResolveCount(DraftingSettings settings)
        => IsValidCount(settings.DimconstrainticonCount) ? settings.DimconstrainticonCount : DefaultCount;

    /// <summary>
    /// Null or whitespace input returns false. Otherwise the invariant culture is tried, then the
    /// current culture. A parsed value outside 0–3 also returns false, but count keeps it; for
    /// example, "5" leaves count = 5.
    /// </summary>
    public static bool TryParseCount(string? input, out int count)
    {
        count = 0;
        if (string.IsNullOrWhiteSpace(input))
            return false;

        string trimmed = input.Trim();
        if (!int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;

        return IsValidCount(count);
    }

    public static bool IsValidCount(int count) => count is >= MinCount and <= MaxCount;

    /// <summary>
    /// FormatStatus reports the resolved count without writing it back, and shows the last-run flag
    /// as lowercase true or false.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"DIMCONSTRAINTICON hiện tại: count={ResolveCount(settings)}, lastRun={(settings.DimconstrainticonLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"DIMCONSTRAINTICON = {ResolveCount(settings)}.";
}
