using GalbeLix.Core.Drafting;
using System;

namespace GalbeLix.Core.Commands;

/// <summary>
/// AutoCAD <c>LASTPROMPT</c> — prompt cuối.
/// </summary>
public sealed class LastpromptCommand : CadCommandBase
{
    public const string DefaultPath = "";

    public override string Name => "LASTPROMPT";

    public override void Start(CommandContext ctx)
    {
        var path = ResolvePath(ctx.Settings);
        Prompt = $"LASTPROMPT last prompt <{FormatPathDisplay(path)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            return OnEnter(ctx);
        }

        // The trimmed text goes to SetLastpromptPath, which normalises it again.
        return SetLastpromptPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LASTPROMPT: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo trạng thái hiện tại (phiên chung + chuỗi), không ghi <c>LastRun</c>.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Đánh dấu phiên chung đã chạy và báo giá trị đã ghi.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.LastpromptLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Xác thực <paramref name="rawPath"/> rồi ghi vào thiết lập phiên (điểm ghi chung cho <see cref="OnText"/>).</summary>
    public static CommandResult SetLastpromptPath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // Text that becomes blank after normalising is refused, so a non-blank prompt is never
        // cleared this way.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("LASTPROMPT: cần chuỗi prompt cuối.");
            return CommandResult.Continue;
        }

        // The normalised text is stored as it is, with no further parsing.
        ctx.Settings.LastpromptPath = normalized;
        return Finish(ctx);
    }

    /// <summary>Chạy LASTPROMPT: báo giá trị đã lưu.</summary>
    public static CommandResult RunLastprompt(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>Chạy LASTPROMPT: ghi chuỗi đã xác thực, đánh dấu phiên chung đã chạy.</summary>
    public static CommandResult RunLastprompt(string rawPath, CommandContext ctx) => SetLastpromptPath(rawPath, ctx);

    /// <summary>Chuẩn hoá chuỗi người dùng nhập (xem <see cref="SaveAsCommand.NormalizePath(string)"/>).</summary>
    public static string NormalizePath(string? raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>Chuỗi hiện tại; nếu chưa có gì thì dùng <see cref="DefaultPath"/> (rỗng).</summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        // Null and whitespace-only values both resolve to the empty default.
        var raw = (settings.LastpromptPath ?? "").Trim();
        if (!string.IsNullOrEmpty(raw))
        {
            return raw;
        }

        return DefaultPath;
    }

    /// <summary>Đảm bảo <see cref="DraftingSettings.LastpromptPath"/> luôn không null (thiết lập phiên cũ).</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced, so the stored value is never null after a report or a write.
        settings.LastpromptPath ??= DefaultPath;
    }

    /// <summary>Hiển thị chuỗi cho prompt.</summary>
    public static string FormatPathDisplay(string? path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    /// <summary>Chuỗi trạng thái dùng chung cho Start/OnEnter.</summary>
    public static string FormatStatus(DraftingSettings settings)
        => $"LASTPROMPT hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.LastpromptLastRun ? "true" : "false")}";

    /// <summary>Chuỗi sau khi gán thành công.</summary>
    public static string FormatRecorded(DraftingSettings settings)
        => $"LASTPROMPT = {FormatPathDisplay(ResolvePath(settings))}.";
}
