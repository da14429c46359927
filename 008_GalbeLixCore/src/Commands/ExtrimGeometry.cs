/*
 * Gives EXTRIM the cutter as geometry it can test: a vertex loop (72 points for a circle, a
 * tessellated arc, or the polyline's vertices), a list of edge segments, and a side test. A line
 * cutter stays an infinite line classified by the sign of a cross product. Every other cutter is
 * classified by even-odd point-in-polygon against its loop, so a point is discarded when it shares
 * the side point's inside or outside status. IntersectionParams intersects a target line with each
 * cutter segment and returns sorted, de-duplicated parameters strictly inside that line.
 */
using System.Linq;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Geometry for the EXTRIM command: cutter shapes, the discard side and the crossings of a
/// line with the cutter.
/// </summary>
public static class ExtrimGeometry
{
    /// <summary>
    /// Segment count for a full circle; an arc gets a proportional share of it, with at least four
    /// steps.
    /// </summary>
    public const int CircleSegments = 72;
    /// <summary>
    /// Uses the same radius threshold and TryArcCircle test as BuildCutterLoop, so a supported
    /// non-line cutter yields a loop.
    /// </summary>
    public static bool IsSupportedCutter(GalbeLix.Core.Entities.Entity cutter) => cutter is GalbeLix.Core.Entities.CadLine
        || (cutter is GalbeLix.Core.Entities.CadCircle circle && circle.Radius > 1e-9)
        || (cutter is GalbeLix.Core.Entities.CadArc arc
            && GalbeLix.Core.Entities.CadDimension.TryArcCircle(
                arc.Start, arc.Mid, arc.End, out _, out _))
        || (cutter is GalbeLix.Core.Entities.CadPolyline polyline && polyline.Vertices.Count >= 2);

    /// <summary>The cutter as a vertex loop / open polyline, for testing it like a part boundary.</summary>
    public static System.Collections.Generic.IReadOnlyList<GalbeLix.Core.Geometry.Vec2> BuildCutterLoop(
        GalbeLix.Core.Entities.Entity cutter)
    {
        // A line or any unsupported or degenerate cutter falls through to an empty loop; callers
        // handle lines before calling.
        switch (cutter)
        {
            case GalbeLix.Core.Entities.CadCircle circle when circle.Radius > 1e-9:
                var ring = new System.Collections.Generic.List<GalbeLix.Core.Geometry.Vec2>(CircleSegments);
                for (var i = 0; i < CircleSegments; i++)
                {
                    // Example: i = 18 gives theta = π/2, the point Center + (0, Radius).
                    var theta = (System.Math.PI * 2) * i / CircleSegments;
                    ring.Add(circle.Center + new GalbeLix.Core.Geometry.Vec2(
                        System.Math.Cos(theta), System.Math.Sin(theta)) * circle.Radius);
                }

                return ring;
            case GalbeLix.Core.Entities.CadArc arc:
                if (!GalbeLix.Core.Entities.CadDimension.TryArcCircle(arc.Start, arc.Mid, arc.End, out var arcCenter, out var arcRadius))
                {
                    break;
                }
                return TessellateArc(arcCenter, arcRadius, arc.Start, arc.Mid, arc.End);
            case GalbeLix.Core.Entities.CadPolyline polyline when polyline.Vertices.Count >= 2:
                // The loop is copied, and an open polyline is still treated as closed by
                // CutterSegments and PointInPolygon.
                return new System.Collections.Generic.List<GalbeLix.Core.Geometry.Vec2>(polyline.Vertices);
        }

        return System.Array.Empty<GalbeLix.Core.Geometry.Vec2>();
    }

    private static System.Collections.Generic.List<GalbeLix.Core.Geometry.Vec2> TessellateArc(
        GalbeLix.Core.Geometry.Vec2 center,
        double radius,
        GalbeLix.Core.Geometry.Vec2 start,
        GalbeLix.Core.Geometry.Vec2 mid,
        GalbeLix.Core.Geometry.Vec2 end)
    {
        var sweep = GalbeLix.Core.Entities.CadDimension.ComputeArcSweepRad(center, start, mid, end);
        var startAngle = System.Math.Atan2(start.Y - center.Y, start.X - center.X);
        var midOffset = NormalizeTwoPi(System.Math.Atan2(mid.Y - center.Y, mid.X - center.X) - startAngle);
        var endOffset = NormalizeTwoPi(System.Math.Atan2(end.Y - center.Y, end.X - center.X) - startAngle);
        // The sweep is given a sign here: if the middle point lies before the end when turning
        // counter-clockwise from the start, the arc runs counter-clockwise. Example: start at 0,
        // mid at π/2, end at π gives midOffset ≤ endOffset, so directed = sweep.
        var directed = endOffset >= midOffset ? sweep : -sweep;

        // Example: a sweep of π/2 gives ceil(72 × 0.25) = 18 steps and 19 points including both
        // ends; a very small arc still gets 4 steps.
        var steps = System.Math.Max(4, (int)System.Math.Ceiling(CircleSegments * System.Math.Abs(directed) / (System.Math.PI * 2)));
        var pts = new System.Collections.Generic.List<GalbeLix.Core.Geometry.Vec2>(steps + 1);
        for (var i = 0; i <= steps; i++)
        {
            var theta = startAngle + (directed * i / steps);
            pts.Add(center + new GalbeLix.Core.Geometry.Vec2(
                System.Math.Cos(theta), System.Math.Sin(theta)) * radius);
        }

        return pts;
    }

    private static double NormalizeTwoPi(double rad)
    {
        var twoPi = System.Math.PI * 2;
        // C# % keeps the sign of the dividend, so a negative remainder is shifted into [0, 2π);
        // for example -π/2 becomes 3π/2.
        var normalized = rad % twoPi;
        return normalized < 0 ? normalized + twoPi : normalized;
    }

    /// <summary>
    /// Cutter as separate segments; the loop is closed by a last-to-first edge.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<(GalbeLix.Core.Geometry.Vec2 A, GalbeLix.Core.Geometry.Vec2 B)>
        CutterSegments(GalbeLix.Core.Entities.Entity cutter)
    {
        if (cutter is GalbeLix.Core.Entities.CadLine line)
        {
            // A line is one segment, with no closing edge.
            return new[] { (line.Start, line.End) };
        }

        var loop = BuildCutterLoop(cutter);
        if (loop.Count < 2)
        {
            return System.Array.Empty<(GalbeLix.Core.Geometry.Vec2, GalbeLix.Core.Geometry.Vec2)>();
        }

        var segments = new System.Collections.Generic.List<(GalbeLix.Core.Geometry.Vec2, GalbeLix.Core.Geometry.Vec2)>(loop.Count);
        for (var i = 0; i < loop.Count - 1; i++)
        {
            segments.Add((loop[i], loop[i + 1]));
        }

        // The closing edge is always added, so an arc or open polyline also cuts along the chord
        // from its last point back to its first.
        segments.Add((loop[^1], loop[0]));
        return segments;
    }

    /// <summary>Only a line is an infinite construction line; every other cutter can end.</summary>
    public static bool ExtendsCuttingEdges(GalbeLix.Core.Entities.Entity cutter) =>
        cutter is GalbeLix.Core.Entities.CadLine;

    /// <summary>
    /// Whether <paramref name="probe"/> is on the same side of the cutter as
    /// <paramref name="sidePoint"/> — the side the user pointed at, the one that is discarded.
    /// </summary>
    public static bool IsOnDiscardSide(
        GalbeLix.Core.Entities.Entity cutter,
        GalbeLix.Core.Geometry.Vec2 sidePoint,
        GalbeLix.Core.Geometry.Vec2 probe)
    {
        if (cutter is GalbeLix.Core.Entities.CadLine line)
        {
            var lineSign = HalfPlaneSign(line, sidePoint);
            var probeSign = HalfPlaneSign(line, probe);
            // If the side point lies on the line, nothing is discardable, and probes lying on the
            // line are never discarded.
            return lineSign != 0 && probeSign == lineSign;
        }

        var loop = BuildCutterLoop(cutter);
        // Fewer than three points encloses no area, so a two-vertex polyline never marks anything
        // as discarded.
        if (loop.Count < 3)
        {
            return false;
        }

        // Example: with the side point inside a circle, only probes inside the circle count as
        // discarded.
        return PointInPolygon(loop, probe) == PointInPolygon(loop, sidePoint);
    }

    /// <summary>
    /// Side of an infinite line: +1 or -1 by the sign of the cross product, 0 on it.
    /// </summary>
    public static int HalfPlaneSign(GalbeLix.Core.Entities.CadLine line, GalbeLix.Core.Geometry.Vec2 point)
    {
        var direction = line.End - line.Start;
        if (direction.Length < 1e-9)
        {
            return 0;
        }

        var cross = GalbeLix.Core.Geometry.Vec2.Cross(direction, point - line.Start);
        // The cross product equals the direction length times the perpendicular distance, so for
        // lines at least one unit long this zero band is about 1e-9 wide in distance.
        var tolerance = 1e-9 * System.Math.Max(direction.Length, 1.0);
        if (System.Math.Abs(cross) < tolerance)
        {
            return 0;
        }

        return cross > 0 ? 1 : -1;
    }

    /// <summary>Point on neither side — the user pointed exactly at the cutter.</summary>
    public static bool IsSideAmbiguous(GalbeLix.Core.Entities.Entity cutter, GalbeLix.Core.Geometry.Vec2 sidePoint) =>
        cutter is GalbeLix.Core.Entities.CadLine line && HalfPlaneSign(line, sidePoint) == 0;

    /// <summary>
    /// Even-odd ray cast toward +X: each edge that straddles p's Y and crosses to the right of p
    /// toggles the result, and j starting at the last vertex closes the loop.
    /// </summary>
    public static bool PointInPolygon(System.Collections.Generic.IReadOnlyList<GalbeLix.Core.Geometry.Vec2> verts, GalbeLix.Core.Geometry.Vec2 p)
    {
        if (verts.Count < 3)
        {
            return false;
        }

        var inside = false;
        for (int i = 0, j = verts.Count - 1; i < verts.Count; j = i++)
        {
            var vi = verts[i];
            var vj = verts[j];
            if (vi.Y > p.Y != vj.Y > p.Y && p.X < (vj.X - vi.X) * (p.Y - vi.Y) / (vj.Y - vi.Y + double.Epsilon) + vi.X)
            {
                inside = !inside;
            }
        }

        return inside;
    }

    /// <summary>
    /// Parameters along <paramref name="line"/>, in ascending order, where it crosses the cutter
    /// strictly inside the segment.
    /// </summary>
    public static System.Collections.Generic.IReadOnlyList<double> IntersectionParams(GalbeLix.Core.Entities.CadLine line, GalbeLix.Core.Entities.Entity cutter)
    {
        var direction = line.End - line.Start;
        var denom = GalbeLix.Core.Geometry.Vec2.Dot(direction, direction);
        // A zero-length line has no direction to measure parameters along, so it yields no
        // crossings.
        if (denom < 1e-18)
        {
            return System.Array.Empty<double>();
        }

        // Only for a line cutter may the intersection treat the cutting edge as extended.
        var lines = ExtendsCuttingEdges(cutter);
        var ts = new System.Collections.Generic.List<double>();
        foreach (var (a, b) in CutterSegments(cutter))
        {
            if (!TrimExtendGeometry.TryIntersectCuttingEdge(line.Start, line.End, a, b, lines, out var hit))
            {
                continue;
            }

            // Projection onto the direction; for example, a hit at (3,0) on a line from (0,0) to
            // (10,0) gives t = 0.3.
            var t = GalbeLix.Core.Geometry.Vec2.Dot(hit - line.Start, direction) / denom;

            // Crossings at the line's own endpoints or outside it are skipped, as are repeats.
            if (t <= 1e-9 || t >= 0.999999999)
            {
                continue;
            }

            // Repeats occur when the line passes through a vertex shared by two adjacent loop
            // segments.
            if (ts.Any(existing => System.Math.Abs(existing - t) < 1e-9))
            {
                continue;
            }

            ts.Add(t);
        }

        // Segments are visited in loop order, not along the line, so sorting is needed for ts[0]
        // and ts[^1] to be the outermost crossings.
        ts.Sort();
        return ts;
    }

    /// <summary>
    /// t is not clamped; callers pass crossing parameters or their midpoint, which lie within the
    /// segment.
    /// </summary>
    public static GalbeLix.Core.Geometry.Vec2 PointAt(GalbeLix.Core.Entities.CadLine line, double t) =>
        line.Start + (line.End - line.Start) * t;
}
