/*
 * Holds the default plot style name for new layers as a string in
 * DraftingSettings.DeflplstylePath, with "ByLayer" as the fallback. Typed text is normalized
 * through SaveAsCommand.NormalizePath. A non-blank result is stored, and Finish then sets
 * DeflplstyleLastRun, prints the recorded name and redraws; blank input only reports. The static
 * RunDeflplstyle overloads split these two paths: without a path they only report and do not touch
 * LastRun.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DEFLPLSTYLE — LISP <c>DEFLPLStyle</c> (BricsCAD): tên plot style mặc định cho layer mới.
/// </summary>
public sealed class DeflplstyleCommand : CadCommandBase
{
    public const string DefaultPath = "ByLayer";

    public override string Name => "DEFLPLSTYLE";

    public override void Start(CommandContext ctx)
    {
        string current = ResolvePath(ctx.Settings);
        Prompt =
            "DEFLPLSTYLE default layer plot style <" + FormatPathDisplay(current) + ">:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string input = (text ?? "").Trim();
        if (string.IsNullOrEmpty(input))
            return OnEnter(ctx);

        return SetDeflplstylePath(input, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("DEFLPLSTYLE: đã hủy.");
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
        ctx.Settings.DeflplstyleLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetDeflplstylePath(string rawPath, CommandContext ctx)
    {
        // The blank test runs on the normalized result, so input that normalizes to whitespace is
        // rejected and nothing is stored.
        string path = NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("DEFLPLSTYLE: cần tên style plot layer mặc định.");
            return CommandResult.Continue;
        }

        ctx.Settings.DeflplstylePath = path;
        return Finish(ctx);
    }

    /// <summary>Giá trị hiện tại (chỉ báo cáo).</summary>
    public static CommandResult RunDeflplstyle(CommandContext ctx)
    {
        return ReportCurrent(ctx);
    }

    /// <summary>Thiết lập giá trị mới.</summary>
    public static CommandResult RunDeflplstyle(string rawPath, CommandContext ctx)
    {
        return SetDeflplstylePath(rawPath, ctx);
    }

    /// <summary>
    /// Null is mapped to an empty string before delegating, so SaveAsCommand.NormalizePath never
    /// receives null from here.
    /// </summary>
    public static string NormalizePath(string raw) =>
        SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        // A null setting and one that trims to empty both resolve to "ByLayer", while "  Mono  "
        // resolves to "Mono".
        string path = (settings.DeflplstylePath ?? DefaultPath).Trim();
        return string.IsNullOrEmpty(path) ? DefaultPath : path;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced. An empty or whitespace name stays stored, though ResolvePath
        // still reports "ByLayer" for it.
        settings.DeflplstylePath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string path)
    {
        // Null or empty input shows the "(trống)" placeholder, and any other string is shown as it
        // is.
        return string.IsNullOrEmpty(path) ? "(trống)" : path;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        string path = ResolvePath(settings);
        string last = settings.DeflplstyleLastRun ? "true" : "false";
        return $"DEFLPLSTYLE hiện tại: path={FormatPathDisplay(path)}, lastRun={last}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        return "DEFLPLSTYLE = " + FormatPathDisplay(ResolvePath(settings)) + ".";
    }
}
