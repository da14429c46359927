/*
 * Models a floor slab as a polygon boundary with polygonal openings, a thickness and a top offset
 * from its level. Net area, volume and centroid are computed on demand from the boundary by the
 * static shoelace, centroid and ray-casting helpers at the end, and are excluded from JSON.
 * Editing goes through grips laid out in a fixed order: boundary corners, then one centroid grip,
 * then each opening's vertices in list order. GetGrips and MoveGrip must keep that index layout in
 * step.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;
public sealed class AecSlab : Entity
{
    public const double DefaultThicknessMm = 100;
    public const double MinThicknessMm = 1.0;
    public List<Vec2> Boundary { get; set; } = new();
    public double ThicknessMm { get; set; } = DefaultThicknessMm;
    public double TopOffsetMm { get; set; } = 0;
    public List<SlabOpening> Openings { get; set; } = new();
    public string StyleName { get; set; } = "Sàn BTCT";
    public string ConcreteGrade { get; set; } = "";
    [JsonIgnore]
    public double GrossAreaMm2 => PolygonArea(Boundary);
    [JsonIgnore]
    public double OpeningAreaMm2
    {
        get
        {
            double sum = 0;
            foreach (var o in Openings)
                if (o.Boundary.Count >= 3 && PointInPolygon(o.Centroid, Boundary))
                    sum += o.AreaMm2;
            return sum;
        }
    }
    [JsonIgnore]
    public double AreaMm2 => Math.Max(0, GrossAreaMm2 - OpeningAreaMm2);
    [JsonIgnore]
    public double ConcreteVolumeMm3 => AreaMm2 * Math.Max(0, ThicknessMm);
    [JsonIgnore]
    public double ConcreteVolumeM3 => ConcreteVolumeMm3 / 1.0e9;
    [JsonIgnore]
    public Vec2 Centroid => PolygonCentroid(Boundary);
    public double TopElevationMm(double levelElevationMm) => levelElevationMm + TopOffsetMm;
    /// <summary>
    /// A negative thickness counts as zero, so the bottom never ends up above the top.
    /// </summary>
    public double BottomElevationMm(double levelElevationMm) => TopElevationMm(levelElevationMm) - Math.Max(0, ThicknessMm);
    public bool ContainsPoint(Vec2 p)
    {
        // The outer boundary is tested first, and a point inside any valid opening is then treated
        // as outside the slab.
        if (!PointInPolygon(p, Boundary)) return false;
        foreach (var o in Openings)
            if (o.Boundary.Count >= 3 && PointInPolygon(p, o.Boundary)) return false;
        return true;
    }
    public IEnumerable<(Vec2 A, Vec2 B)> GetBoundarySegments() => EdgesOf(Boundary);
    public IEnumerable<(Vec2 A, Vec2 B)> GetOpeningSegments()
    {
        foreach (var o in Openings)
            foreach (var seg in EdgesOf(o.Boundary))
                yield return seg;
    }
    /// <summary>
    /// Each opening gets the two diagonals of its axis-aligned bounding box, not of the polygon
    /// itself.
    /// </summary>
    public IEnumerable<(Vec2 A, Vec2 B)> GetOpeningCrossMarks()
    {
        foreach (var o in Openings)
        {
            if (o.Boundary.Count < 3) continue;
            double minX = o.Boundary.Min(p => p.X), maxX = o.Boundary.Max(p => p.X);
            double minY = o.Boundary.Min(p => p.Y), maxY = o.Boundary.Max(p => p.Y);
            yield return (new Vec2(minX, minY), new Vec2(maxX, maxY));
            yield return (new Vec2(minX, maxY), new Vec2(maxX, minY));
        }
    }
    [JsonIgnore]
    public string? DropLabel => Math.Abs(TopOffsetMm) < 1e-9 ? null : $"cốt {TopOffsetMm:+0;-0}";
    public override IEnumerable<Vec2> GetSnapPoints()
    {
        foreach (var p in Boundary) yield return p;
        foreach (var o in Openings)
            foreach (var p in o.Boundary) yield return p;
    }
    public override bool HitTest(Vec2 world, double tol)
    {
        foreach (var (a, b) in GetBoundarySegments())
            if (CadLine.PointToSegmentDistance(world, a, b) <= tol) return true;
        foreach (var (a, b) in GetOpeningSegments())
            if (CadLine.PointToSegmentDistance(world, a, b) <= tol) return true;
        return false;
    }
    public override void Transform(Func<Vec2, Vec2> map)
    {
        // Points are replaced in place, openings included, so the openings move together with the
        // slab.
        for (int i = 0; i < Boundary.Count; i++) Boundary[i] = map(Boundary[i]);
        foreach (var o in Openings)
            for (int i = 0; i < o.Boundary.Count; i++) o.Boundary[i] = map(o.Boundary[i]);
    }
    /// <summary>
    /// The clone gets a new Id and its own copies of the boundary list and of each opening, so
    /// editing the clone leaves the original unchanged.
    /// </summary>
    protected override Entity CloneCore() => new AecSlab
    {
        Id = Guid.NewGuid(),
        LayerId = LayerId,
        LevelId = LevelId,
        Boundary = Boundary.ToList(),
        ThicknessMm = ThicknessMm,
        TopOffsetMm = TopOffsetMm,
        StyleName = StyleName,
        ConcreteGrade = ConcreteGrade,
        Openings = Openings.Select(o => o.Clone()).ToList(),
    };
    public override void ApplyGeometryFrom(Entity source)
    {
        // A source of another type is ignored entirely, and the base geometry is not applied
        // either.
        if (source is not AecSlab s) return;
        base.ApplyGeometryFrom(source);
        Boundary = s.Boundary.ToList();
        ThicknessMm = s.ThicknessMm;
        TopOffsetMm = s.TopOffsetMm;
        StyleName = s.StyleName;
        ConcreteGrade = s.ConcreteGrade;
        Openings = s.Openings.Select(o => o.Clone()).ToList();
    }
    public override IReadOnlyList<Grip> GetGrips()
    {
        var grips = new List<Grip>(Boundary.Count + 1 + Openings.Sum(o => o.Boundary.Count));
        for (int i = 0; i < Boundary.Count; i++)
            grips.Add(new Grip(Id, i, Boundary[i], GripKind.Corner));
        // An empty boundary yields no centroid grip and no opening grips; MoveGrip returns early
        // in the same case.
        if (Boundary.Count == 0) return grips;
        // The centroid grip's index is Boundary.Count. With 4 boundary vertices and one 4-vertex
        // opening, indexes 0–3 are corners, 4 is the centroid and 5–8 are the opening's corners.
        grips.Add(new Grip(Id, Boundary.Count, Centroid, GripKind.Midpoint));
        int next = Boundary.Count + 1;
        foreach (var o in Openings)
            foreach (var p in o.Boundary)
                grips.Add(new Grip(Id, next++, p, GripKind.Corner));
        return grips;
    }
    public override void MoveGrip(int index, Vec2 newWorld)
    {
        if (index < 0) return;
        if (index < Boundary.Count)
        {
            Boundary[index] = newWorld;
            return;
        }
        if (Boundary.Count == 0) return;
        if (index == Boundary.Count)
        {
            // The whole slab is translated by the offset from its current centroid to the dragged
            // point.
            var delta = newWorld - Centroid;
            Transform(p => p + delta);
            return;
        }
        // rem counts down through the openings in order. For example, index 7 with 4 boundary
        // vertices gives rem 2, which is the first opening's third vertex if that opening has at
        // least 3 points. Indexes past the last opening do nothing.
        int rem = index - Boundary.Count - 1;
        foreach (var o in Openings)
        {
            if (rem < o.Boundary.Count)
            {
                o.Boundary[rem] = newWorld;
                return;
            }
            rem -= o.Boundary.Count;
        }
    }
    /// <summary>
    /// Uses the shoelace formula, and the absolute value makes the winding direction irrelevant.
    /// For the square (0,0),(2,0),(2,2),(0,2) the terms are 0+4+4+0=8, giving an area of 4.
    /// </summary>
    public static double PolygonArea(IReadOnlyList<Vec2> poly)
    {
        if (poly == null || poly.Count < 3) return 0;
        double a = 0;
        for (int i = 0; i < poly.Count; i++)
        {
            var p = poly[i];
            var q = poly[(i + 1) % poly.Count];
            a += p.X * q.Y - q.X * p.Y;
        }
        return Math.Abs(a) / 2.0;
    }
    public static Vec2 PolygonCentroid(IReadOnlyList<Vec2> poly)
    {
        if (poly == null || poly.Count == 0) return Vec2.Zero;
        if (poly.Count < 3) return new Vec2(poly.Average(p => p.X), poly.Average(p => p.Y));
        double a = 0, cx = 0, cy = 0;
        for (int i = 0; i < poly.Count; i++)
        {
            var p = poly[i];
            var q = poly[(i + 1) % poly.Count];
            double cross = p.X * q.Y - q.X * p.Y;
            a += cross;
            cx += (p.X + q.X) * cross;
            cy += (p.Y + q.Y) * cross;
        }
        a *= 0.5;
        if (Math.Abs(a) < 1e-9) return new Vec2(poly.Average(p => p.X), poly.Average(p => p.Y));
        return new Vec2(cx / (6 * a), cy / (6 * a));
    }
    public static bool PointInPolygon(Vec2 p, IReadOnlyList<Vec2> poly)
    {
        if (poly == null || poly.Count < 3) return false;
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            var pi = poly[i];
            var pj = poly[j];
            if ((pi.Y > p.Y) != (pj.Y > p.Y)
                && (p.X < (pj.X - pi.X) * (p.Y - pi.Y) / (pj.Y - pi.Y) + pi.X))
                inside = !inside;
        }
        return inside;
    }
    private static IEnumerable<(Vec2 A, Vec2 B)> EdgesOf(List<Vec2> poly)
    {
        // The polygon is closed by a last-to-first edge. A two-point list therefore yields the
        // same segment twice, once in each direction.
        if (poly.Count < 2) yield break;
        for (int i = 0; i < poly.Count; i++)
            yield return (poly[i], poly[(i + 1) % poly.Count]);
    }
}
