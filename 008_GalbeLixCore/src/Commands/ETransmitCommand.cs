/*
 * Builds a plain-text pack list of the external files that the drawing's active entities point to.
 * It either writes the list through the host's ExportTextFile callback or prints it to the command
 * line. CollectDependencies scans the entities and BuildManifest turns the sorted result into
 * text. ApplyTransmit repeats both steps when a path is entered, so the file reflects the document
 * at that moment. When ExportTextFile is null, Start prints the list and sets no prompt; otherwise
 * it asks for a .txt path, and OnText or OnEnter finish through ApplyTransmit.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Command ETRANSMIT — liệt kê gói phụ thuộc file của bản vẽ (xref / image / pdf underlay).
///
/// AutoCAD: eTransmit (Electronic Transmittal) đóng gói xref, image, data link, font...
/// Trong ZalleTia: UI-emu (light) — gói phụ thuộc đang có trên đối tượng thành manifest text,
/// tránh copy/paste từng link trong Property. Không mở dialog, không e-transmit thực.
/// </summary>
public sealed class ETransmitCommand : CadCommandBase
{
    /// <summary>
    /// Set only in Start, for its echo path; ApplyTransmit collects again instead of reading these
    /// fields.
    /// </summary>
    private string _manifest = "";
    private int _dependencyCount;

    public override string Name => "ETRANSMIT";

    public override void Start(CommandContext ctx)
    {
        var deps = CollectDependencies(ctx.Document);
        _dependencyCount = deps.Count;
        _manifest = BuildManifest(ctx.Document.FilePath, deps);

        ctx.Msg("ETRANSMIT — pack list xref/image/PDF underlay");
        ctx.Msg($"ETRANSMIT: {_dependencyCount} dependency(ies).");

        if (ctx.ExportTextFile == null)
        {
            EchoManifest(ctx, _manifest, _dependencyCount);
            return;
        }

        // Nhập đường dẫn file manifest để export (ctx.ExportTextFile do App wire).
        Prompt = "Đường dẫn file pack list (.txt):";
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        return ApplyTransmit(ctx, text);
    }

    /// <summary>
    /// Without an exporter, Enter just ends the command; with one, Enter is handled as an empty
    /// path and goes through the same checks as typed text.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (ctx.ExportTextFile == null)
            return CommandResult.Completed;

        return ApplyTransmit(ctx, "");
    }

    // ───── Pure (không phụ thuộc UI) ─────

    public readonly record struct TransmitDependency(
        string Kind,
        string SourcePath,
        string ResolvedPath);

    /// <summary>
    /// Keeps xref, image, PDF, DGN and DWF entities whose Path is not blank, trims that path and
    /// resolves it against the document's FilePath; other entity types are skipped. Duplicates are
    /// kept, so two xrefs of one file give two entries.
    /// </summary>
    public static IReadOnlyList<TransmitDependency> CollectDependencies(ProjectDocument doc)
    {
        var drawingDir = doc.FilePath;
        var list = new List<TransmitDependency>();

        foreach (var entity in doc.ActiveEntities)
        {
            switch (entity)
            {
                case CadXref xref when !string.IsNullOrWhiteSpace(xref.Path):
                    list.Add(new TransmitDependency("XREF", xref.Path.Trim(), xref.ResolvedPath(drawingDir)));
                    break;
                case CadImageReference img when !string.IsNullOrWhiteSpace(img.Path):
                    list.Add(new TransmitDependency("IMAGE", img.Path.Trim(), img.ResolvedPath(drawingDir)));
                    break;
                case CadPdfUnderlay pdf when !string.IsNullOrWhiteSpace(pdf.Path):
                    list.Add(new TransmitDependency("PDF", pdf.Path.Trim(), pdf.ResolvedPath(drawingDir)));
                    break;
                case CadDgnUnderlay dgn when !string.IsNullOrWhiteSpace(dgn.Path):
                    list.Add(new TransmitDependency("DGN", dgn.Path.Trim(), dgn.ResolvedPath(drawingDir)));
                    break;
                case CadDwfUnderlay dwf when !string.IsNullOrWhiteSpace(dwf.Path):
                    list.Add(new TransmitDependency("DWF", dwf.Path.Trim(), dwf.ResolvedPath(drawingDir)));
                    break;
            }
        }

        // Ordinal, case-insensitive sort by kind, then resolved path, then source path, so kinds
        // come out in the order DGN, DWF, IMAGE, PDF, XREF.
        return list
            .OrderBy(d => d.Kind, StringComparer.OrdinalIgnoreCase)
            .ThenBy(d => d.ResolvedPath, StringComparer.OrdinalIgnoreCase)
            .ThenBy(d => d.SourcePath, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Writes a three-line header, then a blank line and one "[KIND] resolved path" line per
    /// dependency; the source path is not written. For one xref the output is "# ZalleTia ETRANSMIT
    /// pack list", "Drawing: a.dwg", "Dependencies: 1", a blank line, then "[XREF] b.dwg".
    /// </summary>
    public static string BuildManifest(
        string drawingFilePath,
        IReadOnlyList<TransmitDependency> dependencies,
        string commandLabel = "ETRANSMIT")
    {
        var sb = new System.Text.StringBuilder();
        sb.Append("# ZalleTia ");
        sb.Append(commandLabel);
        sb.AppendLine(" pack list");
        sb.Append("Drawing: ");
        sb.AppendLine(string.IsNullOrWhiteSpace(drawingFilePath) ? "(unsaved)" : drawingFilePath.Trim());
        sb.Append("Dependencies: ");
        sb.AppendLine(dependencies.Count.ToString());

        // An empty list ends with "(none)" and has no blank separator line.
        if (dependencies.Count == 0)
        {
            sb.AppendLine("(none)");
            return sb.ToString();
        }

        sb.AppendLine();
        foreach (var dep in dependencies)
        {
            sb.Append('[');
            sb.Append(dep.Kind);
            sb.Append("] ");
            sb.AppendLine(dep.ResolvedPath);
        }

        return sb.ToString();
    }

    /// <summary>
    /// A blank or non-.txt path returns Continue so the prompt stays open for another try; an
    /// exception while writing is reported and still ends the command.
    /// </summary>
    public static CommandResult ApplyTransmit(CommandContext ctx, string rawPath)
    {
        var deps = CollectDependencies(ctx.Document);
        var manifest = BuildManifest(ctx.Document.FilePath, deps);
        var count = deps.Count;

        if (ctx.ExportTextFile == null)
        {
            EchoManifest(ctx, manifest, count);
            return CommandResult.Completed;
        }

        var path = SaveAsCommand.NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("ETRANSMIT: nhập đường dẫn file (.txt).");
            return CommandResult.Continue;
        }

        if (!IsTxtPath(path))
        {
            ctx.Msg("ETRANSMIT: file phải có đuôi .txt.");
            return CommandResult.Continue;
        }

        try
        {
            // Creates the target folder before calling the export callback; a bare file name has
            // no folder part and skips this step.
            var folder = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(folder))
                System.IO.Directory.CreateDirectory(folder);

            ctx.ExportTextFile(path, manifest);
            ctx.Msg($"ETRANSMIT: đã xuất {path} ({count} dependency(ies)).");
            return CommandResult.Completed;
        }
        catch (Exception ex)
        {
            ctx.Msg("ETRANSMIT: lỗi — " + ex.Message);
            return CommandResult.Completed;
        }
    }

    public static void EchoManifest(CommandContext ctx, string manifest, int dependencyCount, string commandLabel = "ETRANSMIT")
    {
        // Strips trailing line breaks so the echoed block does not end in an empty line.
        var show = manifest.TrimEnd('\r', '\n');
        if (show.Length > 0)
            ctx.Msg(show);
        ctx.Msg($"{commandLabel}: {dependencyCount} dependency(ies) (echo pack list — App chưa wire ExportTextFile).");
    }

    public static bool IsTxtPath(string path) =>
        path.EndsWith(".txt", StringComparison.OrdinalIgnoreCase);
}
