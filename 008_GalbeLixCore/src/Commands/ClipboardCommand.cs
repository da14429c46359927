/*
 * Stores a free-text clipboard format value in DraftingSettings.ClipboardPath. Typed text goes to
 * SetClipboardPath, which normalizes it through SaveAsCommand.NormalizePath and treats "." as a
 * request to clear the value. A blank result is rejected with Continue; any other result is
 * stored, and Finish then sets ClipboardLastRun, reports and redraws. Enter and the argument-free
 * RunClipboard only report. An empty value appears as "(trống)" in prompts and messages.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// CLIPBOARD — AutoCAD InputType: <b>string</b> (Specify clipboard format).
/// MVP GalbeLix: lưu <see cref="DraftingSettings.ClipboardPath"/> / LastRun.
/// </summary>
public sealed class ClipboardCommand : CadCommandBase
{
    public override string Name => "CLIPBOARD";

    public override void Start(CommandContext ctx)
    {
        string path = ResolvePath(ctx.Settings);
        Prompt = $"CLIPBOARD (clipboard format stub) <{FormatPathDisplay(path)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetClipboardPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CLIPBOARD: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Chỉ đọc — không đổi setting.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ClipboardLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetClipboardPath(string rawPath, CommandContext ctx)
    {
        string path = NormalizePath(rawPath);
        // The "." check runs on the normalized text, so it sees whatever NormalizePath returns for
        // the input rather than the raw string.
        if (path == ".")
        {
            ctx.Settings.ClipboardPath = "";
            return Finish(ctx);
        }

        // OnText already drops empty input, so this guard matters for direct RunClipboard(string)
        // callers and for input that normalizes to blank.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("CLIPBOARD: cần giá trị đường dẫn / tên (hoặc . để xóa).");
            return CommandResult.Continue;
        }

        ctx.Settings.ClipboardPath = path;
        return Finish(ctx);
    }

    /// <summary>Gọi tắt — không hỏi thêm; chỉ báo hiện tại.</summary>
    public static CommandResult RunClipboard(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunClipboard(string rawPath, CommandContext ctx) =>
        SetClipboardPath(rawPath, ctx);

    /// <summary>Chuẩn hóa như SAVEAS (null → chuỗi rỗng).</summary>
    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Null and surrounding spaces read as empty here without being written back; EnsureDefaults
    /// only replaces null with "" and leaves spacing alone.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings) =>
        (settings.ClipboardPath ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.ClipboardPath ??= "";
    }

    /// <summary>
    /// Keeps an empty value visible in messages, for example "CLIPBOARD = (trống)." after a "."
    /// clear.
    /// </summary>
    public static string FormatPathDisplay(string path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings) =>
        $"CLIPBOARD hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, " +
        $"lastRun={(settings.ClipboardLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"CLIPBOARD = {FormatPathDisplay(ResolvePath(settings))}.";
}
