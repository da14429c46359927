/*
 * Turns a project document into printable sheets. Each path draws into a DrawingVisual through a
 * WpfPlotSink, under a scale transform that maps the drawing units to WPF DIPs. DungCacTo picks
 * the path from PhamViIn, and GoiThanhTaiLieu wraps the resulting ToInRa list into a FixedDocument
 * with one FixedPage per sheet. The level-by-level path changes the document's active level and
 * its ExportWarnings while it runs. It restores the level and rebuilds the warnings in a finally
 * block.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.IO.Pdf;

namespace GalbeLix.App
{
    /// <summary>
    /// Builds WPF print artifacts without involving the print dialog.
    ///
    /// Units: the pipeline draws in PDF points; WPF DIPs equal points × 96/72.
    /// </summary>
    public static class PrintSheetBuilder
    {
        /// <summary>
        /// Example: 72 points × 96/72 = 96 DIPs, so one point is about 1.333 DIP.
        /// </summary>
        public const double DipPerPoint = 96.0 / 72.0;

        public static double PointsToDip(double pt) => pt * DipPerPoint;
        public static double DipToPoints(double dip) => dip / DipPerPoint;

        /// <summary>
        /// MoiTang gives one sheet per level and TheoTo one per layout; any other value gives a
        /// single sheet with a null sheet number. The TheoTo path does not use settings, margin or
        /// plotDate.
        /// </summary>
        public static IReadOnlyList<ToInRa> DungCacTo(
            ProjectDocument doc, PhamViIn phamVi,
            DraftingSettings settings = null, double margin = 500,
            System.DateTime? plotDate = null, WpfPlotOptions options = null)
        {
            switch (phamVi)
            {
                case PhamViIn.MoiTang:
                    return DungMoiTang(doc, settings, margin, plotDate, options);

                case PhamViIn.TheoTo:
                    return DungTheoTo(doc, options);

                default:
                    return new[] { DungMotTang(doc, settings, margin, null, plotDate, options) };
            }
        }

        private static ToInRa DungMotTang(ProjectDocument doc, DraftingSettings settings,
                                          double margin, string soTo, System.DateTime? plotDate,
                                          WpfPlotOptions options)
        {
            var plan = GalbeLix.IO.Pdf.PlotPagePlan.ForPaper(doc, margin, soTo, plotDate);
            var visual = new DrawingVisual();
            using (var dc = visual.RenderOpen())
            {
                // One uniform scale covers both conversions, page units to points and points to
                // DIPs. For example, 0.5 points per unit becomes 0.5 × 1.333 ≈ 0.667 DIP per unit.
                // The matching Pop must run before the context is disposed.
                dc.PushTransform(new ScaleTransform(
                    plan.PointsPerPageUnit * DipPerPoint,
                    plan.PointsPerPageUnit * DipPerPoint));
                var sink = new WpfPlotSink(dc, options);
                PlotService.ComposePage(sink, doc, plan, settings);
                dc.Pop();
            }
            // Page size stays in points here; GoiThanhTaiLieu converts it to DIPs.
            return new ToInRa(plan.Sheet, visual, plan.PagePointsWidth, plan.PagePointsHeight);
        }

        private static IReadOnlyList<ToInRa> DungMoiTang(ProjectDocument doc, DraftingSettings settings,
                                                         double margin, System.DateTime? plotDate,
                                                         WpfPlotOptions options)
        {
            var result = new List<ToInRa>();
            // The active level is saved so it can be restored even if drawing a level throws.
            var doclap = doc.ActiveLevelId;
            var canhBaoGop = new List<string>();
            try
            {
                for (var i = 0; i < doc.Levels.Count; i++)
                {
                    doc.SetActiveLevel(doc.Levels[i].Id);
                    // Sheet numbers are 1-based and zero-padded to three digits: index 0 gives
                    // A-001, and index 11 gives A-012.
                    var soTo = $"A-{i + 1:000}";
                    result.Add(DungMotTang(doc, settings, margin, soTo, plotDate, options));
                    // Warnings are copied after each level so the merged set below holds entries
                    // from every level drawn.
                    canhBaoGop.AddRange(doc.ExportWarnings);
                }
            }
            finally
            {
                doc.SetActiveLevel(doclap);
                // cảnh báo theo tầng gộp lại thành một bộ, không lặp
                doc.ExportWarnings.Clear();
                foreach (var cb in canhBaoGop.Distinct()) doc.ExportWarnings.Add(cb);
            }
            return result;
        }

        public static IReadOnlyList<ToInRa> DungTheoKhung(ProjectDocument doc, IReadOnlyList<TrangKhung> cacTrang,
                                                          TuyChonInNhieuKhung tc,
                                                          DraftingSettings settings = null,
                                                          WpfPlotOptions options = null)
        {
            var ketQua = new List<ToInRa>();
            // ketQua is filled only inside the callback, so it holds only pages drawn during the
            // ChayVoiBangNet call.
            GalbeLix.IO.Pdf.InNhieuKhungService.ChayVoiBangNet(doc, tc, () =>
            {
                // One filter instance is shared by every page in the loop.
                var boLoc = new GalbeLix.IO.Pdf.BoLocTheoKhung(doc);
                foreach (var trang in cacTrang)
                {
                    var visual = new System.Windows.Media.DrawingVisual();
                    using (var dc = visual.RenderOpen())
                    {
                        dc.PushTransform(new System.Windows.Media.ScaleTransform(
                            trang.PointsPerPageUnit * DipPerPoint,
                            trang.PointsPerPageUnit * DipPerPoint));
                        var sink = new WpfPlotSink(dc, options);
                        GalbeLix.IO.Pdf.InNhieuKhungService.DungTrang(sink, doc, trang, settings, boLoc);
                        dc.Pop();
                    }
                    var soTo = trang.Khung.SoTo;
                    // Example: SoThuTu 3 with SoTo "B-02" gives "3. B-02". A null or empty SoTo
                    // falls back to Khung.Nguon after the same "3. " prefix.
                    var nhan = soTo != null && soTo.Length > 0
                        ? $"{trang.SoThuTu}. {soTo}"
                        : $"{trang.SoThuTu}. {trang.Khung.Nguon}";
                    ketQua.Add(new ToInRa(nhan, visual, trang.PagePointsWidth, trang.PagePointsHeight));
                }
            });
            return ketQua;
        }

        private static IReadOnlyList<ToInRa> DungTheoTo(ProjectDocument doc, WpfPlotOptions options)
        {
            var ketQua = new List<ToInRa>();
            LayoutPlotService.ForEachLayout(doc, ten =>
            {
                // Layouts work in millimetres, and the paper size is resolved again for each
                // layout.
                var (rong, cao) = LayoutPlotService.ResolvePaperMm(doc);
                var visual = new DrawingVisual();
                using (var dc = visual.RenderOpen())
                {
                    // A scale of 96/25.4 ≈ 3.78 DIP per millimetre maps layout millimetres to
                    // DIPs. The page size is then stored in points through MmToPoints.
                    dc.PushTransform(new ScaleTransform(
                        96.0 / 25.4, 96.0 / 25.4));
                    var sink = new WpfPlotSink(dc, options);
                    LayoutPlotService.ComposeLayout(sink, doc, ten, rong, cao);
                    dc.Pop();
                }
                ketQua.Add(new ToInRa(ten, visual,
                    PdfPlotService.MmToPoints(rong), PdfPlotService.MmToPoints(cao)));
            });
            return ketQua;
        }

        /// <summary>
        /// Gói nhiều trang thành một <see cref="FixedDocument"/> để
        /// <see cref="DocumentPaginator"/> đưa cho driver in, khớp trang theo trang.
        /// Mỗi trang mang khổ riêng của chính nó.
        /// </summary>
        public static FixedDocument GoiThanhTaiLieu(IReadOnlyList<ToInRa> cacTo)
        {
            var doc = new FixedDocument();
            // An empty list yields a document with no pages, and the paginator size is left unset.
            if (cacTo.Count == 0) return doc;

            // The paginator size comes from the first sheet only, while each FixedPage carries its
            // own size. For example, 595 × 842 pt becomes about 793 × 1123 DIP.
            doc.DocumentPaginator.PageSize = new Size(
                PointsToDip(cacTo[0].RongPt), PointsToDip(cacTo[0].CaoPt));

            foreach (var to in cacTo)
            {
                var page = new FixedPage
                {
                    Width = PointsToDip(to.RongPt),
                    Height = PointsToDip(to.CaoPt),
                    Background = Brushes.White,
                };
                // FixedPage children must be UIElements, so the bare visual is wrapped first.
                page.Children.Add(new KhungHinhTo(to.Hinh));
                doc.Pages.Add(new PageContent { Child = page });
            }
            return doc;
        }
    }

    /// <summary>Bọc <see cref="Visual"/> thành <see cref="UIElement"/> để ăn vào trang in.</summary>
    internal sealed class KhungHinhTo : FrameworkElement
    {
        private readonly Visual _hinh;
        /// <summary>
        /// AddVisualChild makes this element the visual parent; together with the two overrides
        /// below, this lets rendering reach the drawing.
        /// </summary>
        public KhungHinhTo(Visual hinh) { AddVisualChild(_hinh = hinh); }
        /// <summary>
        /// There is exactly one child, and GetVisualChild returns it whatever index is passed.
        /// </summary>
        protected override int VisualChildrenCount => 1;
        protected override Visual GetVisualChild(int index) => _hinh;
    }
}
