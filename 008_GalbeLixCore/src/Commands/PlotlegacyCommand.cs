using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// PLOTLEGACY — legacy plot mode (0–1).
/// Ghi nhận số nguyên vào DraftingSettings.PlotlegacyCount; báo PlotlegacyLastRun = true.
/// </summary>
public sealed class PlotlegacyCommand : CadCommandBase
{
    /// <summary>Mặc định off (0).</summary>
    public const int DefaultCount = 0;

    /// <summary>Biên an toàn dưới.</summary>
    public const int MinCount = 0;

    /// <summary>Biên an toàn trên.</summary>
    public const int MaxCount = 1;

    /// <summary>
    /// The command name used in prompts and messages.
    /// </summary>
    public override string Name => "PLOTLEGACY";

    public override void Start(CommandContext ctx)
    {
        // ResolveCount hides a stored out-of-range value, so the prompt never shows an invalid
        // default.
        var count = ResolveCount(ctx.Settings);
        Prompt = $"PLOTLEGACY (plot legacy 0-1) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        // Blank input reports the status and completes; it never resets the value.
        if (string.IsNullOrEmpty(trimmed)) return OnEnter(ctx);

        // Both unparsable text and integers outside 0–1 fail here with the same message.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("PLOTLEGACY: plot legacy phải là số nguyên từ 0 đến 1.");
            // Continue keeps the prompt open so the user can retry.
            return CommandResult.Continue;
        }

        // The value was already range-checked by TryParseCount, so it is stored directly.
        ctx.Settings.PlotlegacyCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        // Cancel stores nothing and leaves LastRun untouched.
        ctx.Msg("PLOTLEGACY: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo mức hiện tại mà không đổi gì.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Reporting also repairs an out-of-range stored value. For example, a stored 7 becomes 0
        // here.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Đặt lastRun và báo thông điệp — dùng khi đã gán PlotlegacyCount xong.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // The repair runs before LastRun is set, so a run never leaves an out-of-range count.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.PlotlegacyLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>PLOTLEGACY từ hành động/automation: ghi nhận lại mức hiện tại.</summary>
    public static CommandResult RunPlotlegacy(CommandContext ctx)
        => RunPlotlegacy(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Ghi nhận mức plot legacy. Chấp nhận giá trị 0–1; ngoài khoảng → giữ nguyên.
    /// </summary>
    public static CommandResult RunPlotlegacy(int count, CommandContext ctx)
    {
        // Out-of-range input is rejected and the stored value is kept; nothing is clamped.
        if (!IsValidCount(count))
        {
            ctx.Msg("PLOTLEGACY: plot legacy phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.PlotlegacyCount = count;
        return Finish(ctx);
    }

    /// <summary>Tự sửa settings hỏng — giá trị ngoài [0, 1] về mặc định.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Any value outside [0, 1] is reset to 0. For example, -1 and 2 both become 0.
        if (!IsValidCount(settings.PlotlegacyCount))
            settings.PlotlegacyCount = DefaultCount;
    }

    /// <summary>Lấy mức hiện tại; giá trị ngoài [0, 1] trả về 0.</summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        // Read-only counterpart of EnsureDefaults: the same fallback, but settings are not
        // written.
        if (!IsValidCount(settings.PlotlegacyCount))
            return DefaultCount;
        return settings.PlotlegacyCount;
    }

    /// <summary>Phân tích chuỗi thành số nguyên trong [0, 1].</summary>
    public static bool TryParseCount(string? input, out int count)
    {
        // On failure the out value is the default, never a partial parse.
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var s = input.Trim();
        // The invariant culture is tried first; the current culture is tried only if that fails.
        // Both use NumberStyles.Integer, so "1.0" is rejected.
        if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(s, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        // A parse that succeeds but falls out of range still returns false, though count holds the
        // parsed number.
        return IsValidCount(count);
    }

    /// <summary>Kiểm tra số có hợp lệ trong khoảng cho phép không.</summary>
    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>Thông điệp báo mức hiện tại (không đổi).</summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"PLOTLEGACY hiện tại: count={ResolveCount(settings)}, " +
           $"lastRun={(settings.PlotlegacyLastRun ? "true" : "false")}";

    /// <summary>Thông điệp xác nhận đã ghi nhận thành công.</summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"PLOTLEGACY = {ResolveCount(settings)}.";
}
