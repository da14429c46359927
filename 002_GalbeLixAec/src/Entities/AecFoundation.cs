/*
 * A reinforced-concrete foundation that is either an isolated rectangle centred on Path vertex 0
 * or a strip swept along the Path polyline at WidthMm. GetOutline is the one source of footprint
 * geometry. Area, centroid, volume, outline segments, containment, snap points and grips all
 * rebuild from it on every call, and nothing is cached. Grips past the path vertices do one of two
 * things: they resize the rectangle around vertex 0, or they translate the whole strip by moving
 * its centroid.
 */
using System.Text.Json.Serialization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

/// <summary>
/// Móng BTCT (b) — đơn (chữ nhật) hoặc băng (theo path đường tâm với bề rộng).
/// </summary>
public sealed class AecFoundation : Entity
{
    public const double DefaultWidthMm = 1200;
    public const double DefaultHeightMm = 350;
    public const double DefaultBaseElevationMm = -1500;
    public const double MinSizeMm = 1;

    /// <summary>Đường tâm dạng polyline (móng băng); móng đơn lấy đỉnh 0 làm tâm.</summary>
    public List<Vec2> Path { get; set; } = [];
    public FoundationKind Kind { get; set; }

    /// <summary>Móng đơn: bề rộng × dài. Móng băng: <see cref="WidthMm"/> là bề rộng móng băng.</summary>
    public double WidthMm { get; set; } = DefaultWidthMm;
    public double LengthMm { get; set; } = DefaultWidthMm;

    public double HeightMm { get; set; } = DefaultHeightMm;
    public double BaseElevationMm { get; set; } = DefaultBaseElevationMm;
    public string ConcreteGrade { get; set; } = "M250";
    public string StyleName { get; set; } = "Móng BTCT";

    // ---- Derived ----
    [JsonIgnore] public GocCaoDo BaseElevationDatum => GocCaoDo.CotNen;
    [JsonIgnore] public string KindLabel => Kind == FoundationKind.Strip ? "Móng băng" : "Móng đơn";
    /// <summary>
    /// A negative height counts as zero; for example, base -1500 plus height 350 gives a top of
    /// -1150.
    /// </summary>
    [JsonIgnore] public double TopElevationMm => BaseElevationMm + Math.Max(0, HeightMm);
    /// <summary>
    /// This is the sum of the Path segment lengths, so a path with fewer than two points gives 0.
    /// </summary>
    [JsonIgnore] public double RunLengthMm
    {
        get
        {
            double len = 0;
            for (int i = 0; i < Path.Count - 1; i++)
                len += Vec2.Distance(Path[i], Path[i + 1]);
            return len;
        }
    }

    /// <summary>Diện tích đáy (đáy móng, mặt tiếp giáp đất): đơn = W × dài; băng ≈ W × RunLength.</summary>
    [JsonIgnore] public double BaseAreaMm2 => AecSlab.PolygonArea(GetOutline());

    /// <summary>Thể tích BT ước tính: Area × HeightMm (mm³).</summary>
    [JsonIgnore] public double ConcreteVolumeMm3 => BaseAreaMm2 * Math.Max(0, HeightMm);

    /// <summary>
    /// One cubic metre is 1e9 mm³; a 1200×1200 pad 350 high has 504,000,000 mm³, which is 0.504 m³.
    /// </summary>
    [JsonIgnore] public double ConcreteVolumeM3 => ConcreteVolumeMm3 / 1e9;

    /// <summary>
    /// The format always shows the sign, so -1500 appears as -1500, a raised base as +N and zero as
    /// 0.
    /// </summary>
    [JsonIgnore] public string BaseLevelLabel => $"đáy {BaseElevationMm:+0;-0;0}";

    [JsonIgnore] public string SizeLabel => Kind == FoundationKind.Strip
        ? $"b={WidthMm:0}"
        : $"{WidthMm:0}×{LengthMm:0}";

    [JsonIgnore] public Vec2 Centroid => AecSlab.PolygonCentroid(GetOutline());

    /// <summary>Khối đáy trong mặt phẳng (XY).</summary>
    public List<Vec2> GetOutline()
    {
        if (Path.Count == 0) return [];
        // Any Kind other than the enum default takes the strip branch when there are at least two
        // points; a one-point path always falls back to the rectangle.
        if (Kind != default(FoundationKind) && Path.Count >= 2)
        {
            // Each side is offset by half the width. Reversing the right side and appending it
            // makes the vertices walk once around a closed polygon. For example, path
            // (0,0)-(1000,0) at width 1200 gives (0,600), (1000,600), (1000,-600), (0,-600).
            double d = Math.Max(0, WidthMm) / 2;
            var left = OffsetPath(Path, d);
            var right = OffsetPath(Path, -d);
            right.Reverse();
            left.AddRange(right);
            return left;
        }

        // Móng đơn (chữ nhật, trục song song ô CAD 0,90,180,…), tâm theo đỉnh 0 của Path.
        var c = Path[0];
        double hw = Math.Max(0, WidthMm) / 2;
        double hl = Math.Max(0, LengthMm) / 2;
        return
        [
            new Vec2(c.X - hw, c.Y - hl),
            new Vec2(c.X + hw, c.Y - hl),
            new Vec2(c.X + hw, c.Y + hl),
            new Vec2(c.X - hw, c.Y + hl)
        ];
    }

    /// <summary>Các đoạn tâm cho nét đứt tâm móng (Center CAD), không gắn vào phần tô màu.</summary>
    public IEnumerable<(Vec2 A, Vec2 B)> GetCenterMarks()
    {
        // A strip marks its centreline segment by segment. An isolated pad gets a cross whose arms
        // overshoot the block by 15% of each size, so a width of 1200 adds 180 at each end.
        if (Path.Count == 0) yield break;
        if (Kind != default(FoundationKind) && Path.Count >= 2)
        {
            for (int i = 0; i < Path.Count - 1; i++)
                yield return (Path[i], Path[i + 1]);
            yield break;
        }

        var c = Path[0];
        double hw = Math.Max(0, WidthMm) / 2;
        double hl = Math.Max(0, LengthMm) / 2;
        double ext = 0.15 * Math.Max(0, WidthMm);
        double exY = 0.15 * Math.Max(0, LengthMm);
        yield return (new Vec2(c.X - hw - ext, c.Y), new Vec2(c.X + hw + ext, c.Y));
        yield return (new Vec2(c.X, c.Y - hl - exY), new Vec2(c.X, c.Y + hl + exY));
    }

    /// <summary>Mép móng (viền khối) cho CAD.</summary>
    public IEnumerable<(Vec2 A, Vec2 B)> GetOutlineSegments()
    {
        // The modulo adds the closing edge from the last vertex back to the first; an outline with
        // fewer than two vertices yields no edges.
        var bao = GetOutline();
        if (bao.Count < 2) yield break;
        for (int i = 0; i < bao.Count; i++)
            yield return (bao[i], bao[(i + 1) % bao.Count]);
    }

    public bool ContainsPoint(Vec2 p) => AecSlab.PointInPolygon(p, GetOutline());

    /// <summary>
    /// The outline corners are listed after the path vertices, so for a pad the centre comes first,
    /// followed by the four corners.
    /// </summary>
    public override IEnumerable<Vec2> GetSnapPoints()
    {
        foreach (var p in Path) yield return p;
        foreach (var p in GetOutline()) yield return p;
    }

    /// <summary>
    /// A hit means lying within tol of an edge or a centre mark; a point deep inside the block is
    /// not a hit.
    /// </summary>
    public override bool HitTest(Vec2 world, double tol)
    {
        foreach (var (a, b) in GetOutlineSegments())
            if (CadLine.PointToSegmentDistance(world, a, b) <= tol) return true;
        foreach (var (ma, mb) in GetCenterMarks())
            if (CadLine.PointToSegmentDistance(world, ma, mb) <= tol) return true;
        return false;
    }

    /// <summary>
    /// Only the Path points are mapped, while WidthMm and LengthMm stay the same, so a rotated pad
    /// keeps its axis-aligned rectangle.
    /// </summary>
    public override void Transform(Func<Vec2, Vec2> map)
    {
        for (int i = 0; i < Path.Count; i++)
            Path[i] = map(Path[i]);
    }

    /// <summary>
    /// Path is copied into a new list so that editing the clone's vertices does not move the
    /// original.
    /// </summary>
    protected override Entity CloneCore() => new AecFoundation
    {
        Id = Guid.NewGuid(), LayerId = LayerId, LevelId = LevelId,
        Kind = Kind, Path = Path.ToList(), WidthMm = WidthMm, LengthMm = LengthMm,
        HeightMm = HeightMm, BaseElevationMm = BaseElevationMm,
        ConcreteGrade = ConcreteGrade, StyleName = StyleName
    };

    public override void ApplyGeometryFrom(Entity source)
    {
        if (source is not AecFoundation f) return;
        base.ApplyGeometryFrom(source);
        Kind = f.Kind;
        Path = f.Path.ToList();
        WidthMm = f.WidthMm;
        LengthMm = f.LengthMm;
        HeightMm = f.HeightMm;
        BaseElevationMm = f.BaseElevationMm;
        ConcreteGrade = f.ConcreteGrade;
        StyleName = f.StyleName;
    }

    /// <summary>
    /// The grip indices follow a fixed layout that MoveGrip relies on. Indices 0 to Path.Count-1
    /// are the path vertices. A pad adds its four corners from Path.Count onward, while a strip
    /// adds one centroid grip at index Path.Count.
    /// </summary>
    public override IReadOnlyList<Grip> GetGrips()
    {
        var list = new List<Grip>();
        for (int i = 0; i < Path.Count; i++)
            list.Add(new Grip(Id, i, Path[i], GripKind.Vertex));
        if (Path.Count == 0) return list;

        if (Kind == default(FoundationKind) || Path.Count < 2)
        {
            var o = GetOutline();
            for (int i = 0; i < o.Count; i++)
                list.Add(new Grip(Id, Path.Count + i, o[i], GripKind.Vertex));
            return list;
        }
        list.Add(new Grip(Id, Path.Count, Centroid, GripKind.Midpoint));
        return list;
    }

    public override void MoveGrip(int index, Vec2 newWorld)
    {
        // Negative indices and an empty path are ignored, since there is no vertex 0 to size
        // around.
        if (index < 0 || Path.Count == 0) return;
        if (index < Path.Count)
        {
            Path[index] = newWorld;
            return;
        }
        // Grip từ Path.Count trở đi: móng đơn = chỉnh kích thước quanh đỉnh 0; móng băng = tịnh tiến toàn path.
        if (Kind == FoundationKind.Strip && Path.Count >= 2)
        {
            // On a strip, only the centroid grip applies. The whole path shifts by the offset from
            // the current centroid to the cursor.
            if (index != Path.Count) return;
            var delta = newWorld - Centroid;
            Transform(p => p + delta);
            return;
        }

        // Đơn: khối vẽ từ tâm đỉnh 0; cập nhật nửa rộng/nửa dài theo chuột.
        var o = Path[0];
        WidthMm = Math.Max(MinSizeMm, 2 * Math.Abs(newWorld.X - o.X));
        LengthMm = Math.Max(MinSizeMm, 2 * Math.Abs(newWorld.Y - o.Y));
    }

    // ---- Helpers ----

    private static List<Vec2> OffsetPath(IReadOnlyList<Vec2> path, double d)
    {
        int n = path.Count;
        var edge = new Vec2[n - 1];
        var dirs = new Vec2[n - 1];
        for (int i = 0; i < n - 1; i++)
        {
            var t = path[i + 1] - path[i];
            var u = t.Length < 1e-9 ? new Vec2(1, 0) : t.Normalized();
            dirs[i] = u;
            edge[i] = path[i] + new Vec2(-u.Y, u.X) * d;
        }
        var res = new List<Vec2>(n) { edge[0] };
        for (int i = 1; i < n - 1; i++)
        {
            if (TryLineIntersect(edge[i - 1], dirs[i - 1], edge[i], dirs[i], out var x))
                res.Add(x);
            else
                res.Add(edge[i]);
        }
        res.Add(edge[n - 2] + dirs[n - 2] * Vec2.Distance(path[n - 2], path[n - 1]));
        return res;
    }

    /// <summary>
    /// This solves p + dp·t = q + dq·s with 2D cross products. A denominator near zero means the
    /// lines are parallel, and it returns false.
    /// </summary>
    private static bool TryLineIntersect(Vec2 p, Vec2 dp, Vec2 q, Vec2 dq, out Vec2 x)
    {
        x = default;
        double den = Vec2.Cross(dp, dq);
        if (Math.Abs(den) < 1e-9) return false;
        x = p + dp * (Vec2.Cross(q - p, dq) / den);
        return true;
    }
}
