/*
 * Stores a menu file path in MenuloadPath and records the run in MenuloadLastRun; the messages
 * state that no menu is actually loaded. Typed text is trimmed and passed to SetMenuloadPath,
 * which normalizes it through SaveAsCommand.NormalizePath. A blank result is rejected with
 * Continue; otherwise the path is stored and Finish is called. Enter and the no-argument
 * RunMenuload only report the current path and leave the last-run flag untouched.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// MENULOAD — persist menu file path on <see cref="DraftingSettings"/> (load not executed).
/// </summary>
public sealed class MenuloadCommand : CadCommandBase
{
    public override string Name => "MENULOAD";

    public override void Start(CommandContext ctx)
    {
        var localized = ResolvePath(ctx.Settings);
        Prompt = $"MENULOAD path/filename <{FormatPathDisplay(localized)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetMenuloadPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MENULOAD: đã hủy.");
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
        ctx.Settings.MenuloadLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetMenuloadPath(string rawPath, CommandContext ctx)
    {
        var path = NormalizePath(rawPath);
        // Blankness is tested on the normalized text, not the raw input, so whatever NormalizePath
        // returns decides acceptance.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("MENULOAD: cần đường dẫn hoặc tên file.");
            return CommandResult.Continue;
        }

        ctx.Settings.MenuloadPath = path;
        return Finish(ctx);
    }

    public static CommandResult RunMenuload(CommandContext ctx)
        => ReportCurrent(ctx);

    public static CommandResult RunMenuload(string rawPath, CommandContext ctx)
        => SetMenuloadPath(rawPath, ctx);

    public static string NormalizePath(string raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Null reads as an empty string and surrounding spaces are dropped; the stored value itself is
    /// not changed here.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
        => (settings.MenuloadPath ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Only null is replaced; an empty or spaced string is kept, and ResolvePath trims it for
        // display.
        settings.MenuloadPath ??= "";
    }

    /// <summary>
    /// Empty paths are shown as a placeholder in the prompt, status and recorded messages.
    /// </summary>
    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => $"MENULOAD hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.MenuloadLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"MENULOAD = {FormatPathDisplay(ResolvePath(settings))} (chưa nạp menu).";
}
