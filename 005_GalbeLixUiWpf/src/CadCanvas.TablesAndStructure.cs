/*
 * Draws multi-lines, tables, PDF and raster underlays, dimension-inspect frames, arcs, axis grids,
 * slabs, foundations, ceilings, ramps and rebar onto a SkiaSharp canvas. Each entity or helper
 * supplies world-space segments, points or layouts. This code only styles them and projects them
 * with Camera.WorldToScreen. Most strokes go through DrawSeg, and polylines go through
 * DrawPolylinePath or VeDuongGapKhuc. VeDuongGapKhuc keeps one SKPath in a field that is shared
 * between calls. Paints derived from the caller's paint are created per call and disposed at scope
 * end. DrawAxisGrid alone changes the caller's paint, and it restores the PathEffect it swapped.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Text;

namespace GalbeLix.Ui.Wpf;

public sealed partial class CadCanvas : SKElement
{
    /// <summary>
    /// Draws nothing when the multi-line cannot produce both offset polylines. Otherwise both sides
    /// are stroked as open paths with the caller's paint.
    /// </summary>
    private void DrawMline(SKCanvas canvas, CadMline mline, int w, int h, SKPaint paint)
    {
        if (!mline.TryGetOffsetPolylines(out var leftV, out var rightV)) return;
        DrawPolylinePath(canvas, leftV, w, h, paint);
        DrawPolylinePath(canvas, rightV, w, h, paint);
    }

    private void DrawTable(SKCanvas canvas, CadTable table, int w, int h, SKPaint paint)
    {
        // A table with no rows or no columns is skipped before any layout work is done.
        if (table.Rows < 1 || table.Cols < 1) return;
        // The layout returns cell fills, grid lines and texts in world coordinates, resolved
        // against the document's table styles.
        var layout = TableLayout.Build(table, Document.TableStyles);
        bool sel = table.IsSelected;
        // The caller's alpha is kept so that per-cell colours keep the same transparency as the
        // rest of the table.
        byte alpha = paint.Color.Alpha;
        // Fills are drawn first so that grid lines and text paint over them.
        if (layout.Fills.Count > 0)
        {
            using var fillPaint = new SKPaint { Style = SKPaintStyle.Fill, IsAntialias = false };
            foreach (var f in layout.Fills)
            {
                // The rectangle is normalised with Min and Abs because corners can project in any
                // order. Corners at (100,300) and (200,250) give a rect at (100,250) of size
                // 100×50.
                var a = Camera.WorldToScreen(f.TopLeft, w, h);
                var b = Camera.WorldToScreen(f.BottomRight, w, h);
                var fc = ColorFromIndex(f.ColorIndex, false);
                fillPaint.Color = new SKColor(fc.Red, fc.Green, fc.Blue, alpha);
                canvas.DrawRect(SKRect.Create(
                    (float)Math.Min(a.sx, b.sx), (float)Math.Min(a.sy, b.sy),
                    (float)Math.Abs(b.sx - a.sx), (float)Math.Abs(b.sy - a.sy)), fillPaint);
            }
        }

        foreach (var ln in layout.Lines)
        {
            // A selected table draws every line with the incoming paint. Colour indices 0 and 256
            // also fall back to it.
            bool useColor = !sel && ln.ColorIndex != 0 && ln.ColorIndex != 256;
            // Line weight applies only when Settings.Lineweight is on and the weight is positive.
            bool useWeight = !sel && Settings.Lineweight && ln.LineWeightMm > 0;
            // With neither override, the line is drawn with the caller's paint and no paint is
            // allocated.
            if (!useColor && !useWeight)
            {
                DrawSeg(canvas, ln.A, ln.B, w, h, paint);
                continue;
            }
            // Weighted width is the weight in mm divided by _mmGiayMoiPx, or by Camera.Scale when
            // that is null, clamped to 1–12 px. With a divisor of 0.1, 0.5 mm gives 5 px, while
            // 0.05 mm gives 0.5 and is raised to 1. The 1e-9 floor prevents division by zero.
            using var p = new SKPaint
            {
                Style = SKPaintStyle.Stroke,
                IsAntialias = paint.IsAntialias,
                PathEffect = paint.PathEffect,
                StrokeWidth = useWeight
                    ? (float)Math.Clamp(ln.LineWeightMm
                        / Math.Max(_mmGiayMoiPx ?? Camera.Scale, 1e-9), 1, 12)
                    : paint.StrokeWidth,
                Color = paint.Color
            };
            if (useColor)
            {
                var c = ColorFromIndex(ln.ColorIndex, false);
                p.Color = new SKColor(c.Red, c.Green, c.Blue, alpha);
            }
            DrawSeg(canvas, ln.A, ln.B, w, h, p);
        }

        foreach (var tx in layout.Texts)
        {
            // Texts follow the same fallback rule as lines: a selected table or colour index 0 or
            // 256 uses the incoming paint.
            if (sel || tx.ColorIndex == 0 || tx.ColorIndex == 256)
                DrawText(canvas, tx.Position, tx.Content, tx.HeightMm, w, h, paint,
                    tx.Justify, tx.RotationDeg);
            else
            {
                var c = ColorFromIndex(tx.ColorIndex, false);
                // This paint carries only the colour; every other text setting comes from
                // DrawText.
                using var p = new SKPaint { Color = new SKColor(c.Red, c.Green, c.Blue, alpha) };
                DrawText(canvas, tx.Position, tx.Content, tx.HeightMm, w, h, p,
                    tx.Justify, tx.RotationDeg);
            }
        }
    }

    private void DrawPolylinePath(
        SKCanvas canvas,
        System.Collections.Generic.IReadOnlyList<Vec2> verts,
        int w,
        int h,
        SKPaint paint)
    {
        // Fewer than two vertices cannot form a segment, so nothing is drawn.
        if (verts.Count < 2)
            return;
        // All vertices go into one path, so Skia strokes the joins as a single polyline rather
        // than as separate lines.
        using var path = new SKPath();
        var p0 = Camera.WorldToScreen(verts[0], w, h);
        path.MoveTo((float)p0.sx, (float)p0.sy);
        for (int i = 1; i < verts.Count; i++)
        {
            var p = Camera.WorldToScreen(verts[i], w, h);
            path.LineTo((float)p.sx, (float)p.sy);
        }
        canvas.DrawPath(path, paint);
    }

    /// <summary>Underlay PDF đã thu khung vẽ trong ClipBox (mm thế giới).</summary>
    private void DrawClippedUnderlayFrame(
        SKCanvas canvas,
        SKPaint paint,
        int w,
        int h,
        Vec2 insertion,
        double frameW,
        double frameH,
        bool hasClip,
        Vec2? clipMin,
        Vec2? clipMax,
        string label,
        int brightness = 50,
        int contrast = 50,
        int fade = 0,
        bool showFrame = true,
        bool daVeAnh = false)
    {
        // The colour is derived from the paint colour adjusted by brightness, contrast and fade. A
        // fully transparent result draws nothing, not even the ghost frame.
        var app = UnderlayAdjust.Apply(
            paint.Color.Red, paint.Color.Green, paint.Color.Blue, paint.Color.Alpha,
            brightness, contrast, fade);
        if (app.A == 0)
            return;

        var strokeColor = new SKColor(app.R, app.G, app.B, app.A);
        using var border = new SKPaint
        {
            Color = strokeColor,
            StrokeWidth = paint.StrokeWidth,
            Style = SKPaintStyle.Stroke,
            IsAntialias = paint.IsAntialias
        };

        if (hasClip && showFrame)
        {
            // Ghost alpha scales the adjusted alpha into 0–90: alpha 255 gives 90, and 128 gives
            // 128·90/255 = 45.
            byte ghostA = (byte)Math.Clamp(app.A * 90 / 255, 0, 90);
            using var ghost = new SKPaint
            {
                Color = new SKColor(app.R, app.G, app.B, ghostA),
                StrokeWidth = 1f,
                Style = SKPaintStyle.Stroke,
                PathEffect = SKPathEffect.CreateDash(new float[] { 6f, 4f }, 0f),
                IsAntialias = true
            };
            // The ghost is the full, unclipped frame from the insertion point, drawn dashed so the
            // extent outside the clip stays visible.
            var g0 = insertion;
            var g1 = insertion + new Vec2(frameW, 0);
            var g2 = insertion + new Vec2(frameW, frameH);
            var g3 = insertion + new Vec2(0, frameH);
            DrawSeg(canvas, g0, g1, w, h, ghost);
            DrawSeg(canvas, g1, g2, w, h, ghost);
            DrawSeg(canvas, g2, g3, w, h, ghost);
            DrawSeg(canvas, g3, g0, w, h, ghost);
        }

        // The visible frame is the clipped rectangle from c0 to c1. When none of it is visible,
        // only the ghost remains.
        if (!RectClip.TryVisibleFrame(insertion, frameW, frameH, clipMin, clipMax, out var c0, out var c1))
            return;

        // The corners are ordered around the rectangle so that the fill path and the border follow
        // the same loop.
        var v0 = c0;
        var v1 = new Vec2(c1.X, c0.Y);
        var v2 = c1;
        var v3 = new Vec2(c0.X, c1.Y);

        byte fillA = UnderlayAdjust.FillAlpha(app.A);
        // The fill is skipped when the image has already been drawn (daVeAnh), so the raster is
        // not covered.
        if (fillA > 0 && !daVeAnh)
        {
            using var fill = new SKPaint
            {
                Color = new SKColor(app.R, app.G, app.B, fillA),
                Style = SKPaintStyle.Fill,
                IsAntialias = true
            };
            using var path = new SKPath();
            var p0 = Camera.WorldToScreen(v0, w, h);
            path.MoveTo((float)p0.sx, (float)p0.sy);
            foreach (var v in new[] { v1, v2, v3 })
            {
                var p = Camera.WorldToScreen(v, w, h);
                path.LineTo((float)p.sx, (float)p.sy);
            }
            path.Close();
            canvas.DrawPath(path, fill);
        }

        // The border is drawn whether or not the image was drawn.
        if (showFrame)
        {
            DrawSeg(canvas, v0, v1, w, h, border);
            DrawSeg(canvas, v1, v2, w, h, border);
            DrawSeg(canvas, v2, v3, w, h, border);
            DrawSeg(canvas, v3, v0, w, h, border);
        }

        // The centred label is drawn only when no image was drawn.
        if (daVeAnh)
            return;

        var labelAt = new Vec2((c0.X + c1.X) * 0.5, (c0.Y + c1.Y) * 0.5);
        DrawText(canvas, labelAt, label, AnnotateTextHeightMm, w, h, border);
    }

    /// <summary>Underlay dạng ảnh: bitmap đã giải mã, cùng khung ClipBox
    /// với nét PDF. False ⇒ rơi về <see cref="DrawClippedUnderlayFrame"/>.</summary>
    private bool VeAnhRaster(SKCanvas canvas, CadImageReference img, int w, int h)
    {
        // False tells the caller to fall back to the frame drawing. True means the image is
        // handled, even when nothing is painted.
        if (!AnhRasterHienThi.TryVung(img, out var vung))
            return false;
        var nguon = GalbeLix.IO.Pdf.AnhRasterBoNho.Lay(img.ResolvedPath(Document.FilePath));
        // A null bitmap source also sends the caller to the fallback.
        if (nguon == null)
            return false;
        double doduc = AnhRasterHienThi.DoDuc(img.Fade);
        // Zero opacity still returns true, so no fallback frame appears for a fully faded image.
        if (doduc <= 0)
            return true;
        var s0 = Camera.WorldToScreen(vung.Min, w, h);
        var s1 = Camera.WorldToScreen(vung.Max, w, h);
        var dich = new SKRect(
            (float)Math.Min(s0.sx, s1.sx), (float)Math.Min(s0.sy, s1.sy),
            (float)Math.Max(s0.sx, s1.sx), (float)Math.Max(s0.sy, s1.sy));
        // Culls a target rectangle that lies entirely outside the 0..w by 0..h viewport.
        if (dich.Right < 0 || dich.Bottom < 0 || dich.Left > w || dich.Top > h)
            return true;
        // The U/V range selects the clipped part of the source, so only that part maps into the
        // target rectangle.
        GalbeLix.IO.Pdf.AnhRasterBoNho.Ve(
            canvas, nguon, vung.U0, vung.V0, vung.U1, vung.V1, dich, doduc,
            img.Brightness, img.Contrast);
        return true;
    }

    /// <summary>Khung chú thích định vị dim inspect — DimInspectGeometry thuần C#.</summary>
    private void DrawInspectFrame(SKCanvas canvas, Vec2 textAt, string text, double textHeightMm,
        int w, int h, SKPaint paint)
    {
        // Corners come from DimInspectGeometry. The frame is stroked at least 1.2 px wide whatever
        // the caller's width.
        var (tl, br) = DimInspectGeometry.TextFrame(textAt, text, textHeightMm);

        using var frame = new SKPaint { Color = paint.Color, StrokeWidth = Math.Max(paint.StrokeWidth, 1.2f),
            Style = SKPaintStyle.Stroke, IsAntialias = true };
        DrawSeg(canvas, tl, new Vec2(br.X, tl.Y), w, h, frame);
        DrawSeg(canvas, new Vec2(br.X, tl.Y), br, w, h, frame);
        DrawSeg(canvas, br, new Vec2(tl.X, br.Y), w, h, frame);
        DrawSeg(canvas, new Vec2(tl.X, br.Y), tl, w, h, frame);
    }

    /// <summary>Nối danh sách điểm thành đường gấp khúc — path dùng lại.</summary>
    private void VeDuongGapKhuc(SKCanvas canvas, IReadOnlyList<Vec2> pts, bool dong,
        int w, int h, SKPaint paint)
    {
        if (pts.Count < 2)
            return;

        // Dùng lại path, không tạo mới mỗi lần vẽ — tránh GC churn.
        var path = _duongGapKhuc ??= new SKPath();
        // Reset is required because the cached path still holds the previous call's figure.
        path.Reset();
        var p0 = Camera.WorldToScreen(pts[0], w, h);
        path.MoveTo((float)p0.sx, (float)p0.sy);
        for (int i = 1; i < pts.Count; i++)
        {
            var p = Camera.WorldToScreen(pts[i], w, h);
            path.LineTo((float)p.sx, (float)p.sy);
        }
        // Closing adds the segment from the last point back to the first.
        if (dong)
            path.Close();
        canvas.DrawPath(path, paint);
    }

    /// <summary>Các điểm trải không quá 1 pixel theo cả X và Y — coi như 1 điểm.</summary>
    private bool NhoHonMotDiemAnh(System.Collections.Generic.IReadOnlyList<Vec2> pts)
    {
        // Tính MIN/MAX trực tiếp (không LINQ).
        double minX = double.MaxValue, minY = double.MaxValue;
        // With an empty list the extremes stay at MaxValue/MinValue, so the spans are negative and
        // the method returns true.
        double maxX = double.MinValue, maxY = double.MinValue;
        foreach (var p in pts)
        {
            if (p.X < minX) minX = p.X;
            if (p.X > maxX) maxX = p.X;
            if (p.Y < minY) minY = p.Y;
            if (p.Y > maxY) maxY = p.Y;
        }
        double scr = Camera.Scale;
        // Spans are compared with Camera.Scale, which is one pixel in world units. At Scale 0.5, a
        // spread of 0.3 × 0.4 returns true.
        return (maxX - minX) < scr && (maxY - minY) < scr;
    }

    /// <summary>Cung chia đoạn theo sai số dây cung trên màn hình; có nét đứt ⇒ luôn
    /// <c>SoDoanCungToiDa</c> đoạn vẽ rời.</summary>
    private void VeCungTheoCoManHinh(SKCanvas canvas, CadArc arc, int w, int h, SKPaint paint)
    {
        // A solid arc takes the segment count that meets the chord tolerance in pixels, converted
        // to world units by Scale and capped at SoDoanCungToiDa. A dashed arc always takes the
        // cap.
        int n = (paint.PathEffect == null)
            ? arc.SoDoanChoSaiSo(SaiSoDayCungPx * Camera.Scale, SoDoanCungToiDa)
            : SoDoanCungToiDa;
        // Counts that reach the cap, which includes every dashed arc, are drawn segment by segment
        // with DrawSeg. Smaller counts use the shared path.
        if (n >= SoDoanCungToiDa)
        {
            var pts32 = arc.SamplePoints(SoDoanCungToiDa);
            for (int i = 0; i < pts32.Count - 1; i++)
                DrawSeg(canvas, pts32[i], pts32[i + 1], w, h, paint);
            return;
        }
        VeDuongGapKhuc(canvas, arc.SamplePoints(n), false, w, h, paint);
    }

    private void DrawSeg(SKCanvas canvas, Vec2 a, Vec2 b, int w, int h, SKPaint paint)
    {
        // Both endpoints are projected with the same viewport size, so the line lands in screen
        // pixels.
        var p1 = Camera.WorldToScreen(a, w, h);
        var p2 = Camera.WorldToScreen(b, w, h);
        canvas.DrawLine((float)p1.sx, (float)p1.sy, (float)p2.sx, (float)p2.sy, paint);
    }

    private void DrawAxisGrid(SKCanvas canvas, AecAxisGrid grid, int w, int h, SKPaint paint)
    {
        // The dash cache is refreshed for this grid's dash scale before _dashCenter is read.
        EnsureDashCache(GalbeLix.Core.Drafting.LinetypeDisplay.DashScale(grid, Settings));
        // The caller's PathEffect is saved and restored after the axes, so later drawing with this
        // paint is unaffected.
        var dashNgay = paint.PathEffect;
        paint.PathEffect = _dashCenter; // nét trục (tâm) — nét gạch-chấm chuẩn
        foreach (var run in grid.Runs())
            DrawSeg(canvas, run.Start, run.End, w, h, paint);
        paint.PathEffect = dashNgay;

        // Bong bóng theo bán kính mm; quá nhỏ trên màn hình thì bỏ qua.
        float banKinhPx = (float)(grid.BubbleRadiusMm / Math.Max(Camera.Scale, 1e-9));
        if (banKinhPx < 1.5f)
            return;
        // The bubble paint has no path effect, so circles and labels are solid.
        using var bong = new SKPaint
        {
            Color = paint.Color,
            StrokeWidth = paint.StrokeWidth,
            Style = SKPaintStyle.Stroke,
            IsAntialias = true
        };
        // Text height is 0.45 of the bubble diameter; a 1000 mm bubble gets 450 mm text.
        double caoChu = grid.BubbleDiameterMm * 0.45; // ~ cỡ chữ bong bóng
        // Both ends of every run get a bubble carrying the same label.
        foreach (var run in grid.Runs())
        {
            DrawAxisBubble(canvas, run.BubbleStart, run.Label, banKinhPx, caoChu, w, h, bong);
            DrawAxisBubble(canvas, run.BubbleEnd, run.Label, banKinhPx, caoChu, w, h, bong);
        }
    }

    private void DrawAxisBubble(
        SKCanvas canvas, Vec2 tam, string nhan, float banKinhPx, double caoChu, int w, int h, SKPaint bong)
    {
        var c = Camera.WorldToScreen(tam, w, h);
        canvas.DrawCircle((float)c.sx, (float)c.sy, banKinhPx, bong);
        // The label anchor drops by 0.36 of the text height below the centre; 450 mm text sits 162
        // mm lower.
        var chuAt = new Vec2(tam.X, tam.Y - caoChu * 0.36);
        DrawText(canvas, chuAt, nhan, caoChu, w, h, bong, TextJustify.Center);
    }

    private void DrawSlab(SKCanvas canvas, AecSlab slab, int w, int h, SKPaint paint)
    {
        // The boundary is dashed at 45% alpha. Alpha 255 becomes 114, because 114.75 is truncated.
        if (slab.Boundary.Count >= 2)
        {
            using var outline = new SKPaint
            {
                Color = paint.Color.WithAlpha((byte)(paint.Color.Alpha * 0.45)),
                StrokeWidth = paint.StrokeWidth,
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                PathEffect = SKPathEffect.CreateDash(new float[] { 14, 6 }, 0)
            };
            foreach (var (a, b) in slab.GetBoundarySegments())
                DrawSeg(canvas, a, b, w, h, outline);
        }

        // Openings and their cross marks use the full caller paint.
        foreach (var (a, b) in slab.GetOpeningSegments())
            DrawSeg(canvas, a, b, w, h, paint);
        foreach (var (a, b) in slab.GetOpeningCrossMarks())
            DrawSeg(canvas, a, b, w, h, paint);

        // The label needs a non-null DropLabel and a boundary of at least three points.
        if (slab.DropLabel is { } drop && slab.Boundary.Count >= 3)
            DrawText(canvas, slab.Centroid, drop, AnnotateTextHeightMm, w, h, paint, TextJustify.Center);
    }

    /// <summary>
    /// Builds the same faded dashed stroke as DrawSlab's outline. Callers own the returned paint
    /// and must dispose it.
    /// </summary>
    private static SKPaint NetMep(SKPaint paint) => new()
    {
        Color = paint.Color.WithAlpha((byte)(paint.Color.Alpha * 0.45)),
        StrokeWidth = paint.StrokeWidth,
        IsAntialias = true,
        Style = SKPaintStyle.Stroke,
        PathEffect = SKPathEffect.CreateDash(new float[] { 14, 6 }, 0)
    };

    /// <summary>Vẽ móng: viền + dấu tâm nét gạch-chấm; nhãn kích thước⏎cao độ đáy
    /// tại trọng tâm.</summary>
    private void DrawFoundation(SKCanvas canvas, AecFoundation mong, int w, int h, SKPaint paint)
    {
        foreach (var (a, b) in mong.GetOutlineSegments())
            DrawSeg(canvas, a, b, w, h, paint);
        // The centre marks use a four-part dash pattern of 12, 4, 3, 4.
        using var center = new SKPaint
        {
            Color = paint.Color, StrokeWidth = paint.StrokeWidth, IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            PathEffect = SKPathEffect.CreateDash(new float[] { 12, 4, 3, 4 }, 0)
        };
        foreach (var (a, b) in mong.GetCenterMarks())
            DrawSeg(canvas, a, b, w, h, center);
        // The label has two lines, size then base level, and is drawn only when the path has
        // points.
        if (mong.Path.Count > 0)
            DrawText(canvas, mong.Centroid, mong.SizeLabel + "\n" + mong.BaseLevelLabel,
                AnnotateTextHeightMm, w, h, paint, TextJustify.Center);
    }

    /// <summary>Vẽ trần: biên nét đứt mờ + đường lỗ mở + nhãn tại trọng tâm —
    /// cùng mẫu DrawSlab.</summary>
    private void DrawCeiling(SKCanvas canvas, AecCeiling tran, int w, int h, SKPaint paint)
    {
        // The ceiling boundary is dashed and faded through NetMep, and that paint is disposed at
        // the end of the block.
        if (tran.Boundary.Count >= 2)
        {
            using var outline = NetMep(paint);
            foreach (var (a, b) in tran.GetBoundarySegments())
                DrawSeg(canvas, a, b, w, h, outline);
        }

        foreach (var (a, b) in tran.GetOpeningSegments())
            DrawSeg(canvas, a, b, w, h, paint);

        // The label is placed at the centroid only for a boundary of at least three points.
        if (tran.Boundary.Count >= 3)
            DrawText(canvas, tran.Centroid, tran.DropLabel, AnnotateTextHeightMm, w, h,
                paint, TextJustify.Center);
    }

    /// <summary>Vẽ dốc: biên + mũi tên chiều dốc + nhãn độ dốc tại điểm giữa.</summary>
    private void DrawRamp(SKCanvas canvas, AecRamp ram, int w, int h, SKPaint paint)
    {
        foreach (var (a, b) in ram.GetOutlineSegments())
            DrawSeg(canvas, a, b, w, h, paint);
        foreach (var (a, b) in ram.GetArrowLines())
            DrawSeg(canvas, a, b, w, h, paint);
        // A ramp whose start and end coincide gets no slope label.
        if (Vec2.Distance(ram.Start, ram.End) > 1e-9)
            DrawText(canvas, ram.Midpoint, ram.SlopeLabel, AnnotateTextHeightMm, w, h,
                paint, TextJustify.Center);
    }

    /// <summary>Tra tiết diện cấu kiện chủ của cốt thép từ document đang mở.</summary>
    private bool TryTietDienChu(AecReinforcement thep, out RebarHost.MemberShape hinh)
    {
        // An empty host id returns false at once. Otherwise the first active entity with that id,
        // or null, is passed to RebarHost.TryDescribe.
        hinh = default;
        if (thep.HostMemberId == Guid.Empty)
            return false;
        var chu = Document.ActiveEntities.FirstOrDefault(e => e.Id == thep.HostMemberId);
        return RebarHost.TryDescribe(chu, out hinh);
    }

    /// <summary>Đai của cùng cấu kiện chủ; null nếu thép không có chủ.</summary>
    private AecStirrup DaiCuaCauKien(Guid hostId) =>
        hostId == Guid.Empty
            ? null
            : Document.ActiveEntities.OfType<AecStirrup>().FirstOrDefault(d => d.HostMemberId == hostId);

    /// <summary>Vẽ cốt thép trong tiết diện cấu kiện chủ: đường bao + chấm thanh theo
    /// đường kính + nhãn phía dưới tiết diện (Marker.Y - depth/2 - 300 mm).</summary>
    private void DrawRebar(SKCanvas canvas, AecRebar thep, int w, int h, SKPaint paint)
    {
        if (!TryTietDienChu(thep, out var hinh))
            return;
        // The section holds only this bar, plus the first stirrup with the same host (or null).
        var geo = RebarSection.Build(hinh, new[] { thep }, DaiCuaCauKien(thep.HostMemberId), thep.Marker);
        foreach (var (a, b) in geo.Outline)
            DrawSeg(canvas, a, b, w, h, paint);
        using var dot = new SKPaint
        {
            Color = paint.Color, Style = SKPaintStyle.Fill, IsAntialias = true
        };
        foreach (var bar in geo.Bars)
        {
            var s = Camera.WorldToScreen(bar.Center, w, h);
            // Bán kính chấm theo đường kính thật, tối thiểu 0,5 px.
            float rPx = (float)(bar.DiameterMm / 2 / Math.Max(Camera.Scale, 1e-9));
            // Example: a 20 mm bar at Scale 2 gives a radius of 10/2 = 5 px.
            canvas.DrawCircle((float)s.sx, (float)s.sy, Math.Max(rPx, 0.5f), dot);
        }
        // The label sits 300 mm below the lower edge of the section. For depth 600 and marker Y
        // 1000, it is at Y 400.
        DrawText(canvas, new Vec2(thep.Marker.X, thep.Marker.Y - hinh.DepthMm / 2 - 300),
            thep.Label, AnnotateTextHeightMm, w, h, paint, TextJustify.Center);
    }
}
