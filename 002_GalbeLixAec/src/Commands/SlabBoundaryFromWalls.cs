using GalbeLix.Aec.Entities;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// Detect floor-slab outlines from a set of walls: room boundary
/// (SpaceBoundaryDetector) → pushed out to the wall FACE centerline using the
/// local wall half-thickness.
///
/// Pure, no document access: SLAB's auto-detect mode feeds it the storey's walls.
/// </summary>
internal static class SlabBoundaryFromWalls
{
    public static List<List<Vec2>> Detect(IReadOnlyList<AecWall> walls)
    {
        var result = new List<List<Vec2>>();
        foreach (var room in SpaceBoundaryDetector.DetectRooms(walls))
        {
            var slab = NongRaTimTuong(room.Boundary, walls);
            // Rooms whose outline ends with fewer than three points are dropped rather than
            // returned.
            if (slab.Count >= 3) result.Add(slab);
        }
        return result;
    }

    /// <summary>Push each output room boundary outward to the wall FACE centerline
    /// using local wall thickness. For each edge we sample its midpoint, find the
    /// wall segment whose centerline is closest, take half-thickness, and push the
    /// whole edge line outward along its outward-pointing normal — then recompute
    /// corners at the intersection of neighbouring offset lines so an L-shaped or
    /// T-shaped junction stays square instead of sliding diagonal.
    /// <para/>If the pushed-out polygon does not grow in area we fall back to the
    /// un-offset polygon for that room — better one undersized slab than a
    /// self-intersecting one.</summary>
    private static List<Vec2> NongRaTimTuong(IReadOnlyList<Vec2> phong,
        IReadOnlyList<AecWall> walls)
    {
        int n = phong.Count;
        if (n < 3 || walls.Count == 0) return phong.ToList();

        // Outward = away from the polygon interior.
        bool ccw = SignedArea(phong) > 0;
        var offsetA = new Vec2[n];
        var offsetD = new Vec2[n];
        for (int i = 0; i < n; i++)
        {
            var a = phong[i];
            var b = phong[(i + 1) % n];
            var d = b - a;
            // A zero-length edge has no direction, so the whole room falls back to its unshifted
            // outline.
            if (d.Length < 1e-9) return phong.ToList();
            d = d.Normalized();

            var nCw = new Vec2(-d.Y, d.X);  // d rotated -90°
            var outward = ccw ? -nCw : nCw;

            var mid = new Vec2((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            // Thickness comes from the wall nearest the edge midpoint, so each edge is moved by
            // the local half wall; e.g. a 200 mm wall moves its edge 100 mm.
            double half = BeDayTuongGanNhat(mid, walls) / 2;  // = full thickness / 2

            offsetA[i] = a + outward * half;
            offsetD[i] = d;
        }

        // Corner i = intersection of offset line at edge (i-1) and offset line at edge i.
        var outCorners = new List<Vec2>(n);
        // Each corner is rebuilt from the two shifted neighbouring edge lines, so corners stay
        // square when adjacent walls differ in thickness.
        for (int i = 0; i < n; i++)
        {
            int prev = (i - 1 + n) % n;
            if (TryLineIntersect(offsetA[prev], offsetD[prev], offsetA[i], offsetD[i], out var c))
                outCorners.Add(c);
            else
                outCorners.Add(offsetA[i]);   // parallel edges, keep both at the pushout line
        }

        // Sanity guard: if the result has a smaller absolute area than the original
        // polygon, something failed (a reflex corner flipped, or the original
        // wasn't a closed loop). Fall back rather than emit a sliver.
        if (Math.Abs(SignedArea(outCorners)) <= Math.Abs(SignedArea(phong)))
            return phong.ToList();

        return outCorners;
    }

    private static double BeDayTuongGanNhat(Vec2 diem, IReadOnlyList<AecWall> walls)
    {
        // Starts from the first wall so a value is always returned even if every distance is
        // infinite or NaN.
        double fallback = walls[0].Thickness;
        double best = double.MaxValue;
        foreach (var w in walls)
        {
            double dist = CadLine.PointToSegmentDistance(diem, w.Start, w.End);
            if (dist < best)
            {
                best = dist;
                fallback = w.Thickness;
            }
        }
        return fallback;
    }

    private static bool TryLineIntersect(Vec2 p, Vec2 dp, Vec2 q, Vec2 dq, out Vec2 x)
    {
        x = default;
        double cross = Vec2.Cross(dp, dq);
        if (Math.Abs(cross) < 1e-9) return false;   // parallel
        // Solves p + dp·t = q + dq·s for t with 2D cross products; near-parallel lines are
        // rejected earlier to avoid a huge t.
        double t = Vec2.Cross(q - p, dq) / cross;
        x = p + dp * t;
        return true;
    }

    private static double SignedArea(IReadOnlyList<Vec2> poly)
    {
        double a = 0;
        for (int i = 0; i < poly.Count; i++)
        {
            var p = poly[i];
            var q = poly[(i + 1) % poly.Count];
            a += p.X * q.Y - q.X * p.Y;
        }
        return a / 2;
    }
}
