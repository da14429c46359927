/*
 * Stores a log file path string in DraftingSettings under LOGFILENAME and shows it back. Typed
 * text is trimmed and passed through SaveAsCommand.NormalizePath, and it is stored only if the
 * result is not blank. Finish then sets LogfilenameLastRun, prints the recorded value and redraws.
 * Enter, blank text and the no-argument RunLogfilename only report the current path and leave
 * LogfilenameLastRun unchanged.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LOGFILENAME: lưu path; để trống = chưa cấu hình.
/// </summary>
public sealed class LogfilenameCommand : CadCommandBase
{
    public override string Name => "LOGFILENAME";

    public override void Start(CommandContext ctx)
    {
        string path = ResolvePath(ctx.Settings);
        Prompt = $"LOGFILENAME path <{FormatPathDisplay(path)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetLogfilenamePath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LOGFILENAME: đã hủy.");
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
        ctx.Settings.LogfilenameLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetLogfilenamePath(string? rawPath, CommandContext ctx)
    {
        // A null argument is handed on as an empty string. The blank check runs on the normalized
        // result, not on the raw text.
        string normalized = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("LOGFILENAME: cần đường dẫn file logfile.");
            // Continue keeps the prompt open for another attempt and leaves the stored path
            // untouched.
            return CommandResult.Continue;
        }

        ctx.Settings.LogfilenamePath = normalized;
        return Finish(ctx);
    }

    public static CommandResult RunLogfilename(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public static CommandResult RunLogfilename(string? rawPath, CommandContext ctx)
    {
        return SetLogfilenamePath(rawPath, ctx);
    }

    public static string NormalizePath(string? raw)
    {
        return SaveAsCommand.NormalizePath(raw ?? "");
    }

    public static string ResolvePath(DraftingSettings settings)
    {
        // Reads never return null. Surrounding spaces in the stored value are not shown, though
        // they remain in settings.
        return (settings.LogfilenamePath ?? "").Trim();
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Replaces only a null path; an existing value is not trimmed or normalized here.
        settings.LogfilenamePath ??= "";
    }

    public static string FormatPathDisplay(string path)
    {
        // An empty path is shown with a placeholder so the prompt does not display empty angle
        // brackets.
        return string.IsNullOrEmpty(path) ? "(trống)" : path;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        string path = ResolvePath(settings);
        return $"LOGFILENAME hiện tại: path={FormatPathDisplay(path)}, " +
               $"lastRun={(settings.LogfilenameLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"LOGFILENAME = {FormatPathDisplay(ResolvePath(settings))} (chưa ghi logfile).";
    }
}
