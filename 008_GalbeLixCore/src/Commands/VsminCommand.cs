/*
 * Holds a free-text path or name in DraftingSettings.VsminPath. Both OnText and RunVsmin(rawPath,
 * ...) route through SetVsminPath, which normalizes with SaveAsCommand.NormalizePath. A normalized
 * "." empties the setting, a blank result is refused, and anything else is stored. Finish then
 * marks the last run, prints the recorded value and redraws. Enter and RunVsmin(ctx) only print
 * the status.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// VSMIN — đặt đường dẫn / tên VSMIN (dùng . để xóa).
/// </summary>
public sealed class VsminCommand : CadCommandBase
{
    public override string Name => "VSMIN";

    public override void Start(CommandContext ctx)
    {
        string current = ResolvePath(ctx.Settings);
        Prompt = $"VSMIN (vsmin) <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) =>
        ReportCurrent(ctx);

    public override CommandResult OnText(string? text, CommandContext ctx)
    {
        string trimmed = (text ?? "").Trim();
        if (trimmed.Length == 0)
            return OnEnter(ctx);

        return SetVsminPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("VSMIN: đã hủy.");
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
        ctx.Settings.VsminLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetVsminPath(string rawPath, CommandContext ctx)
    {
        // Checking for "." before checking for blank lets the dot act as an explicit clear command
        // rather than becoming the stored path.
        string path = NormalizePath(rawPath);

        if (path == ".")
        {
            ctx.Settings.VsminPath = "";
            return Finish(ctx);
        }

        // Blank normalized input is refused with a hint, returns Continue and keeps the previous
        // path.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("VSMIN: cần giá trị đường dẫn / tên (hoặc . để xóa).");
            return CommandResult.Continue;
        }

        ctx.Settings.VsminPath = path;
        return Finish(ctx);
    }

    public static CommandResult RunVsmin(CommandContext ctx) =>
        ReportCurrent(ctx);

    public static CommandResult RunVsmin(string rawPath, CommandContext ctx) =>
        SetVsminPath(rawPath, ctx);

    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings) =>
        (settings.VsminPath ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        // Replaces only null with empty. Whitespace-only values stay as they are and are trimmed
        // by ResolvePath when read.
        settings.VsminPath ??= "";
    }

    /// <summary>
    /// Substitutes placeholder text for an empty path so the prompt and messages always show
    /// something between the markers.
    /// </summary>
    public static string FormatPathDisplay(string path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings) =>
        $"VSMIN hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.VsminLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"VSMIN = {FormatPathDisplay(ResolvePath(settings))}.";
}
