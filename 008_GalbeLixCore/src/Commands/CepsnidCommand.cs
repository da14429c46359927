using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>CEPSNID</c> system command.
///
/// Mirrors AutoCAD <c>CEPSNID</c>: cấu hình plot style name id mặc định cho đối tượng mới được tạo
/// nhờ <see cref="DraftingSettings.CepsnidPath"/> (rỗng = không cấu hình). Settings only; no renderer
/// or entity is touched.
///
/// Hai cực được giữ tách biệt:
///   - <c>DefaultPath</c> / <c>ResolvePath</c> chỉ định nghĩa cấu hình mặc định;
///   - <c>SetCepsnidPath</c> / <c>Finish</c> mới thay đổi <see cref="CommandContext.Settings"/>.
/// Nhập <c>.</c> xóa giá trị (ghi <c>Settings.CepsnidPath = ""</c>). Rỗng/whitespace không
/// ghi đè giá trị đang dùng (giữ nguyên path cũ).
/// </summary>
public sealed class CepsnidCommand : CadCommandBase
{
    /// <summary>
    /// Empty means no plot style name id is configured.
    /// </summary>
    public const string DefaultPath = "";
    public const string ClearToken = ".";

    public override string Name => "CEPSNID";

    public override void Start(CommandContext ctx)
    {
        var currentPath = ResolvePath(ctx.Settings);
        Prompt = "CEPSNID plot style name id <" + FormatPathDisplay(currentPath) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Blank input keeps the stored id and only reports it.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetCepsnidPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CEPSNID: đã hủy.");
        base.OnCancel(ctx);
    }

    // Core logic (testable, no host)

    /// <summary>Reports the current configured plot style name id (view-only; never writes Settings).</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Only null is replaced, so the report leaves an empty id as it is.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Marks LastRun=true; status only. Caller must have already updated Settings.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Set after the caller writes the id, including the empty value written by ".".
        ctx.Settings.CepsnidLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Sets plot style name id path from raw input text: a non-empty non-dot value updates path and
    /// sets LastRun. Blank/whitespace input keeps the existing configured path; dot input CLEARS
    /// settings value to "" (unlike CENTERLTYPE, which restores its DefaultPath).
    /// </summary>
    public static CommandResult SetCepsnidPath(string? rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // The dot clears to empty, unlike CENTERLTYPE, which restores CENTER2.
        if (normalized == ClearToken)
        {
            ctx.Settings.CepsnidPath = "";
            return Finish(ctx);
        }

        // Reached only when normalization reduces non-blank input to blank; the prompt stays open.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("CEPSNID: cần id tên plot style (hoặc . để xóa).");
            return CommandResult.Continue;
        }

        ctx.Settings.CepsnidPath = normalized;
        return Finish(ctx);
    }

    /// <summary>Public, testable invocation (no path arg).</summary>
    public static CommandResult RunCepsnid(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>Public, testable wrapper that writes the given plot style name id path into the context.</summary>
    public static CommandResult RunCepsnid(string? rawPath, CommandContext ctx) => SetCepsnidPath(rawPath, ctx);

    /// <summary>Reuses <see cref="SaveAsCommand.NormalizePath"/>.</summary>
    public static string NormalizePath(string? raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Current configured plot style name id, falling back to DefaultPath (empty string) when unset.
    /// Used for prompt defaults and status display.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        // A whitespace-only id resolves to empty and displays as "(trống)".
        var current = (settings.CepsnidPath ?? "").Trim();
        return string.IsNullOrEmpty(current) ? DefaultPath : current;
    }

    /// <summary>Ensures CepsnidPath is never null; backward-compat for loaded states. Leaves empty values as they are.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Whitespace is left alone because ResolvePath treats it as empty.
        settings.CepsnidPath ??= DefaultPath;
    }

    /// <summary>Display helper: shows "(trống)" when path is empty, else the path raw.</summary>
    public static string FormatPathDisplay(string? path) => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings) =>
        $"CEPSNID hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.CepsnidLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"CEPSNID = {FormatPathDisplay(ResolvePath(settings))}.";
}
