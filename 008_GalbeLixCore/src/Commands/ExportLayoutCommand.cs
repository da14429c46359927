/*
 * Summarises the drawing's tile mode, paper viewport count, layer count and active construct into
 * a small text or DXF stub. It then either writes the stub through the context's ExportTextFile
 * hook or echoes it as messages. Start prints the counts and sets a path prompt only when the hook
 * is set; typed text or Enter then runs ApplyExportLayout. CollectSummary reads the document once
 * per call, and the Build methods turn that snapshot into strings without touching the document. A
 * .txt or .dxf extension, compared case-insensitively, picks the format, and each accepted path is
 * stored in the document's LastExportLayoutPath.
 */
using System.Globalization;
using System.IO;
using System.Text;
using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>EXPORTLAYOUT — export layout/paper-space viewport stub (.txt/.dxf) from drawing workspace.</summary>
public sealed class ExportLayoutCommand : CadCommandBase
{
    /// <summary>
    /// Shared by Name and the message formatters so the command name printed in output always
    /// matches the registered name.
    /// </summary>
    private const string NameStatic = "EXPORTLAYOUT";
    public override string Name => NameStatic;

    public override void Start(CommandContext ctx)
    {
        EchoTileModeHint(ctx);
        var summary = CollectSummary(ctx);

        ctx.Msg("EXPORTLAYOUT — export layout/paper space to drawing stub");
        ctx.Msg(FormatCountsMessage(summary));

        // Without the hook there is nothing to write to, so Start ends after echoing the stub and
        // leaves no prompt set.
        if (ctx.ExportTextFile == null)
        {
            // No file hook: return an echo stub (App not wired to ExportTextFile yet).
            EchoStub(ctx, summary);
            return;
        }

        // Setting Prompt keeps the command waiting for a path, which then arrives through OnText
        // or OnEnter.
        Prompt = "Đường dẫn file stub (.txt/.dxf):";
    }

    public override CommandResult OnText(string text, CommandContext ctx) =>
        ApplyExportLayout(ctx, text);

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // With no hook, Enter simply finishes; with a hook, the empty path is passed on so
        // ApplyExportLayout asks for a path again.
        if (ctx.ExportTextFile == null)
            return CommandResult.Completed;

        return ApplyExportLayout(ctx, "");
    }

    // ---------- Core (headless testable) ----------

    public readonly record struct LayoutExportSummary(
        int TileMode,
        int ViewportCount,
        int LayerCount,
        string? ActiveConstructName,
        int ActiveConstructEntityCount);

    /// <summary>Snapshot layout/viewport stub data from document (read-only).</summary>
    public static LayoutExportSummary CollectSummary(CommandContext ctx)
    {
        var doc = ctx.Document;
        // ActiveConstruct may be null, giving a null name and an entity count of 0, which
        // BuildTextStub prints as "(none)" and 0.
        return new LayoutExportSummary(
            ctx.Settings.TileMode,
            doc.PaperViewports.Count,
            doc.Layers.Count,
            doc.ActiveConstruct?.Name,
            doc.ActiveConstruct?.Entities.Count ?? 0);
    }

    /// <summary>Build stub text (or DXF comment lines) from a summary.</summary>
    public static string BuildLayoutStub(LayoutExportSummary summary, string? drawingFilePath,
        bool asDxf)
    {
        // Both builders take the same summary and path; asDxf only chooses the output format.
        if (asDxf)
            return BuildDxfStub(summary, drawingFilePath);

        return BuildTextStub(summary, drawingFilePath);
    }

    public static string BuildTextStub(LayoutExportSummary summary, string? drawingFilePath)
    {
        var sb = new StringBuilder();
        sb.AppendLine("# ZalleTia EXPORTLAYOUT stub");
        sb.Append("Drawing: ");
        // A null or blank path prints "(unsaved)"; otherwise the path is trimmed of surrounding
        // spaces.
        sb.AppendLine(string.IsNullOrWhiteSpace(drawingFilePath)
            ? "(unsaved)"
            : drawingFilePath!.Trim());
        sb.Append("TileMode: ");
        // Goes through TileModeCommand.FormatTileMode so the wording matches what that command
        // prints.
        sb.AppendLine(TileModeCommand.FormatTileMode(summary.TileMode));
        sb.Append("Viewports: ");
        // Invariant culture keeps counts as plain digits in any locale.
        sb.AppendLine(summary.ViewportCount.ToString(CultureInfo.InvariantCulture));
        sb.Append("Layers: ");
        sb.AppendLine(summary.LayerCount.ToString(CultureInfo.InvariantCulture));
        sb.Append("Active construct: ");
        sb.AppendLine(string.IsNullOrWhiteSpace(summary.ActiveConstructName)
            ? "(none)"
            : summary.ActiveConstructName);
        sb.Append("Construct entities: ");
        sb.AppendLine(summary.ActiveConstructEntityCount.ToString(CultureInfo.InvariantCulture));
        return sb.ToString();
    }

    /// <summary>
    /// Minimal DXF stub: header plus two TEXT entities describing the layout summary.
    /// </summary>
    public static string BuildDxfStub(LayoutExportSummary summary, string? drawingFilePath)
    {
        // The first TEXT entity carries only the counts; the drawing path and tile mode go into
        // the second.
        var comment =
            $"ZalleTia EXPORTLAYOUT stub: {summary.ViewportCount} viewport(s), {summary.LayerCount} layer(s)";
        var drawing = string.IsNullOrWhiteSpace(drawingFilePath) ? "(unsaved)" : drawingFilePath!.Trim();

        var sb = new StringBuilder();
        // DXF is written as alternating group-code and value lines: 0 starts a section or entity,
        // 2 names a section and 9 names a header variable.
        sb.AppendLine("0");
        sb.AppendLine("SECTION");
        sb.AppendLine("2");
        sb.AppendLine("HEADER");
        sb.AppendLine("9");
        sb.AppendLine("$ACADVER");
        sb.AppendLine("1");
        sb.AppendLine("AC1015");
        sb.AppendLine("0");
        sb.AppendLine("ENDSEC");
        sb.AppendLine("0");
        sb.AppendLine("SECTION");
        sb.AppendLine("2");
        sb.AppendLine("ENTITIES");
        // In each TEXT entity, code 8 is the layer, 10 and 20 are the insertion X and Y, 40 is the
        // text height and 1 is the string.
        sb.AppendLine("0");
        sb.AppendLine("TEXT");
        sb.AppendLine("8");
        sb.AppendLine("0");
        sb.AppendLine("10");
        sb.AppendLine("0.0");
        sb.AppendLine("20");
        sb.AppendLine("0.0");
        sb.AppendLine("40");
        sb.AppendLine("2.5");
        sb.AppendLine("1");
        sb.AppendLine(comment);
        sb.AppendLine("0");
        sb.AppendLine("TEXT");
        sb.AppendLine("8");
        sb.AppendLine("0");
        sb.AppendLine("10");
        sb.AppendLine("0.0");
        sb.AppendLine("20");
        // The second line sits 5 units below the first, which at height 2.5 keeps the two strings
        // from overlapping.
        sb.AppendLine("-5.0");
        sb.AppendLine("40");
        sb.AppendLine("2.5");
        sb.AppendLine("1");
        sb.AppendLine($"Drawing: {drawing}; {TileModeCommand.FormatTileMode(summary.TileMode)}");
        // The ENTITIES section must be closed with ENDSEC before the closing EOF marker.
        sb.AppendLine("0");
        sb.AppendLine("ENDSEC");
        sb.AppendLine("0");
        sb.AppendLine("EOF");
        return sb.ToString();
    }

    public static CommandResult ApplyExportLayout(CommandContext ctx, string rawPath)
    {
        EchoTileModeHint(ctx);
        var summary = CollectSummary(ctx);
        var stub = BuildLayoutStub(summary, ctx.Document.FilePath, asDxf: false);

        // No wired file hook — dry-run echo only.
        if (ctx.ExportTextFile == null)
        {
            // Without the hook nothing is written: an empty path echoes the stub, a wrong
            // extension asks again, and a valid path is only recorded and reported as saved.
            var echoPath = SaveAsCommand.NormalizePath(rawPath);
            if (string.IsNullOrWhiteSpace(echoPath))
            {
                EchoStub(ctx, summary);
                return CommandResult.Completed;
            }

            // The extension test ignores case, so "out.DXF" passes, while "out.csv" returns
            // Continue and keeps the prompt open.
            if (!IsExportLayoutPath(echoPath))
            {
                ctx.Msg("EXPORTLAYOUT: file phải có đuôi .txt hoặc .dxf.");
                return CommandResult.Continue;
            }

            ctx.Document.LastExportLayoutPath = echoPath;
            ctx.Msg(FormatStubSavedMessage(echoPath, summary));
            return CommandResult.Completed;
        }

        // With a hook, an empty path does not finish the command; it asks for a path and keeps
        // waiting.
        var path = SaveAsCommand.NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("EXPORTLAYOUT: nhập đường dẫn file (.txt/.dxf).");
            return CommandResult.Continue;
        }

        if (!IsExportLayoutPath(path))
        {
            ctx.Msg("EXPORTLAYOUT: file phải có đuôi .txt hoặc .dxf.");
            return CommandResult.Continue;
        }

        // The stub is rebuilt here because the extension decides the format: "plan.Dxf" gives DXF
        // and "plan.txt" gives the text stub.
        var asDxf = IsDxfPath(path);
        stub = BuildLayoutStub(summary, ctx.Document.FilePath, asDxf);
        try
        {
            // Missing parent folders are created before writing; a bare file name has no directory
            // part, so this step is skipped.
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);

            ctx.ExportTextFile(path, stub);
            // The path is recorded only after the hook returns without throwing.
            ctx.Document.LastExportLayoutPath = path;
            ctx.Msg(
                $"EXPORTLAYOUT: đã xuất {path} ({summary.ViewportCount} viewport(s), {summary.LayerCount} layer(s)).");
            return CommandResult.Completed;
        }
        catch (Exception ex)
        {
            // Any exception from directory creation or the hook is reported and still ends the
            // command, leaving LastExportLayoutPath unchanged.
            ctx.Msg("EXPORTLAYOUT: lỗi — " + ex.Message);
            return CommandResult.Completed;
        }
    }

    /// <summary>
    /// Only TileMode 1 prints the hint; other values print nothing, and the exported content is the
    /// same either way.
    /// </summary>
    public static void EchoTileModeHint(CommandContext ctx)
    {
        // Drawing mode exports active construct stub.
        if (ctx.Settings.TileMode == 1)
        {
            ctx.Msg(
                "EXPORTLAYOUT: paper layout preferred (TILEMODE=0); exporting active construct stub.");
        }
    }

    public static void EchoStub(CommandContext ctx, LayoutExportSummary summary)
    {
        var text = BuildTextStub(summary, ctx.Document.FilePath).TrimEnd('\r', '\n');
        if (text.Length > 0)
            ctx.Msg(text);

        ctx.Msg(
            $"{NameStatic}: {summary.ViewportCount} viewport(s), {summary.LayerCount} layer(s) (echo layout stub — App chưa wire ExportTextFile).");
    }

    public static string FormatCountsMessage(LayoutExportSummary summary) =>
        $"{NameStatic}: {summary.ViewportCount} viewport(s), {summary.LayerCount} layer(s).";

    public static string FormatStubSavedMessage(string path, LayoutExportSummary summary) =>
        $"{NameStatic}: stub saved {path} ({summary.ViewportCount} viewport(s), {summary.LayerCount} layer(s)).";

    /// <summary>
    /// Accepts only paths ending in .txt or .dxf, in any letter case.
    /// </summary>
    public static bool IsExportLayoutPath(string path) =>
        IsTxtPath(path) || IsDxfPath(path);

    public static bool IsTxtPath(string path) =>
        path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);

    public static bool IsDxfPath(string path) =>
        path.EndsWith(".dxf", StringComparison.OrdinalIgnoreCase);
}
