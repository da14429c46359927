/*
 * Command and helpers that store a free-form path in DraftingSettings.SsfoundPath. Input is
 * normalized through SaveAsCommand.NormalizePath. The token "." clears the path back to
 * DefaultPath; any other non-blank result is stored as normalized, and both cases end in Finish.
 * Unlike the numeric commands, RunSsfound without a path only reports and does not mark
 * SsfoundLastRun.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>SSFOUND filepath (AutoCAD SSFOUND; đường dẫn tệp sheet set found).</summary>
public sealed class SsfoundCommand : CadCommandBase
{
    public const string DefaultPath = "";
    /// <summary>
    /// Compared with the normalized text, not the raw input.
    /// </summary>
    public const string ClearToken = ".";

    public override string Name => "SSFOUND";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = "SSFOUND sheet set found path <" + FormatPathDisplay(current) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        // Blank input never reaches SetSsfoundPath from here. SetSsfoundPath's own blank check
        // covers direct calls to RunSsfound with a path.
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        return SetSsfoundPath(t, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("SSFOUND: đã hủy.");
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
        ctx.Settings.SsfoundLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetSsfoundPath(string? rawPath, CommandContext ctx)
    {
        var path = NormalizePath(rawPath);
        // The clear token is checked before the blank check, so "." stores DefaultPath and
        // completes instead of being rejected.
        if (path == ClearToken)
        {
            ctx.Settings.SsfoundPath = DefaultPath;
            return Finish(ctx);
        }

        // Text that is blank after normalization is rejected with Continue, and the stored path is
        // left as it was.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("SSFOUND: cần đường dẫn sheet set found (hoặc . để xóa).");
            return CommandResult.Continue;
        }

        ctx.Settings.SsfoundPath = path;
        return Finish(ctx);
    }

    /// <summary>
    /// Reports only, and never sets SsfoundLastRun.
    /// </summary>
    public static CommandResult RunSsfound(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunSsfound(string? rawPath, CommandContext ctx)
        => SetSsfoundPath(rawPath, ctx);

    public static string NormalizePath(string? raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Trims the stored value and returns DefaultPath for null or whitespace-only values. The
    /// stored field itself is not rewritten here.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        var path = (settings.SsfoundPath ?? "").Trim();
        return string.IsNullOrEmpty(path) ? DefaultPath : path;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Replaces only null; a whitespace-only stored path stays in settings and is merely
        // resolved for display.
        settings.SsfoundPath ??= DefaultPath;
    }

    /// <summary>
    /// Null or empty paths are shown as a placeholder text instead.
    /// </summary>
    public static string FormatPathDisplay(string? path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path!;

    public static string FormatStatus(DraftingSettings settings)
        => "SSFOUND hiện tại: path=" + FormatPathDisplay(ResolvePath(settings))
            + ", lastRun=" + (settings.SsfoundLastRun ? "true" : "false");

    public static string FormatRecorded(DraftingSettings settings)
        => "SSFOUND = " + FormatPathDisplay(ResolvePath(settings)) + ".";
}
