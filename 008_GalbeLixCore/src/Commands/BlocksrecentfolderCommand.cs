using System;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>BLOCKSRECENTFOLDER</c> — giá trị thuần: lưu DUY NHẤT một đường dẫn tùy chọn
/// (blocksrecentfolder). Mặc định lần đầu là rỗng. Hỏi: "BLOCKSRECENTFOLDER
/// (blocksrecentfolder) &lt;path&gt;:". Dòng trống báo giá trị hiện tại (ReportCurrent) và kết
/// thúc, giữ nguyên giá trị đã nhớ. Non-empty text chuẩn hóa qua
/// <c>SaveAsCommand.NormalizePath</c>. Dùng <c>.</c> xóa
/// giá trị (rỗng). Finish ghi
/// <c>Settings.BlocksrecentfolderLastRun</c> + thông báo, Redraw.
/// Không ghi hay mở file.
/// </summary>
public sealed class BlocksrecentfolderCommand : CadCommandBase
{
    public override string Name => name;
    private const string name = "BLOCKSRECENTFOLDER";

    public override void Start(CommandContext ctx)
    {
        // ResolvePath trims and maps null to empty, so the prompt shows "(trống)" for an unset
        // value.
        var path = ResolvePath(ctx.Settings);
        this.Prompt = $"BLOCKSRECENTFOLDER (blocksrecentfolder) <{FormatPathDisplay(path)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>Dòng trống → báo giá trị hiện tại và kết thúc; giữ nguyên giá trị đã nhớ.</summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null or blank line only reports the value; clearing needs an explicit ".".
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
        {
            return OnEnter(ctx);
        }

        return SetBlocksrecentfolderPath(input, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("BLOCKSRECENTFOLDER: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo giá trị hiện tại (BlocksrecentfolderPath + lastRun); giá trị thuần, không
    /// vẽ.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Ghi BlocksrecentfolderLastRun = true + thông báo + Redraw;
    /// trả Completed.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.BlocksrecentfolderLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Đặt <see cref="DraftingSettings.BlocksrecentfolderPath"/> — dùng
    /// bởi cả prompt một dòng (<see cref="OnText"/>) lẫn entry-point tham số.
    /// Dùng <c>.</c> xóa giá trị (rỗng).</summary>
    public static CommandResult SetBlocksrecentfolderPath(string? rawPath, CommandContext ctx)
    {
        // "." is checked after normalisation, so the clear token must still equal "." after
        // SaveAsCommand.NormalizePath.
        var normalized = NormalizePath(rawPath);
        if (normalized == ".")
        {
            // Clearing stores an empty string, not null, which keeps ResolvePath and
            // EnsureDefaults consistent.
            ctx.Settings.BlocksrecentfolderPath = "";
            return Finish(ctx);
        }

        // If normalisation gives an empty or whitespace result, this re-prompts and keeps the old
        // path.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("BLOCKSRECENTFOLDER: cần giá trị đường dẫn / tên (hoặc . để xóa).");
            return CommandResult.Continue;
        }

        // The normalised form is stored, not the raw text.
        ctx.Settings.BlocksrecentfolderPath = normalized;
        return Finish(ctx);
    }

    /// <summary>Entry-point không tham số — báo giá trị hiện tại.</summary>
    public static CommandResult RunBlocksrecentfolder(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>Optional one-shot value (<c>BLOCKSRECENTFOLDER &lt;path&gt;</c>). Giá trị rỗng hoặc chỉ
    /// trắng nhắc và Continue, không nhớ, GIỮ giá trị cũ.</summary>
    public static CommandResult RunBlocksrecentfolder(string? rawPath, CommandContext ctx)
    {
        return SetBlocksrecentfolderPath(rawPath, ctx);
    }

    public static string NormalizePath(string? raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Reads without writing back; EnsureDefaults is what replaces null with empty.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings) => (settings.BlocksrecentfolderPath ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced; an existing path, even whitespace, is kept as is.
        settings.BlocksrecentfolderPath ??= "";
    }

    public static string FormatPathDisplay(string path) => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => $"BLOCKSRECENTFOLDER hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.BlocksrecentfolderLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"BLOCKSRECENTFOLDER = {FormatPathDisplay(ResolvePath(settings))}.";
}
