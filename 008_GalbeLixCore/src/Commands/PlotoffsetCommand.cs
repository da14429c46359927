using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// PLOTOFFSET — plot offset (0–1).
/// Ghi nhận số nguyên vào DraftingSettings.PlotoffsetCount; báo PlotoffsetLastRun = true.
/// </summary>
public sealed class PlotoffsetCommand : CadCommandBase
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
    public override string Name => "PLOTOFFSET";

    public override void Start(CommandContext ctx)
    {
        // An out-of-range stored value is shown as 0 in the prompt without being written back.
        var count = ResolveCount(ctx.Settings);
        Prompt = $"PLOTOFFSET (offset plot 0–1) <{count}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        // Blank input only reports the status; the value is kept.
        if (string.IsNullOrEmpty(trimmed)) return OnEnter(ctx);

        // Non-integers and integers outside 0–1 are rejected alike.
        if (!TryParseCount(trimmed, out var count))
        {
            ctx.Msg("PLOTOFFSET: offset plot phải là số nguyên từ 0 đến 1.");
            // Continue keeps the prompt open for another try.
            return CommandResult.Continue;
        }

        // This assignment is reached only after the parse and range check have both passed.
        ctx.Settings.PlotoffsetCount = count;
        return Finish(ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        // Cancel changes no settings.
        ctx.Msg("PLOTOFFSET: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo mức hiện tại mà không đổi gì.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Reporting writes back 0 if the stored value is outside [0, 1].
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Đặt lastRun và báo thông điệp — dùng khi đã gán PlotoffsetCount xong.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // The count is repaired before LastRun is set and the message is built.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.PlotoffsetLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>PLOTOFFSET từ hành động/automation: ghi nhận lại mức hiện tại.</summary>
    public static CommandResult RunPlotoffset(CommandContext ctx)
        => RunPlotoffset(ResolveCount(ctx.Settings), ctx);

    /// <summary>
    /// Ghi nhận mức plot offset. Chấp nhận giá trị 0–1; ngoài khoảng → giữ nguyên.
    /// </summary>
    public static CommandResult RunPlotoffset(int count, CommandContext ctx)
    {
        // The stored value is kept on rejection; there is no clamping to the nearest bound.
        if (!IsValidCount(count))
        {
            ctx.Msg("PLOTOFFSET: offset plot phải là số nguyên từ 0 đến 1.");
            return CommandResult.Continue;
        }

        ctx.Settings.PlotoffsetCount = count;
        return Finish(ctx);
    }

    /// <summary>Tự sửa settings hỏng — giá trị ngoài [0, 1] về mặc định.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Any value outside [0, 1] is reset to DefaultCount. For example, 5 becomes 0.
        if (!IsValidCount(settings.PlotoffsetCount))
            settings.PlotoffsetCount = DefaultCount;
    }

    /// <summary>Lấy mức hiện tại; giá trị ngoài [0, 1] trả về 0.</summary>
    public static int ResolveCount(DraftingSettings settings)
    {
        // The same fallback as EnsureDefaults, but this method never writes.
        if (!IsValidCount(settings.PlotoffsetCount))
            return DefaultCount;
        return settings.PlotoffsetCount;
    }

    /// <summary>Phân tích chuỗi thành số nguyên trong [0, 1].</summary>
    public static bool TryParseCount(string? input, out int count)
    {
        // On every failure path the caller sees DefaultCount.
        count = DefaultCount;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var s = input.Trim();
        // Integer style only, invariant culture first and then current culture. Decimals such as
        // "0.5" fail.
        if (!int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out count)
            && !int.TryParse(s, NumberStyles.Integer, CultureInfo.CurrentCulture, out count))
            return false;
        // An in-range check follows a successful parse. For example, "2" parses but returns false.
        return IsValidCount(count);
    }

    /// <summary>Kiểm tra số có hợp lệ trong khoảng cho phép không.</summary>
    public static bool IsValidCount(int count) => count >= MinCount && count <= MaxCount;

    /// <summary>Thông điệp báo mức hiện tại (không đổi).</summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"PLOTOFFSET hiện tại: count={ResolveCount(settings)}, " +
           $"lastRun={(settings.PlotoffsetLastRun ? "true" : "false")}";

    /// <summary>Thông điệp xác nhận đã ghi nhận thành công.</summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"PLOTOFFSET = {ResolveCount(settings)}.";
}
