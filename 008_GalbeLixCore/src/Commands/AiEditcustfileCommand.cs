/*
 * Stores a path or file name for AI_EDITCUSTFILE in settings and reports it. No file is opened.
 * Typed text is normalized by SaveAsCommand.NormalizePath and rejected if the result is blank.
 * Otherwise it is saved, and Finish sets LastRun, reports and redraws. Enter or blank input only
 * reports the stored path, and an empty path is shown as a placeholder.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>AutoCAD AI_EDITCUSTFILE — nhận đường dẫn tùy biến menu/file (lưu đường dẫn, chưa mở trình sửa file).</summary>
public sealed class AiEditcustfileCommand : CadCommandBase
{
    public override string Name => "AI_EDITCUSTFILE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = $"AI_EDITCUSTFILE path/filename <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
        {
            return OnEnter(ctx);
        }

        return SetAiEditcustfilePath(t, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("AI_EDITCUSTFILE: đã hủy.");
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
        ctx.Settings.AiEditcustfileLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// A result that is blank after normalization returns Continue, so the prompt stays open and
    /// the old path is kept.
    /// </summary>
    public static CommandResult SetAiEditcustfilePath(string rawPath, CommandContext ctx)
    {
        var path = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("AI_EDITCUSTFILE: cần đường dẫn hoặc tên file.");
            return CommandResult.Continue;
        }

        ctx.Settings.AiEditcustfilePath = path;
        return Finish(ctx);
    }

    public static CommandResult RunAiEditcustfile(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public static CommandResult RunAiEditcustfile(string? rawPath, CommandContext ctx)
    {
        // A null rawPath is passed on as is. NormalizePath turns null into an empty string before
        // normalizing.
        return SetAiEditcustfilePath(rawPath!, ctx);
    }

    public static string NormalizePath(string? raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Returns the trimmed stored path, or an empty string when none is set, so the result is never
    /// null despite the nullable type.
    /// </summary>
    public static string? ResolvePath(DraftingSettings settings)
    {
        return (settings.AiEditcustfilePath ?? "").Trim();
    }

    /// <summary>
    /// Only null is replaced. An empty or whitespace path is kept as stored.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        if (settings.AiEditcustfilePath == null)
        {
            settings.AiEditcustfilePath = "";
        }
    }

    /// <summary>
    /// Null and empty both show the placeholder text. Callers pass already-trimmed paths, so a
    /// whitespace-only path also ends up here as empty.
    /// </summary>
    public static string FormatPathDisplay(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return "(trống)";
        }

        return path!;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        var path = FormatPathDisplay(ResolvePath(settings));
        var lastRun = settings.AiEditcustfileLastRun ? "true" : "false";
        return $"AI_EDITCUSTFILE hiện tại: path={path}, lastRun={lastRun}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var path = FormatPathDisplay(ResolvePath(settings));
        return $"AI_EDITCUSTFILE = {path} (chưa mở/sửa file).";
    }
}
