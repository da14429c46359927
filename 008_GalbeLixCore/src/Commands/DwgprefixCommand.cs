using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Lệnh DWGPREFIX — thiết đặt đường dẫn dwg prefix lưu trong <see cref="DraftingSettings.DwgprefixPath"/>.
/// </summary>
public sealed class DwgprefixCommand : CadCommandBase
{
    public override string Name => "DWGPREFIX";

    /// <summary>Giá trị mặc định (chuỗi rỗng).</summary>
    public const string DefaultPath = "";

    /// <summary>
    /// Báo giá trị đang lưu (hoặc mặc định) và gợi ý dòng lệnh — Enter mặc định trả hiện tại.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        // ResolvePath trims the stored value and falls back to the empty default, so a null or
        // whitespace-only path shows as "(trống)" in the prompt.
        var current = ResolvePath(ctx.Settings);
        Prompt = $"DWGPREFIX dwg prefix <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Enter ở lượt nhập lệnh — chỉ đọc.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>
    /// Nhận đường dẫn từ người dùng và lưu (chỉ xác nhận).
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null input counts as empty. Input that is only whitespace trims to empty and acts like a
        // plain Enter, which only reports the current value.
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);
        return SetDwgprefixPath(t, ctx);
    }

    /// <summary>
    /// Hủy lệnh giữa chừng — không ghi giá trị mới.
    /// </summary>
    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DWGPREFIX: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Báo giá trị hiện tại — chỉ đọc.
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Đặt cờ <c>DwgprefixLastRun</c> sau khi thiết đặt thành công.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // EnsureDefaults runs first so that a null path becomes the empty string before the flag
        // is set and the message is formatted.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.DwgprefixLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Chuẩn hóa và ghi đường dẫn dwg prefix.
    /// </summary>
    public static CommandResult SetDwgprefixPath(string rawPath, CommandContext ctx)
    {
        // Normalization can still yield a blank result, so the check below runs on the normalized
        // text and not on the raw input.
        var normalized = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("DWGPREFIX: cần đường dẫn dwg prefix.");
            // Continue keeps the command open so the user can type the path again instead of
            // ending with nothing stored.
            return CommandResult.Continue;
        }

        // The normalized form is stored, not the raw text, so this value follows the same path
        // rules as SAVEAS.
        ctx.Settings.DwgprefixPath = normalized;
        return Finish(ctx);
    }

    /// <summary>
    /// Báo giá trị đang lưu (không tham số).
    /// </summary>
    public static CommandResult RunDwgprefix(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>
    /// Thiết đặt đường dẫn dwg prefix (chỉ xác nhận).
    /// </summary>
    public static CommandResult RunDwgprefix(string rawPath, CommandContext ctx)
        => SetDwgprefixPath(rawPath, ctx);

    /// <summary>
    /// Chuẩn hóa đường dẫn — dùng cùng quy tắc với SAVEAS.
    /// </summary>
    public static string NormalizePath(string raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Lấy đường dẫn đang lưu; rỗng nếu chưa thiết đặt.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        // A stored value that is only whitespace reads as unset.
        var p = (settings.DwgprefixPath ?? "").Trim();
        if (!string.IsNullOrEmpty(p))
            return p;
        return DefaultPath;
    }

    /// <summary>
    /// Đảm bảo trường an toàn — chuỗi rỗng khi chuỗi null.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced. A whitespace-only value stays in settings, though ResolvePath
        // still reports it as empty.
        if (settings.DwgprefixPath == null)
            settings.DwgprefixPath = DefaultPath;
    }

    /// <summary>
    /// Chuỗi hiển thị đường dẫn — "(trống)" khi rỗng.
    /// </summary>
    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    /// <summary>
    /// Chuỗi trạng thái (tiếng Việt).
    /// </summary>
    public static string FormatStatus(DraftingSettings settings)
    {
        var p = ResolvePath(settings);
        // lastRun becomes true only through Finish. Reporting the value never sets it.
        var run = settings.DwgprefixLastRun ? "true" : "false";
        return $"DWGPREFIX hiện tại: path={FormatPathDisplay(p)}, lastRun={run}";
    }

    /// <summary>
    /// Chuỗi sau khi thiết đặt (tiếng Việt).
    /// </summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"DWGPREFIX = {FormatPathDisplay(ResolvePath(settings))}.";
}
