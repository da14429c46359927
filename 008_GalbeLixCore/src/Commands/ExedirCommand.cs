using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Command EXEDIR — thư mục thực thi hiển thị ở prompt (UI-emu). AutoCAD: path MAIN EXECUTABLE.
/// Mặc định `""`; Nhập `.` (hoặc chỉ dấu chấm) xóa.
/// </summary>
public sealed class ExedirCommand : CadCommandBase
{
    public override string Name => "EXEDIR";

    public override void Start(CommandContext ctx)
    {
        var path = ResolvePath(ctx.Settings);
        Prompt = "EXEDIR (exedir) <" + FormatPathDisplay(path) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        // Empty input reports the current value and finishes without changing anything.
        if (string.IsNullOrEmpty(raw)) return OnEnter(ctx);
        return SetExedirPath(raw, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("EXEDIR: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ExedirLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Đặt đường dẫn; <c>.</c> ⇒ rỗng; rỗng ⇒ báo lỗi (như EXPERT báo khi input sai).</summary>
    public static CommandResult SetExedirPath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // Checked on the normalized text, so whatever NormalizePath reduces to "." also clears the
        // path.
        if (normalized == ".")
        {
            ctx.Settings.ExedirPath = "";
            return Finish(ctx);
        }

        // Blank after normalizing keeps the prompt open so the user can enter a value.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("EXEDIR: cần giá trị đường dẫn / tên (hoặc . để xóa).");
            return CommandResult.Continue;
        }

        // The normalized form is stored, not the raw input.
        ctx.Settings.ExedirPath = normalized;
        return Finish(ctx);
    }

    // Giữ tên tương thích nơi gọi cũ (RunExedir ~ ReportCurrent).
    public static CommandResult RunExedir(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>
    /// Same behaviour as SetExedirPath, including "." clearing the path.
    /// </summary>
    public static CommandResult RunExedir(string rawPath, CommandContext ctx) =>
        SetExedirPath(rawPath, ctx);

    /// <summary>
    /// Dùng chung <see cref="SaveAsCommand.NormalizePath"/> (Plot/ETRANSMIT).
    /// </summary>
    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// A null setting reads as empty, so callers never see null.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings) =>
        (settings.ExedirPath ?? "").Trim();

    /// <summary>
    /// Replaces only null; an existing value, even blank, is kept.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.ExedirPath ??= "";
    }

    /// <summary>Hiển thị <c>"(trống)"</c> khi chưa đặt; các giá trị khác nguyên văn.</summary>
    public static string FormatPathDisplay(string path) => string.IsNullOrEmpty(path) ? "(trống)" : path;

    /// <summary>
    /// An empty path is shown as "(trống)" here and in the prompt.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        "EXEDIR hiện tại: path=" + FormatPathDisplay(ResolvePath(settings))
        + ", lastRun=" + (settings.ExedirLastRun ? "true" : "false");

    public static string FormatRecorded(DraftingSettings settings) =>
        "EXEDIR = " + FormatPathDisplay(ResolvePath(settings)) + ".";
}
