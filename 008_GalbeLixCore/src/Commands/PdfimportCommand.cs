/*
 * Records a PDF path in ctx.Settings.PdfimportPath and sets PdfimportLastRun; nothing here opens
 * or reads the file. Interactive input and the static RunPdfimport entry points share the same
 * helpers. Blank input goes to ReportCurrent, which only prints the status. A path goes to
 * SetPdfimportPath, which normalizes and stores it and then hands off to Finish for the flag, the
 * message and the redraw.
 */
using GalbeLix.Core.Drafting;

namespace GalbeLix.Core.Commands;

/// <summary>PDF path for external PDF underlay import.</summary>
public sealed class PdfimportCommand : CadCommandBase
{
    public override string Name => "PDFIMPORT";

    public override void Start(CommandContext ctx)
    {
        string current = ResolvePath(ctx.Settings);
        Prompt = $"PDFIMPORT path/filename <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) =>
        ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null text is treated as empty, so it reports the status instead of throwing.
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetPdfimportPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("PDFIMPORT: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Completes without changing the path; EnsureDefaults only turns a null path into "" so later
    /// readers get a non-null string.
    /// </summary>
    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    public static CommandResult Finish(CommandContext ctx)
    {
        // Finish runs only after a path has been stored, so lastRun=true means a value was
        // recorded at least once.
        EnsureDefaults(ctx.Settings);
        ctx.Settings.PdfimportLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetPdfimportPath(string rawPath, CommandContext ctx)
    {
        string normalized = NormalizePath(rawPath);
        // A path that normalizes to empty or whitespace is refused, and Continue keeps the prompt
        // open for another entry.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("PDFIMPORT: cần đường dẫn hoặc tên file.");
            return CommandResult.Continue;
        }

        ctx.Settings.PdfimportPath = normalized;
        return Finish(ctx);
    }

    public static CommandResult RunPdfimport(CommandContext ctx) =>
        ReportCurrent(ctx);

    public static CommandResult RunPdfimport(string rawPath, CommandContext ctx) =>
        SetPdfimportPath(rawPath, ctx);

    /// <summary>
    /// Shares normalization with SaveAsCommand, so both commands clean paths in the same way.
    /// </summary>
    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Trims the stored value and maps null to "", so the display code never receives null.
    /// </summary>
    public static string ResolvePath(DraftingSettings settings) =>
        (settings.PdfimportPath ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.PdfimportPath ??= "";
    }

    /// <summary>
    /// An empty path shows as the placeholder "(trống)" rather than as a blank.
    /// </summary>
    public static string FormatPathDisplay(string path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings) =>
        $"PDFIMPORT hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.PdfimportLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"PDFIMPORT = {FormatPathDisplay(ResolvePath(settings))} (chưa nhập PDF).";
}
