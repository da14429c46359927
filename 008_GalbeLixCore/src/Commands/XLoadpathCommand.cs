/*
 * Records a folder path in the XloadpathPath drawing setting and reports it. Typed text goes
 * through SetXloadpathPath, which normalizes it with SaveAsCommand.NormalizePath, stores it and
 * hands off to Finish. An empty entry or Enter goes to ReportCurrent instead. Finish and
 * ReportCurrent both call EnsureDefaults first, so a null path becomes empty before formatting;
 * only Finish sets XloadpathLastRun and redraws.
 */
using GalbeLix.Core.Commands;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>XLOADPATH — lưu thư mục nhớ tạm đường dẫn tương đối xref.</summary>
public sealed class XloadpathCommand : CadCommandBase
{
    public override string Name => "XLOADPATH";

    public override void Start(CommandContext ctx)
    {
        string hienTai = ResolvePath(ctx.Settings);
        Prompt = $"XLOADPATH path/folder <{FormatPathDisplay(hienTai)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string raw = (text ?? "").Trim();
        // Null, empty or whitespace-only input reports the current value and completes, rather
        // than clearing the path.
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);
        return SetXloadpathPath(raw, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("XLOADPATH: đã hủy.");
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
        ctx.Settings.XloadpathLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetXloadpathPath(string rawPath, CommandContext ctx)
    {
        string normalized = NormalizePath(rawPath);
        // A path that normalizes to blank is refused with Continue, so the prompt stays open for
        // another try and the stored path is untouched.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("XLOADPATH: cần đường dẫn thư mục tạm.");
            return CommandResult.Continue;
        }

        ctx.Settings.XloadpathPath = normalized;
        return Finish(ctx);
    }

    /// Không path — báo giá trị hiện tại.
    public static CommandResult RunXloadpath(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunXloadpath(string rawPath, CommandContext ctx)
        => SetXloadpathPath(rawPath, ctx);

    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        // Reading never alters settings: a null stored path is shown as empty, and surrounding
        // spaces are trimmed only for display and the prompt default.
        string raw = (settings.XloadpathPath ?? "").Trim();
        return raw;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.XloadpathPath ??= "";
    }

    public static string FormatPathDisplay(string path)
    {
        // An empty path is shown as a placeholder instead of a blank.
        return string.IsNullOrEmpty(path) ? "(trống)" : path;
    }

    public static string FormatStatus(DraftingSettings settings) =>
        $"XLOADPATH hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.XloadpathLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"XLOADPATH = {FormatPathDisplay(ResolvePath(settings))}.";
}
