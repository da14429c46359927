/*
 * Stores a menu file path in MenuunloadPath, separate from the MENULOAD path, and records the run
 * in MenuunloadLastRun; the messages state that no menu is actually unloaded. Text is trimmed, and
 * SetMenuunloadPath normalizes it via SaveAsCommand.NormalizePath. A blank result gets an error
 * and Continue; otherwise the path is stored and Finish is called. Enter and the no-argument
 * RunMenuunload only print the current status.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// MENUUNLOAD — persist menu file path on <see cref="DraftingSettings"/> (unload not executed).
/// </summary>
public sealed class MenuunloadCommand : CadCommandBase
{
    public override string Name => "MENUUNLOAD";

    public override void Start(CommandContext ctx)
    {
        var localized = ResolvePath(ctx.Settings);
        Prompt = $"MENUUNLOAD path/filename <{FormatPathDisplay(localized)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetMenuunloadPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("MENUUNLOAD: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// The last-run flag is set only here, so it changes only after a path is stored, never on a
    /// plain report.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.MenuunloadLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetMenuunloadPath(string rawPath, CommandContext ctx)
    {
        var path = NormalizePath(rawPath);
        // Acceptance depends on the normalized text, so input that normalizes to blank is refused
        // even though OnText already removed empty input.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("MENUUNLOAD: cần đường dẫn hoặc tên file.");
            return CommandResult.Continue;
        }

        ctx.Settings.MenuunloadPath = path;
        return Finish(ctx);
    }

    public static CommandResult RunMenuunload(CommandContext ctx)
        => ReportCurrent(ctx);

    public static CommandResult RunMenuunload(string rawPath, CommandContext ctx)
        => SetMenuunloadPath(rawPath, ctx);

    public static string NormalizePath(string raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Null reads as empty and outer spaces are trimmed without changing the stored value, so an
    /// unset path displays as the placeholder from FormatPathDisplay.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
        => (settings.MenuunloadPath ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.MenuunloadPath ??= "";
    }

    public static string FormatPathDisplay(string path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => $"MENUUNLOAD hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.MenuunloadLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"MENUUNLOAD = {FormatPathDisplay(ResolvePath(settings))} (chưa gỡ menu).";
}
