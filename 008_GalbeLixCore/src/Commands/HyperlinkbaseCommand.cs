/*
 * Reads and sets the document's hyperlink base path in the drafting settings. Enter or blank text
 * reports the current path. Other text is normalized by the same routine SaveAsCommand uses. "."
 * clears the path to empty, a blank result asks again, and any other path is stored. Both storing
 * branches end in Finish, which marks the setting as run, reports the path and redraws.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// HYPERLINKBASE — document hyperlink base path.
///
/// - Enter alone reports the current hyperlink base path.
/// - A path (file path or URL) sets the base for relative hyperlinks.
/// - <c>.</c> clears the base.
///
/// The stored value is in <see cref="DraftingSettings.HyperlinkbasePath"/>.
/// </summary>
public sealed class HyperlinkbaseCommand : CadCommandBase
{
    public const string DefaultPath = "";
    public const string ClearToken = ".";

    public override string Name => "HYPERLINKBASE";

    public override void Start(CommandContext ctx)
    {
        var path = ResolvePath(ctx.Settings);
        Prompt = $"HYPERLINKBASE hyperlink base <{FormatPathDisplay(path)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);
        return SetHyperlinkbasePath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("HYPERLINKBASE: đã hủy.");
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
        ctx.Settings.HyperlinkbaseLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetHyperlinkbasePath(string rawPath, CommandContext ctx)
    {
        // The clear token is compared after normalization, not against the raw input.
        var normalized = NormalizePath(rawPath);

        if (normalized == ClearToken)
        {
            ctx.Settings.HyperlinkbasePath = DefaultPath;
            return Finish(ctx);
        }

        // If normalization leaves only whitespace, the command keeps running so the user can
        // retype.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("HYPERLINKBASE: cần đường dẫn hyperlink base (hoặc . để xóa).");
            return CommandResult.Continue;
        }

        ctx.Settings.HyperlinkbasePath = normalized;
        return Finish(ctx);
    }

    /// <summary>
    /// Without a path, running the command only reports, and LastRun is left unchanged.
    /// </summary>
    public static CommandResult RunHyperlinkbase(CommandContext ctx) =>
        ReportCurrent(ctx);

    public static CommandResult RunHyperlinkbase(string rawPath, CommandContext ctx) =>
        SetHyperlinkbasePath(rawPath, ctx);

    public static string NormalizePath(string raw)
    {
        return SaveAsCommand.NormalizePath(raw ?? "");
    }

    public static string ResolvePath(DraftingSettings settings)
    {
        // Null and surrounding whitespace are dropped, so a stored value of "  " reads as empty.
        var trimmed = (settings.HyperlinkbasePath ?? "").Trim();
        return !string.IsNullOrEmpty(trimmed) ? trimmed : DefaultPath;
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // This only replaces null. A whitespace value stays stored and is trimmed when read.
        settings.HyperlinkbasePath ??= DefaultPath;
    }

    public static string FormatPathDisplay(string path)
    {
        // An empty path is shown as a placeholder label rather than as nothing.
        return string.IsNullOrEmpty(path) ? "(trống)" : path;
    }

    public static string FormatStatus(DraftingSettings settings)
    {
        var path = ResolvePath(settings);
        return $"HYPERLINKBASE hiện tại: path={FormatPathDisplay(path)}, lastRun={(settings.HyperlinkbaseLastRun ? "true" : "false")}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var path = ResolvePath(settings);
        return $"HYPERLINKBASE = {FormatPathDisplay(path)}.";
    }
}
