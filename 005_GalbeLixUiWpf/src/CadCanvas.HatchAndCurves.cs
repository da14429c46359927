/*
 * Renders the canvas's specialised content: elevation faces with cut-out openings, dashed
 * model-extrusion footprints and height ticks, constraint bar chips, dimensional-constraint
 * callouts, hatch fills in all their display variants, construction lines, rays, point markers,
 * ellipses and splines. It also copies block children into reusable scratch entities for block
 * expansion. Every draw method turns world points into pixels with Camera.WorldToScreen, using the
 * same w and h it was given, and the lines themselves go through DrawSeg. Paints, fonts, paths and
 * shaders are created for each call and disposed when it returns. The only state kept between
 * calls is the set of scratch entities in the _nhap* fields, which are overwritten on every copy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Aec.Display;

using SkiaSharp;
using SkiaSharp.Views.WPF;

namespace GalbeLix.Ui.Wpf;

/// <summary>
/// Custom WPF canvas using SkiaSharp for rendering.
/// </summary>
public sealed partial class CadCanvas : SKElement
{
    /// <summary>Copies a block child into the reusable scratch entity of the same kind;
    /// null for unsupported kinds or a nesting depth outside the scratch block slots.</summary>
    private Entity? BanNhapVatConKhoi(Entity src, int sauKhoi)
    {
        // goc holds whichever scratch entity was filled, so the shared-property copy after the
        // switch can be written once for every kind.
        Entity goc;
        switch (src)
        {
            // Each case overwrites one shared scratch instance and returns it. The returned entity
            // is therefore only valid until the next call for the same kind, because that call
            // rewrites it in place.
            case CadLine l:
                _nhapNet.Start = l.Start;
                _nhapNet.End = l.End;
                _nhapNet.StartZ = l.StartZ;
                _nhapNet.EndZ = l.EndZ;
                goc = _nhapNet;
                break;
            case CadArc a:
                _nhapCung.Start = a.Start;
                _nhapCung.Mid = a.Mid;
                _nhapCung.End = a.End;
                goc = _nhapCung;
                break;
            case CadCircle c:
                _nhapTron.Center = c.Center;
                _nhapTron.Radius = c.Radius;
                goc = _nhapTron;
                break;
            case CadPolyline p:
                // Each list is cleared before AddRange so nothing from a previous child is left
                // behind; for example, a 5-vertex child followed by a 3-vertex child leaves
                // exactly 3 vertices.
                _nhapDaTuyen.Vertices.Clear();
                _nhapDaTuyen.Vertices.AddRange(p.Vertices);
                _nhapDaTuyen.Bulges.Clear();
                _nhapDaTuyen.Bulges.AddRange(p.Bulges);
                _nhapDaTuyen.IsClosed = p.IsClosed;
                _nhapDaTuyen.Width = p.Width;
                _nhapDaTuyen.StartWidths.Clear();
                _nhapDaTuyen.StartWidths.AddRange(p.StartWidths);
                _nhapDaTuyen.EndWidths.Clear();
                _nhapDaTuyen.EndWidths.AddRange(p.EndWidths);
                _nhapDaTuyen.LinetypeGen = p.LinetypeGen;
                goc = _nhapDaTuyen;
                break;
            case CadEllipse e:
                _nhapElip.Center = e.Center;
                _nhapElip.MajorAxisEnd = e.MajorAxisEnd;
                _nhapElip.MinorRadius = e.MinorRadius;
                _nhapElip.StartParam = e.StartParam;
                _nhapElip.EndParam = e.EndParam;
                goc = _nhapElip;
                break;
            case CadSpline s:
                _nhapSpline.ChepHinhTu(s);
                goc = _nhapSpline;
                break;
            // Block references get one scratch slot per nesting depth, so expanding a child at
            // depth 1 does not overwrite the reference at depth 0. A depth outside the array does
            // not match this case and falls through to default, which returns null. Each slot is
            // created on first use.
            case CadBlockReference b when sauKhoi >= 0 && sauKhoi < _nhapKhoi.Length:
                CadBlockReference khoi = _nhapKhoi[sauKhoi] ??= new CadBlockReference();
                khoi.BlockName = b.BlockName;
                khoi.Insertion = b.Insertion;
                khoi.Scale = b.Scale;
                khoi.RotationRad = b.RotationRad;
                khoi.SoiGuong = b.SoiGuong;
                khoi.TiLeY = b.TiLeY;
                khoi.TiLeZ = b.TiLeZ;
                // These collections are assigned by reference, not copied. When both the source
                // and the scratch are empty, the assignment is skipped and the scratch keeps its
                // own empty collection.
                if (b.AttributeValues.Count > 0 || khoi.AttributeValues.Count > 0)
                    khoi.AttributeValues = b.AttributeValues;
                if (b.ParameterValues.Count > 0 || khoi.ParameterValues.Count > 0)
                    khoi.ParameterValues = b.ParameterValues;
                if (b.AttributeOverrides.Count > 0 || khoi.AttributeOverrides.Count > 0)
                    khoi.AttributeOverrides = b.AttributeOverrides;
                goc = khoi;
                break;
            default:
                return null;
        }
        // Properties common to all kinds are copied last, onto whichever scratch entity was
        // chosen, through the source's ChepThuocTinhChungSang.
        src.ChepThuocTinhChungSang(goc);
        return goc;
    }

    /// <summary>Draws the elevation faces of the active construct with their openings cut out.</summary>
    private void DrawElevation(SKCanvas canvas, int w, int h)
    {
        GalbeLix.Core.Drafting.DisplaySettings d = Settings.Display;
        // Faces come from the active construct using the default wall height. When the Elevation
        // setting is null, GetValueOrDefault passes that type's default value.
        IReadOnlyList<ElevationProjection.Face> faces =
            ElevationProjection.FromActiveConstruct(Document, d.DefaultWallHeightMm, d.Elevation.GetValueOrDefault());
        // With no faces, nothing is drawn and no paints are allocated.
        if (faces.Count == 0)
            return;

        using SKPaint edge = new()
        {
            Color = this.ColorFromIndex(7, selected: false),
            StrokeWidth = 1.2f,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
        };
        using SKPaint fill = new()
        {
            Color = new SKColor(48, 56, 68, 176),
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
        };
        using SKPaint cutout = new()
        {
            Color = ResolveBackgroundColor(),
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
        };
        // The order matters: face fill, then face outline, then each opening painted in the
        // background colour and outlined. Openings must come after the face fill, or the fill
        // would cover them and they would not look cut through.
        foreach (ElevationProjection.Face f in faces)
        {
            canvas.DrawRect(ToScreen(f.Min, f.Max, w, h), fill);
            canvas.DrawRect(ToScreen(f.Min, f.Max, w, h), edge);
            foreach (ElevationProjection.OpeningFace op in f.Voids)
            {
                SKRect r = ToScreen(op.Min, op.Max, w, h);
                canvas.DrawRect(r, cutout);
                canvas.DrawRect(r, edge);
            }
        }
    }

    /// <summary>
    /// Projects two world corners and rebuilds the rectangle with Min and Max, because projection
    /// can flip an axis. For example, corners mapping to (100,400) and (150,350) give the rect left
    /// 100, top 350, right 150, bottom 400.
    /// </summary>
    private SKRect ToScreen(Vec2 min, Vec2 max, int w, int h)
    {
        (double axMin, double ayMin) = Camera.WorldToScreen(min, w, h);
        (double axMax, double ayMax) = Camera.WorldToScreen(max, w, h);
        return new SKRect(
            (float)Math.Min(axMin, axMax),
            (float)Math.Min(ayMin, ayMax),
            (float)Math.Max(axMin, axMax),
            (float)Math.Max(ayMin, ayMax));
    }

    /// <summary>Model display overlay: dashed wall extrusion footprints and height ticks.</summary>
    private void DrawDisplayOverlays(SKCanvas canvas, int w, int h)
    {
        GalbeLix.Core.Drafting.DisplaySettings d = Settings.Display;

        // This overlay appears only in the Model display representation with wall extrusion
        // switched on; in every other case the method draws nothing.
        if (d.Active == GalbeLix.Core.Drafting.DisplayRep.Model && d.ModelShowWallExtrusion)
        {
            using SKPaint band = new()
            {
                Color = new SKColor(80, 160, 255, 200),
                StrokeWidth = 1.2f,
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                PathEffect = SKPathEffect.CreateDash(new[] { 10f, 6f }, 0),
            };
            using SKPaint tick = new()
            {
                Color = new SKColor(120, 200, 255, 220),
                StrokeWidth = 1f,
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
            };
            // Each extrusion box gets its dashed footprint outline and then its height ticks. The
            // numeric arguments are passed to ModelDisplay as they are.
            foreach (ExtrusionBox box in ModelExtrusion.FromActiveConstruct(Document, d.DefaultWallHeightMm))
            {
                foreach ((Vec2 a, Vec2 b) in ModelDisplay.FootprintOutline(box, 40))
                    DrawSeg(canvas, a, b, w, h, band);
                foreach ((Vec2 up, Vec2 baseTick) in ModelDisplay.HeightTicks(box, 180))
                    DrawSeg(canvas, up, baseTick, w, h, tick);
            }
        }
    }

    /// <summary>
    /// Draws constraint bar glyphs as framed chips beside each constrained object's anchor.
    /// </summary>
    private void DrawConstraintBars(SKCanvas canvas, int w, int h)
    {
        // The glyph layout is rebuilt from the document on every draw, so it always reflects the
        // current constraints.
        IReadOnlyList<ConstraintBarGlyph> glyphs = ConstraintBarLayout.Build(Document);
        if (glyphs.Count == 0)
            return;

        using SKPaint frame = new()
        {
            Color = new SKColor(156, 196, 228, 224),
            StrokeWidth = 1f,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
        };
        using SKPaint text = new()
        {
            Color = new SKColor(232, 242, 250),
            IsAntialias = true,
        };
        using SKFont font = new()
        {
            Size = 10f,
        };

        foreach (ConstraintBarGlyph glyph in glyphs)
        {
            (double sx, double sy) = Camera.WorldToScreen(glyph.Anchor, w, h);
            // Chips are 16px squares placed to the right of the anchor at an 18px pitch, which
            // leaves a 2px gap; slot 2 starts 36px right of the anchor. The top is 16px plus 6px
            // above the anchor, so each chip's bottom edge sits 6px above it.
            float chipLeft = (float)sx + glyph.Slot * 18f;
            float chipTop = (float)sy - 16f - 6f;
            canvas.DrawRect(chipLeft, chipTop, 16f, 16f, frame);
            // The label is centred horizontally at the chip's midpoint (left + 8), with its
            // baseline 4px above the chip's bottom edge.
            canvas.DrawText(glyph.Label, chipLeft + 8f, chipTop + 16f - 4f, SKTextAlign.Center, font, text);
        }
    }

    /// <summary>
    /// Draws dimensional constraints: dashed leader lines plus a value label on a backing plate.
    /// </summary>
    private void DrawDimensionalConstraints(SKCanvas canvas, int w, int h)
    {
        // Camera.Scale is used here to convert pixels into world units; the radial gradient below
        // divides by it in the other direction. As a result, callouts sit DimConstraintOffsetPx
        // from their geometry on screen at any zoom.
        IReadOnlyList<DimensionalConstraintCallout> callouts =
            DimensionalConstraintLayout.Build(Document, Camera.Scale * DimConstraintOffsetPx);
        if (callouts.Count == 0)
            return;

        using SKPaint leader = new()
        {
            Color = new SKColor(156, 196, 228, 192),
            StrokeWidth = 1f,
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            PathEffect = SKPathEffect.CreateDash(new[] { 6f, 4f }, 0),
        };
        using SKPaint text = new()
        {
            Color = new SKColor(232, 242, 250),
            IsAntialias = true,
        };
        using SKFont font = new()
        {
            Size = 11f,
        };
        using SKPaint backing = new()
        {
            Color = new SKColor(30, 40, 50, 200),
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
        };

        foreach (DimensionalConstraintCallout callout in callouts)
        {
            // Leader segments are drawn first so the backing plate and label lie on top of them.
            foreach ((Vec2 from, Vec2 to) in callout.Lines)
                DrawSeg(canvas, from, to, w, h, leader);

            (double sx, double sy) = Camera.WorldToScreen(callout.TextAnchor, w, h);
            // The plate is sized from the measured label plus 3px padding on each side, and spans
            // from 10px above to 4px below the anchor. For a 30px-wide label, the plate is 36px
            // wide starting at sx - 18.
            float labelW = font.MeasureText(callout.Label);
            canvas.DrawRect((float)sx - labelW * 0.5f - 3f, (float)sy - 10f, labelW + 6f, 14f, backing);
            canvas.DrawText(callout.Label, (float)sx, (float)sy + 1f, SKTextAlign.Center, font, text);
        }
    }

    // Fill alpha of a hatch, honouring the transparency display setting.
    private byte DoDucVungTo(CadHatch hatch, Layer? layer) =>
        // A legacy value of 0 keeps the hatch's own fill opacity.
        hatch.TransparencyMode == GalbeLix.Core.Entities.TransparencyMode.Legacy && hatch.Transparency == 0
            ? hatch.FillOpacity
            : (TransparencydisplayCommand.ResolveCount(Settings) == 0
                ? (byte)255
                : GalbeLix.Core.Drafting.EntityTransparency.ToAlpha(
                    GalbeLix.Core.Drafting.EntityTransparency.HieuLuc(
                        hatch,
                        layer?.TransparencyPercent ?? 0)));

    private void DrawHatchFill(SKCanvas canvas, CadHatch hatch, Layer? layer, int w, int h)
    {
        // Fewer than three boundary points cannot enclose an area, so the hatch is skipped
        // entirely, outline included.
        if (hatch.Boundary.Count < 3)
            return;

        using SKPath path = new() { FillType = SKPathFillType.EvenOdd };
        (double sx0, double sy0) = Camera.WorldToScreen(hatch.Boundary[0], w, h);
        // The path uses even-odd filling, so regions where the boundary overlaps itself alternate
        // between filled and unfilled.
        path.MoveTo((float)sx0, (float)sy0);
        for (int i = 1; i < hatch.Boundary.Count; i++)
        {
            (double sx, double sy) = Camera.WorldToScreen(hatch.Boundary[i], w, h);
            path.LineTo((float)sx, (float)sy);
        }
        // Close joins the last boundary point back to the first, so the boundary list does not
        // need to repeat its start point.
        path.Close();

        // Without a layer the colour index falls back to 7. The comparison override colour
        // replaces this only for unselected hatches, so the selection highlight stays visible.
        SKColor color = ColorFromIndex(layer?.ColorIndex ?? 7, hatch.IsSelected);
        if (_mauEpSoSanh is { } ep && !hatch.IsSelected)
            color = ep;
        bool gradient = hatch.IsGradientFill;
        bool solid = hatch.IsSolidFill;
        // A hatch is treated as a wipeout only when it is also a solid fill; a wipeout flag on a
        // patterned hatch has no effect here.
        bool wipeout = hatch.IsWipeout && solid;
        bool fillOn = Settings.FillMode;

        // Background colour plate under the pattern.
        if (fillOn)
        {
            // The background plate is drawn first so any gradient, solid fill or pattern is
            // painted over it.
            int? plate = HatchDisplay.NenMauDuoiHoaTiet(hatch);
            if (plate is not null)
            {
                using SKPaint platePaint = new()
                {
                    Color = ColorFromIndex((int)plate, selected: false),
                    IsAntialias = true,
                    Style = SKPaintStyle.Fill,
                };
                canvas.DrawPath(path, platePaint);
            }
        }

        // A gradient fill takes the place of the solid fill.
        if (fillOn && gradient)
        {
            ((byte, byte, byte) mau1, (byte, byte, byte) mau2) = HatchDisplay.HaiMauChuyenSac(hatch, aci =>
            {
                // The callback maps a colour index to RGB through the canvas palette. The palette
                // alpha is dropped, and both gradient stops use the computed fill alpha instead.
                SKColor mau = ColorFromIndex(aci, selected: false);
                return (mau.Red, mau.Green, mau.Blue);
            });
            byte fillAlpha = DoDucVungTo(hatch, layer);
            SKColor[] stops =
            [
                new SKColor(mau1.Item1, mau1.Item2, mau1.Item3, fillAlpha),
                new SKColor(mau2.Item1, mau2.Item2, mau2.Item3, fillAlpha),
            ];
            SKShader shader;
            // Style 1 is a radial gradient centred on the average of the boundary vertices. Its
            // radius is the farthest vertex distance converted to pixels, with a minimum of 4px,
            // and the 1e-6 floor prevents division by a zero scale. For example, a 50-unit
            // distance at scale 0.5 gives a 100px radius.
            if (hatch.GradientStyle == 1)
            {
                double cx = hatch.Boundary.Average(p => p.X);
                double cy = hatch.Boundary.Average(p => p.Y);
                Vec2 center = new(cx, cy);
                (double sxC, double syC) = Camera.WorldToScreen(center, w, h);
                float radius = (float)Math.Max(hatch.Boundary.Max(p => (p - center).Length) / Math.Max(Camera.Scale, 1e-6), 4);
                shader = SKShader.CreateRadialGradient(
                    new SKPoint((float)sxC, (float)syC), radius,
                    stops, null, SKShaderTileMode.Clamp);
            }
            else
            {
                (Vec2 from, Vec2 to) = HatchDisplay.TrucChuyenSac(hatch.Boundary, hatch.GradientAngleDeg, hatch.GradientCentered);
                (double sxFrom, double syFrom) = Camera.WorldToScreen(from, w, h);
                (double sxTo, double syTo) = Camera.WorldToScreen(to, w, h);
                // Every other style is linear, running between the two axis ends that
                // HatchDisplay.TrucChuyenSac computes from the boundary, angle and centring flag.
                shader = SKShader.CreateLinearGradient(
                    new SKPoint((float)sxFrom, (float)syFrom),
                    new SKPoint((float)sxTo, (float)syTo),
                    stops, null, SKShaderTileMode.Clamp);
            }
            // The shader is disposed after the paint that references it, because the inner using
            // releases the paint first.
            using (shader)
            {
                using SKPaint gradPaint = new()
                {
                    Shader = shader,
                    IsAntialias = true,
                    Style = SKPaintStyle.Fill,
                };
                canvas.DrawPath(path, gradPaint);
            }
        }
        else if (fillOn && solid)
        {
            // A wipeout fills with the canvas background colour, hiding whatever lies beneath it;
            // a normal solid fill uses the hatch colour with the transparency-derived alpha.
            SKColor fillColor = wipeout ? CanvasBackground : color.WithAlpha(DoDucVungTo(hatch, layer));
            using SKPaint fillPaint = new()
            {
                Color = fillColor,
                IsAntialias = true,
                Style = SKPaintStyle.Fill,
            };
            canvas.DrawPath(path, fillPaint);
        }

        bool frameOn = FrameDisplay.ShowWipeoutFrame(Settings);
        // The outline is drawn unless this is a displayed wipeout with its frame hidden. Solid and
        // gradient edges use alpha 200, so the border stays distinct over the fill.
        if (!wipeout || !fillOn || frameOn)
        {
            using SKPaint edge = new()
            {
                Color = color.WithAlpha(solid || gradient ? (byte)200 : color.Alpha),
                StrokeWidth = hatch.IsSelected ? 2.5f : 1f,
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
            };
            canvas.DrawPath(path, edge);
        }
        else if (hatch.IsSelected)
        {
            using SKPaint selected = new()
            {
                Color = color,
                StrokeWidth = 2.5f,
                IsAntialias = true,
                Style = SKPaintStyle.Stroke,
                PathEffect = SKPathEffect.CreateDash(new[] { 6f, 4f }, 0),
            };
            canvas.DrawPath(path, selected);
        }

        // The same pattern factor feeds both the density estimate and the segment generation, so
        // the two decisions agree on pattern scale.
        double patternFactor = ObjectAnnotationScaleLibrary.HatchDisplayFactor(
            Document,
            hatch,
            Settings.AnnotationScale);
        // Pattern lines and density fills apply only when fill mode is on and the hatch is neither
        // solid nor gradient.
        if (fillOn && !solid && !gradient)
        {
            // A non-null density alpha replaces the individual pattern lines with one flat fill
            // whose alpha is the colour alpha times that factor; for example, 255 × 0.4 rounds to
            // 102. Wipeouts never take this path.
            double? densityAlpha = hatch.IsWipeout
                ? null
                : HatchDisplay.LodFillAlpha(
                    hatch.PatternFamilies(patternFactor), Camera.Scale, hatch.IsSelected ? 2d : 1d);
            if (densityAlpha is { } alpha)
            {
                using SKPaint density = new()
                {
                    Color = color.WithAlpha((byte)Math.Round(color.Alpha * alpha)),
                    IsAntialias = true,
                    Style = SKPaintStyle.Fill,
                };
                canvas.DrawPath(path, density);
            }
            else
            {
                using SKPaint pattern = new()
                {
                    Color = color,
                    StrokeWidth = hatch.IsSelected ? 2f : 1f,
                    IsAntialias = true,
                    Style = SKPaintStyle.Stroke,
                    // Pattern strokes follow the linetype when enabled.
                    PathEffect = HatchDisplay.ShowsPatternLinetype(Settings)
                        ? ResolveDashEffect(hatch, LayerOf(hatch))
                        : null,
                };
                // Each generated pattern segment is projected and stroked separately through
                // DrawSeg.
                foreach ((Vec2 a, Vec2 b) in hatch.GeneratePatternSegments(patternFactor))
                    DrawSeg(canvas, a, b, w, h, pattern);
            }
        }
    }

    /// <summary>Construction line drawn across the current viewport in both directions.</summary>
    private void DrawXline(SKCanvas canvas, CadXline xl, int w, int h, SKPaint paint)
    {
        // The reach is the visible diagonal plus 1e6, applied in both directions from the base
        // point, so the line runs past every edge of the view.
        double len = ViewportClipExtent(w, h, 1e6);
        Vec2 from = xl.Point - xl.Direction * len;
        Vec2 to = xl.Point + xl.Direction * len;
        DrawSeg(canvas, from, to, w, h, paint);
    }

    /// <summary>Ray drawn from its base point past the current viewport.</summary>
    private void DrawRay(SKCanvas canvas, CadRay ray, int w, int h, SKPaint paint)
    {
        double len = ViewportClipExtent(w, h, 1e6);
        Vec2 from = ray.Point;
        // Unlike an xline, a ray extends only forward from its base point.
        Vec2 to = ray.Point + ray.Direction * len;
        DrawSeg(canvas, from, to, w, h, paint);
    }

    /// <summary>Point marker honouring PDMODE and PDSIZE.</summary>
    private void DrawPoint(SKCanvas canvas, CadPoint pt, int w, int h, SKPaint paint)
    {
        // The marker half-size in pixels is derived from PDSIZE, the current zoom and the viewport
        // height.
        float half = GalbeLix.Core.Drafting.PointDisplay.ComputeHalfSizePx(
            Settings.PdSize, Camera.Scale, h);
        (double sx, double sy) = Camera.WorldToScreen(pt.Position, w, h);
        float x = (float)sx;
        float y = (float)sy;

        // An invalid PDMODE falls back to mode 0, the small dot.
        int mode = GalbeLix.Core.Drafting.PointDisplay.IsValidPdMode(Settings.PdMode)
            ? Settings.PdMode
            : 0;

        // BaseShape chooses the inner glyph. The circle and square are added independently
        // afterwards, so one mode can combine, for example, an x with a surrounding circle.
        switch (GalbeLix.Core.Drafting.PointDisplay.BaseShape(mode))
        {
            case 2: // cross
                DrawPointCross(canvas, x, y, half, paint);
                break;
            case 3: // x
                canvas.DrawLine(x - half, y - half, x + half, y + half, paint);
                canvas.DrawLine(x - half, y + half, x + half, y - half, paint);
                break;
            case 4: // vertical tick
                // The tick runs upward on screen from the point, because screen y decreases going
                // up.
                canvas.DrawLine(x, y, x, y - half, paint);
                break;
            case 1:
                break; // nothing
            default: // 0
                // The dot radius is a quarter of the half-size, capped at 2px, so large PDSIZE
                // values do not turn mode 0 into a disc.
                canvas.DrawCircle(x, y, Math.Min(half * 0.25f, 2f), paint);
                break;
        }
        if (GalbeLix.Core.Drafting.PointDisplay.HasCircle(mode))
            canvas.DrawCircle(x, y, half, paint);
        if (GalbeLix.Core.Drafting.PointDisplay.HasSquare(mode))
            canvas.DrawRect(x - half, y - half, half * 2, half * 2, paint);
    }

    /// <summary>Plus-shaped point marker.</summary>
    private static void DrawPointCross(
        SKCanvas canvas, float sx, float sy, float half, SKPaint paint)
    {
        canvas.DrawLine(sx - half, sy, sx + half, sy, paint);
        canvas.DrawLine(sx, sy - half, sx, sy + half, paint);
    }

    /// <summary>World extent used to clip semi-infinite xline/ray to the current viewport,
    /// plus a margin so clipped endpoints fall beyond the visible edge.</summary>
    private double ViewportClipExtent(int w, int h, double clipExtent)
    {
        // The two viewport corners are taken into world space, and Abs covers flipped axes. The
        // diagonal is the longest visible distance; for example, a 300 × 400 visible area gives
        // 500 + clipExtent.
        Vec2 topLeft = Camera.ScreenToWorld(0, 0, w, h);
        Vec2 bottomRight = Camera.ScreenToWorld(w, h, w, h);
        double visibleW = Math.Abs(bottomRight.X - topLeft.X);
        double visibleH = Math.Abs(bottomRight.Y - topLeft.Y);
        return Math.Sqrt(visibleW * visibleW + visibleH * visibleH) + clipExtent;
    }

    /// <summary>Ellipse or elliptical arc sampled as a polyline at VIEWRES density.</summary>
    private void DrawEllipse(SKCanvas canvas, CadEllipse el, int w, int h, SKPaint paint)
    {
        // The segment count is ViewRes / 15, rounded and clamped to between 8 and 128; for
        // example, ViewRes 1000 gives 67.
        int segments = ViewResSegments();
        using SKPath path = new();
        bool first = true;
        // The first sample starts the path with MoveTo and later samples use LineTo; an empty
        // sample set leaves the path empty.
        foreach (Vec2 p in el.SamplePoints(segments))
        {
            (double sx, double sy) = Camera.WorldToScreen(p, w, h);
            if (first)
            {
                path.MoveTo((float)sx, (float)sy);
                first = false;
            }
            else
                path.LineTo((float)sx, (float)sy);
        }
        // Only a full ellipse is closed, so elliptical arcs stay open between their start and end
        // parameters.
        if (el.IsFull)
            path.Close();
        canvas.DrawPath(path, paint);
    }

    /// <summary>Polyline segments per full ellipse from VIEWRES.</summary>
    private int ViewResSegments() =>
        Math.Clamp((int)Math.Round(Settings.ViewRes / 15d), 8, 128);

    private void DrawSpline(SKCanvas canvas, CadSpline spline, int w, int h, SKPaint paint)
    {
        // The spline sample count comes from the SPLINESEGS setting as resolved by
        // SplinesegsCommand.
        List<Vec2> pts = spline.SamplePoints(SplinesegsCommand.ResolveCount(Settings));
        if (pts.Count == 0)
            return;

        using SKPath path = new();
        (double sx, double sy) = Camera.WorldToScreen(pts[0], w, h);
        path.MoveTo((float)sx, (float)sy);
        for (int i = 1; i < pts.Count; i++)
        {
            (sx, sy) = Camera.WorldToScreen(pts[i], w, h);
            path.LineTo((float)sx, (float)sy);
        }
        // A closed spline is closed only when it has more than two sampled points, since closing
        // one or two points would not form a shape.
        if (spline.IsClosed && pts.Count > 2)
            path.Close();
        canvas.DrawPath(path, paint);
    }
}
