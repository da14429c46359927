/*
 * Stores and reports the folder setting where saved action macros are kept. Text input is
 * normalized through SaveAsCommand.NormalizePath; when the result is not blank it is written to
 * DraftingSettings.ActpathPath, and Finish then marks the last run and prints the new value. Enter
 * or blank input only reports the current value. A null or empty stored path resolves to
 * DefaultPath and is shown as a placeholder label.
 */
using System;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Port of AutoCAD ACTPATH — sets where the action recorder saves macro files.
/// Empty = the recorder's standard location.
/// </summary>
/// <example>
/// Move the action library to a shared folder:
/// <code language="text">ACTPATH D:\Company\Actions</code>
/// Run without a path to see the current one:
/// <code language="text">ACTPATH</code>
/// </example>
public sealed class ActpathCommand : CadCommandBase
{
    /// <summary>
    /// Default library root; empty means the recorder uses its standard location.
    /// </summary>
    public const string DefaultPath = "";

    public override string Name => "ACTPATH";

    public override void Start(CommandContext ctx)
    {
        string current = ResolvePath(ctx.Settings);
        // The prompt's default shows the resolved path, or the placeholder label when the path is
        // empty.
        Prompt = "ACTPATH act path <" + FormatPathDisplay(current) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = (text ?? "").Trim();
        // Blank input reports the value instead of clearing it, so this prompt never sets the path
        // back to empty.
        if (string.IsNullOrEmpty(input))
        {
            return OnEnter(ctx);
        }

        return SetActpathPath(input, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ACTPATH: đã hủy.");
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
        ctx.Settings.ActpathLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetActpathPath(string rawPath, CommandContext ctx)
    {
        // The blank check runs on the normalized text, so input that normalizes to blank is
        // rejected with Continue and nothing is stored.
        string normalized = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("ACTPATH: cần đường dẫn act path.");
            return CommandResult.Continue;
        }

        // The path is stored in its normalized form, not as the user typed it.
        ctx.Settings.ActpathPath = normalized;
        return Finish(ctx);
    }

    /// <summary>
    /// The overload without a path only reports; the one with a path sets it.
    /// </summary>
    public static CommandResult RunActpath(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public static CommandResult RunActpath(string rawPath, CommandContext ctx)
    {
        return SetActpathPath(rawPath, ctx);
    }

    public static string NormalizePath(string raw)
    {
        // Null becomes empty before the text is passed to the shared path normalizer.
        return SaveAsCommand.NormalizePath(raw ?? "");
    }

    public static string ResolvePath(DraftingSettings settings)
    {
        // The stored value is trimmed, and null or whitespace resolves to DefaultPath.
        string current = (settings.ActpathPath ?? "").Trim();
        return string.IsNullOrEmpty(current) ? DefaultPath : current;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced here; a stored whitespace value stays and is hidden by
        // ResolvePath.
        settings.ActpathPath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string path)
    {
        return string.IsNullOrEmpty(path) ? "(trống)" : path;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        return "ACTPATH hiện tại: path=" + FormatPathDisplay(ResolvePath(settings)) + ", lastRun=" + (settings.ActpathLastRun ? "true" : "false");
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return "ACTPATH = " + FormatPathDisplay(ResolvePath(settings)) + ".";
    }
}
