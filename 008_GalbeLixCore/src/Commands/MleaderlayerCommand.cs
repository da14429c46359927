using GalbeLix.Core;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// MLEADERLAYER: lưu một đường dẫn / tên
/// (<see cref="DraftingSettings.MleaderlayerPath"/>). Tại dòng lệnh không có hộp thoại
/// file: gõ đường dẫn để gán; Enter để xem giá trị hiện tại; gõ <c>.</c> để xóa.
/// </summary>
public sealed class MleaderlayerCommand : CadCommandBase
{
    public override string Name => "MLEADERLAYER";

    public override void Start(CommandContext ctx)
    {
        string current = ResolvePath(ctx.Settings);
        Prompt = $"MLEADERLAYER (mleaderlayer) <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = (text ?? "").Trim();
        // Blank input behaves like Enter and only reports the current value.
        if (input.Length == 0) return OnEnter(ctx);
        return SetMleaderlayerPath(input, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MLEADERLAYER: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Enter: chỉ hiển thị giá trị hiện tại.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Đánh dấu lệnh đã chạy và báo giá trị vừa gán.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // Set on every successful assignment, clearing included, and never reset here.
        ctx.Settings.MleaderlayerLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetMleaderlayerPath(string rawPath, CommandContext ctx)
    {
        // Normalization runs before the "." check, so "." is matched in whatever form
        // NormalizePath returns it.
        string normalized = NormalizePath(rawPath);
        // Gõ một dấu chấm để xóa cấu hình; Enter (OnEnter) chỉ hiện giá trị.
        if (normalized == ".")
        {
            ctx.Settings.MleaderlayerPath = "";
            return Finish(ctx);
        }
        // An input that normalizes to blank is rejected and the prompt stays open; the stored
        // value is unchanged.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("MLEADERLAYER: cần giá trị đường dẫn / tên (hoặc . để xóa).");
            return CommandResult.Continue;
        }
        ctx.Settings.MleaderlayerPath = normalized;
        return Finish(ctx);
    }

    /// <summary>MLEADERLAYER (Enter): chỉ hiển thị (phục vụ macro / đường dẫn lệnh không hỏi thêm).</summary>
    public static CommandResult RunMleaderlayer(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>MLEADERLAYER &lt;đường dẫn / tên file&gt;: gán ngay (macro / gõ cả dòng).</summary>
    public static CommandResult RunMleaderlayer(string rawPath, CommandContext ctx) =>
        SetMleaderlayerPath(rawPath, ctx);

    /// <summary>Chuẩn hóa đường dẫn như <see cref="SaveAsCommand.NormalizePath"/>.</summary>
    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Null and surrounding spaces are treated as an unset path, for display and status alike.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings) => (settings.MleaderlayerPath ?? "").Trim();

    /// <summary>Bảo đảm giá trị không null.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Leaves a non-null value unchanged; only null becomes an empty string.
        settings.MleaderlayerPath ??= "";
    }

    public static string FormatPathDisplay(string path)
    {
        if (string.IsNullOrEmpty(path)) return "(trống)";
        return path;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        string path = ResolvePath(settings);
        return $"MLEADERLAYER hiện tại: path={FormatPathDisplay(path)}, " +
            $"lastRun={(settings.MleaderlayerLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        string path = ResolvePath(settings);
        return $"MLEADERLAYER = {FormatPathDisplay(path)}.";
    }
}
