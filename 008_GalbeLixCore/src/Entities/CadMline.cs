/*
 * Stores a multiline as a centerline polyline plus a width; the two parallel edges are never
 * stored but rebuilt by MlineGeometry whenever needed. Hit testing and rectangle intersection
 * check the centerline first and then the edges when those can be computed. Containment, snapping,
 * grips and transforms use the centerline vertices only. MlineGeometry offsets each vertex to both
 * sides: endpoints move along the perpendicular of their single edge, and interior vertices take
 * the meeting point of the two neighbouring offset edges, falling back to the averaged normal when
 * those edges are parallel.
 */
namespace GalbeLix.Core.Entities;

using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

public sealed class CadMline : Entity
{
    public const double DefaultWidthMm = 100.0;

    public List<Vec2> Vertices { get; set; } = new();
    public double Width { get; set; } = DefaultWidthMm;

    /// <summary>
    /// چندخط = خط مرکزی + دو افست چپ و راست از روی عرض؛ رأس به رأس ساخته می‌شوند.
    /// False وقتی واقعاً نمی‌شود (رأسی منطبق، یا عرض صفر).
    /// </summary>
    public bool TryGetOffsetPolylines(out List<Vec2> left, out List<Vec2> right)
    {
        // The output lists are filled up to the vertex that failed, so callers must ignore them
        // when this returns false.
        return MlineGeometry.TryComputeOffsetPolylines(Vertices, Width, out left, out right);
    }

    public override IEnumerable<Vec2> GetSnapPoints()
    {
        foreach (var point in Vertices)
            yield return point;
        // Midpoints follow all vertices, so with n vertices the first n snap points are vertices
        // and the next n - 1 are segment midpoints.
        for (var i = 0; i < Vertices.Count - 1; i++)
        {
            var a = Vertices[i];
            var b = Vertices[i + 1];
            yield return new Vec2((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0);
        }
    }

    public override bool HitTest(Vec2 world, double tol)
    {
        for (var i = 0; i < Vertices.Count - 1; i++)
        {
            if (CadLine.PointToSegmentDistance(world, Vertices[i], Vertices[i + 1]) <= tol)
                return true;
        }
        // When offsets fail (fewer than two vertices, width zero or less, or a zero-length edge),
        // only the centerline can be hit.
        if (TryGetOffsetPolylines(out var left, out var right))
        {
            // لبه‌های دولبه به اندازه نصف عرض بیرون خط مرکزی هستند؛ فقط مرکز تمام عرض
            // را نمی‌گیرد.
            foreach (var polyline in new[] { left, right })
            {
                for (var i = 0; i < polyline.Count - 1; i++)
                {
                    if (CadLine.PointToSegmentDistance(world, polyline[i], polyline[i + 1]) <= tol)
                        return true;
                }
            }
        }
        return false;
    }

    public override void Transform(Func<Vec2, Vec2> map)
    {
        for (var i = 0; i < Vertices.Count; i++)
            Vertices[i] = map(Vertices[i]);
    }

    public override IReadOnlyList<Grip> GetGrips()
    {
        var grips = new List<Grip>();
        for (var i = 0; i < Vertices.Count; i++)
            grips.Add(new Grip(Id, i, Vertices[i], GripKind.Endpoint));
        return grips;
    }

    public override void MoveGrip(int index, Vec2 newWorld)
    {
        // Out-of-range indices are ignored rather than thrown, so a stale grip index after the
        // vertex count changes does nothing.
        if (index >= 0 && index < Vertices.Count)
            Vertices[index] = newWorld;
    }

    public override bool IntersectsRect(Vec2 min, Vec2 max)
    {
        for (var i = 0; i < Vertices.Count - 1; i++)
        {
            if (RectSelection.SegmentIntersectsRect(Vertices[i], Vertices[i + 1], min, max))
                return true;
        }
        if (TryGetOffsetPolylines(out var left, out var right))
        {
            foreach (var polyline in new[] { left, right })
            {
                for (var i = 0; i < polyline.Count - 1; i++)
                {
                    if (RectSelection.SegmentIntersectsRect(polyline[i], polyline[i + 1], min, max))
                        return true;
                }
            }
        }
        return false;
    }

    public override bool ContainedInRect(Vec2 min, Vec2 max)
    {
        // Only the centerline is tested here; the offset edges, which lie half the width further
        // out, are not required to be inside the rectangle.
        if (Vertices.Count < 2)
            return false;
        for (var i = 0; i < Vertices.Count - 1; i++)
        {
            if (!RectSelection.SegmentContainedInRect(Vertices[i], Vertices[i + 1], min, max))
                return false;
        }
        return true;
    }

    protected override Entity CloneCore()
    {
        var clone = new CadMline
        {
            Id = Guid.NewGuid(),
            LayerId = LayerId,
            LevelId = LevelId,
            Width = Width,
            Vertices = Vertices.ToList()
        };
        return clone;
    }

    public override void ApplyGeometryFrom(Entity source)
    {
        base.ApplyGeometryFrom(source);
        if (source is CadMline mline)
        {
            Vertices = mline.Vertices.ToList();
            Width = mline.Width;
        }
    }

}

public static class MlineGeometry
{
    /// <summary>
    /// An edge shorter than this has no usable direction and stops the whole offset computation.
    /// </summary>
    public const double MinEdgeLen = 1e-9;

    public static bool TryComputeOffsetPolylines(
        IReadOnlyList<Vec2> centerline,
        double width,
        out List<Vec2> left,
        out List<Vec2> right)
    {
        left = new List<Vec2>();
        right = new List<Vec2>();
        // Two vertices are the fewest that give a direction; a width at or below zero leaves
        // nothing to offset.
        if (centerline.Count < 2 || width <= 0)
            return false;

        // Each edge sits half the width from the centerline; for example, width 100 puts the edges
        // 50 away on each side.
        var half = width * 0.5;
        var last = centerline.Count;
        for (var i = 0; i < last; i++)
        {
            if (!TryOffsetVertex(centerline, i, half, out var lp, out var rp))
                return false;
            left.Add(lp);
            right.Add(rp);
        }
        return true;
    }

    private static bool TryOffsetVertex(
        IReadOnlyList<Vec2> centerline,
        int index,
        double half,
        out Vec2 left,
        out Vec2 right)
    {
        left = default;
        right = default;
        var last = centerline.Count;

        if (index == 0)
            return TryEndpointOffset(centerline[0], centerline[1] - centerline[0], half, out left, out right);
        if (index == last - 1)
            return TryEndpointOffset(centerline[last - 1], centerline[last - 1] - centerline[last - 2], half, out left, out right);

        return TryInteriorCorner(centerline, index, half, out left, out right);
    }

    private static bool TryEndpointOffset(Vec2 vertex, Vec2 dir, double half, out Vec2 left, out Vec2 right)
    {
        left = default;
        right = default;
        if (dir.Length < MinEdgeLen)
            return false;
        // Left is the vertex plus the unit perpendicular and right is the vertex minus it. The
        // sides stay consistent along the line because interior corners use the same Perp through
        // TryOffsetEdge.
        var nrm = dir.Normalized().Perp();
        left = vertex + nrm * half;
        right = vertex - nrm * half;
        return true;
    }

    private static bool TryInteriorCorner(
        IReadOnlyList<Vec2> centerline,
        int index,
        double half,
        out Vec2 left,
        out Vec2 right)
    {
        left = default;
        right = default;

        // per-side mitre؛ اگر دو لبه تقریباً هم‌راستا باشند مقطع موازی با خط اصلی تقسیم می‌شود.
        if (!TryOffsetEdge(centerline[index - 1], centerline[index], half, out var p1, out var d1, out var n1))
            return false;
        if (!TryOffsetEdge(centerline[index], centerline[index + 1], half, out var p2, out var d2, out var n2))
            return false;

        // The meeting point of the two offset edges is the mitre corner, which keeps that side at
        // the given distance from both edges.
        var left_pt = TryLineIntersection(p1, d1, p2, d2);
        // Fallback for nearly parallel edges: for collinear edges n1 and n2 are equal, so their
        // normalized sum is n1 and the point lands exactly half the width off the vertex, as on a
        // straight run.
        left = left_pt ?? centerline[index] + ((n1 + n2).Normalized() * half);

        // The same edges offset by -half give the right side. TryOffsetEdge returns the same
        // normal for either sign, which is why the fallback below scales by -half.
        if (!TryOffsetEdge(centerline[index - 1], centerline[index], -half, out p1, out d1, out n1))
            return false;
        if (!TryOffsetEdge(centerline[index], centerline[index + 1], -half, out p2, out d2, out n2))
            return false;

        var right_pt = TryLineIntersection(p1, d1, p2, d2);
        right = right_pt ?? centerline[index] + ((n1 + n2).Normalized() * -half);
        return true;
    }

    private static bool TryOffsetEdge(
        Vec2 a,
        Vec2 b,
        double offset,
        out Vec2 origin,
        out Vec2 dir,
        out Vec2 normal)
    {
        origin = default;
        dir = default;
        normal = default;
        var delta = b - a;
        if (delta.Length < MinEdgeLen)
            return false;
        dir = delta.Normalized();
        normal = dir.Perp();
        origin = a + normal * offset;
        return true;
    }

    private static Vec2? TryLineIntersection(Vec2 p1, Vec2 d1, Vec2 p2, Vec2 d2)
    {
        var denom = Vec2.Cross(d1, d2);
        // A near-zero cross product means parallel directions, where the lines either never meet
        // or coincide, so no single point exists.
        if (Math.Abs(denom) < 1e-12)
            return null;
        // Solves p1 + d1*t = p2 + d2*s for t by crossing both sides with d2, which removes s.
        var t2 = Vec2.Cross(p2 - p1, d2) / denom;
        return p1 + d1 * t2;
    }
}
