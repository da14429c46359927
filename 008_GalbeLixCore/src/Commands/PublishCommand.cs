/*
 * Builds a text listing of every level and its constructs. Depending on the path, the listing is
 * shown on the command line, written to a .txt file through the context's text exporter, or
 * replaced by a .pdf path handed to the sheet-set plotter. Start gathers the entries to print
 * counts. With no exporter it echoes the list and sets no prompt; otherwise it asks for a path.
 * ApplyPublish rebuilds the list from the current document and checks for PDF by extension first.
 * A blank or wrongly typed path returns Continue so the user can retry.
 */
using System.Text;

namespace GalbeLix.Core.Commands;

/// <summary>
/// PUBLISH — session publish list (levels/constructs); optional .txt or .pdf (1.4.221).
/// </summary>
public sealed class PublishCommand : CadCommandBase
{
    private const string NameStatic = "PUBLISH";

    /// <summary>
    /// These are set only in Start and used there; ApplyPublish is static and builds its own
    /// copies.
    /// </summary>
    private string? _publishList;
    private int _levelCount;
    private int _constructCount;

    public override string Name => NameStatic;

    public override void Start(CommandContext ctx)
    {
        var entries = CollectPublishEntries(ctx.Document);
        _levelCount = entries.Count;
        _constructCount = entries.Sum(e => e.Constructs.Count);
        _publishList = BuildPublishList(ctx.Document.FilePath, entries);

        ctx.Msg("PUBLISH — batch plot list (levels/constructs)");
        ctx.Msg($"PUBLISH: {_levelCount} level(s), {_constructCount} construct(s).");

        if (ctx.ExportTextFile == null)
        {
            EchoPublishList(ctx, _publishList, _levelCount, _constructCount);
            return;
        }

        Prompt = "Đường dẫn file publish list (.txt):";
    }

    public override CommandResult OnText(string text, CommandContext ctx)
        => ApplyPublish(ctx, text);

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // With no exporter, Enter just ends the command. With an exporter, an empty path goes
        // through ApplyPublish, so its path checks decide the outcome.
        if (ctx.ExportTextFile == null)
        {
            return CommandResult.Completed;
        }

        return ApplyPublish(ctx, "");
    }

    public static IReadOnlyList<PublishLevelEntry> CollectPublishEntries(GalbeLix.Core.Document.ProjectDocument doc)
    {
        var result = new List<PublishLevelEntry>();
        // Levels are sorted by elevation, then by name ignoring case, so levels at 6000, -3000 and
        // 0 mm list as -3000, 0, 6000. Constructs join a level by LevelId and are sorted by name.
        // A construct whose LevelId matches no level is left out of the list and the counts.
        foreach (var level in doc.Levels
                     .OrderBy(l => l.ElevationMm)
                     .ThenBy(l => l.Name, StringComparer.OrdinalIgnoreCase))
        {
            var constructs = doc.Constructs
                .Where(c => c.LevelId == level.Id)
                .OrderBy(c => c.Name, StringComparer.OrdinalIgnoreCase)
                .Select(c => new PublishConstructEntry(c.Name, c.Entities.Count))
                .ToList();

            result.Add(new PublishLevelEntry(level.Name, level.ElevationMm, constructs));
        }

        return result;
    }

    public static string BuildPublishList(string? drawingFilePath, IReadOnlyList<PublishLevelEntry> entries)
    {
        var constructCount = entries.Sum(e => e.Constructs.Count);
        var sb = new StringBuilder();
        sb.AppendLine("# ZalleTia PUBLISH batch plot list");
        sb.Append("Drawing: ");
        // A null or blank file path prints as "(unsaved)"; otherwise the path is trimmed.
        sb.AppendLine(string.IsNullOrWhiteSpace(drawingFilePath) ? "(unsaved)" : drawingFilePath.Trim());
        sb.Append("Levels: ");
        sb.AppendLine(entries.Count.ToString());
        sb.Append("Constructs: ");
        sb.AppendLine(constructCount.ToString());

        // With no levels, the list ends after the header and the "(no levels)" marker, with no
        // blank separator line.
        if (entries.Count == 0)
        {
            sb.AppendLine("(no levels)");
            return sb.ToString();
        }

        sb.AppendLine();
        foreach (var level in entries)
        {
            sb.Append("[LEVEL] ");
            sb.Append(level.LevelName);
            sb.Append(" (elev ");
            // No culture is passed, so the current culture's decimal mark applies; 1234.567 prints
            // as 1234.57 and 3000 prints as 3000.
            sb.Append(level.ElevationMm.ToString("0.##"));
            sb.AppendLine(" mm)");
            if (level.Constructs.Count == 0)
            {
                sb.AppendLine("  (no constructs)");
                continue;
            }

            foreach (var c in level.Constructs)
            {
                sb.Append("  [CONSTRUCT] ");
                sb.Append(c.Name);
                sb.Append(" (");
                sb.Append(c.EntityCount);
                sb.AppendLine(" entities)");
            }
        }

        return sb.ToString();
    }

    public static CommandResult ApplyPublish(CommandContext ctx, string? rawPath)
    {
        var entries = CollectPublishEntries(ctx.Document);
        var publishList = BuildPublishList(ctx.Document.FilePath, entries);
        var levelCount = entries.Count;
        var constructCount = entries.Sum(e => e.Constructs.Count);
        var path = SaveAsCommand.NormalizePath(rawPath);

        // The .pdf test comes before the exporter test, so a PDF path is plotted even when no text
        // exporter is wired.
        if (!string.IsNullOrWhiteSpace(path) && LaDuongPdf(path))
        {
            return XuatPdf(ctx, path, levelCount, constructCount);
        }

        if (ctx.ExportTextFile == null)
        {
            EchoPublishList(ctx, publishList, levelCount, constructCount);
            return CommandResult.Completed;
        }

        // A blank path with an exporter keeps the command open instead of writing a default file.
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("PUBLISH: nhập đường dẫn file (.pdf để in cả bộ, .txt để ghi danh sách).");
            return CommandResult.Continue;
        }

        // Only a path accepted by ETransmitCommand.IsTxtPath reaches the export. Any other
        // extension keeps the prompt open.
        if (!ETransmitCommand.IsTxtPath(path))
        {
            ctx.Msg("PUBLISH: file phải có đuôi .pdf (in cả bộ) hoặc .txt (ghi danh sách).");
            return CommandResult.Continue;
        }

        // The parent folder is created first so the export can target a new folder. An exception
        // from either step is reported and ends the command instead of asking again.
        try
        {
            var dir = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
            }

            ctx.ExportTextFile(path, publishList);
            ctx.Msg($"PUBLISH: đã xuất {path} ({levelCount} level(s), {constructCount} construct(s)).");
            return CommandResult.Completed;
        }
        catch (Exception ex)
        {
            ctx.Msg("PUBLISH: lỗi — " + ex.Message);
            return CommandResult.Completed;
        }
    }

    private static bool LaDuongPdf(string path)
        => System.IO.Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase);

    private static CommandResult XuatPdf(
        CommandContext ctx,
        string path,
        int levelCount,
        int constructCount)
    {
        // Without an installed plotter, the command ends with a message and no folder is created.
        if (!GalbeLix.Core.Sheets.SheetSetPlot.IsInstalled)
        {
            ctx.Msg("PUBLISH: chưa nối bộ ghi PDF — không in được cả bộ.");
            return CommandResult.Completed;
        }

        try
        {
            var dir = System.IO.Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                System.IO.Directory.CreateDirectory(dir);
            }
        }
        catch (Exception ex)
        {
            ctx.Msg("PUBLISH: lỗi — " + ex.Message);
            return CommandResult.Completed;
        }

        var plot = GalbeLix.Core.Sheets.SheetSetPlot.PrintAll(ctx.Document, path);
        // A non-null Error skips the success message; the page count is reported only on success.
        if (plot.Error != null)
        {
            ctx.Msg("PUBLISH: " + plot.Error);
            return CommandResult.Completed;
        }

        ctx.Msg($"PUBLISH: đã in {plot.Pages} tờ ra {path} "
                + $"({levelCount} level(s), {constructCount} construct(s)).");
        return CommandResult.Completed;
    }

    public static void EchoPublishList(
        CommandContext ctx,
        string publishList,
        int levelCount,
        int constructCount)
    {
        // Trailing line breaks are trimmed so the echo ends without an empty line. An empty list
        // prints nothing before the summary.
        var trimmed = publishList.TrimEnd('\r', '\n');
        if (trimmed.Length > 0)
        {
            ctx.Msg(trimmed);
        }

        ctx.Msg($"{NameStatic}: {levelCount} level(s), {constructCount} construct(s) (echo publish list — App chưa wire ExportTextFile).");
    }

    /// <summary>
    /// Holds one level's name and elevation, plus its constructs in name order, as built by
    /// CollectPublishEntries.
    /// </summary>
    public readonly record struct PublishLevelEntry(
        string LevelName,
        double ElevationMm,
        IReadOnlyList<PublishConstructEntry> Constructs);

    public readonly record struct PublishConstructEntry(string Name, int EntityCount);
}
