/*
 * Stores the CMLEADERSTYLE style name in ctx.Settings.CmleaderstylePath, with "Standard" as the
 * default. Typed text is normalized by SaveAsCommand.NormalizePath. A lone "." resets to the
 * default, a blank result is refused, and anything else is stored. After any store, Finish marks
 * the setting as run, reports and redraws. Enter, blank text and the one-argument RunCmleaderstyle
 * only report.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>CMLEADERSTYLE</c> — named MLEADER style; <c>.</c> resets to <c>Standard</c>.
/// </summary>
public sealed class CmleaderstyleCommand : CadCommandBase
{
    public const string DefaultPath = "Standard";
    public const string ClearToken = ".";

    public override string Name => "CMLEADERSTYLE";

    public override void Start(CommandContext ctx)
    {
        var current = ResolvePath(ctx.Settings);
        Prompt = $"CMLEADERSTYLE mleader style <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (string.IsNullOrEmpty(t))
            return OnEnter(ctx);
        return SetCmleaderstylePath(t, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("CMLEADERSTYLE: đã hủy.");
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
        // LastRun turns true only after a name or the reset to the default has been stored.
        ctx.Settings.CmleaderstyleLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetCmleaderstylePath(string rawPath, CommandContext ctx)
    {
        var path = NormalizePath(rawPath);
        // The clear token is compared against the normalized text, not the raw input, so it
        // matches only if normalization leaves "." unchanged.
        if (path == ClearToken)
        {
            ctx.Settings.CmleaderstylePath = DefaultPath;
            return Finish(ctx);
        }

        // A blank normalized name returns Continue and keeps the prompt open for another entry.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("CMLEADERSTYLE: cần tên style mleader (hoặc . để mặc định).");
            return CommandResult.Continue;
        }

        ctx.Settings.CmleaderstylePath = path;
        return Finish(ctx);
    }

    public static CommandResult RunCmleaderstyle(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunCmleaderstyle(string rawPath, CommandContext ctx) =>
        SetCmleaderstylePath(rawPath, ctx);

    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        // Null, empty and whitespace-only stored values all resolve to "Standard" here without
        // writing anything back. For example, "  " trims to "" and shows as Standard.
        var p = (settings.CmleaderstylePath ?? DefaultPath).Trim();
        return string.IsNullOrEmpty(p) ? DefaultPath : p;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Unlike ResolvePath, this writes the default back. It covers both null and whitespace, so
        // later reads of the setting see "Standard".
        settings.CmleaderstylePath ??= DefaultPath;
        if (string.IsNullOrWhiteSpace(settings.CmleaderstylePath))
            settings.CmleaderstylePath = DefaultPath;
    }

    public static string FormatPathDisplay(string path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings) =>
        $"CMLEADERSTYLE hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.CmleaderstyleLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"CMLEADERSTYLE = {FormatPathDisplay(ResolvePath(settings))}.";
}
