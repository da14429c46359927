/*
 * Reads and sets the DgnmappingpathPath drafting string, empty by default, and sets
 * DgnmappingpathLastRun whenever a value is committed. Typed text goes through NormalizePath. The
 * single token '.' clears the setting back to empty, blank results are refused, and anything else
 * is stored. Finish, ReportCurrent and the status strings read the value through ResolvePath,
 * which trims it and maps null or blank to the empty default.
 */
using System;

using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Sets <see cref="DraftingSettings.DgnmappingpathPath"/>.
/// Empty default.
/// </summary>
public sealed class DgnmappingpathCommand : CadCommandBase
{
    public const string DefaultPath = "";

    /// <summary>
    /// An empty line already means "report current", so clearing uses this token instead.
    /// </summary>
    public const string ClearToken = ".";

    public override string Name => "DGNMAPPINGPATH";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = $"DGNMAPPINGPATH DGN mapping path <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var line = (text ?? "").Trim();
        if (string.IsNullOrEmpty(line))
            return OnEnter(ctx);

        return SetDgnmappingpathPath(line, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DGNMAPPINGPATH: đã hủy.");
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
        ctx.Settings.DgnmappingpathLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetDgnmappingpathPath(string rawPath, CommandContext ctx)
    {
        var path = NormalizePath(rawPath);
        // The check runs on the normalized text, so the token is recognized only when
        // NormalizePath returns exactly '.'.
        if (path == ClearToken)
        {
            ctx.Settings.DgnmappingpathPath = DefaultPath;
            return Finish(ctx);
        }

        // Input that normalizes to blank keeps the prompt open with a hint about the clear token.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("DGNMAPPINGPATH: cần DGN mapping path (hoặc . để xóa).");
            return CommandResult.Continue;
        }

        ctx.Settings.DgnmappingpathPath = path;
        return Finish(ctx);
    }

    /// <summary>
    /// This overload only reports; unlike the path overload, it does not set the last-run flag.
    /// </summary>
    public static CommandResult RunDgnmappingpath(CommandContext ctx) =>
        ReportCurrent(ctx);

    public static CommandResult RunDgnmappingpath(string rawPath, CommandContext ctx) =>
        SetDgnmappingpathPath(rawPath, ctx);

    /// <summary>
    /// Null is turned into an empty string before the shared normalizer is called.
    /// </summary>
    public static string NormalizePath(string raw) =>
        SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        var trimmed = (settings.DgnmappingpathPath ?? "").Trim();
        if (!string.IsNullOrEmpty(trimmed))
            return trimmed;

        return DefaultPath;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced; a whitespace-only value stays stored but is read as empty by
        // ResolvePath.
        settings.DgnmappingpathPath ??= DefaultPath;
    }

    /// <summary>
    /// An empty path is shown as a placeholder word, so the prompt never shows bare angle brackets.
    /// </summary>
    public static string FormatPathDisplay(string path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    /// <summary>
    /// The shown path is the trimmed, resolved value, not the raw stored string.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"DGNMAPPINGPATH hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.DgnmappingpathLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"DGNMAPPINGPATH = {FormatPathDisplay(ResolvePath(settings))}.";
}
