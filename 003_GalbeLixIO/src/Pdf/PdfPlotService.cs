using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using SkiaSharp;

namespace GalbeLix.IO.Pdf;

public static class PdfPlotService
{
    public static void ExportActiveLevelPdf(
        ProjectDocument doc,
        string pdfPath,
        double margin = 500.0,
        string? sheetNumber = null,
        DateTime? plotDate = null,
        DraftingSettings? settings = null,
        SkiaPlotOptions? options = null)
    {
        UnderInvariantCulture(() =>
        {
            // The file is created, with its folder if needed, before the PDF document wraps the
            // stream.
            using var stream = CreateFile(pdfPath);
            using var pdf = SKDocument.CreatePdf(stream, Metadata(doc));
            var plan = PlotPagePlan.ForPaper(doc, margin, sheetNumber, plotDate);
            WritePage(pdf, plan, doc, settings, options);
            pdf.Close();
        });
    }

    public static int ExportAllLevelsPdf(
        ProjectDocument doc,
        string pdfPath,
        double margin = 500.0,
        DateTime? plotDate = null,
        DraftingSettings? settings = null,
        SkiaPlotOptions? options = null)
    {
        int pages = 0;
        UnderInvariantCulture(() =>
        {
            using var stream = CreateFile(pdfPath);
            using var pdf = SKDocument.CreatePdf(stream, Metadata(doc));
            // Each page switches the active level, so the original is remembered and restored in
            // finally.
            var originalLevelId = doc.ActiveLevelId;
            var warnings = new List<string>();
            try
            {
                for (int i = 0; i < doc.Levels.Count; i++)
                {
                    doc.SetActiveLevel(doc.Levels[i].Id);
                    // Sheet numbers follow level order as, … using the 1-based index.
                    var sheetNumber = $"A-{i + 1:000}";
                    var plan = PlotPagePlan.ForPaper(doc, margin, sheetNumber, plotDate);
                    WritePage(pdf, plan, doc, settings, options);
                    // Warnings are collected per page because each level's render may replace
                    // ExportWarnings; after restoring, only distinct ones are kept.
                    warnings.AddRange(doc.ExportWarnings);
                    pages++;
                }
            }
            finally
            {
                doc.SetActiveLevel(originalLevelId);
                doc.ExportWarnings.Clear();
                foreach (var warning in warnings.Distinct())
                    doc.ExportWarnings.Add(warning);
            }
            pdf.Close();
        });
        return pages;
    }

    /// <summary>Plot toàn bộ occurrence <b>Layout</b> ra MỘT PDF đa tờ — mỗi Layout một trang, cùng hình học SVG
    /// (<see cref="LayoutPlotService.ComposeLayout"/>). Trả số tờ đã ghi.</summary>
    public static int ExportLayoutsPdf(ProjectDocument doc, string pdfPath, SkiaPlotOptions? options = null)
    {
        int pages = 0;
        UnderInvariantCulture(() =>
        {
            using var stream = CreateFile(pdfPath);
            using var pdf = SKDocument.CreatePdf(stream, Metadata(doc));
            LayoutPlotService.ForEachLayout(doc, name =>
            {
                WriteLayoutPage(pdf, doc, name, options);
                pages++;
            });
            pdf.Close();
        });
        return pages;
    }

    /// <summary>Plot MỘT occurrence <b>Layout</b> đã chọn ra PDF: trang = đúng <see cref="LayoutPlotService.ComposeLayout"/>.</summary>
    public static void ExportCurrentLayoutPdf(ProjectDocument doc, string pdfPath, string sheetName, SkiaPlotOptions? options = null)
    {
        UnderInvariantCulture(() =>
        {
            using var stream = CreateFile(pdfPath);
            using var pdf = SKDocument.CreatePdf(stream, Metadata(doc));
            WriteLayoutPage(pdf, doc, sheetName, options);
            pdf.Close();
        });
    }

    private static void WriteLayoutPage(SKDocument pdf, ProjectDocument doc, string name, SkiaPlotOptions? options)
    {
        var (pageW, pageH) = LayoutPlotService.ResolvePaperMm(doc);
        // Skia pages are sized in points: 1 mm = 72/25.4 ≈ 2.835 pt, so A3 landscape is about
        // 1190.6 × 841.9 pt.
        var canvas = pdf.BeginPage((float)MmToPoints(pageW), (float)MmToPoints(pageH));
        try
        {
            canvas.Clear(SKColors.White);
            // Scaling first lets everything after it, including the rotation centre, use
            // millimetres.
            canvas.Scale((float)MmToPoints(1));  // tọa độ trang = mm
            if (LayoutPlotService.UpsideDown(doc))
                canvas.RotateDegrees(180, (float)(pageW / 2), (float)(pageH / 2));  // hướng vẽ 180° của tờ
            using var sink = new SkiaPlotSink(canvas, options);
            LayoutPlotService.ComposeLayout(sink, doc, name, pageW, pageH);
        }
        finally
        {
            // EndPage runs even if composing throws, so the document is not left with an open
            // page.
            pdf.EndPage();
        }
    }

    private static void WritePage(
        SKDocument pdf,
        PlotPagePlan plan,
        ProjectDocument doc,
        DraftingSettings? settings,
        SkiaPlotOptions? options)
    {
        var canvas = pdf.BeginPage((float)plan.PagePointsWidth, (float)plan.PagePointsHeight);
        try
        {
            canvas.Clear(SKColors.White);
            canvas.Scale((float)plan.PointsPerPageUnit);
            // Trang model cũng theo hướng vẽ 180° của thiết lập tờ, thống nhất với Layout.
            if (plan.Page is { UpsideDown: true })
                canvas.RotateDegrees(180, (float)(plan.PageW / 2), (float)(plan.PageH / 2));
            using var sink = new SkiaPlotSink(canvas, options);
            PlotService.ComposePage(sink, doc, plan, settings);
        }
        finally
        {
            pdf.EndPage();
        }
    }

    public static double MmToPoints(double mm) => mm * 72.0 / 25.4;

    public static double PointsToMm(double points) => points * 25.4 / 72.0;

    private static SKDocumentPdfMetadata Metadata(ProjectDocument doc) => new()
    {
        Title = doc.Name,
        Creator = "ZalleTia",
        Producer = "ZalleTia " + doc.Version,
    };

    private static FileStream CreateFile(string pdfPath)
    {
        // GetDirectoryName returns empty or null for a bare file name, in which case there is no
        // folder to create.
        var folder = Path.GetDirectoryName(pdfPath);
        if (!string.IsNullOrEmpty(folder))
            Directory.CreateDirectory(folder);
        return File.Create(pdfPath);
    }

    private static void UnderInvariantCulture(Action action)
    {
        var old = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        try { action(); }
        finally { CultureInfo.CurrentCulture = old; }
    }
}
