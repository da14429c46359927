/*
 * Works out the four corner points of a wall's plan outline when its ends meet other walls. A
 * JointIndex is built once from all walls and finds walls by nearby end point and by 2000 mm grid
 * cell. The index overload of GetMiteredOutline first mitres each end against walls whose ends
 * touch it, using the neighbour overload. It then cuts ends that touch another wall's body flush
 * at that wall's face, and this order lets a T joint override a mitre. HasJoint uses the same
 * end-point test and angle limit as the mitre.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

public static class WallMiter
{
    public const double JointTolMm = 1.0;

    /// <summary>
    /// Kiểm tra đầu tường (đầu vào khi <paramref name="atStart"/>, ngược lại đầu ra) có nối với
    /// đầu của một tường khác không song song hay không.
    /// </summary>
    public static bool HasJoint(this AecWall wall, bool atStart, JointIndex index)
    {
        var joint = atStart ? wall.Start : wall.End;
        foreach (var other in index.At(joint))
        {
            if (other.Id == wall.Id || Vec2.Distance(other.Start, other.End) < 1e-9)
            {
                continue;
            }

            if (!TryJointDirection(joint, other, out var dOther))
            {
                continue;
            }

            // Both dOut and dOther point away from the joint along their own walls. For unit
            // directions the 0.02 cross limit is the sine of about 1.15°, so collinear or nearly
            // parallel meetings are not joints.
            var dOut = atStart ? wall.Direction : -wall.Direction;
            if (Math.Abs(Vec2.Cross(dOut, dOther)) >= 0.02)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// A mitre corner farther from the joint than this many times the larger half-thickness is
    /// refused, and that end stays square. With half-thicknesses 100 and 150 the limit is 900 mm.
    /// </summary>
    private const double MaxMiterFactor = 6.0;

    /// <summary>
    /// Hình bao của tường có xử lý nối: đầu gặp đầu tường khác thì cắt miter; đầu chạm thân
    /// tường khác (nối chữ T) thì dừng phẳng ở mặt tường đó.
    /// </summary>
    public static (Vec2 P0, Vec2 P1, Vec2 P2, Vec2 P3) GetMiteredOutline(
        this AecWall wall,
        JointIndex index)
    {
        var outline = wall.GetMiteredOutline(
            Enumerable.Concat(index.At(wall.Start), index.At(wall.End)));

        var axis = wall.Direction;
        // sideN is the half-thickness offset to one face, flipped for reversed walls. In TryMiter
        // and TryButt, joint + sideN and joint − sideN lie on the two faces.
        var sideN = (wall.Reversed ? -wall.Normal : wall.Normal) * (wall.Thickness / 2.0);

        // T joints are handled after mitring, so a butt cut replaces any mitre at the same end.
        // When there are several hosts, the last one found wins.
        foreach (var host in index.CrossingAt(wall.Start))
        {
            if (TryButt(wall.Start, axis, sideN, host, out var plus, out var minus))
            {
                outline.P0 = plus;
                outline.P3 = minus;
            }
        }

        // At the end the away direction is reversed, so it still runs from the joint into the wall
        // body. The results fill P1 and P2, where the start fills P0 and P3.
        foreach (var host in index.CrossingAt(wall.End))
        {
            if (TryButt(wall.End, -axis, sideN, host, out var plusE, out var minusE))
            {
                outline.P1 = plusE;
                outline.P2 = minusE;
            }
        }

        return outline;
    }

    /// <summary>
    /// Gives the other wall's unit direction leaving the joint, testing its Start before its End
    /// within JointTolMm. It returns false when the joint lies near neither end.
    /// </summary>
    private static bool TryJointDirection(Vec2 joint, AecWall other, out Vec2 dirAway)
    {
        dirAway = default;
        if (Vec2.Distance(joint, other.Start) <= JointTolMm)
        {
            dirAway = (other.End - other.Start).Normalized();
            return true;
        }

        if (Vec2.Distance(joint, other.End) <= JointTolMm)
        {
            dirAway = (other.Start - other.End).Normalized();
            return true;
        }

        return false;
    }

    private static bool TryMiter(
        Vec2 joint, Vec2 dAway, Vec2 n, double half,
        Vec2 dOther, AecWall other,
        out Vec2 corner, out Vec2 oppositeCorner)
    {
        corner = default;
        oppositeCorner = default;

        // Nearly parallel pairs, under the same 0.02 limit as HasJoint, have no stable corner.
        if (Math.Abs(Vec2.Cross(dAway, dOther)) < 0.02)
        {
            return false;
        }

        double halfC = other.Thickness / 2.0;
        var nC = other.Direction;
        var perpAway = dAway.Perp();
        var perpC = -dOther.Perp();
        // When n lies on the Perp side of dAway, it is paired with the other wall's face on the
        // −Perp side of that wall's leaving direction, and the reverse otherwise. This way the two
        // faces that meet form one continuous edge around the corner.
        var sideC = Vec2.Dot(n, perpAway) > 0 ? perpC : -perpC;
        var oppC = -sideC;

        // The other wall's face line is anchored half its thickness from the joint and runs along
        // nC, which is that wall's direction.
        if (!TryLineIntersect(joint + n, dAway, joint + sideC * halfC, nC, out corner))
        {
            return false;
        }

        if (!TryLineIntersect(joint - n, dAway, joint + oppC * halfC, nC, out oppositeCorner))
        {
            return false;
        }

        // Mitre corners for very sharp angles shoot far from the joint; both corners must stay
        // within the limit, or neither is used.
        double max = Math.Max(half, halfC) * MaxMiterFactor;
        return Vec2.Distance(corner, joint) <= max
            && Vec2.Distance(oppositeCorner, joint) <= max;
    }

    /// <summary>Đầu tường chạm thân tường chủ: cắt phẳng theo mặt tường chủ ở phía tường này đi ra.</summary>
    private static bool TryButt(
        Vec2 joint, Vec2 dAway, Vec2 n, AecWall host,
        out Vec2 plusCorner, out Vec2 minusCorner)
    {
        plusCorner = default;
        minusCorner = default;

        var dHost = host.Direction;
        // The host must cross at a real angle. The end is then clipped by the host face that lies
        // on the side the wall leaves toward.
        if (Math.Abs(Vec2.Cross(dAway, dHost)) < 0.02)
        {
            return false;
        }

        var perpHost = dHost.Perp();
        var side = Vec2.Dot(perpHost, dAway) > 0 ? perpHost : -perpHost;
        // For a host along X with thickness 200 and a wall leaving straight up, side points up and
        // anchor sits 100 above the joint, so both corners land on that face line.
        var anchor = joint + side * (host.Thickness / 2.0);

        if (!TryLineIntersect(joint + n, dAway, anchor, dHost, out plusCorner))
        {
            return false;
        }

        if (!TryLineIntersect(joint - n, dAway, anchor, dHost, out minusCorner))
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// _byPoint keys each wall end by its point rounded to JointTolMm. _byCell lists each wall in
    /// every 2000 mm cell that its bounding box covers.
    /// </summary>
    public sealed class JointIndex
    {
        private const double CellMm = 2000;

        private readonly Dictionary<(long, long), List<AecWall>> _byPoint = new();
        private readonly Dictionary<(long, long), List<AecWall>> _byCell = new();

        public static JointIndex Build(IEnumerable<AecWall> walls)
        {
            var idx = new JointIndex();
            foreach (var w in walls)
            {
                idx.Add(w.Start, w);
                idx.Add(w.End, w);
                idx.AddToCells(w);
            }

            return idx;
        }

        private void AddToCells(AecWall w)
        {
            // A diagonal wall is registered in every cell of its bounding box, not only in the
            // cells it passes through.
            long x0 = (long)Math.Floor(Math.Min(w.Start.X, w.End.X) / CellMm);
            long x1 = (long)Math.Floor(Math.Max(w.Start.X, w.End.X) / CellMm);
            long y0 = (long)Math.Floor(Math.Min(w.Start.Y, w.End.Y) / CellMm);
            long y1 = (long)Math.Floor(Math.Max(w.Start.Y, w.End.Y) / CellMm);
            for (long cx = x0; cx <= x1; cx++)
            {
                for (long cy = y0; cy <= y1; cy++)
                {
                    if (!_byCell.TryGetValue((cx, cy), out var list))
                    {
                        list = [];
                        _byCell[(cx, cy)] = list;
                    }

                    list.Add(w);
                }
            }
        }

        /// <summary>
        /// Các tường có thân đi qua điểm này nhưng không có đầu tại đó (nối chữ T).
        /// </summary>
        public IEnumerable<AecWall> CrossingAt(Vec2 p)
        {
            // Only the cell holding p is searched. A wall is returned when p lies within
            // JointTolMm of its body but not of either end, so walls that end at p, including the
            // queried wall itself, are left to mitring.
            long cx = (long)Math.Floor(p.X / CellMm);
            long cy = (long)Math.Floor(p.Y / CellMm);
            if (!_byCell.TryGetValue((cx, cy), out var list))
            {
                yield break;
            }

            foreach (var wall in list)
            {
                bool atEnd = Vec2.Distance(p, wall.Start) <= JointTolMm
                             || Vec2.Distance(p, wall.End) <= JointTolMm;
                if (!atEnd && CadLine.PointToSegmentDistance(p, wall.Start, wall.End) <= JointTolMm)
                {
                    yield return wall;
                }
            }
        }

        private void Add(Vec2 p, AecWall w)
        {
            var key = Key(p);
            if (!_byPoint.TryGetValue(key, out var list))
            {
                list = [];
                _byPoint[key] = list;
            }

            // Keeps a wall from being listed twice under one key when both its ends round to the
            // same point.
            if (!list.Contains(w))
            {
                list.Add(w);
            }
        }

        /// <summary>
        /// The 3×3 block of keys is searched because nearby points can round to adjacent keys (0.49
        /// gives 0, 0.51 gives 1). Results can therefore be up to about two tolerances away and can
        /// repeat a wall, so callers recheck exact distances.
        /// </summary>
        public IEnumerable<AecWall> At(Vec2 p)
        {
            var key = Key(p);
            for (int dx = -1; dx <= 1; dx++)
                for (int dy = -1; dy <= 1; dy++)
                {
                    if (_byPoint.TryGetValue((key.Item1 + dx, key.Item2 + dy), out var list))
                    {
                        foreach (var w in list)
                        {
                            yield return w;
                        }
                    }
                }
        }

        /// <summary>
        /// Rounds to the nearest JointTolMm step; for example, (1234.6, −0.4) gives (1235, 0).
        /// </summary>
        private static (long, long) Key(Vec2 p)
            => ((long)Math.Round(p.X / JointTolMm), (long)Math.Round(p.Y / JointTolMm));
    }

    public static (Vec2 P0, Vec2 P1, Vec2 P2, Vec2 P3) GetMiteredOutline(
        this AecWall wall,
        IEnumerable<AecWall> neighbours)
    {
        // Starts from the plain outline. A zero-length wall has no direction to mitre along, so it
        // is returned unchanged.
        var (p0, p1, p2, p3) = wall.GetOutline();
        if (Vec2.Distance(wall.Start, wall.End) < 1e-9)
        {
            return (p0, p1, p2, p3);
        }

        var axis = wall.Direction;
        var sideN = (wall.Reversed ? -wall.Normal : wall.Normal) * (wall.Thickness / 2.0);

        foreach (var other in neighbours)
        {
            // Skips the wall itself, matched by reference or by Id, and skips zero-length
            // neighbours.
            if (ReferenceEquals(other, wall) || other.Id == wall.Id
                || Vec2.Distance(other.Start, other.End) < 1e-9)
            {
                continue;
            }

            // Start corners replace P0 on the +sideN face and P3 on the −sideN face. A later
            // neighbour that also mitres this end overwrites an earlier one.
            if (TryJointDirection(wall.Start, other, out var dOther)
                && TryMiter(
                    wall.Start, axis, sideN, wall.Thickness / 2.0, dOther, other,
                    out var spur, out var opp))
            {
                p0 = spur;
                p3 = opp;
            }

            if (TryJointDirection(wall.End, other, out var dOtherE)
                && TryMiter(
                    wall.End, -axis, sideN, wall.Thickness / 2.0, dOtherE, other,
                    out var spurE, out var oppE))
            {
                p1 = spurE;
                p2 = oppE;
            }
        }

        return (p0, p1, p2, p3);
    }

    /// <summary>
    /// Solves p + dirP·t = q + dirQ·s with 2D cross products. For p=(0,0), dirP=(1,0), q=(5,−3) and
    /// dirQ=(0,1), d is 1 and t is 5, which gives (5,0). Near-parallel lines, with |d| below 1e-9,
    /// return false.
    /// </summary>
    private static bool TryLineIntersect(
        Vec2 p, Vec2 dirP, Vec2 q, Vec2 dirQ, out Vec2 x)
    {
        x = default;
        double d = Vec2.Cross(dirP, dirQ);
        if (Math.Abs(d) < 1e-9)
        {
            return false;
        }

        double t = Vec2.Cross(q - p, dirQ) / d;
        x = p + dirP * t;
        return true;
    }
}
