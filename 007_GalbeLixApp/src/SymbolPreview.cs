/*
 * Builds 64×64 vector preview images of palette symbols from the stroke lists that SymbolGlyph
 * supplies, cached under SymbolGlyph's key behind one lock. ForTool builds synchronously and holds
 * the lock only for the lookup and the store, so two callers can both build the same key and the
 * later store wins. ForToolAsync returns a cached image, or else a shared placeholder, and queues
 * a background build. That build waits until MoCongDocNen has been called, runs at most two at a
 * time, and hands its result to the UI dispatcher. Every brush, pen and image is frozen, so images
 * made on worker threads can be used on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Threading;
using GalbeLix.Aec.Catalog;

namespace GalbeLix.App;

/// <summary>
/// Ảnh xem trước ký hiệu cho bảng công cụ.
/// </summary>
internal static class SymbolPreview
{
    private static readonly Dictionary<string, ImageSource?> Cache =
        new(StringComparer.OrdinalIgnoreCase);

    private static readonly object Gate = new();

    /// <summary>Cho phép các lần dựng ảnh chạy nền bắt đầu.</summary>
    public static void MoCongDocNen() => CongDocNen.TrySetResult();

    public static ImageSource? ForTool(PaletteToolDto tool, ArchitectureCatalog catalog)
    {
        var key = SymbolGlyph.PreviewCacheKey(tool.Tag, catalog);
        lock (Gate)
        {
            if (Cache.TryGetValue(key, out var cũ)) return cũ;
        }
        var anh = ToImage(SymbolGlyph.PolylinesForTag(tool.Tag, catalog));
        lock (Gate)
        {
            Cache[key] = anh;
        }
        return anh;
    }

    /// <summary>
    /// Như <see cref="ForTool"/> nhưng dựng ảnh ở luồng nền; trong lúc chờ trả về ảnh giữ chỗ,
    /// xong thì gọi <paramref name="khiXong"/> trên luồng giao diện nếu vẫn còn hiệu lực.
    /// </summary>
    public static ImageSource? ForToolAsync(
        PaletteToolDto tool, ArchitectureCatalog catalog,
        Func<bool> conHieuLuc, Action<ImageSource?> khiXong)
    {
        var key = SymbolGlyph.PreviewCacheKey(tool.Tag, catalog);
        lock (Gate)
        {
            if (Cache.TryGetValue(key, out var cũ)) return cũ;
        }
        var dispatcher = Application.Current?.Dispatcher;
        // Without an application dispatcher there is nowhere to post the result, so the image is
        // built on the calling thread instead.
        if (dispatcher == null) return ForTool(tool, catalog);

        _ = Task.Run(async () =>
        {
            // Queued builds stay parked until MoCongDocNen is called; because it uses
            // TrySetResult, later calls do nothing. RunContinuationsAsynchronously keeps these
            // continuations from running inline on the thread that opens the gate.
            await CongDocNen.Task.ConfigureAwait(false);
            await Cong.WaitAsync().ConfigureAwait(false);
            try
            {
                // Validity is checked before the work and again on the UI thread, since the caller
                // may have gone stale while the image was being built.
                if (!conHieuLuc()) return;
                var img = ForTool(tool, catalog);
                await dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)(() =>
                {
                    if (conHieuLuc()) khiXong(img);
                }));
            }
            catch (Exception)
            {
            }
            finally
            {
                // Released on every path, including the early return, so the two slots are not
                // lost.
                Cong.Release();
            }
        });
        return GiuCho();
    }

    private static readonly SemaphoreSlim Cong = new(2, 2);

    private static readonly TaskCompletionSource CongDocNen =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    private static ImageSource? _giuCho;

    /// <summary>Ảnh giữ chỗ: khung nét đứt trên nền trong suốt.</summary>
    private static ImageSource GiuCho()
    {
        // The placeholder is built on first use and reused after that.
        if (_giuCho != null) return _giuCho;
        var trong = new SolidColorBrush(Color.FromArgb(80, 230, 230, 230));
        trong.Freeze();
        var khung = new Pen(trong, 1) { DashStyle = DashStyles.Dash };
        khung.Freeze();
        // The dashed frame is inset by this margin on each side, so 64 − 2 × 11.52 gives a
        // 40.96-unit square.
        const double bo = 11.52;
        var nhom = new DrawingGroup();
        // This transparent 64×64 rectangle fixes the image bounds, so the placeholder matches the
        // size of real previews.
        nhom.Children.Add(new GeometryDrawing(Brushes.Transparent,
            null, new RectangleGeometry(new Rect(0, 0, 64, 64))));
        nhom.Children.Add(new GeometryDrawing(null, khung,
            new RectangleGeometry(new Rect(bo, bo, 64 - 2 * bo, 64 - 2 * bo))));
        nhom.Freeze();
        var a = new DrawingImage(nhom);
        a.Freeze();
        _giuCho = a;
        return a;
    }
    private static ImageSource ToImage(IReadOnlyList<SymbolGlyph.Stroke> strokes)
    {
        var nhom = new DrawingGroup();

        var but = new SolidColorBrush(Color.FromRgb(230, 230, 230));
        if (but.CanFreeze) but.Freeze();
        var pen = new Pen(but, 1.35)
        {
            StartLineCap = PenLineCap.Round,
            EndLineCap = PenLineCap.Round,
            LineJoin = PenLineJoin.Round,
        };
        if (pen.CanFreeze) pen.Freeze();

        foreach (var stroke in strokes)
        {
            // Strokes with fewer than two points cannot form a segment and are dropped.
            if (stroke.Points.Count < 2) continue;
            var hinh = new PathFigure
            {

                StartPoint = new Point(stroke.Points[0].X, stroke.Points[0].Y),
                IsClosed = stroke.Closed,
                IsFilled = false,
            };
            var noiTiep = new PointCollection(stroke.Points.Count - 1);
            for (int i = 1; i < stroke.Points.Count; i++)
                noiTiep.Add(new Point(stroke.Points[i].X, stroke.Points[i].Y));
            hinh.Segments.Add(new PolyLineSegment(noiTiep, isStroked: true));
            var geom = new PathGeometry();
            geom.Figures.Add(hinh);
            if (geom.CanFreeze) geom.Freeze();
            nhom.Children.Add(new GeometryDrawing(null, pen, geom));
        }
        // Inserted at index 0 so the transparent box lies beneath the strokes while still
        // stretching the drawing bounds to at least 0–64 on each axis.
        nhom.Children.Insert(0, new GeometryDrawing(Brushes.Transparent, null,
            new RectangleGeometry(new Rect(0, 0, 64, 64))));
        if (nhom.CanFreeze) nhom.Freeze();
        var anh = new DrawingImage(nhom);
        if (anh.CanFreeze) anh.Freeze();
        return anh;
    }
}
