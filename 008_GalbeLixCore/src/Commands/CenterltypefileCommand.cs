using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>CENTERLTYPEFILE</c> system command.
///
/// Mirrors AutoCAD <c>CENTERLTYPEFILE</c>: cấu hình đường dẫn file chứa kiểu tuyến tâm. GalbeLix lưu vào
/// <see cref="DraftingSettings.CenterltypefilePath"/> (rỗng = không cấu hình file).
///
/// Hai cực được giữ tách biệt:
///   - <c>DefaultPath</c> / <c>ResolvePath</c> chỉ định nghĩa cấu hình mặc định;
///   - <c>SetCenterltypefilePath</c> / <c>Finish</c> mới thay đổi <see cref="CommandContext.Settings"/>.
/// Nhập <c>.</c> xóa đường dẫn (ghi <c>Settings.CenterltypefilePath = ""</c>). Rỗng/whitespace
/// không ghi đè giá trị đang dùng (giữ nguyên path cũ).
/// </summary>
public sealed class CenterltypefileCommand : CadCommandBase
{
    /// <summary>
    /// Empty means no file is configured, so FormatPathDisplay shows "(trống)" for the default.
    /// </summary>
    public const string DefaultPath = "";
    public const string ClearToken = ".";

    public override string Name => "CENTERLTYPEFILE";

    public override void Start(CommandContext ctx)
    {
        var currentPath = ResolvePath(ctx.Settings);
        Prompt = "CENTERLTYPEFILE center linetype file path <" + FormatPathDisplay(currentPath) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Blank input only reports the current value; use "." to clear the path.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetCenterltypefilePath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CENTERLTYPEFILE: đã hủy.");
        base.OnCancel(ctx);
    }

    // Core logic (testable, no host)

    /// <summary>Reports the current configured center linetype file path (view-only; never writes Settings).</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Only null is replaced, so an empty path survives and means no file.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Marks LastRun=true; status only. Caller must have already updated Settings.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Set after the caller writes the path, including the cleared empty path from ".".
        ctx.Settings.CenterltypefileLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Sets center linetype file path from raw input text: a non-empty non-dot value updates path and sets
    /// LastRun. Blank/whitespace input keeps the existing configured path; dot input CLEARS settings value to "".
    /// </summary>
    public static CommandResult SetCenterltypefilePath(string? rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // The dot clears to empty instead of restoring a named default.
        if (normalized == ClearToken)
        {
            ctx.Settings.CenterltypefilePath = "";
            return Finish(ctx);
        }

        // Reached only when normalization reduces non-blank input to blank; the prompt stays open.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("CENTERLTYPEFILE: cần center linetype file path (hoặc . để xóa).");
            return CommandResult.Continue;
        }

        ctx.Settings.CenterltypefilePath = normalized;
        return Finish(ctx);
    }

    /// <summary>Public, testable invocation (no path arg).</summary>
    public static CommandResult RunCenterltypefile(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>Public, testable wrapper that writes the given center linetype file path into the context.</summary>
    public static CommandResult RunCenterltypefile(string? rawPath, CommandContext ctx) => SetCenterltypefilePath(rawPath, ctx);

    /// <summary>Reuses <see cref="SaveAsCommand.NormalizePath"/>.</summary>
    public static string NormalizePath(string? raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Current configured center linetype file path, falling back to DefaultPath (empty string, meaning
    /// no center linetype file) when unset. Used for prompt defaults and status display.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        // A whitespace-only stored path resolves to the empty default and displays as "(trống)".
        var current = (settings.CenterltypefilePath ?? "").Trim();
        return string.IsNullOrEmpty(current) ? DefaultPath : current;
    }

    /// <summary>Ensures CenterltypefilePath is never null; backward-compat for loaded states. Leaves empty values as they are.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Whitespace is deliberately left alone because ResolvePath already treats it as empty.
        settings.CenterltypefilePath ??= DefaultPath;
    }

    /// <summary>Display helper: shows "(trống)" when path is empty, else the path raw.</summary>
    public static string FormatPathDisplay(string? path) => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings) =>
        $"CENTERLTYPEFILE hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.CenterltypefileLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"CENTERLTYPEFILE = {FormatPathDisplay(ResolvePath(settings))}.";
}
