using GalbeLix.Aec.Entities;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Display;

/// <summary>
/// Chiếu các khối cắt sang mặt đứng: mỗi khối là một HÌNH CHỮ NHẬT,
/// tường có THỦNG LỖ cho cửa đi và cửa sổ.
/// </summary>
public static class ElevationProjection
{
    private const double Epsilon = 1e-6;

    public enum Direction
    {
        /// <summary>Mặt đứng chiếu theo trục X.</summary>
        Front,

        /// <summary>Mặt đứng chiếu theo trục Y.</summary>
        Side,
    }

    public static Direction DirectionOf(ElevationView view) =>
        view switch
        {
            ElevationView.North or ElevationView.South => Direction.Front,
            _ => Direction.Side,
        };

    /// <summary>
    /// Mặt "East" và "North" nhìn ngược chiều trục toạ độ, nên độ sâu bị đảo dấu.
    /// </summary>
    public static bool IsReversed(ElevationView view) =>
        view is ElevationView.East or ElevationView.North;

    public static IReadOnlyList<Face> FromActiveConstruct(ProjectDocument doc, double defaultWallHeightMm, ElevationView view) =>
        FromActiveConstruct(doc, defaultWallHeightMm, DirectionOf(view), IsReversed(view));

    public static IReadOnlyList<Face> FromActiveConstruct(ProjectDocument doc, double defaultWallHeightMm,
        Direction direction = Direction.Front, bool reversed = false)
    {
        var level = doc.Levels.FirstOrDefault(l => l.Id == doc.ActiveLevelId);
        // With no active level, the storey bottom is 0.
        double storeyBottom = level?.ElevationMm ?? 0;
        var moc = SectionSolids.MocCuaTang(doc, level, defaultWallHeightMm);
        double storeyTop = moc.ChieuCaoTangMm;
        // Openings whose host id is empty are never attached to any wall.
        var openingsByWall = doc.ActiveEntities.OfType<AecHostedOpening>()
            .Where(o => o.HostWallId != Guid.Empty)
            .GroupBy(o => o.HostWallId)
            .ToDictionary(g => g.Key, g => g.ToList());

        var faces = new List<Face>();
        foreach (var entity in doc.ActiveEntities)
        {
            IReadOnlyList<OpeningFace>? voids = null;
            // Openings are projected once per wall and shared by every box that wall yields.
            if (entity is AecWall wall && openingsByWall.TryGetValue(wall.Id, out var wallOpenings))
                voids = ProjectOpenings(wall, wallOpenings, storeyBottom, storeyTop, direction);
            foreach (var box in SectionSolids.Khoi(entity, moc))
            {
                var face = Project(box, direction);
                if (!face.IsValid) continue;
                // Depth is the box centre along the axis the view looks down.
                double world = direction == Direction.Front
                    ? (box.Min.Y + box.Max.Y) * 0.5
                    : (box.Min.X + box.Max.X) * 0.5;
                double depth = reversed ? -world : world;
                faces.Add(new Face(face.Min, face.Max, voids, depth));
            }
        }
        // Sorted so the largest depth comes first and nearer faces are drawn over farther ones; on
        // reversed views depth is negated, which flips this order.
        return faces.OrderByDescending(f => f.Depth).ToList();
    }

    public static Face Project(ExtrusionBox box, Direction direction)
    {
        double lo, hi;
        if (direction == Direction.Front) { lo = box.Min.X; hi = box.Max.X; }
        else { lo = box.Min.Y; hi = box.Max.Y; }
        return new Face(new Vec2(lo, box.BottomMm), new Vec2(hi, box.TopMm));
    }

    /// <summary>Lỗ cửa trên mặt đứng.</summary>
    public readonly record struct OpeningFace(Vec2 Min, Vec2 Max)
    {
        public bool IsValid => Max.X > Min.X && Max.Y > Min.Y;
    }

    /// <summary>
    /// Mặt chiếu của một khối, kèm các lỗ cửa và độ sâu để vẽ từ xa đến gần.
    /// </summary>
    public readonly record struct Face(Vec2 Min, Vec2 Max, IReadOnlyList<OpeningFace>? Openings = null, double Depth = 0)
    {
        /// <summary>
        /// No openings and a depth of 0.
        /// </summary>
        public Face(Vec2 min, Vec2 max) : this(min, max, null) { }

        public bool IsValid => Max.X > Min.X && Max.Y > Min.Y;
        /// <summary>
        /// Never null, so callers can iterate it without a check.
        /// </summary>
        public IReadOnlyList<OpeningFace> Voids => Openings ?? [];
    }

    /// <summary>
    /// Phần tường CÒN LẠI sau khi khoét. Mỗi phần vẫn là một hình chữ nhật.
    /// </summary>
    public static IReadOnlyList<(Vec2 Min, Vec2 Max)> SubtractVoids(Vec2 min, Vec2 max, IReadOnlyList<OpeningFace> voids)
    {
        var remain = new List<(Vec2, Vec2)>();
        // A face thinner than Epsilon leaves nothing, not even itself.
        if (max.X - min.X < Epsilon || max.Y - min.Y < Epsilon) return remain;

        var live = new List<OpeningFace>();
        foreach (var v in voids)
        {
            // Holes are clipped to the face first, so no piece can extend past it; holes left
            // thinner than Epsilon are dropped.
            double lo = Math.Max(v.Min.X, min.X), hi = Math.Min(v.Max.X, max.X);
            double a = Math.Max(v.Min.Y, min.Y), b = Math.Min(v.Max.Y, max.Y);
            if (hi - lo > Epsilon && b - a > Epsilon)
                live.Add(new OpeningFace(new Vec2(lo, a), new Vec2(hi, b)));
        }
        if (live.Count == 0)
        {
            remain.Add((min, max));
            return remain;
        }

        // Cuts the face into vertical strips at every clipped hole edge. Any hole that overlaps a
        // strip therefore spans its whole width. Example: face 0..3000 by 0..2700 with one hole
        // 1000..2000 by 900..2100 leaves four rectangles: 0..1000 full height, 1000..2000 below
        // 900, 1000..2000 above 2100, and 2000..3000 full height.
        var xs = new List<double> { min.X, max.X };
        foreach (var v in live) { xs.Add(v.Min.X); xs.Add(v.Max.X); }
        xs.Sort();

        for (int i = 0; i < xs.Count - 1; i++)
        {
            double xa = xs[i], xb = xs[i + 1];
            // Repeated x values would give zero-width strips.
            if (xb - xa <= Epsilon) continue;
            var holes = live
                .Where(v => v.Min.X <= xa + Epsilon && v.Max.X >= xb - Epsilon)
                .Select(v => (v.Min.Y, v.Max.Y))
                .OrderBy(t => t.Item1)
                .ToList();
            // Walks each strip bottom to top. Because cur only moves upward, overlapping holes
            // never yield a negative or repeated piece.
            double cur = min.Y;
            foreach (var (a, b) in holes)
            {
                if (a - cur > Epsilon) remain.Add((new Vec2(xa, cur), new Vec2(xb, a)));
                if (b > cur) cur = b;
            }
            if (max.Y - cur > Epsilon) remain.Add((new Vec2(xa, cur), new Vec2(xb, max.Y)));
        }
        return remain;
    }

    /// <summary>
    /// Chiếu các lỗ cửa của tường; tường vuông góc với mặt đứng ⇒ rỗng.
    /// </summary>
    public static List<OpeningFace> ProjectOpenings(AecWall wall, IReadOnlyList<AecHostedOpening> openings,
        double bottomMm, double storeyHeightMm, Direction direction)
    {
        var result = new List<OpeningFace>();
        var dir = wall.Direction;
        // Scales opening widths by how much the wall runs along the view axis. If wall.Direction
        // is a unit vector, a 900 mm opening on a wall at 60° to X shows 450 mm wide in a Front
        // view.
        double along = Math.Abs(direction == Direction.Front ? dir.X : dir.Y);
        // A wall seen end-on gets no openings at all.
        if (along < Epsilon) return result;

        double topMm = bottomMm + wall.EffectiveHeightMm(storeyHeightMm);
        foreach (var o in openings)
        {
            if (o.Width <= 0 || o.HeightMm <= 0) continue;
            var pos = wall.PointAt(o.Parameter);
            double center = direction == Direction.Front ? pos.X : pos.Y;
            double half = o.Width / 2 * along;
            double sill = bottomMm + o.SillMm;
            // The head is clamped to the wall top. An opening whose sill is at or above that
            // clamped head is dropped.
            double head = Math.Min(bottomMm + o.HeadMm, topMm);
            if (head <= sill) continue;
            var min = new Vec2(center - half, sill);
            var max = new Vec2(center + half, head);
            var face = new OpeningFace(min, max);
            if (face.IsValid) result.Add(face);
        }
        return result;
    }
}

/// <summary>
/// Mặt trên nghiêng: cao độ tại một điểm = cao độ tại điểm neo + độ dốc theo mỗi mm.
/// </summary>
public readonly record struct SlopedTop(Vec2 Anchor, double TopMmAtAnchor, Vec2 SlopePerMm)
{
    /// <summary>
    /// Example: anchor (0,0), top 3000, slope (0.1,0); at (2000,0) the top is 3200.
    /// </summary>
    public double TopMmAt(Vec2 point) => TopMmAtAnchor + Vec2.Dot(point - Anchor, SlopePerMm);
}

/// <summary>
/// Thước dựng cho khối 3D: đường bao chân đế và vạch tâm.
/// </summary>
public static class ModelDisplay
{
    /// <summary>Đường bao chân đế, nới rộng mỗi phía một khoảng offsetMm.</summary>
    public static IEnumerable<(Vec2 A, Vec2 B)> FootprintOutline(ExtrusionBox box, double offsetMm = 40)
    {
        // Example: box 0..1000 with the default offset of 40 gives -40..1040.
        var min = new Vec2(box.Min.X - offsetMm, box.Min.Y - offsetMm);
        var max = new Vec2(box.Max.X + offsetMm, box.Max.Y + offsetMm);
        yield return (new Vec2(min.X, min.Y), new Vec2(max.X, min.Y));
        yield return (new Vec2(max.X, min.Y), new Vec2(max.X, max.Y));
        yield return (new Vec2(max.X, max.Y), new Vec2(min.X, max.Y));
        yield return (new Vec2(min.X, max.Y), new Vec2(min.X, min.Y));
    }

    /// <summary>Vạch tâm thước dựng.</summary>
    public static IEnumerable<(Vec2 A, Vec2 B)> HeightTicks(ExtrusionBox box, double tickMm = 180)
    {
        double cx = (box.Min.X + box.Max.X) / 2, cy = (box.Min.Y + box.Max.Y) / 2;
        double half = tickMm / 2;
        var center = new Vec2(cx, cy);
        yield return (center + new Vec2(-half, 0), center + new Vec2(half, 0));
        yield return (center + new Vec2(0, -half), center + new Vec2(0, half));
        // Diagonal tick at 0.6 of the half length: with the default 180 it runs from -54 to 54 on
        // each axis.
        yield return (center + new Vec2(-half * 0.6, -half * 0.6), center + new Vec2(half * 0.6, half * 0.6));
    }

    public static double HeightMm(ExtrusionBox box) => box.TopMm - box.BottomMm;
}
