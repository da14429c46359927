using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Lệnh ARXUNLOAD — gỡ ứng dụng .arx đã tải.
///
/// <para>Engine 2D thuần managed không có plugin ObjectARX native, nên lệnh này chỉ ghi nhận
/// đường dẫn cần gỡ vào cài đặt, không thực sự gỡ .arx.</para>
///
/// <para><b>Luồng hỏi.</b> Hỏi một câu "ARXUNLOAD path/filename &lt;path hiện tại&gt;:";
/// Enter báo path đã ghi nhận, nhập path thì chuẩn hoá rồi lưu.</para>
/// </summary>
public sealed class ArxunloadCommand : CadCommandBase
{
    public override string Name => "ARXUNLOAD";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = "ARXUNLOAD path/filename <" + FormatPathDisplay(current) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (input.Length == 0)
            return OnEnter(ctx);

        return SetArxunloadPath(input, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ARXUNLOAD: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Không tham số — báo path đã ghi nhận, không đổi cấu hình.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.ArxunloadLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Nhập path ARX cần gỡ — normalize, ghi nhận mong muốn (không thực sự gỡ).</summary>
    public static CommandResult SetArxunloadPath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // An input that normalizes to empty leaves the setting unchanged and keeps the prompt
        // active.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("ARXUNLOAD: cần đường dẫn hoặc tên file.");
            return CommandResult.Continue;
        }

        // Only the path is recorded. No module is unloaded.
        ctx.Settings.ArxunloadPath = normalized;
        return Finish(ctx);
    }

    /// <summary>Chạy lệnh ARXUNLOAD không tham số — báo path hiện tại.</summary>
    public static CommandResult RunArxunload(CommandContext ctx)
        => ReportCurrent(ctx);

    /// <summary>Chạy lệnh ARXUNLOAD với path mong muốn.</summary>
    public static CommandResult RunArxunload(string rawPath, CommandContext ctx)
        => SetArxunloadPath(rawPath, ctx);

    public static string NormalizePath(string raw)
    {
        // Dùng chung logic normalize path của SAVEAS.
        return SaveAsCommand.NormalizePath(raw ?? "");
    }

    /// <summary>Lấy path đã lưu (rỗng nếu chưa set).</summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        // A null path is read as empty. Whitespace is trimmed only when reading, not when storing.
        return (settings.ArxunloadPath ?? "").Trim();
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Turns null into empty. An existing value is left as it is.
        settings.ArxunloadPath ??= "";
    }

    /// <summary>Hiển thị path — rỗng hiển thị "(trống)".</summary>
    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => $"ARXUNLOAD hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.ArxunloadLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"ARXUNLOAD = {FormatPathDisplay(ResolvePath(settings))} (chưa gỡ .arx).";
}
