/*
 * Keeps a palette path string in DraftingSettings and lets the command line view or replace it.
 * Start puts the current value in the prompt and prints the status line. An empty reply only
 * reports. A non-empty reply is passed through NormalizePath and stored, then Finish marks the
 * run, prints the new value and redraws. The static Run overloads give callers outside the prompt
 * flow the same two routes.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>ACADPALETTEPATH</c> — đường dẫn palette CAD (tương thích AutoCAD; không sửa bàn vẽ).
/// </summary>
public sealed class AcadpalettepathCommand : CadCommandBase
{
    public override string Name => "ACADPALETTEPATH";

    /// <summary>
    /// Reads the trimmed setting for the prompt default without calling EnsureDefaults, so a null
    /// setting shows the placeholder but is not written.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        var cur = ResolvePath(ctx.Settings);
        Prompt = $"ACADPALETTEPATH path/folder <{FormatPathDisplay(cur)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) =>
        ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null becomes empty and spaces are trimmed, so input made only of spaces acts like a bare
        // Enter and reports instead of setting.
        var line = (text ?? "").Trim();
        if (string.IsNullOrEmpty(line))
            return OnEnter(ctx);
        return SetAcadpalettepathPath(line, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("ACADPALETTEPATH: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>Báo giá trị hiện tại — không đổi settings.</summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// Reached here only after a value was stored. It raises AcadpalettepathLastRun, which
    /// ReportCurrent never touches.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.AcadpalettepathLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetAcadpalettepathPath(string rawPath, CommandContext ctx)
    {
        var path = NormalizePath(rawPath);
        // The check runs on the normalized result, so input that normalizes to blank returns
        // Continue and keeps the old setting.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("ACADPALETTEPATH: cần đường dẫn palette.");
            return CommandResult.Continue;
        }

        ctx.Settings.AcadpalettepathPath = path;
        return Finish(ctx);
    }

    public static CommandResult RunAcadpalettepath(CommandContext ctx) =>
        ReportCurrent(ctx);

    /// <summary>
    /// Unlike OnText, this overload does not trim first and hands the raw text straight to
    /// normalization.
    /// </summary>
    public static CommandResult RunAcadpalettepath(
        string rawPath,
        CommandContext ctx) =>
        SetAcadpalettepathPath(rawPath, ctx);

    public static string NormalizePath(string raw) =>
        SaveAsCommand.NormalizePath(raw ?? "");

    public static string ResolvePath(DraftingSettings settings)
    {
        // Maps null to empty and trims, so callers can test for emptiness with IsNullOrEmpty
        // alone.
        return (settings.AcadpalettepathPath ?? "").Trim();
    }

    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.AcadpalettepathPath ??= "";
    }

    /// <summary>
    /// An empty path shows as (trống), giving a prompt like &lt;(trống)&gt;. Any other string is
    /// shown unchanged.
    /// </summary>
    public static string FormatPathDisplay(string path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings)
    {
        var cur = ResolvePath(settings);
        var last = settings.AcadpalettepathLastRun ? "true" : "false";
        return $"ACADPALETTEPATH hiện tại: path={FormatPathDisplay(cur)}, lastRun={last}";
    }

    public static string FormatRecorded(DraftingSettings settings)
    {
        var cur = ResolvePath(settings);
        return $"ACADPALETTEPATH = {FormatPathDisplay(cur)}.";
    }
}
