/*
 * Holds a plotter path or name in the shared DraftingSettings, and either reports it or replaces
 * it from typed text. Start shows the trimmed stored value in the prompt, along with a status
 * line. Enter or blank text reports the value and completes. Any other text goes through
 * SetPlotterPath, which normalizes it, treats "." as a request to clear, and ends in Finish.
 * Finish sets PlotterLastRun, echoes the new value and redraws, and the static helpers let other
 * code run the same steps without the prompt.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// PLOTTER — đường dẫn cấu hình máy plot.
/// </summary>
public sealed class PlotterCommand : CadCommandBase
{
    public override string Name => "PLOTTER";

    public override void Start(CommandContext ctx)
    {
        var currentPath = ResolvePath(ctx.Settings);
        Prompt = $"PLOTTER (may in hien tai) <{FormatPathDisplay(currentPath)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Enter only reports and completes, although EnsureDefaults inside ReportCurrent may still
    /// write an empty string over a null path.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetPlotterPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("PLOTTER: đã hủy.");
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
        ctx.Settings.PlotterLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetPlotterPath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // This test runs before the blank test so that "." clears the stored path and completes,
        // instead of being stored as a literal path.
        if (normalized == ".")
        {
            ctx.Settings.PlotterPath = "";
            return Finish(ctx);
        }

        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("PLOTTER: cần giá trị đường dẫn / tên (hoặc . để xóa).");
            // Continue keeps the command open so the user can type another value.
            return CommandResult.Continue;
        }

        ctx.Settings.PlotterPath = normalized;
        return Finish(ctx);
    }

    public static CommandResult RunPlotter(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunPlotter(string rawPath, CommandContext ctx) => SetPlotterPath(rawPath, ctx);

    public static string NormalizePath(string? raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Null and surrounding spaces both resolve to "", so a stored null or "  " is shown as
    /// "(trống)".
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
        => (settings.PlotterPath ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.PlotterPath ??= "";
    }

    public static string FormatPathDisplay(string? path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => $"PLOTTER hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.PlotterLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"PLOTTER = {FormatPathDisplay(ResolvePath(settings))}.";
}
