/*
 * Stores a font search path as a plain string in DraftingSettings.FontpathPath and sets
 * FontpathLastRun each time a path is recorded. Typed text goes through SetFontpathPath, which
 * normalizes it with SaveAsCommand.NormalizePath. A lone '.' clears the path; any other text is
 * saved before Finish reports the value and redraws. Enter or blank text only reports the current
 * state without changing anything.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// FONTPATH — remembers the font search path (string only).
/// </summary>
public sealed class FontpathCommand : CadCommandBase
{
    public const string DefaultPath = "";
    public const string ClearToken = ".";

    public override string Name => "FONTPATH";

    public override void Start(CommandContext ctx)
    {
        var path = ResolvePath(ctx.Settings);
        Prompt = $"FONTPATH font path <{FormatPathDisplay(path)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);
        return SetFontpathPath(raw, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("FONTPATH: đã hủy.");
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
        ctx.Settings.FontpathLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetFontpathPath(string? rawPath, CommandContext ctx)
    {
        var path = NormalizePath(rawPath);
        if (path == ClearToken)
        {
            // Clearing stores an empty string, which ResolvePath and FormatPathDisplay then show
            // with the empty-path placeholder.
            ctx.Settings.FontpathPath = "";
            return Finish(ctx);
        }

        // A result that is empty or only whitespace after normalization is rejected, and the
        // prompt stays open.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("FONTPATH: cần font path (hoặc . để xóa).");
            return CommandResult.Continue;
        }

        ctx.Settings.FontpathPath = path;
        return Finish(ctx);
    }

    /// <summary>
    /// Overloads for callers outside the prompt: without a path it only reports, and with one it
    /// behaves like typed input.
    /// </summary>
    public static CommandResult RunFontpath(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunFontpath(string? rawPath, CommandContext ctx)
        => SetFontpathPath(rawPath, ctx);

    public static string NormalizePath(string? raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        var raw = (settings.FontpathPath ?? "").Trim();
        // DefaultPath is itself empty, so an unset or blank path always resolves to an empty
        // string.
        return string.IsNullOrEmpty(raw) ? DefaultPath : raw;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only a null path is replaced; a blank string is left as stored.
        settings.FontpathPath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string? path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
    {
        var path = ResolvePath(settings);
        var last = settings.FontpathLastRun ? "true" : "false";
        return $"FONTPATH hiện tại: path={FormatPathDisplay(path)}, lastRun={last}";
    }

    public static string FormatRecorded(DraftingSettings settings)
        => $"FONTPATH = {FormatPathDisplay(ResolvePath(settings))}.";
}
