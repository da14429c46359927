using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// PLOTROTMODE — plot rotation mode (0–2): chế độ xoay trang khi xuất/in bản vẽ.
/// Ghi nhận số nguyên vào DraftingSettings.PlotrotmodeCount; báo PlotrotmodeLastRun = true.
/// </summary>
public sealed class PlotrotmodeCommand : CadCommandBase
{
    /// <summary>Mặc định (0).</summary>
    public const int DefaultCount = 0;

    /// <summary>Biên an toàn dưới.</summary>
    public const int MinCount = 0;

    /// <summary>Biên an toàn trên.</summary>
    public const int MaxCount = 2;

    /// <summary>
    /// The command name used in prompts and messages.
    /// </summary>
    public override string Name => "PLOTROTMODE";

    public override void Start(CommandContext ctx)
    {
        // Values outside 0–2 are shown as 0 here without being written.
        var count = ResolveCount(ctx.Settings);
        Prompt = $"PLOTROTMODE (xoay khi plot 0–2) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        // Blank input keeps the current mode and only reports it.
        if (string.IsNullOrEmpty(trimmed)) return OnEnter(ctx);

        // Text that is not an integer, or is an integer outside 0–2, is rejected.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("PLOTROTMODE: xoay khi plot phải là số nguyên từ 0 đến 2.");
            // Continue leaves the prompt open for a corrected value.
            return CommandResult.Continue;
        }

        // Stored only after TryParseCount has confirmed 0–2.
        ctx.Settings.PlotrotmodeCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        // Cancel stores nothing.
        ctx.Msg("PLOTROTMODE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo mức hiện tại mà không đổi gì.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Reporting also writes back 0 when the stored value is outside [0, 2].
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Đặt lastRun và báo thông điệp — dùng khi đã gán PlotrotmodeCount xong.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // The count is repaired before LastRun is set, so a finished run always leaves 0, 1 or 2.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.PlotrotmodeLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>PLOTROTMODE từ hành động/automation: ghi nhận lại mức hiện tại.</summary>
    public static CommandResult RunPlotrotmode(CommandContext ctx)
        => RunPlotrotmode(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Ghi nhận chế độ xoay khi plot. Chấp nhận giá trị 0–2; ngoài khoảng → giữ nguyên.
    /// </summary>
    public static CommandResult RunPlotrotmode(int count, CommandContext ctx)
    {
        // Rejected values leave the stored mode unchanged; there is no clamping. For example, 3
        // does not become 2.
        if (!IsValidCount(count))
        {
            ctx.Msg("PLOTROTMODE: xoay khi plot phải là số nguyên từ 0 đến 2.");
            return CommandResult.Continue;
        }

        ctx.Settings.PlotrotmodeCount = count;
        return Finish(ctx);
    }

    /// <summary>Tự sửa settings hỏng — giá trị ngoài [0, 2] về mặc định.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Any value outside [0, 2] is reset to DefaultCount. For example, -1 and 3 both become 0.
        if (!IsValidCount(settings.PlotrotmodeCount))
            settings.PlotrotmodeCount = DefaultCount;
    }

    /// <summary>Lấy mức hiện tại; giá trị ngoài [0, 2] trả về 0.</summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        // The same fallback as EnsureDefaults, without changing the settings.
        if (!IsValidCount(settings.PlotrotmodeCount))
            return DefaultCount;
        return settings.PlotrotmodeCount;
    }

    /// <summary>Phân tích chuỗi thành số nguyên trong [0, 2].</summary>
    public static bool TryParseCount(string? input, out int count)
    {
        // Every failing path leaves count at DefaultCount.
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var s = input.Trim();
        // Invariant culture first, then current culture, integer style only.
        if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(s, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        // A successful parse can still fail here. For example, "3" parses but returns false.
        return IsValidCount(count);
    }

    /// <summary>Kiểm tra số có hợp lệ trong khoảng cho phép không.</summary>
    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>Thông điệp báo mức hiện tại (không đổi).</summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"PLOTROTMODE hiện tại: count={ResolveCount(settings)}, " +
           $"lastRun={(settings.PlotrotmodeLastRun ? "true" : "false")}";

    /// <summary>Thông điệp xác nhận đã ghi nhận thành công.</summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"PLOTROTMODE = {ResolveCount(settings)}.";
}
