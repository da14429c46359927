/*
 * Stores and reports a release path kept in the shared drafting settings. Start shows the current
 * resolved path in the prompt and prints the status line. Enter or blank input only reports the
 * status and completes. Other input is normalized and stored through SetReleasePath, then Finish
 * marks the setting as run and redraws. The static RunRelease overloads follow the same two paths
 * as the interactive handlers.
 */
using System;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>RELEASE</c> — records the release path setting.
/// </summary>
public sealed class ReleaseCommand : CadCommandBase
{
    public const string DefaultPath = "";

    public override string Name => "RELEASE";

    public override void Start(CommandContext ctx)
    {
        var path = ResolvePath(ctx.Settings);
        Prompt = $"RELEASE release <{FormatPathDisplay(path)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is handled like empty text, so Enter and a blank line both fall back to
        // reporting the current status.
        var input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        return SetReleasePath(input, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("RELEASE: đã hủy.");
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
        ctx.Settings.ReleaseLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetReleasePath(string rawPath, CommandContext ctx)
    {
        // Normalization is delegated to SaveAsCommand, so both commands shape paths the same way.
        // A blank result returns Continue, which keeps the prompt open for another try.
        var path = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("RELEASE: cần bản phát hành.");
            return CommandResult.Continue;
        }

        ctx.Settings.ReleasePath = path;
        return Finish(ctx);
    }

    public static CommandResult RunRelease(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunRelease(string rawPath, CommandContext ctx) => SetReleasePath(rawPath, ctx);

    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        // Only the value read here is trimmed; the stored setting keeps any surrounding spaces.
        var raw = (settings.ReleasePath ?? "").Trim();
        if (!string.IsNullOrEmpty(raw))
            return raw;
        return DefaultPath;
    }

    public static void EnsureDefaults(DraftingSettings settings)
        => settings.ReleasePath ??= DefaultPath;

    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => $"RELEASE hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, " +
           $"lastRun={(settings.ReleaseLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"RELEASE = {FormatPathDisplay(ResolvePath(settings))}.";
}
