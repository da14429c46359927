/*
 * Keeps a single support path string in the shared drafting settings, reporting it on Enter and
 * replacing it when text is typed. Typed text goes through SaveAsCommand's normalization. A lone
 * "." after normalization clears the value to empty, and an empty result is rejected with the
 * prompt kept open. Every accepted change ends in Finish, which marks the setting as run, echoes
 * the value and redraws. Reads go through ResolvePath, so null and whitespace-only stored values
 * both show as "(trống)".
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>SUPPORTPATH — đường dẫn phụ trợ lưu trong Drafting/settings của tài liệu.</summary>
public sealed class SupportpathCommand : CadCommandBase
{
    public const string DefaultPath = "";
    public const string ClearToken = ".";

    public override string Name => "SUPPORTPATH";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = $"{Name} support path <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);

        return SetSupportpathPath(t, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg($"{Name}: đã hủy.");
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
        ctx.Settings.SupportpathLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// The clear token is checked before the emptiness test, so "." is the only way to store an
    /// empty path through this command.
    /// </summary>
    public static CommandResult SetSupportpathPath(string rawPath, CommandContext ctx)
    {
        var path = NormalizePath(rawPath);
        if (path == ClearToken)
        {
            ctx.Settings.SupportpathPath = DefaultPath;
            return Finish(ctx);
        }

        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("SUPPORTPATH: cần support path (hoặc . để xóa).");
            return CommandResult.Continue;
        }

        ctx.Settings.SupportpathPath = path;
        return Finish(ctx);
    }

    public static CommandResult RunSupportpath(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunSupportpath(string rawPath, CommandContext ctx) => SetSupportpathPath(rawPath, ctx);

    /// <summary>Chuẩn hóa đường dẫn — dùng lại SaveAs.</summary>
    public static string NormalizePath(string? raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>Đường dẫn hiệu lực — đã trim; trống thì dùng mặc định.</summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        var path = (settings.SupportpathPath ?? "").Trim();
        if (!string.IsNullOrEmpty(path))
            return path;
        return DefaultPath;
    }

    /// <summary>
    /// Only null is replaced. A whitespace-only path stays stored as is and is merely reported as
    /// empty by ResolvePath.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.SupportpathPath ??= DefaultPath;
    }

    /// <summary>
    /// Empty paths show a placeholder, so the prompt default and the status line never show blank
    /// brackets.
    /// </summary>
    public static string FormatPathDisplay(string path) => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
    {
        var path = ResolvePath(settings);
        return $"SUPPORTPATH hiện tại: path={FormatPathDisplay(path)}, lastRun={(settings.SupportpathLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var path = ResolvePath(settings);
        return $"SUPPORTPATH = {FormatPathDisplay(path)}.";
    }
}
