/*
 * Holds one free-text string in the shared drafting settings and lets the command line show or
 * replace it. Input is trimmed, then SetUsers1Path normalizes it with SaveAsCommand.NormalizePath
 * and stores it only if something non-blank is left. A successful store finishes with the last-run
 * flag, an echo and a redraw. Empty input and the parameterless RunUsers1 just report the current
 * text.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// USERS1 — user defined system variable string 1 (text).
/// AutoCAD-compatible: USERS1 system variable.
/// </summary>
public sealed class Users1Command : CadCommandBase
{
    public const string DefaultPath = "";

    public override string Name => "USERS1";

    public override void Start(CommandContext ctx)
    {
        var path = ResolvePath(ctx.Settings);
        Prompt = $"USERS1 user name <{FormatPathDisplay(path)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) =>
        ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetUsers1Path(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("USERS1: đã hủy.");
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
        ctx.Settings.Users1LastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetUsers1Path(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // If normalization leaves only whitespace, the command returns Continue and Users1Path
        // keeps its old value.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("USERS1: cần tên người dùng.");
            return CommandResult.Continue;
        }

        ctx.Settings.Users1Path = normalized;
        return Finish(ctx);
    }

    /// <summary>
    /// Takes no new value and does not set Users1LastRun. It only ensures a non-null setting and
    /// prints the status.
    /// </summary>
    public static CommandResult RunUsers1(CommandContext ctx) =>
        ReportCurrent(ctx);

    public static CommandResult RunUsers1(string rawPath, CommandContext ctx) =>
        SetUsers1Path(rawPath, ctx);

    public static string NormalizePath(string raw) =>
        SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Trimmed on every read. A null, empty or blank setting resolves to DefaultPath.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        var path = (settings.Users1Path ?? "").Trim();
        if (!string.IsNullOrEmpty(path))
            return path;

        return DefaultPath;
    }

    /// <summary>
    /// Guards only against null, leaving ResolvePath as the place that handles blank text.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.Users1Path ??= DefaultPath;
    }

    public static string FormatPathDisplay(string path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    /// <summary>
    /// With "A1" stored and Users1LastRun false, the status reads path=A1, lastRun=false.
    /// </summary>
    public static string FormatStatus(DraftingSettings settings) =>
        $"USERS1 hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.Users1LastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"USERS1 = {FormatPathDisplay(ResolvePath(settings))}.";
}
