using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Drafting;

/// <summary>
/// Hit-test helpers for rubber-band (rectangle) selection:
///   - Drag left-to-right ("window"): only entities entirely inside are picked up.
///   - Drag right-to-left ("crossing"): anything that touches or overlaps is picked up.
/// </summary>
public static class RectSelection
{
    /// <summary>
    /// Bounds are inclusive and need min ≤ max on each axis. With swapped corners, every point
    /// falls outside.
    /// </summary>
    public static bool PointInRect(Vec2 p, Vec2 min, Vec2 max) =>
        p.X >= min.X && p.X <= max.X && p.Y >= min.Y && p.Y <= max.Y;

    /// <summary>Segment (a→b) vs axis-aligned rect: true if any part of the segment touches the rect.</summary>
    public static bool SegmentIntersectsRect(Vec2 a, Vec2 b, Vec2 min, Vec2 max)
    {
        // This also covers a segment lying wholly inside, which would cross no edge.
        if (PointInRect(a, min, max) || PointInRect(b, min, max)) return true;

        // Test each of the four edges of the rect against the segment.
        var tl = new Vec2(min.X, min.Y);
        var tr = new Vec2(max.X, min.Y);
        var br = new Vec2(max.X, max.Y);
        var bl = new Vec2(min.X, max.Y);
        // A segment with both ends outside that passes through the rect must meet at least one
        // edge.
        foreach (var (p, q) in new[] { (tl, tr), (tr, br), (br, bl), (bl, tl) })
            if (SegmentsIntersect(a, b, p, q)) return true;
        return false;
    }

    /// <summary>Segment fully contained in rect.</summary>
    public static bool SegmentContainedInRect(Vec2 a, Vec2 b, Vec2 min, Vec2 max) =>
        PointInRect(a, min, max) && PointInRect(b, min, max);

    /// <summary>Circle overlapping (or fully enclosed by) the rect.</summary>
    public static bool CircleIntersectsRect(Vec2 center, double radius, Vec2 min, Vec2 max)
    {
        if (PointInRect(center, min, max)) return true;
        // This is the rect point nearest the centre, compared by squared distance. Centre (12,5)
        // with radius 2 against rect (0,0)–(10,10) touches at (10,5) and counts.
        double cx = Math.Clamp(center.X, min.X, max.X);
        double cy = Math.Clamp(center.Y, min.Y, max.Y);
        double dx = center.X - cx, dy = center.Y - cy;
        return dx * dx + dy * dy <= radius * radius;
    }

    public static bool CircleContainedInRect(Vec2 center, double radius, Vec2 min, Vec2 max) =>
        center.X - radius >= min.X && center.X + radius <= max.X
        && center.Y - radius >= min.Y && center.Y + radius <= max.Y;

    private static bool SegmentsIntersect(Vec2 a1, Vec2 a2, Vec2 b1, Vec2 b2)
    {
        // Standard CCW / sign-of-cross-product line-segment intersection.
        double Cross(Vec2 o, Vec2 p, Vec2 q) => (p.X - o.X) * (q.Y - o.Y) - (p.Y - o.Y) * (q.X - o.X);
        double d1 = Cross(b1, b2, a1), d2 = Cross(b1, b2, a2);
        double d3 = Cross(a1, a2, b1), d4 = Cross(a1, a2, b2);
        // Proper crossing: each segment's endpoints lie strictly on opposite sides of the other.
        if ((d1 > 0 && d2 < 0 || d1 < 0 && d2 > 0) && (d3 > 0 && d4 < 0 || d3 < 0 && d4 > 0)) return true;
        // A near-zero cross product means a collinear or touching point, which the bounding-box
        // check settles.
        const double Eps = 1e-9;
        if (Math.Abs(d1) < Eps && OnSegment(b1, a1, b2)) return true;
        if (Math.Abs(d2) < Eps && OnSegment(b1, a2, b2)) return true;
        if (Math.Abs(d3) < Eps && OnSegment(a1, b1, a2)) return true;
        if (Math.Abs(d4) < Eps && OnSegment(a1, b2, a2)) return true;
        return false;
    }

    /// <summary>
    /// Checks the bounding box only. This is meaningful because callers first confirm collinearity.
    /// </summary>
    private static bool OnSegment(Vec2 a, Vec2 p, Vec2 b)
    {
        const double Eps = 1e-9;
        return Math.Min(a.X, b.X) - Eps <= p.X && p.X <= Math.Max(a.X, b.X) + Eps
            && Math.Min(a.Y, b.Y) - Eps <= p.Y && p.Y <= Math.Max(a.Y, b.Y) + Eps;
    }
}
