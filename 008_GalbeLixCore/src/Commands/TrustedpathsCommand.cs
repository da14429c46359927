/*
 * Implements TRUSTEDPATHS, which stores one normalized path string in the drafting settings and
 * flags that the command has run. Enter or blank text only reports the current path and flag.
 * Non-empty input goes through SetTrustedpathsPath, which normalizes it, rejects a blank result
 * and then calls Finish to set the flag, print and redraw.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>TRUSTEDPATHS — hệ thống ghi file/đường dẫn tin cậy. Ghi giá trị path + báo lastRun.</summary>
public sealed class TrustedpathsCommand : CadCommandBase
{
    public override string Name => "TRUSTEDPATHS";

    public override void Start(CommandContext ctx)
    {
        string cur = ResolvePath(ctx.Settings);
        Prompt = $"TRUSTEDPATHS path/folder <{FormatPathDisplay(cur)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = (text ?? "").Trim();
        // Blank input reports instead of clearing the path, so the stored path cannot be emptied
        // from this prompt.
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);
        return SetTrustedpathsPath(t, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("TRUSTEDPATHS: đã hủy.");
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
        // Only Finish sets the lastRun flag; ReportCurrent leaves it as it was.
        ctx.Settings.TrustedpathsLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetTrustedpathsPath(string rawPath, CommandContext ctx)
    {
        string normalized = NormalizePath(rawPath);
        // This check runs after normalization, so input that normalizes to whitespace keeps the
        // prompt open and leaves the setting untouched.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("TRUSTEDPATHS: cần đường dẫn hoặc thư mục tin cậy.");
            return CommandResult.Continue;
        }

        ctx.Settings.TrustedpathsPath = normalized;
        return Finish(ctx);
    }

    public static CommandResult RunTrustedpaths(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunTrustedpaths(string rawPath, CommandContext ctx) => SetTrustedpathsPath(rawPath, ctx);

    public static string NormalizePath(string? raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// A null stored path resolves to an empty string, and surrounding spaces are dropped.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings) => (settings.TrustedpathsPath ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced with an empty string; any other stored text is left as is.
        settings.TrustedpathsPath ??= "";
    }

    public static string FormatPathDisplay(string? path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => $"TRUSTEDPATHS hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.TrustedpathsLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"TRUSTEDPATHS = {FormatPathDisplay(ResolvePath(settings))}.";
}
