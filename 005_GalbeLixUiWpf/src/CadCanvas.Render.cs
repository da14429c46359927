/*
 * Draws a single drawing entity onto a SkiaSharp canvas in screen space. It first derives one
 * stroke colour and width from the entity's colour index, layer, phase, transparency, the fade
 * settings and the hover or comparison state, and writes them into a paint object kept across
 * calls. A type switch then either draws the geometry through Camera.WorldToScreen and the Draw
 * helpers, or, for arrays, block references, block-shaped AEC entities and xrefs, calls DrawEntity
 * again for each member. Shared state is the reused _entityPaint, the _wallPlanSegments buffer,
 * the _mucMoXref fade level (set and restored around xref content) and the SoBanSaoKhoiKhungTruoc
 * clone counter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GalbeLix.Aec.Display;
using GalbeLix.Aec.Entities;
using GalbeLix.Aec.Model;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Text;
using GalbeLix.Core.Ui;
using SkiaSharp;
using SkiaSharp.Views.WPF;

namespace GalbeLix.Ui.Wpf;

public sealed partial class CadCanvas : SKElement
{
    /// <summary>
    /// The sauKhoi argument counts nesting. Block references and block-shaped entities pass sauKhoi
    /// + 1, and a CadBlockReference draws nothing once sauKhoi reaches SauKhoiToiDa, which stops
    /// self-referencing blocks from recursing forever. Arrays and xref content do not add to it.
    /// Because the paint is shared, any nested call rewrites it, so work that needs this entity's
    /// paint must run before recursion.
    /// </summary>
    private void DrawEntity(SKCanvas canvas, Entity ent, Layer? layer, int w, int h, int sauKhoi = 0)
    {
        // A null layer falls back to colour index 7 when the display index is resolved.
        int idx = AciColor.ResolveDisplayIndex(ent.ColorIndex, layer?.ColorIndex ?? 7);
        SKColor color = ColorFromIndex(idx, ent.IsSelected);
        // The per-entity RGB override applies only while selection highlighting is not in effect,
        // so a highlighted entity keeps its selection colour.
        if (!ent.IsSelected || !Settings.Highlight)
        {
            int? mau = MauHienThi.Rgb(ent, layer);
            // The 24-bit value is split by shifting, and each byte cast keeps the low 8 bits. For
            // example, 0x336699 gives R=0x33, G=0x66, B=0x99, with full alpha.
            if (mau is { } rgb) color = new SKColor((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);
        }
        // Unselected entities in the Proposed phase become a fixed translucent grey. Because this
        // is an if/else chain, that grey skips the transparency step, although the fades below
        // still apply to it.
        if (string.Equals(ent.PhaseName, nameof(EntityPhase.Proposed), StringComparison.OrdinalIgnoreCase) && !ent.IsSelected)
            color = new SKColor(153, 153, 153, 170);
        else if (GalbeLix.Core.Commands.TransparencydisplayCommand.ResolveCount(Settings) != 0)
        {
            // Transparency is applied only when the count setting is non-zero and the entity's
            // effective percentage, with the layer percent as fallback, is positive. In that case
            // the alpha channel is replaced and RGB is kept.
            int eff = EntityTransparency.HieuLuc(ent, layer?.TransparencyPercent ?? 0);
            if (eff > 0)
            {
                byte alpha = EntityTransparency.ToAlpha(eff);
                color = new SKColor(color.Red, color.Green, color.Blue, alpha);
            }
        }
        // The locked-layer, xref and edit-session fades run one after another. Each one feeds the
        // current color.Alpha into FadeAlpha, so an entity that meets several conditions is faded
        // repeatedly. Selected entities skip every fade.
        if (layer is { IsLocked: true } && Settings.LayLockFadeCtl > 0 && !ent.IsSelected)
        {
            byte fadeAlpha = UnderlayAdjust.FadeAlpha(color.Alpha, Settings.LayLockFadeCtl);
            color = new SKColor(color.Red, color.Green, color.Blue, fadeAlpha);
        }
        if (_mucMoXref > 0 && !ent.IsSelected)
        {
            byte fadeAlpha = UnderlayAdjust.FadeAlpha(color.Alpha, _mucMoXref);
            color = new SKColor(color.Red, color.Green, color.Blue, fadeAlpha);
        }
        if (EditSessionFade.ShouldFade(Document, ent) && !ent.IsSelected)
        {
            byte fadeAlpha = UnderlayAdjust.FadeAlpha(color.Alpha, Settings.XFadeCtl);
            color = new SKColor(color.Red, color.Green, color.Blue, fadeAlpha);
        }
        // Hover colouring wins over everything above, including alpha. It applies only to the
        // entity whose Id matches _hoverEntity, and only while hover highlighting is on and the
        // entity is not selected.
        bool hoverNoi = _dangToSangHover && _hoverEntity is not null
            && ent.Id == _hoverEntity.Id && !ent.IsSelected;
        if (hoverNoi)
            color = MauHover(_hoverVong);
        else if (_mauEpSoSanh is { } cungVat && !ent.IsSelected)
            color = cungVat;
        // Without lineweight display the width is a fixed 2.5 px for selected or hovered entities
        // and 1.2 px otherwise.
        float w2 = (ent.IsSelected || hoverNoi ? 2.5f : 1.2f);
        if (Settings.Lineweight)
        {
            double mmEnt = LineweightDisplay.ResolveEntityMm(ent.LineweightMm, layer, Settings);
            // The lineweight is divided by _mmGiayMoiPx, or by Camera.Scale when that is null. The
            // 1e-9 floor prevents division by zero, and the result is clamped to 1–12 px. For
            // example, 0.5 / 0.1 gives 5 px, and 0.05 / 0.1 gives 0.5, which is raised to 1.
            // Selection then keeps at least 2.5 px.
            w2 = (float)Math.Clamp(mmEnt / Math.Max(_mmGiayMoiPx ?? Camera.Scale, 1e-9), 1, 12);
            if (ent.IsSelected) w2 = Math.Max(w2, 2.5f);
        }
        // Hover sets the final width last, so it replaces the lineweight result: 7 px for the
        // Quang ring and 3 px otherwise.
        if (hoverNoi) w2 = _hoverVong == HoverVong.Quang ? 7f : 3f;
        // Paint tái dùng giữa các lần vẽ để tránh cấp phát mới cho mỗi phần tử.
        SKPaint paint = _entityPaint ??= new SKPaint();
        // Every property is reassigned on each call because a nested DrawEntity may have left the
        // shared paint in another state.
        paint.Color = color;
        paint.StrokeWidth = w2;
        paint.IsAntialias = EntityAntialias;
        paint.Style = SKPaintStyle.Stroke;
        paint.PathEffect = ResolveDashEffect(ent, layer);
        switch (ent)
        {
            case CadArray arr:
                // Each member takes the array's selection flag before it is drawn, which sets
                // IsSelected on the member objects themselves. Members are drawn with their own
                // layer but at the same nesting depth.
                foreach (Entity ban in arr.Members())
                {
                    ban.IsSelected = ent.IsSelected;
                    DrawEntity(canvas, ban, LayerOf(ban), w, h, sauKhoi);
                }
                break;
            case CadLine ln:
                DrawSeg(canvas, ln.Start, ln.End, w, h, paint);
                // The line's two endpoints go to the on-line text helper as an open (not closed)
                // vertex list.
                VeChuNhungTrenNet(canvas, ent, layer, new[] { ln.Start, ln.End }, false, w, h, paint);
                break;
            case CadPolyline pl:
                // Polylines that have width are drawn as filled polygons, one closed path per
                // piece from DaiDaTuyen.Manh, in a separate fill paint. The NetManh outlines are
                // then stroked as open paths with the entity paint. The break inside this block
                // skips all of the thin-polyline handling below.
                if (DaiDaTuyen.CoBeRong(pl))
                {
                    using var req = new SKPaint {
                        Color = paint.Color,
                        Style = SKPaintStyle.Fill,
                        IsAntialias = true,
                    };
                    foreach (var chuoi in DaiDaTuyen.Manh(pl))
                    {
                        using var duong = new SKPath();
                        for (int i = 0; i < chuoi.Count; i++)
                        {
                            var (sx, sy) = Camera.WorldToScreen(chuoi[i], w, h);
                            if (i == 0) duong.MoveTo((float)sx, (float)sy);
                            else duong.LineTo((float)sx, (float)sy);
                        }
                        duong.Close();
                        canvas.DrawPath(duong, req);
                    }
                    foreach (var net in DaiDaTuyen.NetManh(pl))
                    {
                        using var duong = new SKPath();
                        for (int i = 0; i < net.Count; i++)
                        {
                            var (sx, sy) = Camera.WorldToScreen(net[i], w, h);
                            if (i == 0) duong.MoveTo((float)sx, (float)sy);
                            else duong.LineTo((float)sx, (float)sy);
                        }
                        canvas.DrawPath(duong, paint);
                    }
                    break;
                }
                // Arc segments are flattened into vertices here, so the fill and the on-line text
                // see the curve and not just its bulge endpoints.
                var verts = pl.HasArcs ? pl.Flatten() : pl.Vertices;
                // The fill needs at least three vertices and a visual style that fills closed
                // geometry. It is drawn before any stroke so the outline stays on top.
                if (pl.IsClosed && verts.Count > 2
                    && VisualStyleDisplay.FillsClosedGeometry(Settings.VisualStyle))
                    DrawClosedFill(canvas, verts, w, h, paint.Color);
                VeChuNhungTrenNet(canvas, ent, layer, verts, pl.IsClosed, w, h, paint);
                // When linetype generation is on and a dash effect exists, all vertices go into
                // one path. The dash pattern then runs on across vertices and does not restart at
                // each one.
                if (pl.LinetypeGen && paint.PathEffect != null && verts.Count > 1)
                {
                    using var duong = new SKPath();
                    for (int i = 0; i < verts.Count; i++)
                    {
                        var (sx, sy) = Camera.WorldToScreen(verts[i], w, h);
                        if (i == 0) duong.MoveTo((float)sx, (float)sy);
                        else duong.LineTo((float)sx, (float)sy);
                    }
                    if (pl.IsClosed && verts.Count > 2) duong.Close();
                    canvas.DrawPath(duong, paint);
                }
                else if (paint.PathEffect != null && pl.HasArcs)
                {
                    // A dashed polyline with arcs is drawn segment by segment. Straight segments
                    // go through DrawSeg, and curved ones are sampled with BulgeArc into a
                    // separate path, so the dash restarts on each segment.
                    foreach (var (p0, p1, bulge) in pl.Segments())
                    {
                        if (BulgeArc.IsStraight(bulge)) { DrawSeg(canvas, p0, p1, w, h, paint); continue; }
                        using var duong = new SKPath();
                        var (sx, sy) = Camera.WorldToScreen(p0, w, h);
                        duong.MoveTo((float)sx, (float)sy);
                        foreach (var tam in BulgeArc.Sample(p0, p1, bulge))
                        {
                            var (tx, ty) = Camera.WorldToScreen(tam, w, h);
                            duong.LineTo((float)tx, (float)ty);
                        }
                        canvas.DrawPath(duong, paint);
                    }
                }
                else if (verts.Count > 2 && paint.PathEffect == null
                         && NhoHonMotDiemAnh(verts))
                {
                    VeDuongGapKhuc(canvas, verts, pl.IsClosed, w, h, paint);
                }
                else
                {
                    // The fallback draws consecutive segments, then adds the closing segment from
                    // the last vertex back to the first for closed polylines with more than two
                    // vertices.
                    for (int i = 0; i < verts.Count - 1; i++)
                        DrawSeg(canvas, verts[i], verts[i + 1], w, h, paint);
                    if (pl.IsClosed && verts.Count > 2)
                        DrawSeg(canvas, verts[verts.Count - 1], verts[0], w, h, paint);
                }
                break;
            case CadHatch hatch:
                DrawHatchFill(canvas, hatch, layer, w, h);
                break;
            case CadCircle c:
                var (ccx, ccy) = Camera.WorldToScreen(c.Center, w, h);
                // The world radius is divided by Camera.Scale to get the on-screen radius used by
                // DrawCircle.
                float rr = (float)(c.Radius / Camera.Scale);
                if (VisualStyleDisplay.FillsClosedGeometry(Settings.VisualStyle))
                {
                    // Filling visual styles add a fill at alpha 90 under the outline. Because
                    // WithAlpha replaces alpha, any transparency or fade set above is not carried
                    // into the fill.
                    using var circlePaint = new SKPaint
                    {
                        Color = paint.Color.WithAlpha(90),
                        Style = SKPaintStyle.Fill,
                        IsAntialias = true,
                    };
                    canvas.DrawCircle((float)ccx, (float)ccy, rr, circlePaint);
                }
                canvas.DrawCircle((float)ccx, (float)ccy, rr, paint);
                break;
            case CadEllipse el:
                DrawEllipse(canvas, el, w, h, paint);
                break;
            case CadXline xl:
                DrawXline(canvas, xl, w, h, paint);
                break;
            case CadRay ry:
                DrawRay(canvas, ry, w, h, paint);
                break;
            case CadPoint pt:
                DrawPoint(canvas, pt, w, h, paint);
                break;
            case CadSpline sp:
                DrawSpline(canvas, sp, w, h, paint);
                break;
            case CadMline ml:
                DrawMline(canvas, ml, w, h, paint);
                break;
            case CadArc a:
                VeCungTheoCoManHinh(canvas, a, w, h, paint);
                break;
            case CadText t:
                // With QText on, the styled runs are null and each column is drawn as plain text.
                // Otherwise each column is drawn with the formatted runs.
                var hangMauRun = Settings.QText
                    ? null : t.StyledLines();
                // Chữ nhiều cột: vẽ từng cột riêng.
                foreach (var cot in t.ColumnBlocks())
                    if (hangMauRun is not null)
                        VeChuCoDinhDang(canvas, cot, hangMauRun, t, w, h, paint);
                    else
                        DrawText(canvas, cot.Position,
                            cot.Content, t.Height, w, h, paint, t.Justify, t.RotationDeg,
                            t.LineStep, t.WidthFactor, t.PhepLat, t.ObliqueDeg);
                break;
            case CadAttributeDef adef:
                // Không hiển thị theo ATTDISP → ẩn định nghĩa.
                if (!AttdispCommand.ShouldShowAttributeDef(adef, Settings.AttdispMode)) break;
                DrawText(canvas, adef.BaselineOrigin, adef.DisplayText, adef.Height,
                    w, h, paint, adef.Justify, adef.RotationDeg,
                    widthFactor: adef.WidthFactor, phepLat: adef.PhepLat, obliqueDeg: adef.ObliqueDeg);
                break;
            case CadField fld:
                // The field text is evaluated against the document and the current time on every
                // draw, so time-dependent fields change between frames.
                DrawText(canvas, fld.Position, fld.DisplayText(Document, DateTime.Now), fld.Height,
                    w, h, paint, fld.Justify, lineStep: 1.2,
                    widthFactor: 1d, phepLat: default, obliqueDeg: 0d);
                break;
            case CadTable tableEnt:
                DrawTable(canvas, tableEnt, w, h, paint);
                break;
            case CadDimension dim:
                // The text height is resolved once from the dimension styles and shared by every
                // dimension branch. The subtype checks run in order, arc length, radius, diameter,
                // angular, ordinate, and the first match draws and breaks.
                double dimTextHeightNoi = dim.EffectiveTextHeightMm(Document.DimStyles, AnnotateTextHeightMm);
                if (dim.IsArcLength)
                {
                    DrawArcLengthDimension(canvas, dim, w, h, paint, dimTextHeightNoi);
                    break;
                }
                if (dim.IsRadius)
                {
                    // Radius dimensions draw only the leader segments and the label at
                    // DimLinePoint, with no extension lines or arrowheads.
                    foreach (var (p0, p1) in dim.RadiusLeaderSegments())
                        DrawSeg(canvas, p0, p1, w, h, paint);
                    VeChuKichThuoc(canvas, dim, dim.DimLinePoint,
                        DimInspectGeometry.LabelText(dim, Document.DimStyles, Settings.DimArcsym),
                        dimTextHeightNoi, w, h, paint);
                    break;
                }
                if (dim.IsDiameter)
                {
                    DrawSeg(canvas, dim.Start, dim.End, w, h, paint);
                    VeChuKichThuoc(canvas, dim, dim.DimLinePoint,
                        DimInspectGeometry.LabelText(dim, Document.DimStyles, Settings.DimArcsym),
                        dimTextHeightNoi, w, h, paint);
                    break;
                }
                if (dim.IsAngular)
                {
                    DrawAngularDimension(canvas, dim, w, h, paint, dimTextHeightNoi);
                    break;
                }
                if (dim.IsOrdinate)
                {
                    // Ordinate dimensions draw two segments, Start to End and End to DimLinePoint,
                    // then the label at DimLinePoint.
                    DrawSeg(canvas, dim.Start, dim.End, w, h, paint);
                    DrawSeg(canvas, dim.End, dim.DimLinePoint, w, h, paint);
                    VeChuKichThuoc(canvas, dim, dim.DimLinePoint,
                        DimInspectGeometry.LabelText(dim, Document.DimStyles, Settings.DimArcsym),
                        dimTextHeightNoi, w, h, paint);
                    break;
                }
                {
                    foreach (var (p0, p1) in dim.ExtensionLineSegments(Document.DimStyles))
                        DrawSeg(canvas, p0, p1, w, h, paint);
                    foreach (var (p0, p1) in DimInspectGeometry.DoanDuongDanChu(dim, Document.DimStyles))
                        DrawSeg(canvas, p0, p1, w, h, paint);
                    // With dimension break off, the break list is empty, so VisibleDimLineSegments
                    // receives no gaps. TruHoQuanhChu then removes the part around the text from
                    // what is left.
                    var gap = dim.DimBreakEnabled
                        ? DimBreakGeometry.Compute(dim, Document.ActiveEntities)
                        : new List<DimBreakSpan>();
                    foreach (var (p0, p1) in DimInspectGeometry.TruHoQuanhChu(dim, Document.DimStyles,
                                 DimBreakGeometry.VisibleDimLineSegments(dim, gap)))
                        DrawSeg(canvas, p0, p1, w, h, paint);
                    // The arrowhead kind comes from the dimension's style name and decides the
                    // shapes built from the raw arrowhead segments.
                    var kindMuiTen = DimArrowheadGeometry.KindOf(Document.DimStyles, dim.StyleName);
                    foreach (var shape in DimArrowheadGeometry.Shapes(dim.ArrowheadSegments(Document.DimStyles),
                                 kindMuiTen))
                        DrawArrowheadShape(canvas, shape, w, h, paint);
                    string nhanKt = DimInspectGeometry.DisplayText(dim, Document.DimStyles);
                    Vec2 tamKt = dim.EffectiveTextPosition();
                    // The inspection frame is drawn before the label, so the text sits on top of
                    // it.
                    if (dim.InspectEnabled)
                        DrawInspectFrame(canvas, tamKt, nhanKt, dimTextHeightNoi, w, h, paint);
                    VeChuKichThuoc(canvas, dim, tamKt, nhanKt, dimTextHeightNoi, w, h, paint);
                }
                break;
            case CadLeader ld:
                DrawLeader(canvas, ld, w, h, paint);
                break;
            case CadMLeader mld:
                DrawMLeader(canvas, mld, w, h, paint);
                break;
            case CadTolerance tol:
                DrawTolerance(canvas, tol, w, h, paint);
                break;
            case AecWall aw:
                // Outline fills the _wallPlanSegments buffer, using the joint and opening indexes,
                // and the loop below reads that buffer back. The buffer is reused for every wall.
                WallPlanGeometry.Outline(aw, WallJointIndex, WallOpeningIndex, _wallPlanSegments);
                foreach (var (p0, p1) in _wallPlanSegments)
                    DrawSeg(canvas, p0, p1, w, h, paint);
                if (Settings.Display.Plan.ShowWallCenterline)
                {
                    // The centerline uses a dash of 6 on and 4 off, with the wall's colour and
                    // width.
                    using var centerPaint = new SKPaint
                    {
                        Color = paint.Color,
                        StrokeWidth = paint.StrokeWidth,
                        IsAntialias = true,
                        Style = SKPaintStyle.Stroke,
                        PathEffect = SKPathEffect.CreateDash(new float[] { 6, 4 }, 0),
                    };
                    DrawSeg(canvas, aw.Start, aw.End, w, h, centerPaint);
                }
                break;
            case AecDoor aDoor:
                // The host wall is found by a linear scan of ActiveEntities on every draw. If no
                // wall with that Id exists, the door draws nothing, tag included.
                var nguDoor = Document.ActiveEntities.OfType<AecWall>().FirstOrDefault(w => w.Id == aDoor.HostWallId);
                if (nguDoor != null)
                {
                    if (Settings.Display.Active == DisplayRep.ModelReflected)
                    {
                        foreach (var (p0, p1) in ReflectedDisplay.DoorSegments(aDoor, nguDoor))
                            DrawSeg(canvas, p0, p1, w, h, paint);
                        // In the reflected display the header segments use a fixed light-blue
                        // dashed paint, 8 on and 4 off, that ignores the entity colour. The value
                        // 120 is passed through to HeaderSegments.
                        using var tempPaint = new SKPaint
                        {
                            Color = new SKColor(180, 220, 255), StrokeWidth = paint.StrokeWidth, IsAntialias = true,
                            Style = SKPaintStyle.Stroke, PathEffect = SKPathEffect.CreateDash(new float[] { 8, 4 }, 0),
                        };
                        foreach (var (p0, p1) in ReflectedDisplay.HeaderSegments(aDoor, nguDoor,
                            Settings.Display, 120))
                            DrawSeg(canvas, p0, p1, w, h, tempPaint);
                    }
                    else
                    {
                        var doorSegments = aDoor.GetPlanSegments(nguDoor).ToList();
                        // In plan display the first segment is always drawn, and the remaining
                        // segments are drawn only when door swing display is on.
                        for (int i = 0; i < doorSegments.Count; i++)
                        {
                            if (i == 0 || Settings.Display.Plan.ShowDoorSwing)
                                DrawSeg(canvas, doorSegments[i].A, doorSegments[i].B, w, h, paint);
                        }
                    }
                    if (!string.IsNullOrEmpty(aDoor.Tag))
                    {
                        // ResolveGeometry runs against the host wall before GetCenterOnWall.
                        aDoor.ResolveGeometry(nguDoor);
                        // The tag is pushed along the wall normal by half the wall thickness plus
                        // 0.4 times the annotation text height. For example, thickness 200 and
                        // text height 250 give 100 + 100 = 200 from the wall centre.
                        Vec2 tagPos = aDoor.GetCenterOnWall(nguDoor) + nguDoor.Normal * (nguDoor.Thickness / 2 + AnnotateTextHeightMm * 0.4);
                        DrawText(canvas, tagPos, aDoor.Tag, AnnotateTextHeightMm, w, h, paint);
                    }
                }
                break;
            case AecWindow aWin:
                // Windows use the same host-wall lookup and tag placement as doors, but have no
                // reflected or swing variants.
                var nguWin = Document.ActiveEntities.OfType<AecWall>().FirstOrDefault(w => w.Id == aWin.HostWallId);
                if (nguWin != null)
                {
                    foreach (var (p0, p1) in aWin.GetPlanSegments(nguWin))
                        DrawSeg(canvas, p0, p1, w, h, paint);
                    if (!string.IsNullOrEmpty(aWin.Tag))
                    {
                        aWin.ResolveGeometry(nguWin);
                        Vec2 tagPos = aWin.GetCenterOnWall(nguWin) + nguWin.Normal * (nguWin.Thickness / 2 + AnnotateTextHeightMm * 0.4);
                        DrawText(canvas, tagPos, aWin.Tag, AnnotateTextHeightMm, w, h, paint);
                    }
                }
                break;
            case AecOpening aOpen:
                // Openings draw only their jamb segments, and only when the host wall is found.
                var nguOpen = Document.ActiveEntities.OfType<AecWall>().FirstOrDefault(w => w.Id == aOpen.HostWallId);
                if (nguOpen != null)
                {
                    foreach (var seg in aOpen.GetPlanJambSegments(nguOpen))
                        DrawSeg(canvas, seg.A, seg.B, w, h, paint);
                }
                break;
            case AecSpace sp:
                foreach (var (p0, p1) in sp.GetBoundarySegments())
                    DrawSeg(canvas, p0, p1, w, h, paint);
                if (Settings.Display.Plan.ShowSpaceTags)
                {
                    // Space tags are placed at the centroid, with text from AecSpaceLabel.
                    DrawText(canvas, sp.Centroid, AecSpaceLabel.Text(sp, default), AnnotateTextHeightMm, w, h, paint);
                }
                break;
            case AecAxisGrid g:
                DrawAxisGrid(canvas, g, w, h, paint);
                break;
            case AecSlab s:
                DrawSlab(canvas, s, w, h, paint);
                break;
            case AecFoundation f:
                DrawFoundation(canvas, f, w, h, paint);
                break;
            case AecCeiling cl:
                DrawCeiling(canvas, cl, w, h, paint);
                break;
            case AecRamp rp:
                DrawRamp(canvas, rp, w, h, paint);
                break;
            case AecRebar r:
                DrawRebar(canvas, r, w, h, paint);
                break;
            case AecStirrup st:
                DrawStirrup(canvas, st, w, h, paint);
                break;
            // This guarded case comes before the AecElectricalDevice and AecPlumbingFixture cases.
            // Those types reach their own draw methods only when BanChenHinh returns null or names
            // a block missing from Document.Blocks.
            case IHinhTuKhoi khoi when khoi.BanChenHinh() is { } blkKhoi && Document.Blocks.ContainsKey(blkKhoi.BlockName):
                // Thiết bị điện / thiết bị vệ sinh: nhãn Tag vẽ tại điểm neo nhãn, rồi vẽ khối hình.
                var (tagThietBi, lapNhan) = ent switch
                {
                    AecElectricalDevice eld => (eld.Tag, eld.LabelAnchor),
                    AecPlumbingFixture plf => (plf.Tag, plf.LabelAnchor),
                    _ => ("", default)
                };
                // The tag is drawn at 0.8 times the annotation height, left-justified, before the
                // recursive call, because that call reconfigures the shared paint. Types other
                // than the two devices give an empty tag and skip it.
                if (!string.IsNullOrWhiteSpace(tagThietBi))
                {
                    DrawText(canvas, lapNhan, tagThietBi, AnnotateTextHeightMm * 0.8,
                        w, h, paint, TextJustify.Left);
                }
                // The returned block reference is drawn with this entity's layer, one level
                // deeper.
                DrawEntity(canvas, blkKhoi, layer, w, h, sauKhoi + 1);
                break;
            case AecElectricalDevice eld:
                DrawElectricalDevice(canvas, eld, w, h, paint);
                break;
            case AecElectricalCircuit eci:
                DrawElectricalCircuit(canvas, eci, w, h, paint);
                break;
            case AecWireRun wr:
                DrawWireRun(canvas, wr, w, h, paint);
                break;
            case AecPlumbingFixture plf:
                DrawPlumbingFixture(canvas, plf, w, h, paint);
                break;
            case AecPipeRun ppr:
                DrawPipeRun(canvas, ppr, w, h, paint);
                break;
            case AecDuctRun dr:
                DrawDuctRun(canvas, dr, w, h, paint);
                break;
            case AecCableTray ctr:
                DrawCableTray(canvas, ctr, w, h, paint);
                break;
            case AecAirTerminal atr:
                DrawAirTerminal(canvas, atr, w, h, paint);
                break;
            case AecDuctFitting dft:
                DrawDuctFitting(canvas, dft, w, h, paint);
                break;
            case AecAcUnit acu:
                DrawAcUnit(canvas, acu, w, h, paint);
                break;
            case AecColumn aCol:
                foreach (var (p0, p1) in aCol.GetPlanOutline())
                    DrawSeg(canvas, p0, p1, w, h, paint);
                break;
            case AecBeam aBeam:
                foreach (var (p0, p1) in aBeam.GetPlanOutline())
                    DrawSeg(canvas, p0, p1, w, h, paint);
                // Beams draw their outline plus the Start–End axis.
                DrawSeg(canvas, aBeam.Start, aBeam.End, w, h, paint);
                break;
            case AecRoof aRoof:
                var roofBd = aRoof.GetEaveBoundary();
                for (int i = 0; i < roofBd.Count; i++)
                    DrawSeg(canvas, roofBd[i], roofBd[(i + 1) % roofBd.Count], w, h, paint);
                foreach (var (p0, p1) in aRoof.GetRidgeHints())
                    DrawSeg(canvas, p0, p1, w, h, paint);
                break;
            case AecStair aStair:
                // The stair run is an open chain. Fewer than two points draw no run segment.
                for (int i = 0; i < aStair.Run.Count - 1; i++)
                    DrawSeg(canvas, aStair.Run[i], aStair.Run[i + 1], w, h, paint);
                foreach (var (p0, p1) in aStair.GetStringerLines())
                    DrawSeg(canvas, p0, p1, w, h, paint);
                foreach (var (p0, p1) in aStair.GetRiserLines())
                    DrawSeg(canvas, p0, p1, w, h, paint);
                break;
            case AecCurtainWall aCurtainWall:
                DrawSeg(canvas, aCurtainWall.Start, aCurtainWall.End, w, h, paint);
                foreach (var (p0, p1) in aCurtainWall.GetFaceLines())
                    DrawSeg(canvas, p0, p1, w, h, paint);
                foreach (var (p0, p1) in aCurtainWall.GetMullionLines())
                    DrawSeg(canvas, p0, p1, w, h, paint);
                break;
            case AecRailing aRailing:
                for (int i = 0; i < aRailing.Path.Count - 1; i++)
                    DrawSeg(canvas, aRailing.Path[i], aRailing.Path[i + 1], w, h, paint);
                foreach (var (p0, p1) in aRailing.GetFaceLines())
                    DrawSeg(canvas, p0, p1, w, h, paint);
                foreach (var post in aRailing.GetPostPoints())
                {
                    var (px, py) = Camera.WorldToScreen(post, w, h);
                    // Railing posts are circles with a fixed 3 px screen radius, so they do not
                    // scale with zoom.
                    canvas.DrawCircle((float)px, (float)py, 3, paint);
                }
                break;
            case CadBlockReference br:
                // At the maximum depth the insert is skipped entirely, with no fallback cross.
                if (sauKhoi >= SauKhoiToiDa) break;
                // ATTDEF lấy giá trị thuộc tính của bản chèn; các vật khác được sao rồi biến hình theo bản chèn.
                if (Document.Blocks.TryGetValue(br.BlockName, out var blkHop) && blkHop.Entities.Count > 0)
                {
                    // Each entity yielded by KhoiDong.ApThamSo becomes a per-insert copy.
                    // Attribute definitions are replaced by the insert's attribute value, and
                    // other entities come from BanNhapVatConKhoi or, when that returns null, a
                    // fresh clone. Each clone and attribute copy increments
                    // SoBanSaoKhoiKhungTruoc.
                    foreach (var baseEnt in KhoiDong.ApThamSo(blkHop, br))
                    {
                        Entity bien;
                        if (baseEnt is CadAttributeDef def)
                        {
                            bien = br.ThuocTinhTheoBanChen(def);
                            SoBanSaoKhoiKhungTruoc++;
                        }
                        else
                        {
                            var keep = BanNhapVatConKhoi(baseEnt, sauKhoi);
                            if (keep is null)
                            {
                                bien = baseEnt.CloneEntity();
                                SoBanSaoKhoiKhungTruoc++;
                            }
                            else bien = keep;
                        }
                        // The copy is moved into place with the insert transform, text is adjusted
                        // for the insert using MirrText, and a hatch copy takes its pattern data
                        // from the source hatch under the same transform.
                        bien.Transform(br.BienHinh);
                        br.DuaChuTheoBanChen(bien, Settings.MirrText);
                        if (baseEnt is CadHatch bienHatch && bien is CadHatch bHatchMoi)
                            bHatchMoi.NhanNetTuNguon(bienHatch, br.BienHinh);
                        // The copy takes the insert's selection so the whole block is highlighted
                        // together.
                        bien.IsSelected = br.IsSelected;
                        // ByBlock takes the insert's resolved transparency and becomes
                        // Explicit; an unset Legacy value inherits the insert's own value
                        // or, failing that, its resolved one.
                        if (bien.TransparencyMode == TransparencyMode.ByBlock)
                        {
                            bien.Transparency = EntityTransparency.ChoHinhConTrongKhoi(br, LayerOf(br)?.TransparencyPercent ?? 0);
                            bien.TransparencyMode = TransparencyMode.Explicit;
                        }
                        else if (bien.TransparencyMode == TransparencyMode.Legacy && bien.Transparency <= 0)
                            bien.Transparency = br.TransparencyMode == TransparencyMode.Legacy ? br.Transparency
                                : EntityTransparency.ChoHinhConTrongKhoi(br, LayerOf(br)?.TransparencyPercent ?? 0);
                        // Each copy is drawn with its own layer, one level deeper than the insert.
                        DrawEntity(canvas, bien, LayerOf(bien), w, h, sauKhoi + 1);
                    }
                }
                else
                {
                    // Block không tìm thấy/trống: dấu chữ thập + nhãn.
                    DrawText(canvas, br.Insertion, $"[{br.BlockName}]", AnnotateTextHeightMm, w, h, paint);
                    // The placeholder cross has arms of 150 × Scale world units on each side. For
                    // example, Scale 2 gives arms reaching 300 from the insertion point.
                    double cr = 150 * br.Scale;
                    DrawSeg(canvas, br.Insertion + new Vec2(-cr, 0), br.Insertion + new Vec2(cr, 0), w, h, paint);
                    DrawSeg(canvas, br.Insertion + new Vec2(0, -cr), br.Insertion + new Vec2(0, cr), w, h, paint);
                }
                break;
            case CadXref xref:
                // Xref đã nạp: vẽ nội dung với mức mờ XREF; vật trên layer "0" dùng layer của xref.
                if (xref.HasContent)
                {
                    // The outer fade level is saved and restored in finally, so an exception while
                    // drawing content cannot leave the xref fade on for entities drawn later.
                    int khuSavedMo = _mucMoXref;
                    _mucMoXref = XdwgfadectlCommand.MucMoHienThi(Settings);
                    try
                    {
                        foreach (Entity inner in xref.Content)
                        {
                            Layer? innerLayer = LayerOf(inner);
                            // Inner entities with no layer, or on layer "0", are drawn with the
                            // xref's own layer and skip the ShouldDrawEntity check. Others must
                            // pass that check. Hidden entities are always skipped.
                            bool dungLayerKhung = innerLayer is null
                                || string.Equals(innerLayer.Name, "0", StringComparison.OrdinalIgnoreCase);
                            if (!inner.IsHidden
                                && (dungLayerKhung || ShouldDrawEntity(inner, null)))
                            {
                                var ent2 = inner;
                                // ByBlock and inherited transparency clone the inner entity
                                // before changing it, so the xref's stored content is never
                                // modified by drawing.
                                if (inner.TransparencyMode == TransparencyMode.ByBlock)
                                {
                                    ent2 = inner.CloneEntity();
                                    ent2.Transparency = EntityTransparency.ChoHinhConTrongKhoi(xref, LayerOf(xref)?.TransparencyPercent ?? 0);
                                    ent2.TransparencyMode = TransparencyMode.Explicit;
                                }
                                else if (xref.Transparency > 0 && inner.Transparency <= 0
                                    && inner.TransparencyMode == TransparencyMode.Legacy)
                                {
                                    ent2 = inner.CloneEntity();
                                    ent2.Transparency = xref.Transparency;
                                }
                                // Selection is copied from the xref only for the duration of the
                                // draw and restored in finally, because ent2 may be the stored
                                // inner entity when no clone was made.
                                bool selectWas = ent2.IsSelected;
                                ent2.IsSelected = xref.IsSelected;
                                try
                                {
                                    // Depth restarts at 0 for xref content.
                                    DrawEntity(canvas, ent2, dungLayerKhung ? layer : innerLayer, w, h, 0);
                                }
                                finally { ent2.IsSelected = selectWas; }
                            }
                        }
                    }
                    finally { _mucMoXref = khuSavedMo; }
                }
                string loaiXref = $"XREF:{Path.GetFileName(xref.Path)}";
                int mucMoXref = XdwgfadectlCommand.MucMoHienThi(Settings);
                // With a visible rectangle and xref clip frames enabled, the frame is drawn with
                // the label, with 50 and 50 in the slots where images pass brightness and
                // contrast, followed by the xref fade level.
                if (xref.TryGetVisibleRect(out var xrMin, out var xrMax)
                    && FrameDisplay.ShowXrefClipFrame(Settings))
                {
                    DrawClippedUnderlayFrame(canvas, paint, w, h,
                        xrMin, xrMax.X - xrMin.X, xrMax.Y - xrMin.Y,
                        false, default, default, loaiXref, 50, 50,
                        XdwgfadectlCommand.MucMoHienThi(Settings), true);
                }
                else if (!xref.HasContent)
                {
                    // Xref chưa có nội dung: chỉ vẽ nhãn ở tâm vùng hiển thị hoặc tại điểm chèn.
                    var ghost = xref.TryGetVisibleRect(out var minW, out var maxW)
                        ? new Vec2((minW.X + maxW.X) * 0.5, (minW.Y + maxW.Y) * 0.5)
                        : xref.Insertion;
                    // The label paint fades the entity colour by the xref fade level and copies
                    // width, style and antialiasing.
                    using var paintXref = new SKPaint
                    {
                        Color = paint.Color.WithAlpha(UnderlayAdjust.FadeAlpha(
                            paint.Color.Alpha, mucMoXref)),
                        StrokeWidth = paint.StrokeWidth,
                        Style = paint.Style,
                        IsAntialias = paint.IsAntialias,
                    };
                    DrawText(canvas, ghost, loaiXref, AnnotateTextHeightMm,
                        w, h, paintXref);
                }
                break;
            case CadPdfUnderlay pdf:
                // Only the file name is kept from the path, and a page suffix is added when one is
                // set. For example, page 3 gives "PDF:plan.pdf p3".
                string nhanPdf = $"PDF:{Path.GetFileName(pdf.Path)}"
                    + (pdf.Page is { } pg ? $" p{pg}" : "");
                DrawClippedUnderlayFrame(canvas, paint, w, h, pdf.Insertion,
                    pdf.EffectiveWidth, pdf.EffectiveHeight, pdf.HasClip, pdf.ClipMin, pdf.ClipMax, nhanPdf,
                    pdf.Brightness, pdf.Contrast, pdf.Fade,
                    FrameDisplay.ShowPdfFrame(Settings));
                break;
            case CadDwfUnderlay dwf:
                string nhanDwf = $"DWF:{Path.GetFileName(dwf.Path)}"
                    + (dwf.Page is { } pgw ? $" p{pgw}" : "");
                // DWF underlays pass 50, 50 and 0 where PDF and image underlays pass their own
                // brightness, contrast and fade.
                DrawClippedUnderlayFrame(canvas, paint, w, h, dwf.Insertion,
                    dwf.EffectiveWidth, dwf.EffectiveHeight, dwf.HasClip, dwf.ClipMin, dwf.ClipMax, nhanDwf,
                    50, 50, 0,
                    FrameDisplay.ShowDwfFrame(Settings));
                break;
            case CadImageReference img:
                // Vẽ ảnh raster nếu được; khung và tên luôn vẽ, biết ảnh đã vẽ hay chưa.
                bool anhVe = VeAnhRaster(canvas, img, w, h);
                DrawClippedUnderlayFrame(canvas, paint, w, h, img.Insertion,
                    img.EffectiveWidth, img.EffectiveHeight, img.HasClip, img.ClipMin, img.ClipMax,
                    $"IMG:{Path.GetFileName(img.Path)}",
                    img.Brightness, img.Contrast, img.Fade,
                    FrameDisplay.ShowImageFrame(Settings), anhVe);
                break;
            case CadDgnUnderlay dgn:
                // DGN underlays use the same fixed 50, 50 and 0 values as DWF, and a frame switch
                // of their own.
                DrawClippedUnderlayFrame(canvas, paint, w, h, dgn.Insertion,
                    dgn.EffectiveWidth, dgn.EffectiveHeight, dgn.HasClip, dgn.ClipMin, dgn.ClipMax,
                    $"DGN:{Path.GetFileName(dgn.Path)}", 50, 50, 0,
                    FrameDisplay.ShowDgnFrame(Settings));
                break;
        }
    }
}
