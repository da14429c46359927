/*
 * Keeps the plot-to-file output path as text in DraftingSettings, under PlottofilepathPath. Start
 * puts the trimmed current value in the prompt and prints a status line. Enter or blank input goes
 * to ReportCurrent. Other input is normalized by SetPlottofilepathPath, which clears the value on
 * ".", refuses blank results, and otherwise stores the text and calls Finish. Finish fills a null
 * path with "", marks PlottofilepathLastRun, echoes the result and asks for a redraw.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// PLOTTOFILEPATH — đường dẫn file output khi plot.
/// </summary>
public sealed class PlottofilepathCommand : CadCommandBase
{
    public override string Name => "PLOTTOFILEPATH";

    public override void Start(CommandContext ctx)
    {
        var currentPath = ResolvePath(ctx.Settings);
        Prompt = $"PLOTTOFILEPATH (plottofilepath) <{FormatPathDisplay(currentPath)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    /// <summary>
    /// Reporting completes the command without touching the last-run flag, which only Finish sets.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetPlottofilepathPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("PLOTTOFILEPATH: đã hủy.");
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
        ctx.Settings.PlottofilepathLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetPlottofilepathPath(string rawPath, CommandContext ctx)
    {
        var normalized = NormalizePath(rawPath);
        // A normalized "." empties the path rather than storing a dot, and still counts as a
        // completed run.
        if (normalized == ".")
        {
            ctx.Settings.PlottofilepathPath = "";
            return Finish(ctx);
        }

        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("PLOTTOFILEPATH: cần giá trị đường dẫn / tên (hoặc . để xóa).");
            // Input that normalizes to nothing is refused with Continue, so the prompt stays open
            // for another try.
            return CommandResult.Continue;
        }

        ctx.Settings.PlottofilepathPath = normalized;
        return Finish(ctx);
    }

    public static CommandResult RunPlottofilepath(CommandContext ctx) => ReportCurrent(ctx);

    public static CommandResult RunPlottofilepath(string rawPath, CommandContext ctx)
        => SetPlottofilepathPath(rawPath, ctx);

    public static string NormalizePath(string? raw)
        => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Trimming here means a stored " out.plt " is displayed and echoed as "out.plt" while the
    /// setting itself keeps its spaces.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings)
        => (settings.PlottofilepathPath ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.PlottofilepathPath ??= "";
    }

    /// <summary>
    /// Empty text is shown as "(trống)" so that the prompt never shows bare angle brackets.
    /// </summary>
    public static string FormatPathDisplay(string? path)
        => string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
        => $"PLOTTOFILEPATH hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.PlottofilepathLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings)
        => $"PLOTTOFILEPATH = {FormatPathDisplay(ResolvePath(settings))}.";
}
