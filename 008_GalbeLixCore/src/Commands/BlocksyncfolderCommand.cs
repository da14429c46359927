/*
 * Stores a free-form BLOCKSYNCFOLDER path in DraftingSettings and reports it. Start shows the
 * current path as the prompt default, and Enter or blank text only reports it. Other text is
 * normalized through SaveAsCommand.NormalizePath and saved, and Finish marks the last run and
 * redraws. A normalized result of "." clears the path, an empty result keeps the prompt open, and
 * a null stored path is read and shown as empty.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// BlockSyncFolderCommand.cs — lệnh <c>BLOCKSYNCFOLDER</c>.
///
/// Phạm vi: <c>DraftingSettings.BlocksyncfolderPath</c> là <c>string</c> tự do.
/// Chuẩn hóa qua <see cref="SaveAsCommand.NormalizePath"/>.
/// </summary>
public sealed class BlocksyncfolderCommand : CadCommandBase
{
    public override string Name => "BLOCKSYNCFOLDER";

    public override void Start(CommandContext ctx)
    {
        string path = ResolvePath(ctx.Settings);
        Prompt = "BLOCKSYNCFOLDER (blocksyncfolder) <" + FormatPathDisplay(path) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter chỉ đọc giá trị hiện tại.
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text counts as empty, which only reports the current path.
        string raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
        {
            return OnEnter(ctx);
        }

        return SetBlocksyncfolderPath(raw, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("BLOCKSYNCFOLDER: đã hủy.");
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
        ctx.Settings.BlocksyncfolderLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Chuẩn hóa rồi ghi đường dẫn; "." xóa về rỗng, kết quả rỗng thì hỏi lại.
    /// </summary>
    public static CommandResult SetBlocksyncfolderPath(string rawPath, CommandContext ctx)
    {
        string normalized = NormalizePath(rawPath);
        // The test runs on the normalized text, so whether "." clears depends on what
        // NormalizePath returns for the input.
        if (normalized == ".")
        {
            // CAD "." = xóa/rỗng (không phải thư mục tương đối).
            ctx.Settings.BlocksyncfolderPath = "";
            return Finish(ctx);
        }

        // Returns Continue so another path can be typed.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("BLOCKSYNCFOLDER: cần giá trị đường dẫn / tên (hoặc . để xóa).");
            return CommandResult.Continue;
        }

        ctx.Settings.BlocksyncfolderPath = normalized;
        return Finish(ctx);
    }

    public static CommandResult RunBlocksyncfolder(CommandContext ctx)
    {
        // Không tham số: chỉ báo giá trị hiện tại.
        return ReportCurrent(ctx);
    }

    /// <summary>
    /// Same store path as typed text, without the prompt.
    /// </summary>
    public static CommandResult RunBlocksyncfolder(string rawPath, CommandContext ctx)
    {
        return SetBlocksyncfolderPath(rawPath, ctx);
    }

    /// <summary>
    /// Chuẩn hóa qua <see cref="SaveAsCommand.NormalizePath"/>; null coi như rỗng.
    /// </summary>
    public static string NormalizePath(string raw)
    {
        return SaveAsCommand.NormalizePath(raw ?? "");
    }

    /// <summary>
    /// Reads without changing settings: null becomes empty and surrounding white space is dropped.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        return (settings.BlocksyncfolderPath ?? "").Trim();
    }

    /// <summary>
    /// Only replaces null; a non-null path is left exactly as stored.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.BlocksyncfolderPath ??= "";
    }

    /// <summary>
    /// An empty path shows as the (trống) placeholder so the prompt and messages never show a blank
    /// value.
    /// </summary>
    public static string FormatPathDisplay(string path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "(trống)";
        }

        return path;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        return "BLOCKSYNCFOLDER hiện tại: path=" + FormatPathDisplay(ResolvePath(settings)) +
               ", lastRun=" + (settings.BlocksyncfolderLastRun ? "true" : "false");
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return "BLOCKSYNCFOLDER = " + FormatPathDisplay(ResolvePath(settings)) + ".";
    }
}
