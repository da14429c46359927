/*
 * A line segment in plan with its own start and end elevations. Snapping, grips, hit testing and
 * box selection all work from Start and End, and Transform maps only those XY points.
 * PointToSegmentDistance is also used by CadLeader to hit-test each leader segment.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

/// <summary>Đoạn thẳng (X,Y + cao độ Z đầu/cuối).</summary>
public sealed class CadLine : Entity
{
    public Vec2 Start { get; set; }
    public Vec2 End { get; set; }

    /// <summary>
    /// Transform does not touch StartZ or EndZ, so mapping the line keeps its elevations.
    /// </summary>
    public double StartZ { get; set; }
    public double EndZ { get; set; }

    public override IEnumerable<Vec2> GetSnapPoints()
    {
        yield return Start;
        yield return End;
        yield return new Vec2((Start.X + End.X) / 2, (Start.Y + End.Y) / 2); // midpoint
    }

    public override bool HitTest(Vec2 world, double tol)
    {
        return PointToSegmentDistance(world, Start, End) <= tol;
    }

    public override void Transform(Func<Vec2, Vec2> map)
    {
        Start = map(Start);
        End = map(End);
    }

    /// <summary>
    /// The clone gets a fresh Id and copies the layer, style and elevation values.
    /// </summary>
    protected override Entity CloneCore() => new CadLine
    {
        Id = Guid.NewGuid(), LayerId = LayerId, LevelId = LevelId, PhaseName = PhaseName,
        LinetypeName = LinetypeName, ColorIndex = ColorIndex, LineweightMm = LineweightMm,
        Transparency = Transparency,
        Start = Start, End = End, StartZ = StartZ, EndZ = EndZ
    };

    // Hai đầu mút + trung điểm; kéo trung điểm sẽ dời cả đoạn.
    public override IReadOnlyList<Grip> GetGrips() => new[]
    {
        new Grip(Id, 0, Start, GripKind.Endpoint),
        new Grip(Id, 1, End, GripKind.Endpoint),
        new Grip(Id, 2, new Vec2((Start.X + End.X) / 2, (Start.Y + End.Y) / 2), GripKind.Midpoint)
    };

    public override void MoveGrip(int index, Vec2 newWorld)
    {
        switch (index)
        {
            case 0: Start = newWorld; break;
            case 1: End = newWorld; break;
            // Grip 2 shifts both ends by the same delta, so length and direction stay fixed. For
            // example, Start (0,0) and End (4,0) with the midpoint dragged to (2,3) give (0,3) and
            // (4,3).
            case 2:
            {
                var mid = new Vec2((Start.X + End.X) / 2, (Start.Y + End.Y) / 2);
                var delta = newWorld - mid;
                Start += delta; End += delta;
                break;
            }
        }
    }

    public override bool IntersectsRect(Vec2 min, Vec2 max)
        => RectSelection.SegmentIntersectsRect(Start, End, min, max);

    public override bool ContainedInRect(Vec2 min, Vec2 max)
        => RectSelection.SegmentContainedInRect(Start, End, min, max);

    /// <summary>Tính khoảng cách point–đoạn.</summary>
    public static double PointToSegmentDistance(Vec2 p, Vec2 a, Vec2 b)
    {
        var ab = b - a;
        double lenSq = ab.X * ab.X + ab.Y * ab.Y;
        // A near-zero squared length is treated as a point, which avoids dividing by zero.
        if (lenSq < 1e-18) return Vec2.Distance(p, a);
        // Clamping t to [0,1] measures past either end to that endpoint. For example, a=(0,0),
        // b=(2,0), p=(3,1): t=1.5 clamps to 1, so the distance is √2.
        double t = Math.Clamp(Vec2.Dot(p - a, ab) / lenSq, 0, 1);
        var proj = a + ab * t;
        return Vec2.Distance(p, proj);
    }
}
