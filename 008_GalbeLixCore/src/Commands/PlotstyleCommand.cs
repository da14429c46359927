using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// PLOTSTYLE — bảng nét in được gắn vào bản in.
///
/// Đọc/ghi <see cref="DraftingSettings.PlotstylePath"/> và, khi tên trùng một bảng dựng sẵn,
/// đổi bảng nét in đang áp cho bản vẽ hiện hành.
/// </summary>
public sealed class PlotstyleCommand : CadCommandBase
{
    /// <summary>
    /// The command name used in prompts and messages.
    /// </summary>
    public override string Name => "PLOTSTYLE";

    public override void Start(CommandContext ctx)
    {
        // Only the stored text is shown. The table currently active on the document may differ
        // from it.
        var path = ResolvePath(ctx.Settings);
        Prompt = $"PLOTSTYLE name/path <{FormatPathDisplay(path)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        // Blank input only reports the status; the path and the document's table stay as they are.
        if (string.IsNullOrEmpty(trimmed)) return OnEnter(ctx);
        return SetPlotstylePath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        // Cancel leaves both the settings and the document's table unchanged.
        ctx.Msg("PLOTSTYLE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo đường dẫn hiện tại mà không đổi gì.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // A null path is repaired before the status is formatted.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Đặt lastRun và báo thông điệp — dùng khi đã gán PlotstylePath xong.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        // Null is repaired before LastRun is set.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.PlotstyleLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Chọn bảng nét in: nếu tên/đường dẫn trùng một bảng dựng sẵn thì bảng nét in
    /// của bản vẽ được đổi theo (có ghi undo). Tên không trùng → chỉ nhớ đường dẫn.
    /// </summary>
    public static CommandResult SetPlotstylePath(string rawPath, CommandContext ctx)
    {
        // Normalization can leave nothing, which is rejected just below.
        var path = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("PLOTSTYLE: cần tên hoặc đường dẫn plot style.");
            return CommandResult.Continue;
        }

        // Only a name that CreateBuiltIn recognizes changes the document. Anything else is only
        // remembered as text.
        if (PlotStyleTable.CreateBuiltIn(path) is { } table)
        {
            // Bảng nét in là thuộc tính bản vẽ → đổi trong bản vẽ và ghi một bản undo.
            var old = ctx.Document.ActivePlotStyleTable;
            ctx.Document.ActivePlotStyleTable = table;
            // The undo entry is pushed after the change has been applied. Its redo sets the same
            // table instance again.
            ctx.Undo.Push(new LambdaUndo("PLOTSTYLE",
                () => ctx.Document.ActivePlotStyleTable = old,
                () => ctx.Document.ActivePlotStyleTable = table));
            // The settings path is set after the table, so both reflect the same choice when
            // Finish reports.
            ctx.Settings.PlotstylePath = path;
            ctx.Redraw();
            return Finish(ctx);
        }

        // An unmatched name is still stored and counted as a run, but the document's table is left
        // as it was.
        ctx.Settings.PlotstylePath = path;
        ctx.Msg($"PLOTSTYLE: không có bảng nét dựng sẵn tên '{path}'. " +
                $"Đang có: {string.Join(", ", PlotStyleTable.BuiltInNames)}.");
        return Finish(ctx);
    }

    /// <summary>Chạy lệnh PLOTSTYLE (báo mức hiện tại).</summary>
    public static CommandResult RunPlotstyle(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>
    /// Ghi nhận bảng nét in (API/automation). Khớp được tên bảng dựng sẵn thì áp luôn.
    /// </summary>
    public static CommandResult RunPlotstyle(string rawPath, CommandContext ctx)
        => SetPlotstylePath(rawPath, ctx);

    /// <summary>Gọn đường dẫn thô.</summary>
    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>Lấy tên/đường dẫn hiện tại (chuỗi rỗng nếu chưa thiết lập).</summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        // Null and whitespace both resolve to an empty string.
        return (settings.PlotstylePath ?? "").Trim();
    }

    /// <summary>Tự sửa settings hỏng — null thành chuỗi rỗng.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is repaired; empty and whitespace values are left as stored.
        if (settings.PlotstylePath == null)
            settings.PlotstylePath = "";
    }

    /// <summary>Hiển thị đường dẫn cho prompt (rỗng → "(trống)").</summary>
    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    /// <summary>Thông điệp báo mức hiện tại (không đổi).</summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"PLOTSTYLE hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, " +
           $"lastRun={(settings.PlotstyleLastRun ? "true" : "false")}";

    /// <summary>Thông điệp xác nhận đã ghi nhận thành công.</summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"PLOTSTYLE = {FormatPathDisplay(ResolvePath(settings))} (áp bảng nét in cho bản vẽ khi tên trùng một bảng dựng sẵn (Đơn sắc, Theo màu)).";
}
