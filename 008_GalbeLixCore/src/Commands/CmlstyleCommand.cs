/*
 * Stores the CMLSTYLE multiline style name in ctx.Settings.CmlstylePath, with "STANDARD" as the
 * default. Typed text goes through SetCmlstylePath, which normalizes it with
 * SaveAsCommand.NormalizePath and refuses a blank result. Otherwise it stores the name and calls
 * Finish to mark the setting as run, report and redraw. Enter, blank text and the one-argument
 * RunCmlstyle only report the current name.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>CMLSTYLE</c> — named multiline style.
/// </summary>
public sealed class CmlstyleCommand : CadCommandBase
{
    public const string DefaultPath = "STANDARD";

    public override string Name => "CMLSTYLE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = $"CMLSTYLE multiline style <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);
        return SetCmlstylePath(t, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CMLSTYLE: đã hủy.");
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
        // LastRun becomes true only after a name has been stored, never from a plain report.
        ctx.Settings.CmlstyleLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetCmlstylePath(string rawPath, CommandContext ctx)
    {
        var path = NormalizePath(rawPath);
        // The blank check runs on the normalized name. A blank result returns Continue and keeps
        // the prompt open.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("CMLSTYLE: cần tên style multiline.");
            return CommandResult.Continue;
        }

        ctx.Settings.CmlstylePath = path;
        return Finish(ctx);
    }

    public static CommandResult RunCmlstyle(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunCmlstyle(string rawPath, CommandContext ctx) =>
        SetCmlstylePath(rawPath, ctx);

    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        // Null, empty and whitespace-only stored values all read as "STANDARD" here without
        // changing the setting.
        var p = (settings.CmlstylePath ?? DefaultPath).Trim();
        return string.IsNullOrEmpty(p) ? DefaultPath : p;
    }

    /// <summary>
    /// Only null is replaced. A whitespace value stays stored, though ResolvePath still shows it as
    /// STANDARD.
    /// </summary>
    public static void EnsureDefaults(DraftingSettings settings) =>
        settings.CmlstylePath ??= DefaultPath;

    public static string FormatPathDisplay(string path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings) =>
        $"CMLSTYLE hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.CmlstyleLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"CMLSTYLE = {FormatPathDisplay(ResolvePath(settings))}.";
}
