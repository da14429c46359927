using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

public sealed class CadRay : Entity
{
    /// <summary>
    /// Far distance used to stand in for the infinite end when clipping for selection and bounds.
    /// </summary>
    public const double ClipExtent = 1e6;

    public override bool IsUnbounded => true;

    public Vec2 Point { get; set; }

    public Vec2 Direction { get; set; }

    /// <summary>
    /// If the two points coincide, Direction becomes the result of normalizing a zero vector.
    /// </summary>
    public static CadRay FromTwoPoints(Vec2 origin, Vec2 through) =>
        new()
        {
            Point = origin,
            Direction = (through - origin).Normalized(),
        };

    public static double PointToRayDistance(Vec2 p, Vec2 rayPoint, Vec2 unitDir)
    {
        // Zero-length-direction ray: treat as a degenerate point (distance to rayPoint),
        // otherwise Perp() divides by zero and poisons picking/hover/snap with NaN.
        if (unitDir.Length < 1e-12)
            return Vec2.Distance(p, rayPoint);

        // Points behind the origin measure to the origin itself, not to the infinite line.
        if (Vec2.Dot(p - rayPoint, unitDir) < 0)
            return Vec2.Distance(p, rayPoint);
        // When the point is ahead of the origin, the perpendicular offset from the ray's line is
        // the distance.
        return Math.Abs(Vec2.Dot(p - rayPoint, unitDir.Perp()));
    }

    public (Vec2 p0, Vec2 p1) ClippedSegment(double extent = ClipExtent) =>
        (Point, Point + (Direction * extent));

    public (Vec2 min, Vec2 max) GetBounds(double extent = ClipExtent)
    {
        var (a, b) = ClippedSegment(extent);
        return (new Vec2(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y)), new Vec2(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)));
    }

    public override IEnumerable<Vec2> GetSnapPoints()
    {
        yield return Point;
        // The second snap lies one unit along the direction, and it matches grip 1.
        yield return Point + Direction;
    }

    public override bool HitTest(Vec2 world, double tol) => PointToRayDistance(world, Point, Direction) <= tol;

    public override bool IntersectsRect(Vec2 min, Vec2 max)
    {
        // A ray is unbounded — clip it to a finite far point so box-select
        // tests the segment it actually occupies.
        var (a, b) = ClippedSegment(ClipExtent);
        return RectSelection.SegmentIntersectsRect(a, b, min, max);
    }

    public override bool ContainedInRect(Vec2 min, Vec2 max)
    {
        // Clip to a finite far point, same rationale as IntersectsRect.
        var (a, b) = ClippedSegment(ClipExtent);
        return RectSelection.SegmentContainedInRect(a, b, min, max);
    }

    public override void Transform(Func<Vec2, Vec2> map)
    {
        // The direction is mapped through a second point so that rotation, mirroring and skew all
        // apply. The result is renormalized, so scale does not change it.
        var p1 = Point + Direction;
        Point = map(Point);
        Direction = (map(p1) - Point).Normalized();
    }

    protected override Entity CloneCore() =>
        new CadRay
        {
            Id = Guid.NewGuid(),
            LayerId = LayerId,
            LevelId = LevelId,
            Point = Point,
            Direction = Direction,
        };

    /// <summary>
    /// Sao chép hình học Ray (gốc + hướng).
    /// </summary>
    public override void ApplyGeometryFrom(Entity source)
    {
        base.ApplyGeometryFrom(source);
        if (source is CadRay r)
        {
            Point = r.Point;
            Direction = r.Direction;
        }
    }

    /// <summary>
    /// Ray: gốc và điểm hướng (dùng khi kéo gốc hoặc đầu mút hướng).
    /// </summary>
    public override IReadOnlyList<Grip> GetGrips()
    {
        return
        [
            new Grip(Id, 0, Point, GripKind.Endpoint)
            ,
            new Grip(Id, 1, Point + Direction, GripKind.Endpoint),
        ];
    }

    public override void MoveGrip(int index, Vec2 newWorld)
    {
        switch (index)
        {
            case 0:
                Point = newWorld;
                break;
            case 1:
                {
                    // Grip 1 only sets the direction. Its distance from Point is discarded by
                    // normalizing.
                    Direction = (newWorld - Point).Normalized();
                    break;
                }
        }
    }
}
