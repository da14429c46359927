using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// `ACAD` — xem hoặc đặt đường dẫn support ACAD trong settings.
/// </summary>
public sealed class AcadCommand : CadCommandBase
{
    /// <summary>Giá trị mặc định khi chưa khai path.</summary>
    public const string DefaultPath = "";

    public override string Name => "ACAD";

    public override void Start(CommandContext ctx)
    {
        // An empty path shows as "(trống)" in the prompt.
        var current = ResolvePath(ctx.Settings);
        Prompt = $"ACAD support path <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    // ---- nhập: continuation một bước và gõ luôn trên một dòng ----

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        // Blank input reports the current value instead of clearing it, so an empty path cannot be
        // set here.
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx); // Space/Enter trơn: báo giá trị hiện tại

        return SetAcadPath(input, ctx);
    }

    // ESC ở prompt path: hủy chính command, giữ nguyên path hiện tại.
    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ACAD: đã hủy.");
        base.OnCancel(ctx);
    }

    // ---- hành vi ----

    /// <summary>Chỉ report trạng thái hiện tại — KHÔNG đổi settings, không redraw.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        // Only a null path is replaced, by DefaultPath. A blank path stays blank.
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>Ghi path hiện tại là lần chạy cuối (<see cref="DraftingSettings.AcadLastRun"/>) và kết thúc — chung cho chạy thẳng lẫn qua prompt.</summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        // LastRun is set only through Finish, that is, after a path has been accepted.
        ctx.Settings.AcadLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>Khai path support mới; path rỗng thì báo và chờ nhập lại.</summary>
    public static CommandResult SetAcadPath(string rawPath, CommandContext ctx)
    {
        var accepted = NormalizePath(rawPath);
        // A path that is blank after normalisation leaves settings untouched and keeps the prompt
        // open.
        if (string.IsNullOrWhiteSpace(accepted))
        {
            ctx.Msg("ACAD: cần đường dẫn support.");
            return CommandResult.Continue;
        }

        ctx.Settings.AcadPath = accepted;
        return Finish(ctx);
    }

    /// <summary>Alias rõ hơn cho test gọi thẳng behavior.</summary>
    public static CommandResult RunAcad(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>Alias rõ hơn cho test gọi thẳng behavior.</summary>
    public static CommandResult RunAcad(string rawPath, CommandContext ctx) => SetAcadPath(rawPath, ctx);

    /// <summary>Chuẩn hóa path support qua <see cref="SaveAsCommand.NormalizePath"/>. Không kiểm tra filesystem.</summary>
    public static string NormalizePath(string? raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>Path hiện tại trong settings, hoặc mặc định nếu trống.</summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        // A whitespace-only stored path is shown as the default.
        var current = (settings.AcadPath ?? "").Trim();
        return string.IsNullOrEmpty(current) ? DefaultPath : current;
    }

    /// <summary>Path null → đặt về mặc định.</summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (settings.AcadPath is null)
            settings.AcadPath = DefaultPath;
    }

    /// <summary>Hiển thị path trống rõ nghĩa (không hiện ngoặc trống vào dòng prompt/status).</summary>
    public static string FormatPathDisplay(string? path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    /// <summary>Trạng thái hiện tại — dùng cho Start và report.</summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"ACAD hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.AcadLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"ACAD = {FormatPathDisplay(ResolvePath(settings))}.";
}
