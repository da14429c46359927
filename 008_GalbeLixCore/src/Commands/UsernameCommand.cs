/*
 * Stores one user-name string in the shared drafting settings and lets the command line show or
 * replace it. Typed text is trimmed and handed to SetUsernamePath, which normalizes it through
 * SaveAsCommand.NormalizePath and stores it only when something non-blank remains. Blank input
 * only reports the current value. A successful store ends in Finish, which sets the last-run flag,
 * echoes the value and requests a redraw.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// USERNAME — config user name string (path). AutoCAD-compatible: USERNAME variable.
/// </summary>
public sealed class UsernameCommand : CadCommandBase
{
    public const string DefaultPath = "";

    public override string Name => "USERNAME";

    public override void Start(CommandContext ctx)
    {
        var path = ResolvePath(ctx.Settings);
        Prompt = $"USERNAME user name <{FormatPathDisplay(path)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) =>
        ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        // Blank or whitespace-only input reports the current value and completes without changing
        // it.
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetUsernamePath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("USERNAME: đã hủy.");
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
        ctx.Settings.UsernameLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetUsernamePath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // When normalization leaves nothing, Continue keeps the command open and the stored name
        // stays untouched.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("USERNAME: cần tên người dùng.");
            return CommandResult.Continue;
        }

        ctx.Settings.UsernamePath = normalized;
        return Finish(ctx);
    }

    public static CommandResult RunUsername(CommandContext ctx) =>
        ReportCurrent(ctx);

    public static CommandResult RunUsername(string rawPath, CommandContext ctx) =>
        SetUsernamePath(rawPath, ctx);

    public static string NormalizePath(string raw) =>
        SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Trims on read, so a stored "  ab " displays as "ab". Null or all-blank settings fall back to
    /// DefaultPath.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
    {
        var path = (settings.UsernamePath ?? "").Trim();
        if (!string.IsNullOrEmpty(path))
            return path;

        return DefaultPath;
    }

    /// <summary>
    /// Only replaces null. A whitespace-only string stays stored and shows as empty through
    /// ResolvePath.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.UsernamePath ??= DefaultPath;
    }

    /// <summary>
    /// An empty path is shown as a placeholder, so the prompt never shows empty angle brackets.
    /// </summary>
    public static string FormatPathDisplay(string path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings) =>
        $"USERNAME hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.UsernameLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"USERNAME = {FormatPathDisplay(ResolvePath(settings))}.";
}
