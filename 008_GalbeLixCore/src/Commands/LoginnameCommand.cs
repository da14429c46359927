/*
 * Stores a login name string for LOGINNAME in DraftingSettings, running the entered text through
 * the same path normalizer as SaveAsCommand. Text that is still non-blank after normalization is
 * saved, and then Finish sets LoginnameLastRun, prints the value and redraws. Enter, blank text
 * and RunLoginname without an argument only report. ResolvePath substitutes DefaultPath whenever
 * the trimmed stored value is empty, and the display helpers show a placeholder for an empty
 * result.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LOGINNAME: lưu login name; mặc định trống.
/// </summary>
public sealed class LoginnameCommand : CadCommandBase
{
    public const string DefaultPath = "";

    public override string Name => "LOGINNAME";

    public override void Start(CommandContext ctx)
    {
        string path = ResolvePath(ctx.Settings);
        Prompt = $"LOGINNAME login name <{FormatPathDisplay(path)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text becomes an empty string before trimming, so it reports like Enter instead of
        // failing.
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetLoginnamePath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("LOGINNAME: đã hủy.");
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
        ctx.Settings.LoginnameLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetLoginnamePath(string? rawPath, CommandContext ctx)
    {
        // The blank test applies to the normalized text, so input that normalization empties is
        // rejected with a message and Continue.
        string normalized = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("LOGINNAME: cần tên đăng nhập.");
            return CommandResult.Continue;
        }

        ctx.Settings.LoginnamePath = normalized;
        return Finish(ctx);
    }

    public static CommandResult RunLoginname(CommandContext ctx)
    {
        // Does not mark LoginnameLastRun; that flag is set by a successful set through Finish.
        return ReportCurrent(ctx);
    }

    public static CommandResult RunLoginname(string? rawPath, CommandContext ctx)
    {
        return SetLoginnamePath(rawPath, ctx);
    }

    public static string NormalizePath(string? raw)
    {
        return SaveAsCommand.NormalizePath(raw ?? "");
    }

    public static string ResolvePath(DraftingSettings settings)
    {
        string stored = (settings.LoginnamePath ?? "").Trim();
        // Null, empty and all-space stored values all end up as DefaultPath.
        return string.IsNullOrEmpty(stored) ? DefaultPath : stored;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Replaces only null. An all-space value stays stored and is handled by ResolvePath on
        // read.
        settings.LoginnamePath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string path)
    {
        return string.IsNullOrEmpty(path) ? "(trống)" : path;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        string path = ResolvePath(settings);
        // Built from ResolvePath, so this line and the prompt show the same text.
        return $"LOGINNAME hiện tại: path={FormatPathDisplay(path)}, " +
               $"lastRun={(settings.LoginnameLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return $"LOGINNAME = {FormatPathDisplay(ResolvePath(settings))}.";
    }
}
