/*
 * Stores a text path in ctx.Settings.AutoloadpathPath instead of a number. Typed text is
 * normalised by SaveAsCommand.NormalizePath and stored, a single "." clears the path, and Enter
 * alone only reports it. Every change goes through Finish, which sets AutoloadpathLastRun, echoes
 * the path and redraws.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>AUTOLOADPATH command stub — autoloadpath path.</summary>
public sealed class AutoloadpathCommand : CadCommandBase
{
    public override string Name => "AUTOLOADPATH";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = $"AUTOLOADPATH (autoloadpath) <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null is treated as empty, and empty input reports the current path rather than clearing
        // it.
        var raw = (text ?? "").Trim();
        if (string.IsNullOrEmpty(raw))
            return OnEnter(ctx);

        return SetAutoloadpathPath(raw, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("AUTOLOADPATH: đã hủy.");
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
        ctx.Settings.AutoloadpathLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetAutoloadpathPath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // The clear marker is tested on the normalised text, before the emptiness check, so "."
        // stores an empty path and still completes.
        if (normalized == ".")
        {
            ctx.Settings.AutoloadpathPath = "";
            return Finish(ctx);
        }

        // Text that normalises to nothing or whitespace is refused, and the prompt stays open.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("AUTOLOADPATH: cần giá trị đường dẫn / tên (hoặc . để xóa).");
            return CommandResult.Continue;
        }

        ctx.Settings.AutoloadpathPath = normalized;
        return Finish(ctx);
    }

    /// <summary>
    /// This overload only reports; it neither rewrites the path nor sets AutoloadpathLastRun.
    /// </summary>
    public static CommandResult RunAutoloadpath(CommandContext ctx)
        => ReportCurrent(ctx);

    public static CommandResult RunAutoloadpath(string rawPath, CommandContext ctx)
        => SetAutoloadpathPath(rawPath, ctx);

    public static string NormalizePath(string raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Maps null to an empty string and trims on every read, so the display helpers never receive
    /// null.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
        => (settings.AutoloadpathPath ?? "").Trim();

    /// <summary>
    /// Only null is replaced. An empty or whitespace path is treated as a valid value and kept.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.AutoloadpathPath ??= "";
    }

    /// <summary>
    /// An empty path is displayed with a placeholder label instead of nothing.
    /// </summary>
    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => "AUTOLOADPATH hiện tại: path=" + FormatPathDisplay(ResolvePath(settings)) +
           ", lastRun=" + (settings.AutoloadpathLastRun ? "true" : "false");

    public static string FormatRecorded(DraftingSettings settings)
        => "AUTOLOADPATH = " + FormatPathDisplay(ResolvePath(settings)) + ".";
}
