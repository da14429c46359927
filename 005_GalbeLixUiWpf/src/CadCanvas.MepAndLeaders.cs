/*
 * Draws MEP (electrical, plumbing, duct, pipe, cable tray), stirrup, angular and arc-length
 * dimension, leader and tolerance entities onto a SkiaSharp canvas. Each Draw method reads
 * world-space segments, circles, arcs and label anchors from its entity and passes them through
 * DrawSeg, DrawText or Camera.WorldToScreen, using the same screen width, height and paint.
 * Angle-based arcs become three-point CadArc objects via CungTuGoc and are then sampled into short
 * segments. Wire and pipe runs share VeThanTuyen, which asks NhayVuotKhung whether a run has
 * jumps. Leaders and arc-length dimensions end in arrowheads built by DimArrowheadGeometry and
 * drawn by DrawArrowheadShape.
 */
using System;
using System.Collections.Generic;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Text;
using GalbeLix.IO;
using SkiaSharp;
using SkiaSharp.Views.Desktop;
using SkiaSharp.Views.WPF;
using Entity = GalbeLix.Core.Entities.Entity;
using TextJustify = GalbeLix.Core.Entities.TextJustify;
using CadHatch = GalbeLix.Core.Entities.CadHatch;
using CadTable = GalbeLix.Core.Entities.CadTable;
using CadTolerance = GalbeLix.Core.Entities.CadTolerance;
using CadLeader = GalbeLix.Core.Entities.CadLeader;
using CadMLeader = GalbeLix.Core.Entities.CadMLeader;
using CadArc = GalbeLix.Core.Entities.CadArc;
using CadCircle = GalbeLix.Core.Entities.CadCircle;
using CadDimension = GalbeLix.Core.Entities.CadDimension;
using CadEllipse = GalbeLix.Core.Entities.CadEllipse;
using CadLine = GalbeLix.Core.Entities.CadLine;
using CadPoint = GalbeLix.Core.Entities.CadPoint;
using CadRay = GalbeLix.Core.Entities.CadRay;
using CadSpline = GalbeLix.Core.Entities.CadSpline;
using CadText = GalbeLix.Core.Entities.CadText;

namespace GalbeLix.Ui.Wpf;

/// <summary>Canvas vẽ CAD qua SkiaSharp.</summary>
public sealed partial class CadCanvas : SKElement
{
    /// <summary>
    /// Draws nothing unless TryTietDienChu succeeds. The section is built with an empty rebar
    /// array, so only its outline and stirrup segments are drawn. The label sits 600 below the
    /// section's lower edge: with DepthMm 500 and Marker.Y 0, it lands at Y = 0 − 250 − 600 = −850.
    /// </summary>
    private void DrawStirrup(SKCanvas canvas, AecStirrup dai, int w, int h, SKPaint paint)
    {
        if (!TryTietDienChu(dai, out var ms)) return;
        var g = RebarSection.Build(ms, Array.Empty<AecRebar>(), dai, dai.Marker);
        foreach (var (p, q) in g.Outline) DrawSeg(canvas, p, q, w, h, paint);
        foreach (var (p, q) in g.Stirrup) DrawSeg(canvas, p, q, w, h, paint);
        DrawText(canvas, new Vec2(dai.Marker.X, dai.Marker.Y - ms.DepthMm / 2 - 600), dai.Label,
            AnnotateTextHeightMm, w, h, paint, TextJustify.Center);
    }

    /// <summary>
    /// Draws the plan symbol in three passes (straight segments, full circles, sampled arcs) and
    /// then an optional centred label at 0.8 of the annotation text height.
    /// </summary>
    private void DrawElectricalDevice(SKCanvas canvas, AecElectricalDevice tb, int w, int h, SKPaint paint)
    {
        foreach (var (p, q) in tb.GetPlanSegments()) DrawSeg(canvas, p, q, w, h, paint);
        foreach (var (p, r) in tb.GetPlanCircles())
        {
            var (mx, my) = Camera.WorldToScreen(p, w, h);
            // The world radius becomes a screen radius by dividing by Camera.Scale, so r = 150 at
            // Scale 10 gives 15 px. The 1e-9 floor avoids dividing by a zero scale.
            canvas.DrawCircle((float)mx, (float)my, (float)(r / Math.Max(Camera.Scale, 1e-9)), paint);
        }
        foreach (var (tam, banKinh, gocDau, gocQuet) in tb.GetPlanArcs())
        {
            // Each arc is sampled into a polyline of up to SoDoanCungToiDa pieces and joined point
            // to point; a result with fewer than two points draws nothing.
            var poly = CungTuGoc(tam, banKinh, gocDau, gocQuet).SamplePoints(SoDoanCungToiDa);
            for (var i = 0; i < poly.Count - 1; i++) DrawSeg(canvas, poly[i], poly[i + 1], w, h, paint);
        }
        // Floor-mounted devices show Tag plus MountLabel, or only MountLabel when Tag is blank.
        // Every other mount reference shows only Tag.
        var label = tb.MountReference == ElectricalMountReference.Floor
            ? string.IsNullOrWhiteSpace(tb.Tag) ? tb.MountLabel : tb.Tag + " " + tb.MountLabel
            : tb.Tag;
        // A blank label is skipped, so devices with no Tag and a non-floor mount get no text.
        if (!string.IsNullOrWhiteSpace(label))
            DrawText(canvas, tb.LabelAnchor, label, AnnotateTextHeightMm * 0.8, w, h, paint, TextJustify.Center);
    }

    private void DrawElectricalCircuit(SKCanvas canvas, AecElectricalCircuit mach, int w, int h, SKPaint paint)
    {
        foreach (var (p, q) in mach.GetPlanSegments()) DrawSeg(canvas, p, q, w, h, paint);
        DrawText(canvas, mach.LabelAnchor, mach.PlanLabel, AnnotateTextHeightMm, w, h, paint, TextJustify.Center);
    }

    private void DrawWireRun(SKCanvas canvas, AecWireRun tuyen, int w, int h, SKPaint paint)
    {
        // The run body is drawn first, then the conductor ticks. Labels along the run are added
        // only when the label spacing allows them.
        VeThanTuyen(canvas, tuyen.Id, tuyen.Path, w, h, paint);
        foreach (var (p, q) in tuyen.GetConductorTicks())
            DrawSeg(canvas, p, q, w, h, paint);
        if (!NhanDocTuyen.CoNhan(tuyen.LabelSpacingMm)) return;
        // The circuit index is built from the document's model entities on first need and reused
        // on later calls through the null-coalescing assignment.
        _machTheoId ??= NhanDocTuyen.ChiMucMach(Document?.ModelEntities);
        // A CircuitId missing from the index gives the dictionary default, which is passed to
        // GetRunLabels.
        VeNhanDocTuyen(canvas, tuyen.GetRunLabels(_machTheoId.GetValueOrDefault(tuyen.CircuitId)), w, h, paint);
    }

    /// <summary>Vẽ thân tuyến: đường gấp khúc, hoặc các đoạn + cung nhảy vượt nếu tuyến có nhảy.</summary>
    private void VeThanTuyen(SKCanvas canvas, Guid id, IReadOnlyList<Vec2> path, int w, int h, SKPaint paint)
    {
        var banDo = NhayVuotKhung;
        // Without jumps the path is drawn as a plain polyline; a path with zero or one point draws
        // nothing.
        if (!banDo.CoNhay(id))
        {
            for (var i = 1; i < path.Count; i++)
                DrawSeg(canvas, path[i - 1], path[i], w, h, paint);
            return;
        }

        // With jumps, HinhCua splits the path into straight pieces and jump arcs. The arcs go
        // through VeCungTheoCoManHinh rather than fixed sampling.
        var hinh = banDo.HinhCua(id, path);
        foreach (var (p, q) in hinh.Doan) DrawSeg(canvas, p, q, w, h, paint);
        foreach (var (tam, ban, dau, que) in hinh.Cung)
            VeCungTheoCoManHinh(canvas, CungTuGoc(tam, ban, dau, que), w, h, paint);
    }

    private void VeNhanDocTuyen(SKCanvas canvas, IReadOnlyList<NhanTuyen> nhan, int w, int h, SKPaint paint)
    {
        // Each label keeps its own position, height and rotation, so text can follow the direction
        // of the run.
        foreach (var item in nhan)
            DrawText(canvas, item.Position, item.Text, item.HeightMm, w, h, paint, TextJustify.Center, item.RotationDeg);
    }

    /// <summary>
    /// Uses the same three geometry passes as the electrical device. The label always combines Tag
    /// and MountLabel and is drawn without a blank check.
    /// </summary>
    private void DrawPlumbingFixture(SKCanvas canvas, AecPlumbingFixture tb, int w, int h, SKPaint paint)
    {
        foreach (var (p, q) in tb.GetPlanSegments()) DrawSeg(canvas, p, q, w, h, paint);
        foreach (var (p, r) in tb.GetPlanCircles())
        {
            var (mx, my) = Camera.WorldToScreen(p, w, h);
            canvas.DrawCircle((float)mx, (float)my, (float)(r / Math.Max(Camera.Scale, 1e-9)), paint);
        }
        foreach (var (tam, banKinh, gocDau, gocQuet) in tb.GetPlanArcs())
        {
            var poly = CungTuGoc(tam, banKinh, gocDau, gocQuet).SamplePoints(SoDoanCungToiDa);
            for (var i = 0; i < poly.Count - 1; i++) DrawSeg(canvas, poly[i], poly[i + 1], w, h, paint);
        }
        var label = string.IsNullOrWhiteSpace(tb.Tag) ? tb.MountLabel : tb.Tag + " " + tb.MountLabel;
        DrawText(canvas, tb.LabelAnchor, label, AnnotateTextHeightMm * 0.8, w, h, paint, TextJustify.Center);
    }

    private void DrawPipeRun(SKCanvas canvas, AecPipeRun ong, int w, int h, SKPaint paint)
    {
        // A riser is drawn only as a circle with its own label, and the early return skips the run
        // body, flow arrows and run labels.
        if (ong.GetRiserCircle() is (var center, var radius))
        {
            var (mx, my) = Camera.WorldToScreen(center, w, h);
            canvas.DrawCircle((float)mx, (float)my, (float)(radius / Math.Max(Camera.Scale, 1e-9)), paint);
            DrawText(canvas, ong.RiserLabelAnchor, ong.RiserLabelText, AnnotateTextHeightMm * 0.8, w, h, paint, TextJustify.Center);
            return;
        }

        VeThanTuyen(canvas, ong.Id, ong.Path, w, h, paint);
        foreach (var (p, q) in ong.GetFlowArrows())
            DrawSeg(canvas, p, q, w, h, paint);
        // Runs flagged with a legacy label get one centred plan label; the rest get labels placed
        // along the run.
        if (ong.HasLegacyLabel)
            DrawText(canvas, ong.LabelAnchor, ong.PlanLabel, AnnotateTextHeightMm * 0.8, w, h, paint, TextJustify.Center);
        else
            VeNhanDocTuyen(canvas, ong.GetRunLabels(), w, h, paint);
    }
    private void VeBongOngDung(SKCanvas canvas, int w, int h, string? vpKey = null)
    {
        // Entities come from OngDungQuaTang for the document. Each must pass the viewport filter
        // for vpKey and the view check, then draws with its own layer through DrawEntity.
        foreach (var p in OngDungQuaTang.BongTrenTangDangMo(Document))
            if (ShouldDrawEntity(p, vpKey) && InView(p)) DrawEntity(canvas, p, LayerOf(p), w, h);
    }

    private void DrawDuctRun(SKCanvas canvas, AecDuctRun ong, int w, int h, SKPaint paint)
    {
        // Centre segments are drawn before the outline; the label follows the same Tag plus size
        // rule as air terminals.
        foreach (var (p, q) in ong.GetPlanSegments()) DrawSeg(canvas, p, q, w, h, paint);
        foreach (var (p, q) in ong.GetPlanOutline()) DrawSeg(canvas, p, q, w, h, paint);
        var label = string.IsNullOrWhiteSpace(ong.Tag) ? ong.SizeLabel : ong.Tag + " " + ong.SizeLabel;
        DrawText(canvas, ong.LabelAnchor, label, AnnotateTextHeightMm * 0.8, w, h, paint, TextJustify.Center);
    }

    private void DrawCableTray(SKCanvas canvas, AecCableTray mang, int w, int h, SKPaint paint)
    {
        foreach (var (p, q) in mang.GetPlanSegments()) DrawSeg(canvas, p, q, w, h, paint);
        // Cable trays have no single label and are annotated only with labels placed along the
        // run.
        VeNhanDocTuyen(canvas, mang.GetRunLabels(), w, h, paint);
    }

    private void DrawAirTerminal(SKCanvas canvas, AecAirTerminal mieng, int w, int h, SKPaint paint)
    {
        foreach (var (p, q) in mieng.GetPlanSegments()) DrawSeg(canvas, p, q, w, h, paint);
        var label = string.IsNullOrWhiteSpace(mieng.Tag) ? mieng.SizeLabel : mieng.Tag + " " + mieng.SizeLabel;
        DrawText(canvas, mieng.LabelAnchor, label, AnnotateTextHeightMm * 0.8, w, h, paint, TextJustify.Center);
    }

    /// <summary>
    /// Duct fittings have segments and sampled arcs but no label.
    /// </summary>
    private void DrawDuctFitting(SKCanvas canvas, AecDuctFitting pk, int w, int h, SKPaint paint)
    {
        foreach (var (p, q) in pk.GetPlanSegments()) DrawSeg(canvas, p, q, w, h, paint);
        foreach (var (tam, banKinh, gocDau, gocQuet) in pk.GetPlanArcs())
        {
            var poly = CungTuGoc(tam, banKinh, gocDau, gocQuet).SamplePoints(SoDoanCungToiDa);
            for (var i = 0; i < poly.Count - 1; i++) DrawSeg(canvas, poly[i], poly[i + 1], w, h, paint);
        }
    }

    private void DrawAcUnit(SKCanvas canvas, AecAcUnit dan, int w, int h, SKPaint paint)
    {
        foreach (var (p, q) in dan.GetPlanSegments()) DrawSeg(canvas, p, q, w, h, paint);
        DrawText(canvas, dan.LabelAnchor, dan.PlanLabel, AnnotateTextHeightMm * 0.8, w, h, paint, TextJustify.Center);
    }

    /// <summary>
    /// Builds a three-point arc from centre, radius, start angle and signed sweep in radians. The
    /// midpoint at half the sweep keeps the sweep direction. Example: centre (0,0), radius 1, start
    /// 0, sweep π/2 gives Start (1,0), Mid (0.707,0.707), End (0,1).
    /// </summary>
    private static CadArc CungTuGoc(Vec2 tam, double banKinh, double gocDauRad, double gocQuetRad)
    {
        Vec2 Tren(double goc) => tam + new Vec2(banKinh * Math.Cos(goc), banKinh * Math.Sin(goc));
        return new CadArc { Start = Tren(gocDauRad), Mid = Tren(gocDauRad + gocQuetRad / 2), End = Tren(gocDauRad + gocQuetRad) };
    }

    /// <summary>Kích thước góc: các đường gióng + cung + chữ.</summary>
    private void DrawAngularDimension(
        SKCanvas canvas,
        CadDimension dim,
        int w,
        int h,
        SKPaint paint,
        double textHeightMm)
    {
        // Extension lines are drawn first, then the arc, then the label at the stored text point.
        var textPoint = dim.TextPoint;

        foreach (var (a, b) in dim.AngularExtensionSegments())
            DrawSeg(canvas, a, b, w, h, paint);

        var label = DimInspectGeometry.LabelText(dim, Document.DimStyles, Settings.DimArcsym);
        // The arc uses half the view-resolution segment count with a floor of 8, so 10 gives 8 and
        // 64 gives 32.
        var segments = Math.Max(8, ViewResSegments() / 2);
        var arc = dim.AngularArcPoints(segments);
        for (var i = 0; i + 1 < arc.Count; i++)
            DrawSeg(canvas, arc[i], arc[i + 1], w, h, paint);

        VeChuKichThuoc(canvas, dim, textPoint, label, textHeightMm, w, h, paint);
    }

    /// <summary>Kích thước chiều dài cung: cung kích thước + 2 gân từ các chân + đường dẫn (nếu có).</summary>
    private void DrawArcLengthDimension(
        SKCanvas canvas,
        CadDimension dim,
        int w,
        int h,
        SKPaint paint,
        double textHeightMm)
    {
        var label = DimInspectGeometry.LabelText(dim, Document.DimStyles, Settings.DimArcsym);
        // When the dimension arc cannot be computed, it falls back to a straight line from Start
        // to End with the label at DimLinePoint.
        if (dim.ArcDimensionArcPoints() is not (var arcA1, var arcMidPt, var arcA2))
        {
            DrawSeg(canvas, dim.Start, dim.End, w, h, paint);
            VeChuKichThuoc(canvas, dim, dim.DimLinePoint, label, textHeightMm, w, h, paint);
            return;
        }

        // Cung kích thước: bán kính tới điểm cung đầu, quét cùng chiều cung gốc.
        var dc = default(Vec2);
        var dr = 0.0;
        CadDimension.TryArcCircle(dim.Start, dim.ArcMid, dim.End, out dc, out dr);
        // The dimension arc's radius is the distance from the centre of the measured arc to the
        // first dimension-arc point. Its start angle is that point's angle.
        var arcR = Vec2.Distance(dc, arcA1);
        var dimMidAngle = Math.Atan2(arcA1.Y - dc.Y, arcA1.X - dc.X);
        var fullSweep = GalbeLix.Core.Entities.CadDimension.ComputeArcSweepRad(dc, dim.Start, dim.ArcMid, dim.End);
        var ccw = IsCounterClockwiseArc(dc, dim.Start, dim.ArcMid, dim.End);
        // The unsigned sweep gets the measured arc's direction, so the dimension arc turns the
        // same way as the measured arc.
        var signedSweep = ccw ? fullSweep : -fullSweep;
        var segs = Math.Max(8, ViewResSegments() / 2);
        Vec2? prev = null;
        // Steps from 0 to segs inclusive, giving segs + 1 points and segs segments. With sweep π/2
        // counter-clockwise and segs 8, each step adds π/16.
        for (var i = 0; i <= segs; i++)
        {
            var ang = dimMidAngle + signedSweep * i / segs;
            var p = dc + new Vec2(Math.Cos(ang), Math.Sin(ang)) * arcR;
            if (prev != null)
                DrawSeg(canvas, prev.Value, p, w, h, paint);
            prev = p;
        }

        // 2 gân nối 2 chân cung tới 2 đầu cung kích thước
        DrawSeg(canvas, dim.Start, arcA1, w, h, paint);
        DrawSeg(canvas, dim.End, arcA2, w, h, paint);

        // Đường dẫn (nếu có)
        if (dim.ArcLeaderLine() is (var la1, var la2))
        {
            DrawSeg(canvas, la1, la2, w, h, paint);
            // Mũi tên đầu leader
            var kindLeader = DimArrowheadGeometry.KindOf(Document.DimStyles, dim.StyleName);
            var leaderShapes = dim.ArcLeaderArrowheadSegments(Document.DimStyles);
            foreach (var shape in DimArrowheadGeometry.Shapes(leaderShapes, kindLeader))
                DrawArrowheadShape(canvas, shape, w, h, paint);
        }

        // The label is placed at the dimension arc's midpoint, not at the stored text point.
        VeChuKichThuoc(canvas, dim, arcMidPt, label, textHeightMm, w, h, paint);
    }

    /// <summary>Cung start → mid → end có đi ngược chiều kim đồng hồ hay không.</summary>
    private static bool IsCounterClockwiseArc(Vec2 center, Vec2 start, Vec2 mid, Vec2 end)
    {
        // C# % keeps the sign of the dividend, so a negative remainder is shifted by 2π into [0,
        // 2π).
        static double Norm(double rad)
        {
            var r = rad % (2 * Math.PI);
            return r < 0 ? r + 2 * Math.PI : r;
        }

        var startAngle = Math.Atan2(start.Y - center.Y, start.X - center.X);
        var midDelta = Norm(Math.Atan2(mid.Y - center.Y, mid.X - center.X) - startAngle);
        var endDelta = Norm(Math.Atan2(end.Y - center.Y, end.X - center.X) - startAngle);
        // Measures mid and end counter-clockwise from start. The arc is counter-clockwise when end
        // is reached no earlier than mid. Start 0, mid π/2, end π gives π ≥ π/2, so true. Start 0,
        // mid −π/2 (3π/2 after normalising), end π gives false.
        return endDelta >= midDelta;
    }

    // ============= MLEADER + TOLERANCE =============
    /// <summary>Hệ số tỉ lệ MLEADER hiệu lực lấy từ Settings.</summary>
    private double MLeaderScale => Settings.EffectiveMLeaderScale;

    private void DrawLeader(SKCanvas canvas, CadLeader leader, int w, int h, SKPaint paint)
    {
        // The arrow size is derived once from the effective MLEADER scale and used for both the
        // first segment's start point and the arrowhead.
        var scale = leader.CoMuiTenHieuLuc(MLeaderScale);
        for (var i = 0; i < leader.Vertices.Count - 1; i++)
        {
            // Đoạn đầu bắt đầu từ điểm đầu nét dẫn (không có thì bỏ đoạn này)
            var tip = i == 0 ? leader.DiemDauNetDan(scale) : leader.Vertices[i];
            if (tip.HasValue)
                DrawSeg(canvas, tip.Value, leader.Vertices[i + 1], w, h, paint);
        }

        // Vẽ mũi tên (hoặc chấm) ở đầu đường dẫn
        if (leader.Vertices.Count >= 2)
        {
            DrawArrowhead(
                canvas,
                leader.Vertices[0],
                leader.ArrowDirection,
                scale,
                w,
                h,
                paint,
                leader.ArrowKind);
        }

        // Text + gạch đế nếu có text
        if (leader.Vertices.Count > 0 && !string.IsNullOrEmpty(leader.Text))
        {
            // The text layout gives an anchor and a side. Right-side layout right-justifies the
            // text, so it grows away from the leader.
            var boTri = leader.TinhBoTriChu(62.5);
            DrawText(
                canvas,
                boTri.Neo,
                leader.Text,
                leader.TextHeight,
                w,
                h,
                paint,
                boTri.CanPhai
                    ? TextJustify.Right
                    : TextJustify.Left);

            // Gạch đế ngang dài bằng chiều rộng chữ ước tính
            if (leader.DoanGachChan(leader.BeRongChu()) is (var g1, var g2))
                DrawSeg(canvas, g1, g2, w, h, paint);
        }
    }

    private void DrawMLeader(SKCanvas canvas, CadMLeader mleader, int w, int h, SKPaint paint)
    {
        // Vẽ từng đường dẫn kèm mũi tên ở đầu
        for (var i = 0; i < mleader.LeaderCount; i++)
        {
            // Each leader path is drawn as a polyline. Its arrowhead sits at path[0], with size
            // 100 × MLeaderScale and the default Standard kind.
            var path = mleader.LeaderPath(i);
            for (var k = 0; k < path.Count - 1; k++)
                DrawSeg(canvas, path[k], path[k + 1], w, h, paint);
            DrawArrowhead(
                canvas,
                path[0],
                mleader.ArrowDirectionOf(path[0]),
                100.0 * MLeaderScale,
                w,
                h,
                paint);
        }
        // MLeader text is always left-justified at its stored position.
        if (!string.IsNullOrEmpty(mleader.Text))
            DrawText(canvas, mleader.TextPosition, mleader.Text, mleader.TextHeight, w, h, paint, TextJustify.Left);
    }

    private void DrawTolerance(SKCanvas canvas, CadTolerance tolerance, int w, int h, SKPaint paint)
    {
        // Vẽ khung chữ nhật bao (Feature Control Frame)
        var lb = tolerance.FrameMin;
        var tr = tolerance.FrameMax;
        var bl = lb;
        var br = new Vec2(tr.X, lb.Y);
        var topR = tr;
        var topL = new Vec2(lb.X, tr.Y);
        DrawSeg(canvas, bl, br, w, h, paint);
        DrawSeg(canvas, br, topR, w, h, paint);
        DrawSeg(canvas, topR, topL, w, h, paint);
        DrawSeg(canvas, topL, bl, w, h, paint);

        // Frame content is drawn only when non-empty, left-justified at TextPosition.
        if (!string.IsNullOrEmpty(tolerance.DisplayContent))
            DrawText(canvas, tolerance.TextPosition, tolerance.DisplayContent, tolerance.TextHeight, w, h, paint, TextJustify.Left);
    }

    /// <summary>Mũi tên / chấm vẽ tại 1 điểm, hình dạng theo kiểu mũi tên.</summary>
    private void DrawArrowhead(
        SKCanvas canvas,
        Vec2 tip,
        Vec2 arrowDir,
        double size,
        int w,
        int h,
        SKPaint paint,
        DimArrowheadKind kind = DimArrowheadKind.Standard)
    {
        // The shape is built with a fixed 45-degree arm angle, and the direction passes through
        // CadLeader.HuongDauMutRaNgoai first. DimArrowheadGeometry.Shapes may return several
        // pieces, each drawn separately.
        var armAngle = 45.0;
        var shape = DimArrowheadGeometry.Build(
            kind,
            tip,
            CadLeader.HuongDauMutRaNgoai(arrowDir),
            size,
            armAngle);
        foreach (var seg in DimArrowheadGeometry.Shapes(shape, kind))
            DrawArrowheadShape(canvas, seg, w, h, paint);
    }

    /// <summary>Vẽ shape mũi tên: polyline hở, hoặc đa giác kín (tô bằng màu nét nếu Filled).</summary>
    private void DrawArrowheadShape(
        SKCanvas canvas,
        DimArrowheadShape shape,
        int w,
        int h,
        SKPaint paint)
    {
        // Fewer than two points cannot form a line or polygon, so nothing is drawn.
        if (shape.Points.Count < 2)
            return;

        // Open shapes are drawn segment by segment in world coordinates through DrawSeg.
        if (!shape.Closed)
        {
            for (var i = 0; i + 1 < shape.Points.Count; i++)
                DrawSeg(canvas, shape.Points[i], shape.Points[i + 1], w, h, paint);
            return;
        }

        // Closed shapes are converted point by point to screen coordinates so SKPath can close and
        // fill them.
        using var path = new SKPath();
        var (ax, ay) = Camera.WorldToScreen(shape.Points[0], w, h);
        path.MoveTo((float)ax, (float)ay);
        for (var i = 1; i < shape.Points.Count; i++)
        {
            var (px, py) = Camera.WorldToScreen(shape.Points[i], w, h);
            path.LineTo((float)px, (float)py);
        }

        path.Close();
        // Filled shapes use a temporary fill paint with the stroke colour. The outline is then
        // drawn over it with the given paint, so filled and unfilled shapes share the same edge.
        if (shape.Filled)
        {
            using var fill = new SKPaint
            {
                Color = paint.Color,
                Style = SKPaintStyle.Fill,
                IsAntialias = true,
            };
            canvas.DrawPath(path, fill);
        }

        canvas.DrawPath(path, paint);
    }
}
