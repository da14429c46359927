using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Aec.Entities;
using GalbeLix.Aec.Model;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Display;

/// <summary>
/// Thân đối tượng AEC khi <b>cắt</b> (hiển thị mặt cắt).
///
/// <para>Mỗi cấu kiện được chiếu về <b>một hoặc nhiều hộp đặc</b> (hai góc trên mặt bằng ×
/// đáy/đỉnh mm tuyệt đối). Trước hết lấy từ <c>ModelExtrusion.BoxesFromEntity</c>; cấu kiện
/// không có hộp nào ở đó (trần, móng, ram dốc, tuyến ống/gió/điện/máng cáp) thì dùng khối
/// bổ sung theo đường bao hoặc theo hồ sơ cao độ của tuyến.</para>
/// </summary>
public static class SectionSolids
{
    /// <summary>Mốc cao độ của một tầng dùng cho mặt cắt.</summary>
    public readonly record struct MocTang(
        Level Level, double SanMm, double ChieuCaoTangMm,
        double DayKetCauTrenMm, double LeoThangMm);

    /// <summary>
    /// Builds the elevation marks of one storey; a null level falls back to floor 0 and uses the
    /// storey height as the top structural base.
    /// </summary>
    public static MocTang MocCuaTang(ProjectDocument doc, Level? level, double drawingDefaultMm)
    {
        double cao = LevelHeights.StoreyHeightMm(level, drawingDefaultMm);
        // With no level there is nothing above to look up, so the structural top is taken as the
        // storey height itself.
        double tran = level is null ? cao : ElevationModel.DayKetCauTrenMm(doc, level, drawingDefaultMm);
        double san = level?.ElevationMm ?? 0;
        return new MocTang(level!, san, cao, tran, ModelExtrusion.LeoThangMm(level, doc.Levels, drawingDefaultMm));
    }

    /// <summary>
    /// If the active level id matches no level, this passes null and gets the floor-0 fallback
    /// marks.
    /// </summary>
    public static MocTang MocTangDangMo(ProjectDocument doc, double drawingDefaultMm)
        => MocCuaTang(doc, doc.Levels.FirstOrDefault(l => l.Id == doc.ActiveLevelId), drawingDefaultMm);

    /// <summary>
    /// Yields each active entity paired with each of its boxes, so one entity can appear several
    /// times.
    /// </summary>
    public static IEnumerable<(Entity entity, ExtrusionBox box)> TuTangDangMo(
        ProjectDocument doc, double drawingDefaultMm)
    {
        var moc = MocTangDangMo(doc, drawingDefaultMm);
        foreach (Entity e in doc.ActiveEntities)
            foreach (ExtrusionBox box in Khoi(e, moc))
                yield return (e, box);
    }

    /// <summary>Các hộp của cả nhà, lần lượt theo từng tầng.</summary>
    public static IEnumerable<(Entity entity, ExtrusionBox box)> TuCaNha(
        ProjectDocument doc, double drawingDefaultMm)
    {
        // Storeys are walked from lowest to highest elevation, so boxes come out bottom-up.
        foreach (Level level in doc.Levels.OrderBy(l => l.ElevationMm))
        {
            var moc = MocCuaTang(doc, level, drawingDefaultMm);
            // Only the first construct on each level is used; a level without a construct yields
            // no boxes.
            var con = doc.Constructs.FirstOrDefault(c => c.LevelId == level.Id);
            if (con is null) continue;
            foreach (Entity e in con.Entities)
                foreach (ExtrusionBox box in Khoi(e, moc))
                    yield return (e, box);
        }
    }

    /// <summary>
    /// Một đối tượng → các hộp đặc của nó ở mặt cắt ấy. Lấy từ
    /// <c>ModelExtrusion.BoxesFromEntity</c>; không có hộp nào thì dùng khối bổ sung.
    /// </summary>
    public static IEnumerable<ExtrusionBox> Khoi(Entity e, MocTang moc)
    {
        // Tracks whether the extrusion model produced any box, so the fallback solid is used only
        // when it produced none.
        var coRoi = false;
        foreach (var box in ModelExtrusion.BoxesFromEntity(
                     e, moc.SanMm, moc.ChieuCaoTangMm, moc.LeoThangMm))
        {
            coRoi = true;
            yield return box;
        }
        // An entity that already has extrusion boxes never also gets fallback boxes, which avoids
        // doubled solids.
        if (coRoi) yield break;
        foreach (var bosung in KhoiBoSung(e, moc))
            yield return bosung;
    }

    /// <summary>
    /// Fallback solids for kinds that the extrusion model does not box; any other kind yields
    /// nothing.
    /// </summary>
    private static IEnumerable<ExtrusionBox> KhoiBoSung(Entity e, MocTang moc)
    {
        switch (e)
        {
            case AecCeiling c:
                foreach (var box in HopTuDuongBao(e, c.Boundary, moc)) yield return box;
                break;
            case AecFoundation f:
                foreach (var box in HopTuDuongBao(e, f.GetOutline(), moc)) yield return box;
                break;
            case AecRamp rp:
                foreach (var box in KhoiRam(rp, moc)) yield return box;
                break;
            case AecPipeRun:
            case AecDuctRun:
            case AecWireRun:
            case AecCableTray:
            {
                // Tuyến kỹ thuật: khối cắt theo hồ sơ cao độ của chính tuyến.
                var (hoSo, _) = MepClash.LapHoSoTuyen(e, moc.SanMm, false);
                // A profile with zero or negative height yields no segments, so an empty section
                // is never drawn.
                if (hoSo is { CaoMm: > 1e-9 } h)
                    foreach (var (a, b, bd) in h.Doan())
                        yield return new ExtrusionBox(a, b, bd.BottomMm, bd.TopMm);
                break;
            }
        }
    }

    /// <summary>
    /// One box spanning the outline's plan extent; an empty outline or a missing elevation band
    /// yields nothing.
    /// </summary>
    private static IEnumerable<ExtrusionBox> HopTuDuongBao(
        Entity e, IReadOnlyList<Vec2> duongBao, MocTang moc)
    {
        var hop = HopBao(duongBao, 0);
        var dai = Dai(e, moc);
        if (hop is not { } h || dai is not { } band) yield break;
        yield return new ExtrusionBox(h.min, h.max, band.BottomMm, band.TopMm);
    }

    private static IEnumerable<ExtrusionBox> KhoiRam(AecRamp ram, MocTang moc)
    {
        var hop = HopBao(ram.GetOutline(), 0);
        var dai = Dai(ram, moc);
        if (hop is not { } h || dai is not { } band) yield break;
        SlopedTop? nghieng = null;
        // A slope is set only when both run and rise are nonzero, so a flat or zero-length ramp
        // keeps a flat top.
        double dai2D = ram.RunLengthMm;
        if (dai2D > 1e-6 && Math.Abs(ram.RiseMm) > 1e-9)
        {
            var huong = (ram.End - ram.Start).Normalized();
            // Slope vector is the unit run direction times rise over run; for example a 600 mm
            // rise over 6000 mm gives 0.1 mm per mm.
            var doc = huong * (ram.RiseMm / dai2D);
            nghieng = new SlopedTop(ram.Start, moc.SanMm + ram.StartElevationMm, doc);
        }
        yield return new ExtrusionBox(h.min, h.max, band.BottomMm, band.TopMm, nghieng);
    }

    private static ElevationBand? Dai(Entity e, MocTang moc)
        => ElevationModel.DaiCaoDo(e, moc.Level, moc.ChieuCaoTangMm, moc.DayKetCauTrenMm);

    /// <summary>
    /// Axis-aligned bounds grown by the given margin on every side; returns null for an empty point
    /// list.
    /// </summary>
    private static (Vec2 min, Vec2 max)? HopBao(IReadOnlyList<Vec2> pts, double nong)
    {
        if (pts.Count == 0) return null;
        double xmin = pts[0].X, xmax = pts[0].X, ymin = pts[0].Y, ymax = pts[0].Y;
        for (int i = 1; i < pts.Count; i++)
        {
            xmin = Math.Min(xmin, pts[i].X); xmax = Math.Max(xmax, pts[i].X);
            ymin = Math.Min(ymin, pts[i].Y); ymax = Math.Max(ymax, pts[i].Y);
        }
        return (new Vec2(xmin - nong, ymin - nong), new Vec2(xmax + nong, ymax + nong));
    }
}
