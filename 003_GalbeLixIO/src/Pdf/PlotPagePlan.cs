/*
 * Works out where drawing content sits on a page and how page units map to PDF points. Create and
 * ForPaper both go through Build. Build resolves the plot area and pads it by the margin. It then
 * looks up a page layout, falling back to a scaled A3 landscape sheet only when paper is required.
 * From that it derives page size, padding, pen width and text scale, and the properties convert
 * these to PDF points.
 */
using System;
using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;

namespace GalbeLix.IO.Pdf;

/// <summary>
/// Precomputed page placement and paper setup for PDF output.
/// </summary>
public sealed record PlotPagePlan(
    double MinX, double MinY, double MaxX, double MaxY,
    double ContentW, double ContentH,
    PlotPageLayout? Page, double PageW, double PageH,
    double PadX, double PadY, double Pen,
    double TextFactor, string Sheet, string Date, PlotAreaResolution Scope
) {
    /// <summary>
    /// One sheet unit is 0.125 mm on paper; times the scale denominator it gives the pen width in
    /// drawing units.
    /// </summary>
    public const double SheetUnitMm = 0.125;
    public const string PaperlessPageSetupName = "Mặc định";

    public static PlotPagePlan Create(
        ProjectDocument doc, double margin, string? sheetNumber, DateTime? plotDate) =>
        Build(doc, margin, sheetNumber, plotDate, requirePaper: false);

    public static PlotPagePlan ForPaper(
        ProjectDocument doc, double margin = 500.0, string? sheetNumber = null, DateTime? plotDate = null) =>
        Build(doc, margin, sheetNumber, plotDate, requirePaper: true);

    static PlotPagePlan Build(
        ProjectDocument doc, double margin, string? sheetNumber, DateTime? plotDate, bool requirePaper) {
        var scope = PlotAreaGeometry.Resolve(doc);
        var (minX, minY, maxX, maxY, contentW, contentH) = ComputeBounds(scope, margin);
        var scopeRect = new PlotRect(new Vec2(minX, minY), new Vec2(maxX, maxY));
        var page = PlotPageGeometry.Resolve(doc, scopeRect) ?? (requirePaper ? FallbackPaper(contentW, contentH) : null);
        // With a layout and a usable scope, the real scope size replaces the 1000-unit floor
        // applied in ComputeBounds.
        if (page is not null && scopeRect.IsUsable) {
            contentW = scopeRect.Width;
            contentH = scopeRect.Height;
        }
        // Paper millimetres times the scale denominator give drawing units, e.g. 420 mm at 100
        // gives 42000.
        var pageW = page is { } p ? p.PageWidthMm * p.ScaleDenominator : contentW;
        var pageH = page is { } q ? q.PageHeightMm * q.ScaleDenominator : contentH;
        var pen = page is { } r ? r.ScaleDenominator * SheetUnitMm : 1.0;
        // Padding centres the content by default, e.g. page 42000 and content 30000 give padX
        // 6000.
        var padX = (pageW - contentW) / 2.0;
        var padY = (pageH - contentH) / 2.0;
        // An explicit offset replaces centring; padY becomes the leftover height minus the scaled
        // Y offset.
        if (page?.OffsetMm is { } pair) {
            padX = pair.X * page.ScaleDenominator;
            padY = pageH - contentH - pair.Y * page.ScaleDenominator;
        }
        // Output without a page layout draws text at 0.3 of its size.
        var textFactor = page is not null ? 1.0 : 0.3;
        return new PlotPagePlan(
            minX, minY, maxX, maxY, contentW, contentH,
            page, pageW, pageH, padX, padY, pen, textFactor,
            sheetNumber ?? DefaultSheetNumber(doc), (plotDate ?? DateTime.Now).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), scope);
    }

    /// <summary>
    /// Fallback A3 landscape frame, scaled so the content fits inside a 10 mm border.
    /// </summary>
    static PlotPageLayout FallbackPaper(double contentW, double contentH) {
        PlotPageGeometry.TryGetPaper("A3", out var paper);
        // Width and height are swapped to turn A3 landscape.
        var width = paper.HeightMm;
        var height = paper.WidthMm;
        var innerW = Math.Max(width - 20.0, 1.0);
        var innerH = Math.Max(height - 20.0, 1.0);
        // The larger ratio wins so both sides fit, e.g. content 80000 by 20000 in a 400 by 277
        // inner area gives 200.
        var scale = Math.Max(Math.Max(contentW, 1e-6) / innerW, Math.Max(contentH, 1e-6) / innerH);
        if (!double.IsFinite(scale) || scale <= 0.0) scale = 1.0;
        return new PlotPageLayout(
            PaperlessPageSetupName, paper.Name, true, width, height, scale,
            true, null, false);
    }

    static (double MinX, double MinY, double MaxX, double MaxY, double ContentW, double ContentH) ComputeBounds(
        PlotAreaResolution scope, double margin) {
        var rect = PlotAreaGeometry.AllowsMargin(scope.Applied) ? scope.Rect.Inflate(margin) : scope.Rect;
        // The floor of 1000 units keeps a tiny or empty area from giving a zero-sized page.
        var contentW = Math.Max(rect.Width, 1.0e3);
        var contentH = Math.Max(rect.Height, 1.0e3);
        return (rect.Min.X, rect.Min.Y, rect.Max.X, rect.Max.Y, contentW, contentH);
    }

    static string DefaultSheetNumber(ProjectDocument doc) {
        // The sheet number is the active level's 1-based position, e.g. index 2 gives A-003; with
        // no match it is A-001.
        var index = doc.Levels.FindIndex(l => l.Id == doc.ActiveLevelId);
        var sheetIndex = index >= 0 ? index + 1 : 1;
        return $"A-{sheetIndex:000}";
    }

    /// <summary>
    /// 72 / 25.4 turns millimetres into points, and dividing by the scale turns drawing units into
    /// points.
    /// </summary>
    public double PointsPerPageUnit => Page is { ScaleDenominator: > 0 } page
        ? 72.0 / 25.4 / page.ScaleDenominator
        : 72.0 / 25.4;

    /// <summary>
    /// Uses the paper millimetres when a layout exists, otherwise PageW is converted as if it were
    /// millimetres.
    /// </summary>
    public double PagePointsWidth => (Page?.PageWidthMm ?? PageW) * 72.0 / 25.4;
    public double PagePointsHeight => (Page?.PageHeightMm ?? PageH) * 72.0 / 25.4;
}
