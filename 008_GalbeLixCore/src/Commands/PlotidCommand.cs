using GalbeLix.Core.Drafting;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// PLOTID — cấu hình plotter cho bản in/xuất. Ghi nhận đường dẫn plotter config ID vào
/// DraftingSettings.PlotidPath; báo PlotidLastRun = true.
/// </summary>
public sealed class PlotidCommand : CadCommandBase
{
    /// <summary>Đường dẫn mặc định (rỗng).</summary>
    public const string DefaultPath = "";

    /// <summary>Token xóa đường dẫn (.).</summary>
    public const string ClearToken = ".";

    /// <summary>
    /// The command name shown to the user and used in every message prefix below.
    /// </summary>
    public override string Name => "PLOTID";

    /// <summary>
    /// The prompt puts the current path in angle brackets, so Enter means "keep it". An unset path
    /// shows as "(trống)" rather than empty brackets.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        // ResolvePath trims, so a stored value of only spaces is shown the same as an unset one.
        var path = ResolvePath(ctx.Settings);
        Prompt = $"PLOTID plotter config id / path <{FormatPathDisplay(path)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null input is treated as empty, so a blank line falls through to the Enter behaviour
        // instead of throwing.
        var trimmed = (text ?? "").Trim();
        // Blank input only reports the status. It never clears the path; clearing needs the
        // explicit "." token.
        if (string.IsNullOrEmpty(trimmed)) return OnEnter(ctx);
        return SetPlotidPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        // Cancel leaves PlotidPath and PlotidLastRun exactly as they were.
        ctx.Msg("PLOTID: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo đường dẫn hiện tại mà không đổi gì.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Null is repaired before formatting, so the status line always has a string to show.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Đặt lastRun và báo thông điệp — dùng khi đã gán PlotidPath xong.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // Null is repaired first, so the path is never left null even after the clear branch.
        EnsureDefaults(ctx.Settings);
        // LastRun is set only on a successful store, never on a report or a rejected input.
        ctx.Settings.PlotidLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Ghi nhận đường dẫn plotter config ID. Chỉ "." = xóa.
    /// </summary>
    public static CommandResult SetPlotidPath(string rawPath, CommandContext ctx)
    {
        // The clear check runs on the normalized text, so "." must still be "." after
        // SaveAsCommand.NormalizePath.
        var path = NormalizePath(rawPath);

        // Dấu . = xóa đường dẫn
        if (path == ClearToken)
        {
            // Clearing stores an empty string rather than null, and still counts as a run through
            // Finish.
            ctx.Settings.PlotidPath = "";
            return Finish(ctx);
        }

        // Rỗng: báo cần nhập và chờ tiếp
        if (string.IsNullOrWhiteSpace(path))
        {
            // This message is reached when normalization leaves nothing; the command keeps waiting
            // instead of completing.
            ctx.Msg("PLOTID: cần plotter config id / path (hoặc . để xóa).");
            return CommandResult.Continue;
        }

        // Any other non-blank value is stored as given after normalization. It is not checked
        // against existing plotters.
        ctx.Settings.PlotidPath = path;
        return Finish(ctx);
    }

    /// <summary>Báo đường dẫn plotter config đang chọn.</summary>
    public static CommandResult RunPlotid(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>Ghi nhận đường dẫn plotter config ID — dùng trực tiếp từ API/automation.</summary>
    public static CommandResult RunPlotid(string rawPath, CommandContext ctx)
        => SetPlotidPath(rawPath, ctx);

    /// <summary>Gọn đường dẫn thô.</summary>
    public static string NormalizePath(string raw)
    {
        // Null becomes empty first, so the shared normalizer never receives null from this
        // command.
        return SaveAsCommand.NormalizePath(raw ?? "");
    }

    /// <summary>Lấy đường dẫn hiện tại (rỗng nếu chưa thiết lập).</summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        // Null and whitespace both resolve to DefaultPath.
        var v = (settings.PlotidPath ?? "").Trim();
        return string.IsNullOrEmpty(v) ? DefaultPath : v;
    }

    /// <summary>Tự sửa settings hỏng — null thành chuỗi rỗng.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is repaired; an empty or whitespace value is left as stored.
        if (settings.PlotidPath == null)
            settings.PlotidPath = DefaultPath;
    }

    /// <summary>Hiển thị đường dẫn đang chọn cho prompt (rỗng → "(trống)").</summary>
    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    /// <summary>Thông điệp báo mức hiện tại (không đổi).</summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"PLOTID hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, " +
           $"lastRun={(settings.PlotidLastRun ? "true" : "false")}";

    /// <summary>Thông điệp xác nhận đã ghi nhận thành công.</summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"PLOTID = {FormatPathDisplay(ResolvePath(settings))}.";
}
