/*
 * Models a multileader: one or more arrow points that all run to a shared landing point where the
 * text sits, with an optional horizontal landing segment of LandingLength ending there. Leader 0
 * is ArrowPoint and leaders 1..n are ExtraArrowPoints in order. LeaderPath builds each polyline on
 * demand. Hit testing, rectangle selection, snapping and nearest-leader lookup all read those
 * derived paths, so editing any point changes every query at once. Grip indices differ from leader
 * indices: grip 0 is ArrowPoint, grip 1 is LandingPoint, and grip 2 + i is extra arrow i.
 */
namespace GalbeLix.Core.Entities;

using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

public sealed class CadMLeader : Entity
{
    public const double DefaultArrowSizeMm = 100.0;
    public const double DefaultLandingLengthMm = 250.0;
    public const double DefaultTextHeightMm = 250.0;

    public List<Vec2> ExtraArrowPoints { get; set; } = new();
    public double LandingLength { get; set; } = DefaultLandingLengthMm;
    public string Text { get; set; } = "";
    public double TextHeight { get; set; } = DefaultTextHeightMm;

    public Vec2 ArrowPoint { get; set; }
    public Vec2 LandingPoint { get; set; }

    /// <summary>
    /// A landing length of zero or less (up to 1e-9) means leaders run straight to LandingPoint
    /// with no horizontal segment.
    /// </summary>
    public bool HasLanding => LandingLength > 1e-9;

    public Vec2 TextPosition => LandingPoint;

    public Vec2 LandingStart => LandingStartFor(ArrowPoint);

    /// <summary>
    /// Same vertices as LeaderPath(0): two points without a landing, three with one.
    /// </summary>
    public IReadOnlyList<Vec2> PathVertices =>
        !HasLanding
            ? new[] { ArrowPoint, LandingPoint }
            : new[] { ArrowPoint, LandingStart, LandingPoint };

    public Vec2 ArrowDirection => ArrowDirectionOf(ArrowPoint);

    public IReadOnlyList<Vec2> ArrowPoints
    {
        get
        {
            var list = new List<Vec2> { ArrowPoint };
            list.AddRange(ExtraArrowPoints);
            return list;
        }
    }

    /// <summary>
    /// The count starts at one because ArrowPoint always exists, and RemoveLeaderAt refuses to drop
    /// the last leader.
    /// </summary>
    public int LeaderCount => 1 + ExtraArrowPoints.Count;

    public IReadOnlyList<Vec2> LeaderPath(int index)
    {
        // Index 0 maps to ArrowPoint and index k to ExtraArrowPoints[k - 1]; an out-of-range index
        // throws from the list indexer.
        var arrow = index == 0 ? ArrowPoint : ExtraArrowPoints[index - 1];
        return HasLanding
            ? new[] { arrow, LandingStartFor(arrow), LandingPoint }
            : new[] { arrow, LandingPoint };
    }

    public IEnumerable<IReadOnlyList<Vec2>> LeaderPaths
    {
        get
        {
            for (var i = 0; i < LeaderCount; i++)
                yield return LeaderPath(i);
        }
    }

    public Vec2 LandingStartFor(Vec2 arrow)
    {
        if (!HasLanding)
            return LandingPoint;
        // The landing extends from LandingPoint back toward the arrow's side, so each leader gets
        // its own start. Example: LandingPoint (1000, 0), length 250 and an arrow at X 0 give side
        // 1 and start (750, 0); an arrow at X 2000 gives side -1 and start (1250, 0). An arrow
        // directly above or below is treated as the left side.
        double side = LandingPoint.X >= arrow.X ? 1.0 : -1.0;
        return new Vec2(LandingPoint.X - (side * LandingLength), LandingPoint.Y);
    }

    public Vec2 ArrowDirectionOf(Vec2 arrow)
    {
        // Points from the arrow toward where the leader leaves it, which is the landing start or
        // else LandingPoint. When the two coincide it falls back to +X, so callers always get a
        // direction.
        var dir = (HasLanding ? LandingStartFor(arrow) : LandingPoint) - arrow;
        if (dir.Length <= 1e-9)
            return new Vec2(1, 0);
        return dir.Normalized();
    }

    // Adds another leader: an additional arrow point sharing the same landing and text.
    // Returns false when the arrow already exists.
    public bool AddLeader(Vec2 arrow)
    {
        // Compares against every existing arrow, ArrowPoint included, within 1e-9, so the same
        // leader cannot be added twice.
        if (ArrowPoints.Any(p => Vec2.Distance(p, arrow) < 1e-9))
            return false;
        ExtraArrowPoints.Add(arrow);
        return true;
    }

    // Removes one leader; the remaining ones stay. A multileader always keeps at least one leader.
    public bool RemoveLeaderAt(int index)
    {
        if (LeaderCount <= 1)
            return false;
        if (index < 0 || index >= LeaderCount)
            return false;
        // Removing leader 0 promotes the first extra arrow into ArrowPoint. Every later leader's
        // index then drops by one, just as it does after removing any other index.
        if (index == 0)
        {
            ArrowPoint = ExtraArrowPoints[0];
            ExtraArrowPoints.RemoveAt(0);
        }
        else
        {
            ExtraArrowPoints.RemoveAt(index - 1);
        }
        return true;
    }

    public int NearestLeaderIndex(Vec2 world, out double distance)
    {
        // Strict < keeps the lowest index on ties; each distance is the shortest gap to any
        // segment of that leader's path.
        var best = -1;
        var min = double.MaxValue;
        for (var i = 0; i < LeaderCount; i++)
        {
            var d = DistanceToPath(world, LeaderPath(i));
            if (d < min)
            {
                min = d;
                best = i;
            }
        }
        distance = min;
        return best;
    }

    private static double DistanceToPath(Vec2 world, IReadOnlyList<Vec2> path)
    {
        var min = double.MaxValue;
        // Paths from LeaderPath have two or three vertices, so at least one segment is measured.
        for (var i = 0; i < path.Count - 1; i++)
            min = Math.Min(min, CadLine.PointToSegmentDistance(world, path[i], path[i + 1]));
        return min;
    }

    public override IEnumerable<Vec2> GetSnapPoints()
    {
        foreach (var point in PathVertices)
            yield return point;
        foreach (var point in ExtraArrowPoints)
            yield return point;
    }

    public override bool HitTest(Vec2 world, double tol)
    {
        foreach (var path in LeaderPaths)
        {
            for (var i = 0; i < path.Count - 1; i++)
            {
                if (CadLine.PointToSegmentDistance(world, path[i], path[i + 1]) <= tol)
                    return true;
            }
        }

        foreach (var arrow in ArrowPoints)
        {
            // The arrowhead is taken as a segment DefaultArrowSizeMm long from the tip along
            // ArrowDirectionOf, so a click on the head counts even when tol is small.
            var tail = arrow + (ArrowDirectionOf(arrow) * DefaultArrowSizeMm);
            if (CadLine.PointToSegmentDistance(world, arrow, tail) <= tol)
                return true;
        }

        if (!string.IsNullOrEmpty(Text))
        {
            // Text size is not measured: any point within TextHeight of the landing point, or
            // within tol if that is larger, hits. With the default height 250, a click 200 away
            // from LandingPoint hits even at tol 1.
            var effectiveTol = Math.Max(tol, TextHeight);
            if (Vec2.Distance(world, TextPosition) <= effectiveTol)
                return true;
        }

        return false;
    }

    public override void Transform(Func<Vec2, Vec2> map)
    {
        ArrowPoint = map(ArrowPoint);
        LandingPoint = map(LandingPoint);
        for (var i = 0; i < ExtraArrowPoints.Count; i++)
            ExtraArrowPoints[i] = map(ExtraArrowPoints[i]);
    }

    public override IReadOnlyList<Grip> GetGrips()
    {
        var grips = new List<Grip>
        {
            new(Id, 0, ArrowPoint, GripKind.Endpoint),
            new(Id, 1, LandingPoint, GripKind.Endpoint)
        };
        // Extra arrows follow the two fixed grips, so grip 2 + i edits ExtraArrowPoints[i];
        // MoveGrip uses the same numbering.
        for (var i = 0; i < ExtraArrowPoints.Count; i++)
            grips.Add(new Grip(Id, 2 + i, ExtraArrowPoints[i], GripKind.Endpoint));
        return grips;
    }

    public override void MoveGrip(int index, Vec2 newWorld)
    {
        if (index == 0)
        {
            ArrowPoint = newWorld;
            return;
        }
        if (index == 1)
        {
            LandingPoint = newWorld;
            return;
        }
        if (index - 2 < ExtraArrowPoints.Count)
            ExtraArrowPoints[index - 2] = newWorld;
    }

    public override bool IntersectsRect(Vec2 min, Vec2 max)
    {
        foreach (var path in LeaderPaths)
        {
            for (var i = 0; i < path.Count - 1; i++)
            {
                if (RectSelection.SegmentIntersectsRect(path[i], path[i + 1], min, max))
                    return true;
            }
        }

        if (!string.IsNullOrEmpty(Text))
        {
            var point = TextPosition;
            // Text counts only by its anchor point falling inside the rectangle.
            if (point.X >= min.X && point.X <= max.X && point.Y >= min.Y && point.Y <= max.Y)
                return true;
        }
        return false;
    }

    public override bool ContainedInRect(Vec2 min, Vec2 max)
    {
        var hasLeader = false;
        // Containment requires every segment of every leader inside the rectangle; the text anchor
        // is not checked here.
        foreach (var path in LeaderPaths)
        {
            if (path.Count < 2)
                return false;
            hasLeader = true;
            for (var i = 0; i < path.Count - 1; i++)
            {
                if (!RectSelection.SegmentContainedInRect(path[i], path[i + 1], min, max))
                    return false;
            }
        }
        return hasLeader;
    }

    protected override Entity CloneCore()
    {
        // The clone gets a new Id and its own copy of the extra-arrow list, so edits to the
        // clone's leaders never touch this entity.
        var clone = new CadMLeader
        {
            Id = Guid.NewGuid(),
            LayerId = LayerId,
            LevelId = LevelId,
            ArrowPoint = ArrowPoint,
            ExtraArrowPoints = new List<Vec2>(ExtraArrowPoints),
            LandingPoint = LandingPoint,
            LandingLength = LandingLength,
            Text = Text,
            TextHeight = TextHeight
        };
        return clone;
    }

    public override void ApplyGeometryFrom(Entity source)
    {
        base.ApplyGeometryFrom(source);
        if (source is not CadMLeader mleader)
            return;
        ArrowPoint = mleader.ArrowPoint;
        // Copied into a new list so the two entities do not share one list afterwards.
        ExtraArrowPoints = new List<Vec2>(mleader.ExtraArrowPoints);
        LandingPoint = mleader.LandingPoint;
        LandingLength = mleader.LandingLength;
        Text = mleader.Text;
        TextHeight = mleader.TextHeight;
    }
}
