/*
 * Computes sheet numbers and output locations for plotted sheets, then runs the SVG or PDF exports
 * through the plot services. Output goes to a sheets folder beside the project file. When the
 * document has no file path yet, it goes to a fixed folder under the system temp path instead.
 * Level plots switch the document's active level for the length of the export, because the export
 * call works on the active level, and then switch it back.
 */
using System.IO;
using GalbeLix.Core.Document;
using GalbeLix.IO.Pdf;

namespace GalbeLix.App;

/// <summary>Extracted helpers so UI logic can be unit-tested.</summary>
internal static class AppUiHelpers
{
    public static string SheetNumberForLevel(ProjectDocument doc, Level level)
    {
        // Numbers are one-based by position in Levels, so the third level (index 2) gives A-003. A
        // level that is not found falls back to 1, the same number as the first level.
        int idx = doc.Levels.FindIndex(l => l.Id == level.Id);
        int n = idx >= 0 ? idx + 1 : 1;
        return $"A-{n:000}";
    }

    public static string? ProjectFolderFromDocument(ProjectDocument doc)
    {
        string? path = doc.FilePath;
        // A blank or missing FilePath means the document has not been saved. The null result then
        // sends callers to the temp folder.
        return !string.IsNullOrWhiteSpace(path) ? Path.GetDirectoryName(path) : null;
    }

    public static string ResolveSheetSvgPath(ProjectDocument doc, string sheetNumber, out bool usedTempFolder)
    {
        var projectFolder = ProjectFolderFromDocument(doc);
        if (!string.IsNullOrEmpty(projectFolder))
        {
            usedTempFolder = false;
            return Path.Combine(projectFolder, "sheets", $"{sheetNumber}.svg");
        }

        usedTempFolder = true;
        var temp = Path.Combine(Path.GetTempPath(), "ZalleTia", "sheets");
        // Only the temp branch creates its folder here. Callers that get the project path must
        // create the folder themselves, as PlotLevelToSvg does.
        Directory.CreateDirectory(temp);
        return Path.Combine(temp, $"{sheetNumber}.svg");
    }

    /// <summary>
    /// Xuất SVG một tầng. <paramref name="settings"/> null = plot mặc định;
    /// truyền vào để xuất theo cấu hình riêng.
    /// </summary>
    public static string PlotLevelToSvg(
        ProjectDocument doc, Guid levelId, string sheetNumber,
        GalbeLix.Core.Drafting.DraftingSettings? settings = null)
    {
        var previousLevelId = doc.ActiveLevelId;
        try
        {
            doc.SetActiveLevel(levelId);
            var path = ResolveSheetSvgPath(doc, sheetNumber, out _);
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            PlotService.ExportActiveLevelSvg(doc, path, settings: settings, sheetNumber: sheetNumber);
            return path;
        }
        finally
        {
            // This is restored in finally so the user's active level comes back even when the
            // export throws.
            doc.SetActiveLevel(previousLevelId);
        }
    }

    public static string ResolveSheetsFolder(ProjectDocument doc, out bool usedTempFolder)
    {
        var projectFolder = ProjectFolderFromDocument(doc);
        if (!string.IsNullOrEmpty(projectFolder))
        {
            usedTempFolder = false;
            var publishFolder = Path.Combine(projectFolder, "sheets");
            Directory.CreateDirectory(publishFolder);
            return publishFolder;
        }

        usedTempFolder = true;
        var tempFolder = Path.Combine(Path.GetTempPath(), "ZalleTia", "sheets");
        Directory.CreateDirectory(tempFolder);
        return tempFolder;
    }

    /// <summary>Xuất SVG toàn bộ các tầng. <paramref name="settings"/> null = plot mặc định.</summary>
    public static string PlotAllLevelsToSvg(
        ProjectDocument doc,
        GalbeLix.Core.Drafting.DraftingSettings? settings = null)
    {
        var folder = ResolveSheetsFolder(doc, out _);
        PlotService.ExportAllLevelsSvg(doc, folder, settings);
        return folder;
    }

    /// <summary>Xuất SVG hoặc PDF tùy phần mở rộng file.</summary>
    public static void ExportSheet(
        ProjectDocument doc, string path,
        GalbeLix.Core.Drafting.DraftingSettings? settings = null, string? sheetNumber = null)
    {
        // The extension test ignores case, so .PDF also exports a PDF. Any other extension, or
        // none at all, produces SVG.
        if (IsPdf(path))
            PdfPlotService.ExportActiveLevelPdf(doc, path, settings: settings, sheetNumber: sheetNumber);
        else
            PlotService.ExportActiveLevelSvg(doc, path, settings: settings, sheetNumber: sheetNumber);
    }

    public static bool IsPdf(string path) =>
        path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase);
}
