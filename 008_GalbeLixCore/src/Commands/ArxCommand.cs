using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Lệnh ARX — tải ứng dụng .arx bổ sung, cấp phiên.
///
/// <para>Engine 2D thuần managed không có plugin ObjectARX native, nên lệnh này chỉ ghi nhận
/// đường dẫn mong muốn vào cài đặt, không thực sự nạp .arx.</para>
///
/// <para><b>Luồng hỏi.</b> Hỏi một câu "ARX path/filename &lt;path hiện tại&gt;:";
/// Enter báo path đã ghi nhận, nhập path thì chuẩn hoá rồi lưu.</para>
/// </summary>
public sealed class ArxCommand : CadCommandBase
{
    public override string Name => "ARX";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = "ARX path/filename <" + FormatPathDisplay(current) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (input.Length == 0)
            return OnEnter(ctx);

        return SetArxPath(input, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ARX: đã hủy.");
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
        ctx.Settings.ArxLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Nhập path ARX — normalize, ghi nhận mong muốn (không thực sự nạp).</summary>
    public static CommandResult SetArxPath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // An input that normalizes to empty stays in the prompt with Continue rather than storing
        // a blank path.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("ARX: cần đường dẫn hoặc tên file.");
            return CommandResult.Continue;
        }

        // Only the path string is stored in settings. No module is loaded.
        ctx.Settings.ArxPath = normalized;
        return Finish(ctx);
    }

    /// <summary>Chạy lệnh ARX không tham số — báo path hiện tại.</summary>
    public static CommandResult RunArx(CommandContext ctx)
        => ReportCurrent(ctx);

    /// <summary>Chạy lệnh ARX với path mong muốn.</summary>
    public static CommandResult RunArx(string rawPath, CommandContext ctx)
        => SetArxPath(rawPath, ctx);

    public static string NormalizePath(string raw)
    {
        // Dùng chung logic normalize path của SAVEAS.
        return SaveAsCommand.NormalizePath(raw ?? "");
    }

    /// <summary>Lấy path đã lưu (rỗng nếu chưa set).</summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        // A null ArxPath is read as empty, and FormatPathDisplay then shows "(trống)".
        return (settings.ArxPath ?? "").Trim();
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Turns null into empty so later reads and displays never see null.
        settings.ArxPath ??= "";
    }

    /// <summary>Hiển thị path — rỗng hiển thị "(trống)".</summary>
    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => $"ARX hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.ArxLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"ARX = {FormatPathDisplay(ResolvePath(settings))} (chưa nạp .arx).";
}
