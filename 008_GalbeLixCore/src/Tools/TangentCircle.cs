using GalbeLix.Core.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Tools;

/// <summary>
/// Solves for the centre of a circle of a given radius that is tangent to two curves
/// (lines or circles).
///
/// The centre has to sit at distance R from each curve, so it lies on one of the offset
/// loci of that curve: two parallel lines for a line, an outer and (when non-degenerate)
/// an inner concentric circle for a circle.  Every pairing of loci is intersected and the
/// candidate whose tangent points lie closest to the pick points is kept.
///
/// Every function here is a pure function of model coordinates.
/// </summary>
public static class TangentCircle
{
    /// <summary>
    /// DirEps guards near-zero lengths and parallel directions; GapEps guards near-zero radii and
    /// distances between points.
    /// </summary>
    private const double DirEps = 1e-9;
    private const double GapEps = 1e-6;

    /// <summary>
    /// A curve the circle must touch: a line (point and unit direction) or a circle
    /// (centre and radius).
    /// </summary>
    public readonly record struct Target(
        bool IsLine,
        Vec2 Point,
        Vec2 Direction,
        double Radius)
    {
        /// <summary>
        /// The direction is normalised here, so every line target carries a unit direction, which
        /// the projections below depend on.
        /// </summary>
        public static Target Line(Vec2 point, Vec2 direction)
            => new(true, point, direction.Normalized(), 0);

        public static Target Circle(Vec2 center, double radius)
            => new(false, center, Vec2.Zero, radius);
    }

    /// <summary>Converts a picked entity into a tangency target; <see langword="false"/> if unsupported or degenerate.</summary>
    public static bool TryFromEntity(Entity entity, Vec2 pick, out Target target)
    {
        target = default;
        switch (entity)
        {
            // Zero-length lines, xlines and rays have no direction and are rejected rather than
            // normalised.
            case CadLine line when Vec2.Distance(line.Start, line.End) >= DirEps:
                target = Target.Line(line.Start, line.End - line.Start);
                return true;

            case CadXline xl when xl.Direction.Length >= DirEps:
                target = Target.Line(xl.Point, xl.Direction);
                return true;

            case CadRay ray when ray.Direction.Length >= DirEps:
                target = Target.Line(ray.Point, ray.Direction);
                return true;

            case CadCircle circle when circle.Radius > GapEps:
                target = Target.Circle(circle.Center, circle.Radius);
                return true;

            // An arc is treated as its full circle through start, mid and end, so the tangent
            // point may land off the arc itself.
            case CadArc arc when CircleCommand.TryCircumcircle(
                arc.Start, arc.Mid, arc.End, out var center, out var radius):
                target = Target.Circle(center, radius);
                return true;

            // A polyline contributes only the single segment nearest the pick, either a line or
            // the circle of a bulged segment.
            case CadPolyline pl:
                return TryFromPolyline(pl, pick, out target);

            default:
                return false;
        }
    }

    private static bool TryFromPolyline(CadPolyline pl, Vec2 pick, out Target target)
    {
        target = default;
        var best = double.MaxValue;
        var found = false;

        foreach (var (a, b, bulge) in pl.Segments())
        {
            if (BulgeArc.IsStraight(bulge))
            {
                if (Vec2.Distance(a, b) < DirEps) continue;
                var d = CadLine.PointToSegmentDistance(pick, a, b);
                if (d < best)
                {
                    best = d;
                    target = Target.Line(a, b - a);
                    found = true;
                }
                continue;
            }

            if (!BulgeArc.TryResolve(a, b, bulge, out var center, out var radius, out _, out _))
                continue;
            // Distance from the pick to the arc's full circle; for example a pick 7 from a centre
            // with radius 5 scores 2.
            var dist = Math.Abs(Vec2.Distance(pick, center) - radius);
            if (dist < best)
            {
                best = dist;
                target = Target.Circle(center, radius);
                found = true;
            }
        }

        return found;
    }

    /// <summary>
    /// Centre of a circle of radius <paramref name="radius"/> tangent to both targets, chosen
    /// nearer to the pick points.
    /// </summary>
    public static bool TrySolve(Target a, Vec2 pickA, Target b, Vec2 pickB, double radius, out Vec2 center)
    {
        center = default;
        // Zero, negative, NaN and infinite radii are rejected before any locus is built.
        if (!double.IsFinite(radius) || radius <= GapEps) return false;

        var best = double.MaxValue;
        var found = false;

        // Up to 2 loci per target give at most 4 pairings, each yielding 0 to 2 candidate centres.
        foreach (var la in Loci(a, radius))
        {
            foreach (var lb in Loci(b, radius))
            {
                foreach (var o in Intersect(la, lb, pickA, pickB))
                {
                    // Summed distance from each tangent point to its pick point.
                    var span = Vec2.Distance(TangentPoint(a, o, pickA), pickA)
                             + Vec2.Distance(TangentPoint(b, o, pickB), pickB);
                    // Ties keep the first candidate found, so the loci order decides between
                    // equally near solutions.
                    if (!double.IsFinite(span) || span >= best) continue;

                    best = span;
                    center = o;
                    found = true;
                }
            }
        }

        return found;
    }

    /// <summary>Foot of the perpendicular from a solved centre onto its target.</summary>
    public static Vec2 TangentPoint(Target t, Vec2 center, Vec2 pick)
    {
        if (t.IsLine)
            return t.Point + t.Direction * Vec2.Dot(center - t.Point, t.Direction);

        // When the centre coincides with the circle's centre, use the pick direction;
        // if that is degenerate too, return the circle's centre.
        var radial = center - t.Point;
        // When the centre coincides with the circle's centre, every direction is equally valid, so
        // the pick chooses the side.
        if (radial.Length < GapEps) radial = pick - t.Point;
        var n = radial.Normalized();
        return n.Length < DirEps ? t.Point : t.Point + n * t.Radius;
    }

    /// <summary>
    /// Offset curves whose every point sits at distance <paramref name="r"/> from
    /// <paramref name="t"/>: two parallel lines for a line target, an outer and (when
    /// non-degenerate) an inner concentric circle for a circle target.
    /// </summary>
    private static IEnumerable<Target> Loci(Target t, double r)
    {
        if (t.IsLine)
        {
            // Offsets both ways along the perpendicular, because the tangent circle may lie on
            // either side of the line.
            var n = t.Direction.Perp();
            yield return Target.Line(t.Point + n * r, t.Direction);
            yield return Target.Line(t.Point - n * r, t.Direction);
            yield break;
        }

        yield return Target.Circle(t.Point, t.Radius + r);
        // For a target radius 3 and r 5 the inner locus has radius 2, giving circles touching from
        // inside or enclosing the target.
        var inner = Math.Abs(t.Radius - r);
        if (inner > GapEps) yield return Target.Circle(t.Point, inner);
    }

    private static IEnumerable<Vec2> Intersect(Target la, Target lb, Vec2 pickA, Vec2 pickB)
        => (la.IsLine, lb.IsLine) switch
        {
            (true, true) => LineLine(la, lb, pickA, pickB),
            (true, false) => LineCircle(la, lb),
            (false, true) => LineCircle(lb, la),
            (false, false) => CircleCircle(la, lb),
        };

    /// <summary>Intersection of two line loci.  Parallel loci yield nothing unless they
    /// coincide, in which case the point midway between the projections of the two picks
    /// is returned.</summary>
    private static IEnumerable<Vec2> LineLine(Target la, Target lb, Vec2 pickA, Vec2 pickB)
    {
        var cross = Vec2.Cross(la.Direction, lb.Direction);
        if (Math.Abs(cross) < DirEps)
        {
            // Parallel loci that are not coincident never meet, so no centre exists for this
            // pairing.
            if (Math.Abs(Vec2.Dot(lb.Point - la.Point, la.Direction.Perp())) > GapEps) yield break;
            var topa = Vec2.Dot(pickA - la.Point, la.Direction);
            var topb = Vec2.Dot(pickB - la.Point, la.Direction);
            // On coincident loci any point works; the midpoint of the two pick projections keeps
            // the result between the picks.
            yield return la.Point + la.Direction * ((topa + topb) / 2);
            yield break;
        }

        var d = lb.Point - la.Point;
        // Solves la.Point + t·la.Dir = lb.Point + s·lb.Dir for t using 2D cross products.
        yield return la.Point + la.Direction * (Vec2.Cross(d, lb.Direction) / cross);
    }

    private static IEnumerable<Vec2> LineCircle(Target line, Target circle)
    {
        var foot = line.Point + line.Direction * Vec2.Dot(circle.Point - line.Point, line.Direction);
        var dist = Vec2.Distance(foot, circle.Point);
        var disc = circle.Radius * circle.Radius - dist * dist;
        // A small negative discriminant counts as tangent contact, so a near-touching line still
        // yields one point.
        if (disc < -Slack(circle.Radius)) yield break;
        var h = Math.Sqrt(Math.Max(0, disc));

        yield return foot + line.Direction * h;
        // A single point is returned at tangency so duplicates don't enter the candidate search.
        if (h > GapEps) yield return foot - line.Direction * h;
    }

    private static IEnumerable<Vec2> CircleCircle(Target c1, Target c2)
    {
        var delta = c2.Point - c1.Point;
        var d = delta.Length;
        if (d < GapEps) yield break; // concentric loci are skipped
        // Circles too far apart for any contact; Slack lets exactly touching circles through
        // despite rounding.
        if (d * d > (c1.Radius + c2.Radius) * (c1.Radius + c2.Radius) + Slack(Math.Max(c1.Radius, c2.Radius))) yield break;

        var gap = Math.Abs(c1.Radius - c2.Radius);
        // One circle lies strictly inside the other without touching.
        if (d * d < gap * gap - Slack(Math.Max(c1.Radius, c2.Radius))) yield break;

        var unit = delta * (1 / d);
        // Distance from c1's centre along the centre line to the chord; for d 4, r1 3, r2 3 it is
        // 2, giving h = √5.
        var a = (d * d + c1.Radius * c1.Radius - c2.Radius * c2.Radius) / (2 * d);
        var z = c1.Radius * c1.Radius - a * a;
        if (z < -Slack(Math.Max(c1.Radius, c2.Radius))) yield break;
        var h = Math.Sqrt(Math.Max(0, z));

        var mid = c1.Point + unit * a;
        yield return mid + unit.Perp() * h;
        if (h > GapEps) yield return mid - unit.Perp() * h;
    }

    /// <summary>Tolerance for tangent contacts, scaled to the geometry involved.</summary>
    private static double Slack(double radius) => DirEps * Math.Max(1, radius * radius);
}
