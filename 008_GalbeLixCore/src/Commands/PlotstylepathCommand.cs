using GalbeLix.Core.Drafting;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// PLOTSTYLEPATH — đường dẫn/thư mục plot style (chỉ đường dẫn, không đổi bản vẽ).
/// Ghi nhận đường dẫn vào DraftingSettings.PlotstylepathPath; báo PlotstylepathLastRun = true.
/// </summary>
public sealed class PlotstylepathCommand : CadCommandBase
{
    /// <summary>
    /// The command name used in prompts and messages.
    /// </summary>
    public override string Name => "PLOTSTYLEPATH";

    public override void Start(CommandContext ctx)
    {
        // The prompt shows the trimmed stored path, or "(trống)" when nothing is set.
        var path = ResolvePath(ctx.Settings);
        Prompt = $"PLOTSTYLEPATH path/folder <{FormatPathDisplay(path)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        // Blank input reports the status and never clears the path.
        if (string.IsNullOrEmpty(trimmed)) return OnEnter(ctx);
        return SetPlotstylepathPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        // Cancel stores nothing.
        ctx.Msg("PLOTSTYLEPATH: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo đường dẫn hiện tại mà không đổi gì.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // A null path becomes empty before it is reported.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Đặt lastRun và báo thông điệp — dùng khi đã gán PlotstylepathPath xong.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // Null is repaired before LastRun is set.
        EnsureDefaults(ctx.Settings);
        // LastRun marks only successful stores, not reports or rejections.
        ctx.Settings.PlotstylepathLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Ghi nhận đường dẫn plot style (lưu trữ, không làm đổi bản vẽ).</summary>
    public static CommandResult SetPlotstylepathPath(string rawPath, CommandContext ctx)
    {
        // The path goes through the same normalizer as the other path commands here.
        var path = NormalizePath(rawPath);
        // There is no clear token here, so an empty or whitespace-only path can never be stored
        // through this method.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("PLOTSTYLEPATH: cần đường dẫn plot style.");
            return CommandResult.Continue;
        }
        // The path is stored as text only; no check is made that the folder exists.
        ctx.Settings.PlotstylepathPath = path;
        return Finish(ctx);
    }

    /// <summary>Chạy lệnh PLOTSTYLEPATH (báo mức hiện tại).</summary>
    public static CommandResult RunPlotstylepath(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>Ghi nhận đường dẫn plot style — dùng trực tiếp từ API/automation.</summary>
    public static CommandResult RunPlotstylepath(string rawPath, CommandContext ctx)
        => SetPlotstylepathPath(rawPath, ctx);

    /// <summary>Gọn đường dẫn thô.</summary>
    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>Lấy đường dẫn hiện tại.</summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        // The stored value is trimmed on read; null becomes empty.
        return (settings.PlotstylepathPath ?? "").Trim();
    }

    /// <summary>Tự sửa settings hỏng — null thành chuỗi rỗng.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is repaired; whitespace is left as stored.
        if (settings.PlotstylepathPath == null)
            settings.PlotstylepathPath = "";
    }

    /// <summary>Hiển thị đường dẫn đang chọn cho prompt (rỗng → "(trống)").</summary>
    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    /// <summary>Thông điệp báo mức hiện tại (không đổi).</summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"PLOTSTYLEPATH hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, " +
           $"lastRun={(settings.PlotstylepathLastRun ? "true" : "false")}";

    /// <summary>Thông điệp xác nhận đã ghi nhận thành công.</summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"PLOTSTYLEPATH = {FormatPathDisplay(ResolvePath(settings))}.";
}
