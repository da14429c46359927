/*
 * Stores an image path for PDF import in ctx.Settings.PdfimportimagepathPath and sets
 * PdfimportimagepathLastRun on each successful set. The flow mirrors PDFIMPORT. Blank input
 * reports the status and completes. Other text is normalized and then either stored or, for ".",
 * cleared. Finish then records the flag, prints the result and redraws. The static Run overloads
 * reach the same code without a prompt.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Image path used for PDF import; "." clears the stored path.
/// </summary>
public sealed class PdfimportimagepathCommand : CadCommandBase
{
    public override string Name => "PDFIMPORTIMAGEPATH";

    public override void Start(CommandContext ctx)
    {
        string current = ResolvePath(ctx.Settings);
        Prompt = $"PDFIMPORTIMAGEPATH (pdfimportimagepath) <{FormatPathDisplay(current)}>:";
        ctx.Msg(FormatStatus(ctx.Settings));
    }

    public override CommandResult OnEnter(CommandContext ctx) => ReportCurrent(ctx);

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null is treated as empty, and trimming turns " . " into "." before normalization.
        string trimmed = (text ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed))
            return OnEnter(ctx);

        return SetPdfimportimagepathPath(trimmed, ctx);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("PDFIMPORTIMAGEPATH: đã hủy.");
        base.OnCancel(ctx);
    }

    public static CommandResult ReportCurrent(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Msg(FormatStatus(ctx.Settings));
        return CommandResult.Completed;
    }

    /// <summary>
    /// EnsureDefaults runs first so that a null stored path becomes "" before the message is built.
    /// </summary>
    public static CommandResult Finish(CommandContext ctx)
    {
        EnsureDefaults(ctx.Settings);
        ctx.Settings.PdfimportimagepathLastRun = true;
        ctx.Msg(FormatRecorded(ctx.Settings));
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult SetPdfimportimagepathPath(string rawPath, CommandContext ctx)
    {
        string normalized = NormalizePath(rawPath);
        // The clear check runs before the emptiness check and compares the normalized value, so
        // "." clears only if SaveAsCommand.NormalizePath returns it unchanged. Clearing still goes
        // through Finish, so it sets the flag and redraws.
        if (normalized == ".")
        {
            ctx.Settings.PdfimportimagepathPath = "";
            return Finish(ctx);
        }

        // Any other empty result is refused with Continue, and the stored path stays as it was.
        if (string.IsNullOrWhiteSpace(normalized))
        {
            ctx.Msg("PDFIMPORTIMAGEPATH: cần giá trị đường dẫn / tên (hoặc . để xóa).");
            return CommandResult.Continue;
        }

        ctx.Settings.PdfimportimagepathPath = normalized;
        return Finish(ctx);
    }

    /// <summary>Print mode (same idea as reporting with no argument).</summary>
    public static CommandResult RunPdfimportimagepath(CommandContext ctx) => ReportCurrent(ctx);

    /// <summary>Typed argument; "." clears the stored path (no prompt in API).</summary>
    public static CommandResult RunPdfimportimagepath(string rawPath, CommandContext ctx) =>
        SetPdfimportimagepathPath(rawPath, ctx);

    public static string NormalizePath(string raw) => SaveAsCommand.NormalizePath(raw ?? "");

    /// <summary>
    /// Null maps to "" and surrounding spaces are dropped, so a cleared path displays as "(trống)".
    /// </summary>
    public static string ResolvePath(DraftingSettings settings) =>
        (settings.PdfimportimagepathPath ?? "").Trim();

    public static void EnsureDefaults(DraftingSettings settings)
    {
        settings.PdfimportimagepathPath ??= "";
    }

    public static string FormatPathDisplay(string path) =>
        string.IsNullOrEmpty(path) ? "(trống)" : path;

    public static string FormatStatus(DraftingSettings settings) =>
        $"PDFIMPORTIMAGEPATH hiện tại: path={FormatPathDisplay(ResolvePath(settings))}, lastRun={(settings.PdfimportimagepathLastRun ? "true" : "false")}";

    public static string FormatRecorded(DraftingSettings settings) =>
        $"PDFIMPORTIMAGEPATH = {FormatPathDisplay(ResolvePath(settings))}.";
}
