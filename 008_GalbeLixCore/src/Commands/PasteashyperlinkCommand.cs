using System;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>PASTEASHYPERLINK</c> — gắn URL mặc định cho lệnh dán hyperlink/ảnh kế tiếp.
/// Chưa đụng hệ dán clipboard/block thật.
/// </summary>
public sealed class PasteashyperlinkCommand : CadCommandBase
{
    public override string Name => "PASTEASHYPERLINK";

    public override void Start(CommandContext ctx)
    {
        var url = ResolveUrl(ctx.Settings);
        // The prompt shows the trimmed stored URL, or a placeholder when it is empty, so Enter
        // visibly means keep this value.
        Prompt = $"PASTEASHYPERLINK url <{FormatUrlDisplay(url)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) =>
        ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // A null or blank entry is treated like Enter: it only reports the current setting and
        // never clears the URL.
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetPasteashyperlinkUrl(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("PASTEASHYPERLINK: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo cáo cấu hình PasteAsHyperlink hiện tại.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Ghi nhận lần chạy cấu hình.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Sets a flag in settings and nothing more; no clipboard content or hyperlink is pasted
        // here.
        ctx.Settings.PasteashyperlinkLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Gắn URL mặc định đã chuẩn hoá và ghi nhận.</summary>
    public static CommandResult SetPasteashyperlinkUrl(string rawUrl, CommandContext ctx)
    {
        var url = NormalizeUrl(rawUrl);
        // Normalisation can reduce the input to whitespace, so the check runs after it; the
        // command then keeps prompting instead of storing an empty URL.
        if (string.IsNullOrWhiteSpace(url))
        {
            ctx.Msg("PASTEASHYPERLINK: cần URL.");
            return CommandResult.Continue;
        }

        ctx.Settings.PasteashyperlinkUrl = url;
        return Finish(ctx);
    }

    /// <summary>Helper tiện dụng: chỉ báo cấu hình hiện tại.</summary>
    public static CommandResult RunPasteashyperlink(CommandContext ctx) =>
        ReportCurrent(ctx);

    /// <summary>Helper tiện dụng: gắn url mặc định.</summary>
    public static CommandResult RunPasteashyperlink(string rawUrl, CommandContext ctx) =>
        SetPasteashyperlinkUrl(rawUrl, ctx);

    /// <summary>Chuẩn hoá chuỗi URL.</summary>
    public static string NormalizeUrl(string raw) =>
        SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>URL mặc định hiện tại.</summary>
    public static string ResolveUrl(DraftingSettings settings) =>
        (settings.PasteashyperlinkUrl ?? "").Trim();

    /// <summary>Đảm bảo giá trị mặc định có thể dùng.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only replaces null, so an existing empty string stays as it is.
        settings.PasteashyperlinkUrl ??= "";
    }

    /// <summary>Hiển thị URL trong prompt/status.</summary>
    public static string FormatUrlDisplay(string url) =>
        string.IsNullOrEmpty(url) ? "(trống)" : url;

    /// <summary>Trạng thái hiện tại.</summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"PASTEASHYPERLINK hiện tại: " +
        $"url={FormatUrlDisplay(ResolveUrl(settings))}, " +
        $"lastRun={(settings.PasteashyperlinkLastRun ? "true" : "false")}";

    /// <summary>Thông báo ghi nhận lần chạy.</summary>
    public static string FormatRecorded(DraftingSettings settings) =>
        $"PASTEASHYPERLINK = {FormatUrlDisplay(ResolveUrl(settings))} (chưa dán clipboard/hyperlink).";
}
