/*
 * Keeps a log folder path for LOGFILEPATH in DraftingSettings. Non-blank typed text goes through
 * SaveAsCommand.NormalizePath. If the result still has content, it is stored, and Finish marks
 * LogfilepathLastRun, prints the value and redraws. Enter, blank text and the parameterless
 * RunLogfilepath merely report, so they do not set the last-run flag. Display helpers read through
 * ResolvePath, which turns null into an empty string and trims.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LOGFILEPATH: lưu thư mục logfile; để trống = chưa cấu hình.
/// </summary>
public sealed class LogfilepathCommand : CadCommandBase
{
    public override string Name => "LOGFILEPATH";

    public override void Start(CommandContext ctx)
    {
        string path = ResolvePath(ctx.Settings);
        Prompt = $"LOGFILEPATH path/folder <{FormatPathDisplay(path)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Whitespace-only input trims to empty here and falls back to the report path instead of
        // reaching the blank-path error.
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetLogfilepathPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LOGFILEPATH: đã hủy.");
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
        ctx.Settings.LogfilepathLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetLogfilepathPath(string? rawPath, CommandContext ctx)
    {
        // Null is normalized as an empty string. If normalization leaves only whitespace, nothing
        // is stored and the prompt stays open.
        string normalized = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("LOGFILEPATH: cần đường dẫn thư mục logfile.");
            return CommandResult.Continue;
        }

        ctx.Settings.LogfilepathPath = normalized;
        return Finish(ctx);
    }

    public static CommandResult RunLogfilepath(CommandContext ctx)
    {
        // Reporting fills a null stored path with an empty string as a side effect of
        // EnsureDefaults.
        return ReportCurrent(ctx);
    }

    public static CommandResult RunLogfilepath(string? rawPath, CommandContext ctx)
    {
        return SetLogfilepathPath(rawPath, ctx);
    }

    public static string NormalizePath(string? raw)
    {
        return SaveAsCommand.NormalizePath(raw ?? "");
    }

    public static string ResolvePath(DraftingSettings settings)
    {
        return (settings.LogfilepathPath ?? "").Trim();
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Leaves non-null values as they are, including ones with surrounding spaces.
        settings.LogfilepathPath ??= "";
    }

    public static string FormatPathDisplay(string path)
    {
        return string.IsNullOrEmpty(path) ? "(trống)" : path;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        string path = ResolvePath(settings);
        return $"LOGFILEPATH hiện tại: path={FormatPathDisplay(path)}, " +
               $"lastRun={(settings.LogfilepathLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        // Reads the trimmed value after Finish has run EnsureDefaults, so a null path prints as
        // the placeholder.
        return $"LOGFILEPATH = {FormatPathDisplay(ResolvePath(settings))}.";
    }
}
