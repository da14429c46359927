/*
 * Draws the canvas overlays for a pending selection (an open fence polyline or lasso, or a
 * rubber-band box) and the background grid. DrawGrid is the grid entry point: it may clip to the
 * drawing limits, then hands off to DrawGridCore. DrawGridCore gets step sizes from
 * Settings.TryGridPlan and works out the visible world range. It then picks one of three styles: a
 * dot grid, a pixel-snapped fast path when the camera has no orbit, or antialiased projected lines
 * followed by the axis lines. Colours come from the two grid-colour properties, and TronVoiNen
 * blends them against the background in the fast path.
 */
using GalbeLix.Core.Commands;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using Point = System.Windows.Point;

namespace GalbeLix.Ui.Wpf;

public sealed partial class CadCanvas : SKElement
{
    /// <summary>
    /// Returns without drawing when no gather kind is active or fewer than two points exist; the
    /// cursor is counted as a live last vertex when ConTroLaDinhTiep is set.
    /// </summary>
    private void DrawDayChonDangGom(SKCanvas canvas, int w, int h)
    {
        var eng = Commands;
        if (eng?.KieuDinhDangGom is not { } kieu) return;

        // Builds a new list, so appending the cursor never changes the engine's own point list.
        var pts = new List<Vec2>(eng.DiemHangRaoDangGom);
        if (eng.ConTroLaDinhTiep && _cursorWorld is { } cur)
            pts.Add(cur);
        // A single committed point with no cursor has no segment to draw.
        if (pts.Count < 2) return;

        // Every kind except HangRao is drawn as a lasso, and DaGiacBaoTron selects its window form.
        if (kieu != CommandEngine.KieuChonDinh.HangRao)
        {
            DrawLasso(canvas, pts, kieu == CommandEngine.KieuChonDinh.DaGiacBaoTron, w, h);
            return;
        }

        // The fence is an open polyline: the path is never closed, unlike the limits outline in
        // DrawGrid.
        using var paint = new SKPaint
        {
            Color = new SKColor(0, 200, 0),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1.5f,
            IsAntialias = true,
        };
        using var path = new SKPath();
        var (lx, ly) = Camera.WorldToScreen(pts[0], w, h);
        path.MoveTo((float)lx, (float)ly);
        for (var i = 1; i < pts.Count; i++)
        {
            var (sx, sy) = Camera.WorldToScreen(pts[i], w, h);
            path.LineTo((float)sx, (float)sy);
        }
        canvas.DrawPath(path, paint);
    }

    /// <summary>
    /// Draws only while the engine waits for the opposite corner: GocDauKhungEp is the first corner
    /// and the cursor is the second.
    /// </summary>
    private void DrawKhungEpDangCho(SKCanvas canvas, int w, int h)
    {
        if (Commands is not { ConTroLaGocDoiDienKhungEp: true, GocDauKhungEp: { } a, KieuKhungEpDangCho: { } kieu })
            return;

        if (_cursorWorld is not { } b) return;

        // CuaSo gets the blue solid style; every other kind gets the green dashed style.
        var window = kieu == CommandEngine.KieuKhungEp.CuaSo;
        DrawSelectionBox(canvas, a, b, window, w, h);
    }

    /// <summary>
    /// Fill is drawn before stroke, so the outline sits on top. Window style uses a blue fill with
    /// alpha 80 and a solid outline; the other style uses a green fill with alpha 60 and a dash of
    /// 6 on, 4 off.
    /// </summary>
    private void DrawSelectionBox(SKCanvas canvas, Vec2 a, Vec2 b, bool window, int w, int h)
    {
        using var fill = new SKPaint
        {
            Color = window ? new SKColor(0, 120, 215, 80) : new SKColor(0, 200, 0, 60),
            Style = SKPaintStyle.Fill,
        };
        using var stroke = new SKPaint
        {
            Color = window ? new SKColor(0, 120, 215) : new SKColor(0, 200, 0),
            Style = SKPaintStyle.Stroke,
            StrokeWidth = 1f,
            PathEffect = window ? null : SKPathEffect.CreateDash([6f, 4f], 0f),
        };

        var (x1, y1) = Camera.WorldToScreen(a, w, h);
        var (x2, y2) = Camera.WorldToScreen(b, w, h);
        // Min and Abs make the rectangle valid in whichever direction the box is dragged, e.g.
        // screen points (300,100) and (200,250) give x=200, y=100, width 100, height 150.
        var rect = SKRect.Create(
            (float)Math.Min(x1, x2),
            (float)Math.Min(y1, y2),
            (float)Math.Abs(x2 - x1),
            (float)Math.Abs(y2 - y1));
        canvas.DrawRect(rect, fill);
        canvas.DrawRect(rect, stroke);
    }

    private void DrawGrid(SKCanvas canvas, int w, int h)
    {
        if (!Settings.ShowGrid) return;

        if (!Settings.GridRestrictToLimits)
        {
            DrawGridCore(canvas, w, h);
            return;
        }

        // Builds the four corners of the world-space limits rectangle and projects each one, so
        // under an orbiting camera the clip becomes a general quadrilateral.
        var tl = LimitsCommand.GocDuoiTrai(Document);
        var tr = LimitsCommand.GocTrenPhai(Document);
        using var limitPath = new SKPath();
        var corners = new[]
        {
            tl,
            new Vec2(tr.X, tl.Y),
            tr,
            new Vec2(tl.X, tr.Y),
        };
        for (var c = 0; c < corners.Length; c++)
        {
            var (sx, sy) = Camera.WorldToScreen(corners[c], w, h);
            if (c == 0)
                limitPath.MoveTo((float)sx, (float)sy);
            else
                limitPath.LineTo((float)sx, (float)sy);
        }
        limitPath.Close();

        // Restore sits in finally, so the clip cannot leak into later drawing even if DrawGridCore
        // throws.
        canvas.Save();
        try
        {
            canvas.ClipPath(limitPath, SKClipOperation.Intersect, antialias: false);
            DrawGridCore(canvas, w, h);
        }
        finally
        {
            canvas.Restore();
        }
    }

    private void DrawGridCore(SKCanvas canvas, int w, int h)
    {
        // When TryGridPlan refuses for this scale, no grid is drawn at all.
        if (!Settings.TryGridPlan(
                Settings.GridUnitX,
                Settings.GridUnitY,
                Camera.Scale,
                out var ke))
            return;

        // Projects the two screen corners back to world space and takes min and max of each axis,
        // so the range is correct even when screen and world y run in opposite directions.
        var wmin = Camera.ScreenToWorld(0, 0, w, h);
        var wmax = Camera.ScreenToWorld(w, h, w, h);
        var minX = Math.Min(wmin.X, wmax.X);
        var maxX = Math.Max(wmin.X, wmax.X);
        var minY = Math.Min(wmin.Y, wmax.Y);
        var maxY = Math.Max(wmin.Y, wmax.Y);

        // Dot mode applies only when GridstyleLastRun is set and GridstyleCount is 0, and it needs
        // both directions enabled, otherwise nothing is drawn.
        var kietGridstyleNet = Settings.GridstyleLastRun && Settings.GridstyleCount == 0;
        if (kietGridstyleNet)
        {
            if (!ke.VeNetDoc || !ke.VeNetNgang)
                return;
        }

        var dx = ke.BuocX;
        var dy = ke.BuocY;

        // Snaps the start down to a multiple of the step so lines fall on world multiples, e.g.
        // minX = -7.3 and dx = 2 give Floor(-3.65) = -4, so x0 = -8.
        var x0 = Math.Floor(minX / dx) * dx;
        var y0 = Math.Floor(minY / dy) * dy;

        if (kietGridstyleNet)
        {
            // Uses the custom grid colour at alpha 144, or a gray default when GridRgb is null.
            using var dotPaint = new SKPaint
            {
                Color = Settings.GridRgb is { } rgb ? SkMau(rgb).WithAlpha(144) : new SKColor(72, 72, 76, 144),
                Style = SKPaintStyle.Fill,
                IsAntialias = false,
            };
            // Draws one 1.2-pixel square per intersection, so the number of rects is columns times
            // rows.
            for (var x = x0; x <= maxX; x += dx)
            {
                for (var y = y0; y <= maxY; y += dy)
                {
                    var (sx, sy) = Camera.WorldToScreen(new Vec2(x, y), w, h);
                    canvas.DrawRect((float)sx, (float)sy, 1.2f, 1.2f, dotPaint);
                }
            }

            return;
        }

        // With yaw and pitch both within 1e-12 of zero, the view is a plain top view and the
        // cheaper pixel-aligned path is used.
        if (Math.Abs(Camera.OrbitYawDeg) < 1e-12 && Math.Abs(Camera.OrbitPitchDeg) < 1e-12)
        {
            VeLuoiNhanh(canvas, w, h, ke, x0, y0, minX, maxX, minY, maxY);
            return;
        }

        using var minorPaint = new SKPaint
        {
            Color = MauLuoiPhu,
            StrokeWidth = MinorGridStrokeWidth,
            IsAntialias = true,
        };
        using var majorPaint = new SKPaint
        {
            Color = MauLuoiChinh,
            StrokeWidth = 1f,
            IsAntialias = true,
        };

        if (ke.VeNetDoc)
        {
            for (var x = x0; x <= maxX; x += dx)
            {
                var (sx, sy1) = Camera.WorldToScreen(new Vec2(x, minY), w, h);
                var (_, sy2) = Camera.WorldToScreen(new Vec2(x, maxY), w, h);
                // IsMajorGridLine decides, per world coordinate and step, which paint a line gets.
                var paint = Settings.IsMajorGridLine(x, dx) ? majorPaint : minorPaint;
                canvas.DrawLine((float)sx, (float)sy1, (float)sx, (float)sy2, paint);
            }
        }

        if (ke.VeNetNgang)
        {
            for (var y = y0; y <= maxY; y += dy)
            {
                var (sx1, sy) = Camera.WorldToScreen(new Vec2(minX, y), w, h);
                var (sx2, _) = Camera.WorldToScreen(new Vec2(maxX, y), w, h);
                var paint = Settings.IsMajorGridLine(y, dy) ? majorPaint : minorPaint;
                canvas.DrawLine((float)sx1, (float)sy, (float)sx2, (float)sy, paint);
            }
        }

        // The axes are drawn after the grid lines so they lie on top.
        DrawUcsGridAxes(canvas, w, h, minX, maxX, minY, maxY);
    }

    /// <summary>
    /// With a custom GridRgb, minor and major lines share one colour and differ only by stroke
    /// width, or by blend fraction in the fast path.
    /// </summary>
    private SKColor MauLuoiPhu
    {
        get
        {
            return Settings.GridRgb is { } g
                ? SkMau(g)
                : new SKColor(46, 53, 67);
        }
    }

    private SKColor MauLuoiChinh
    {
        get
        {
            return Settings.GridRgb is { } g
                ? SkMau(g)
                : new SKColor(48, 54, 70);
        }
    }

    /// <summary>
    /// Draws each line as a 1-pixel filled rect across the whole canvas at a floored screen
    /// coordinate, without antialiasing. In place of a thin stroke, the colour is pre-blended with
    /// the background: the minor colour uses MinorGridStrokeWidth as the blend fraction, so a width
    /// of 0.5 gives a colour halfway between background and grid.
    /// </summary>
    private void VeLuoiNhanh(
        SKCanvas canvas,
        int w,
        int h,
        DraftingSettings.KeHoachLuoi ke,
        double x0,
        double y0,
        double minX,
        double maxX,
        double minY,
        double maxY)
    {
        var nen = ResolveBackgroundColor();
        var minor = TronVoiNen(nen, MauLuoiPhu, MinorGridStrokeWidth);
        var major = TronVoiNen(nen, MauLuoiChinh, 1f);
        using var minorPaint = new SKPaint
        {
            Color = minor,
            IsAntialias = false,
            Style = SKPaintStyle.Fill,
        };
        using var majorPaint = new SKPaint
        {
            Color = major,
            IsAntialias = false,
            Style = SKPaintStyle.Fill,
        };

        if (ke.VeNetDoc)
        {
            for (var x = x0; x <= maxX; x += ke.BuocX)
            {
                var (sx, _) = Camera.WorldToScreen(new Vec2(x, minY), w, h);
                var paint = Settings.IsMajorGridLine(x, ke.BuocX) ? majorPaint : minorPaint;
                // Flooring places the line on a whole pixel column, keeping it one crisp pixel
                // wide.
                canvas.DrawRect((float)Math.Floor(sx), 0f, 1f, h, paint);
            }
        }

        if (ke.VeNetNgang)
        {
            for (var y = y0; y <= maxY; y += ke.BuocY)
            {
                var (_, sy) = Camera.WorldToScreen(new Vec2(minX, y), w, h);
                var paint = Settings.IsMajorGridLine(y, ke.BuocY) ? majorPaint : minorPaint;
                canvas.DrawRect(0f, (float)Math.Floor(sy), w, 1f, paint);
            }
        }

        using var wcsPaint = new SKPaint
        {
            IsAntialias = false,
            Style = SKPaintStyle.Fill,
        };
        // Draws the world axes in the same colours as DrawUcsGridAxes, blended at fraction 1,
        // which means full colour.
        if (minY <= 0 && maxY >= 0)
        {
            wcsPaint.Color = TronVoiNen(
                nen,
                new SKColor(91, MauMaySoSanh, 34),
                1f);
            var (_, sy) = Camera.WorldToScreen(new Vec2(minX, 0), w, h);
            canvas.DrawRect(0f, (float)Math.Floor(sy), w, 1f, wcsPaint);
        }

        if (minX <= 0 && maxX >= 0)
        {
            wcsPaint.Color = TronVoiNen(
                nen,
                new SKColor(34, 91, MauMaySoSanh),
                1f);
            var (sx, _) = Camera.WorldToScreen(new Vec2(0, minY), w, h);
            canvas.DrawRect((float)Math.Floor(sx), 0f, 1f, h, wcsPaint);
        }
    }

    /// <summary>
    /// Blends each channel linearly with t clamped to 0..1: t=0 gives nen and t=1 gives mau. For
    /// example, red 20 against red 100 at t=0.5 gives 60. The three-argument SKColor makes the
    /// result opaque.
    /// </summary>
    private static SKColor TronVoiNen(SKColor nen, SKColor mau, float phan)
    {
        var t = Math.Clamp(phan, 0f, 1f);
        byte Kenh(byte a, byte b) => (byte)Math.Round(a + (b - a) * t);
        return new SKColor(Kenh(nen.Red, mau.Red), Kenh(nen.Green, mau.Green), Kenh(nen.Blue, mau.Blue));
    }

    /// <summary>
    /// Used only on the orbit path; each axis is drawn only when its zero line falls inside the
    /// visible range, and it spans that range.
    /// </summary>
    private void DrawUcsGridAxes(SKCanvas canvas, int w, int h, double minX, double maxX, double minY, double maxY)
    {
        using var paint = new SKPaint { StrokeWidth = 1, IsAntialias = true };

        // Trục X (WCS: y=0)
        if (minY <= 0 && maxY >= 0)
        {
            paint.Color = new SKColor(91, MauMaySoSanh, 34);
            var (x1, y1) = Camera.WorldToScreen(new Vec2(minX, 0), w, h);
            var (x2, y2) = Camera.WorldToScreen(new Vec2(maxX, 0), w, h);
            canvas.DrawLine((float)x1, (float)y1, (float)x2, (float)y2, paint);
        }

        // Trục Y (WCS: x=0)
        if (minX <= 0 && maxX >= 0)
        {
            paint.Color = new SKColor(34, 91, MauMaySoSanh);
            var (x1, y1) = Camera.WorldToScreen(new Vec2(0, minY), w, h);
            var (x2, y2) = Camera.WorldToScreen(new Vec2(0, maxY), w, h);
            canvas.DrawLine((float)x1, (float)y1, (float)x2, (float)y2, paint);
        }
    }
}
