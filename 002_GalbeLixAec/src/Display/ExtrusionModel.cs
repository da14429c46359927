using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Aec.Entities;

namespace GalbeLix.Aec.Display;

/// <summary>Một khối extrusion 3D thuần (Z-up, kích thước theo mm) từ một phần tử AEC.
/// Live render: renderer chỉ nhận lưới tam giác — thêm loại AEC mới không đụng renderer.</summary>
public readonly record struct ExtrusionBox(
    Vec2 Min, Vec2 Max, double BottomMm, double TopMm, SlopedTop? Slope = null)
{
    /// <summary>Đỉnh khối tại một điểm mặt bằng (nghiêng nếu có Slope, kẹp trong
    /// [BottomMm,TopMm]). Dùng cho cắt thông tầng/mái dốc: clip phải KHỚP khối dựng.</summary>
    public double TopMmAt(Vec2 point) =>
        Slope is SlopedTop s ? Math.Clamp(s.TopMmAt(point), BottomMm, TopMm) : TopMm;
}

/// <summary>Tạo khối extrusion từ tài liệu, phương án A (raw geometry):
/// tường/khối/dầm/sàn/cầu thang → hộp AABB (cao = theo tầng); mỗi tầng xếp theo
/// cao độ ElevationMm của Level.</summary>
public static class ModelExtrusion
{
    public static IEnumerable<ExtrusionBox> FromActiveConstruct(ProjectDocument doc, double drawingDefaultMm)
        => FromActiveConstructWithSource(doc, drawingDefaultMm).Select(x => x.Box);

    /// <summary>Như FromActiveConstruct nhưng giữ entity nguồn — cần để gán phần tử
    /// vào đúng nhóm vật thể (cắt/ẩn theo từng object).</summary>
    public static IEnumerable<(Entity Source, ExtrusionBox Box)> FromActiveConstructWithSource(
        ProjectDocument doc, double drawingDefaultMm)
    {
        // With no matching active level, boxes start at elevation 0.
        var level = doc.Levels.FirstOrDefault(l => l.Id == doc.ActiveLevelId);
        double bottom = level?.ElevationMm ?? 0.0;
        double h = LevelHeights.StoreyHeightMm(level, drawingDefaultMm);
        // Stairs climb floor to floor up to the next level when one exists, otherwise over the
        // storey height.
        double leoThang = LeoThangMm(level, doc.Levels, drawingDefaultMm);
        foreach (var e in doc.ActiveEntities)
            foreach (var b in BoxesFromEntity(e, bottom, h, leoThang))
                yield return (e, b);
    }

    /// <summary>Chiều cao bậc thang KẾT NỐI vào tầng tiếp theo nếu còn trong đồ án
    /// (sàn tới sàn); không thì lấy chiều cao tầng.</summary>
    public static double LeoThangMm(Level? level, IReadOnlyList<Level> levels, double drawingDefaultMm)
    {
        var leo = AecStair.SanToiSanMm(level, levels);
        return leo ?? LevelHeights.StoreyHeightMm(level, drawingDefaultMm);
    }

    public static IEnumerable<ExtrusionBox> FromLevel(ProjectDocument doc, Level level, double drawingDefaultMm)
    {
        // Only the first construct tied to this level is used. A level without one yields no
        // boxes.
        var construct = doc.Constructs.FirstOrDefault(c => c.LevelId == level.Id);
        var entities = construct?.Entities ?? new List<Entity>();
        return FromEntities(entities, level, doc.Levels, drawingDefaultMm);
    }

    /// <summary>Toàn công trình xếp chồng theo ElevationMm của Level.</summary>
    public static IEnumerable<ExtrusionBox> FromAllLevels(ProjectDocument doc, double drawingDefaultMm)
    {
        // Boxes come out in doc.Levels order, each level at its own ElevationMm.
        foreach (var lvl in doc.Levels)
            foreach (var b in FromLevel(doc, lvl, drawingDefaultMm))
                yield return b;
    }

    private static IEnumerable<ExtrusionBox> FromEntities(
        IEnumerable<Entity> entities, Level? level, IReadOnlyList<Level> levels, double drawingDefaultMm)
    {
        double bottom = level?.ElevationMm ?? 0.0;
        double h = LevelHeights.StoreyHeightMm(level, drawingDefaultMm);
        double rise = LeoThangMm(level, levels, drawingDefaultMm);
        foreach (var e in entities)
            foreach (var b in BoxesFromEntity(e, bottom, h, rise))
                yield return b;
    }

    /// <summary>Cầu thang → phát TỪNG bậc; lan can → TỪNG đoạn; còn lại một khối.</summary>
    public static IEnumerable<ExtrusionBox> BoxesFromEntity(
        Entity entity, double bottomMm, double storeyHeightMm, double? stairRiseMm = null)
    {
        if (entity is AecStair stair)
        {
            // Steps climb over the given rise when there is one, otherwise over the storey height.
            foreach (var (min, max, sb, st, _) in stair.GetStepBoxes(bottomMm, stairRiseMm ?? storeyHeightMm))
                yield return new ExtrusionBox(min, max, sb, st);
            yield break;
        }
        if (entity is AecRailing rail)
        {
            foreach (var (min, max, sb, st) in rail.GetSegmentBoxes(bottomMm))
                yield return new ExtrusionBox(min, max, sb, st);
            yield break;
        }
        // Stairs and railings return above, so only other types reach FromEntity here. FromEntity
        // still gives them one bounding box for direct callers.
        var b = FromEntity(entity, bottomMm, storeyHeightMm, stairRiseMm);
        if (b != null) yield return b.Value;
    }

    /// <summary>Null nếu loại entity này không thuộc MVP extrusion.</summary>
    public static ExtrusionBox? FromEntity(Entity entity, double bottomMm, double storeyHeightMm, double? stairRiseMm = null)
    {
        switch (entity)
        {
            case AecWall w:
                return WallBox(w, bottomMm, storeyHeightMm);
            case AecColumn c:
                // Column height is HeightMm above the storey bottom, whatever the storey height.
                return new ExtrusionBox(
                    new Vec2(c.Center.X - c.Width / 2, c.Center.Y - c.Depth / 2),
                    new Vec2(c.Center.X + c.Width / 2, c.Center.Y + c.Depth / 2),
                    bottomMm, bottomMm + c.HeightMm);
            // The box covers the beam axis padded by half the width on every side, so a diagonal
            // beam gets a larger box. For example, (0,0)–(1000,1000) with width 200 gives
            // (-100,-100)–(1100,1100).
            case AecBeam b:
                return new ExtrusionBox(
                    new Vec2(Math.Min(b.Start.X, b.End.X) - b.Width / 2, Math.Min(b.Start.Y, b.End.Y) - b.Width / 2),
                    new Vec2(Math.Max(b.Start.X, b.End.X) + b.Width / 2, Math.Max(b.Start.Y, b.End.Y) + b.Width / 2),
                    b.SoffitElevationMm(bottomMm, storeyHeightMm), b.TopElevationMm(bottomMm, storeyHeightMm));
            case AecSlab s:
                return SlabBox(s, bottomMm);
            case AecStair s:
                return StairBounds(s, bottomMm, stairRiseMm ?? storeyHeightMm);
            case AecRailing r:
                return RailingBounds(r, bottomMm);
            case AecCurtainWall c:
                return CurtainWallBox(c, bottomMm, storeyHeightMm);
            case AecRoof r:
                return RoofBox(r, bottomMm);
            default:
                return null;
        }
    }

    private static ExtrusionBox? SlabBox(AecSlab s, double bottomMm)
    {
        // Fewer than three boundary points enclose no area. This also keeps Min/Max from running
        // on an empty sequence, which would throw.
        if (s.Boundary.Count < 3) return null;
        var xs = s.Boundary.Select(p => p.X);
        var ys = s.Boundary.Select(p => p.Y);
        return new ExtrusionBox(new Vec2(xs.Min(), ys.Min()), new Vec2(xs.Max(), ys.Max()),
            s.BottomElevationMm(bottomMm), s.TopElevationMm(bottomMm));
    }

    private static ExtrusionBox? StairBounds(AecStair s, double bottomMm, double riseMm)
    {
        // A stair needs two run points, one riser and a non-zero run length to form a box.
        if (s.Run.Count < 2 || s.RiserCount < 1 || s.RunLength < 1e-6) return null;
        var (min, max) = s.PlanBounds();
        return new ExtrusionBox(min, max,
            s.BaseElevationMm(bottomMm), s.TopElevationMm(bottomMm, riseMm));
    }

    /// <summary>Gộp từng đoạn thành hộp bao quanh toàn lan can.</summary>
    private static ExtrusionBox? RailingBounds(AecRailing r, double bottomMm)
    {
        // This stays null when the railing has no segments, so no box is emitted.
        ExtrusionBox? total = null;
        foreach (var (min, max, sb, st) in r.GetSegmentBoxes(bottomMm))
        {
            if (total is { } t)
                total = new ExtrusionBox(
                    new Vec2(Math.Min(t.Min.X, min.X), Math.Min(t.Min.Y, min.Y)),
                    new Vec2(Math.Max(t.Max.X, max.X), Math.Max(t.Max.Y, max.Y)),
                    Math.Min(t.BottomMm, sb), Math.Max(t.TopMm, st));
            else
                total = new ExtrusionBox(min, max, sb, st);
        }
        return total;
    }

    private static ExtrusionBox? CurtainWallBox(AecCurtainWall c, double bottomMm, double storeyHeightMm)
    {
        // A curtain wall shorter than 1e-6 mm gets no box.
        if (c.Length < 1e-6) return null;
        var (min, max) = c.PlanBounds();
        return new ExtrusionBox(min, max, c.BottomElevationMm(bottomMm), c.TopElevationMm(bottomMm, storeyHeightMm));
    }

    private static ExtrusionBox? RoofBox(AecRoof r, double bottomMm)
    {
        if (r.Boundary.Count < 3) return null;
        var (min, max, bot, top) = r.GetRoofBox(bottomMm);
        // Mái phẳng → hộp thường; mái dốc → giữ độ dốc, gắn kèm để mesh & cắt (clip) khớp.
        double zMin = r.TopElevationAt(bottomMm, min);
        // Top height is sampled at min and again 1000 mm along X and along Y to get a rise per mm.
        // For example, a top 250 mm higher at +1000 X gives zxPer 0.25.
        double zxPer = (r.TopElevationAt(bottomMm, new Vec2(min.X + 1000, min.Y)) - zMin) / 1000.0;
        double zyPer = (r.TopElevationAt(bottomMm, new Vec2(min.X, min.Y + 1000)) - zMin) / 1000.0;
        // If both gradients are under 1e-12 the roof counts as flat, so no SlopedTop is attached
        // and TopMmAt returns TopMm everywhere.
        var slope = (Math.Abs(zxPer) < 1e-12 && Math.Abs(zyPer) < 1e-12)
            ? (SlopedTop?)null
            : new SlopedTop(min, zMin, new Vec2(zxPer, zyPer));
        return new ExtrusionBox(min, max, bot, top, slope);
    }

    private static ExtrusionBox WallBox(AecWall w, double bottomMm, double storeyHeightMm)
    {
        var (p0, p1, p2, p3) = w.GetOutline();
        // Min and max over the four outline corners give the wall's axis-aligned box, so corner
        // order does not matter.
        var xs = new[] { p0.X, p1.X, p3.X, p2.X };
        var ys = new[] { p0.Y, p1.Y, p3.Y, p2.Y };
        return new ExtrusionBox(
            new Vec2(xs.Min(), ys.Min()), new Vec2(xs.Max(), ys.Max()),
            bottomMm, bottomMm + w.EffectiveHeightMm(storeyHeightMm));
    }
}
