/*
 * Adjusts wall geometry so that wall centerlines meet cleanly. CleanupAround pairs one wall with
 * every other active wall, moves endpoints to the intersection of their infinite centerlines at
 * corners and T-junctions, and then re-syncs hosted dimensions against the endpoints recorded
 * before the pass. JoinColinear repeatedly merges two parallel, touching or overlapping walls with
 * matching thickness, style, layer and level into the first wall, moves the second wall's openings
 * and dimensions onto it, and removes the second wall. CleanupAll runs CleanupAround once per
 * wall, so each pair is visited twice.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// Dọn hình học sau khi thêm tường: nối góc chồng/thiếu và gộp tường thẳng hàng,
/// đồng bộ dimension gắn host (Revit-style wall cleanup).
/// </summary>
public static class WallCleanup
{
    /// <summary>
    /// Used as the largest gap allowed when joining colinear walls, and as the lower bound of the
    /// corner snap tolerance.
    /// </summary>
    private const double EndpointTol = 50.0;

    /// <summary>Chạy cleanup cho một tường mới (và mọi tường khác cùng mặt bằng).</summary>
    public static void CleanupAround(ProjectDocument doc, AecWall wall)
    {
        // Holds each wall's endpoints from its first visit only, so that later dimension syncs
        // compare against the geometry as it was before this pass moved anything.
        var before = new Dictionary<Guid, (Vec2 S, Vec2 E)>();
        void Cache(AecWall w)
        {
            if (!before.ContainsKey(w.Id)) before[w.Id] = (w.Start, w.End);
        }

        Cache(wall);
        // No level or layer filter is applied here, so every other active wall is paired with the
        // given wall.
        var others = doc.ActiveEntities.OfType<AecWall>().Where(w => w.Id != wall.Id).ToList();
        foreach (var other in others)
        {
            Cache(other);
            // This may move endpoints of both walls, and later pairs see the already-moved given
            // wall.
            CleanupPair(wall, other);
        }

        // Sync hosted dimensions after geometry settled
        foreach (var kv in before)
        {
            var id = kv.Key;
            // The wall is looked up again by id, and walls that are no longer active are skipped.
            var w = doc.ActiveEntities.OfType<AecWall>().FirstOrDefault(x => x.Id == id);
            if (w == null) continue;
            SyncHostedDimensions(doc, w, kv.Value.S, kv.Value.E);
        }
    }

    public static int CleanupAll(ProjectDocument doc)
    {
        var walls = doc.ActiveEntities.OfType<AecWall>().ToList();
        foreach (var w in walls)
            CleanupAround(doc, w);
        // Returns the number of walls in the starting list, not the number that actually changed.
        return walls.Count;
    }

    /// <summary>Gộp tường thẳng hàng có start/end khớp; xóa tường phụ.</summary>
    public static int JoinColinear(ProjectDocument doc, AecWall? focus = null)
    {
        int joined = 0;
        bool changed;
        do
        {
            changed = false;
            var walls = doc.ActiveEntities.OfType<AecWall>().ToList();
            // The outer loop stops after a join, and the do-while loop rebuilds the list, because
            // the second wall has been removed and the first wall's extent has grown.
            for (int i = 0; i < walls.Count && !changed; i++)
            {
                for (int j = i + 1; j < walls.Count; j++)
                {
                    // When a focus wall is given, only pairs that contain it are tried.
                    if (focus != null && walls[i].Id != focus.Id && walls[j].Id != focus.Id)
                        continue;
                    if (TryJoinPair(doc, walls[i], walls[j]))
                    {
                        joined++;
                        changed = true;
                        break;
                    }
                }
            }
        } while (changed);

        return joined;
    }

    public static void SyncHostedDimensions(ProjectDocument doc, AecWall wall, Vec2 oldStart, Vec2 oldEnd)
        => HostedDimensionSync.SyncFullLength(doc, wall.Id, oldStart, oldEnd, wall.Start, wall.End);

    // ---- Join colinear ----

    private static bool TryJoinPair(ProjectDocument doc, AecWall a, AecWall b)
    {
        if (a.Id == b.Id) return false;
        // Thickness must match within 1.0, style must match ignoring case, and layer and level
        // must match exactly.
        if (Math.Abs(a.Thickness - b.Thickness) > 1.0) return false;
        if (!string.Equals(a.StyleName, b.StyleName, StringComparison.OrdinalIgnoreCase)) return false;
        if (a.LayerId != b.LayerId || a.LevelId != b.LevelId) return false;

        var da = a.Direction;
        var db = b.Direction;
        if (da.Length < 1e-9 || db.Length < 1e-9) return false;
        // Because the absolute dot product is used, walls that run in opposite directions still
        // count as parallel.
        if (Math.Abs(Math.Abs(Vec2.Dot(da, db)) - 1.0) > 0.002) return false;

        var n = da.Perp();
        // The offset of b from a's centerline may not exceed the larger of half a's thickness or
        // 20; for example, a thickness of 200 allows 100.
        if (Math.Abs(Vec2.Dot(b.Start - a.Start, n)) > Math.Max(a.Thickness / 2, 20)) return false;

        double minEnd = Math.Min(
            Math.Min(Vec2.Distance(a.Start, b.Start), Vec2.Distance(a.Start, b.End)),
            Math.Min(Vec2.Distance(a.End, b.Start), Vec2.Distance(a.End, b.End)));
        double minPerp = Math.Min(
            Math.Min(CadLine.PointToSegmentDistance(b.Start, a.Start, a.End),
                CadLine.PointToSegmentDistance(b.End, a.Start, a.End)),
            Math.Min(CadLine.PointToSegmentDistance(a.Start, b.Start, b.End),
                CadLine.PointToSegmentDistance(a.End, b.Start, b.End)));
        // The walls pass if their nearest endpoints are within EndpointTol, or if any endpoint
        // lies within it of the other segment, which also covers overlapping walls.
        if (Math.Min(minEnd, minPerp) > EndpointTol) return false;

        // World points of the openings are captured before a is stretched, because each opening's
        // Parameter is relative to its host's current geometry.
        var hosted = doc.ActiveEntities.OfType<AecHostedOpening>()
            .Where(o => o.HostWallId == a.Id || o.HostWallId == b.Id)
            .Select(o =>
            {
                var host = o.HostWallId == a.Id ? a : b;
                return (o, pt: host.PointAt(o.Parameter));
            }).ToList();

        var oldA = (a.Start, a.End);
        var p0 = a.Start;
        var u = da;
        double tA0 = 0;
        // All four endpoints are projected onto a's axis with a.Start as origin, and a then spans
        // from min to max. Example: a runs (0,0)-(1000,0) and b runs (1000,0)-(3000,0); the values
        // are 0, 1000, 1000 and 3000, so a becomes (0,0)-(3000,0).
        double tA1 = Vec2.Dot(a.End - p0, u);
        double tB0 = Vec2.Dot(b.Start - p0, u);
        double tB1 = Vec2.Dot(b.End - p0, u);
        double tMin = Math.Min(Math.Min(tA0, tA1), Math.Min(tB0, tB1));
        double tMax = Math.Max(Math.Max(tA0, tA1), Math.Max(tB0, tB1));
        a.Start = p0 + u * tMin;
        a.End = p0 + u * tMax;

        foreach (var (o, pt) in hosted)
        {
            o.HostWallId = a.Id;
            // Each saved point is re-expressed as a parameter on the merged wall, so the opening
            // stays where it was.
            o.Parameter = a.ParameterAt(pt);
            o.ResolveGeometry(a);
        }

        // Dimensions hosted on b are retargeted so that none is left pointing at the wall removed
        // below.
        foreach (var d in doc.ActiveEntities.OfType<CadDimension>()
                     .Where(d => d.HostWallId == b.Id))
            d.HostWallId = a.Id;

        SyncHostedDimensions(doc, a, oldA.Item1, oldA.Item2);
        // b is removed last, after its openings and dimensions have moved to a.
        doc.RemoveEntity(b.Id);
        return true;
    }

    // ---- Corner join ----

    enum JunctionRole { None, SnapStart, SnapEnd, ExtendStart, ExtendEnd, Through }

    private static void CleanupPair(AecWall a, AecWall b)
    {
        if (!TryCenterlineMeet(a, b, out var ip, out var roleA, out var roleB))
            return;

        // Through and None leave a wall untouched, so the crossing wall of a T is not cut.
        ApplyJunction(a, ip, roleA);
        ApplyJunction(b, ip, roleB);
    }

    private static void ApplyJunction(AecWall wall, Vec2 ip, JunctionRole role)
    {
        switch (role)
        {
            case JunctionRole.SnapStart:
            case JunctionRole.ExtendStart:
                wall.Start = ip;
                break;
            case JunctionRole.SnapEnd:
            case JunctionRole.ExtendEnd:
                wall.End = ip;
                break;
            case JunctionRole.Through:
            case JunctionRole.None:
            default:
                break;
        }
    }

    private static bool TryCenterlineMeet(
        AecWall a, AecWall b,
        out Vec2 ip,
        out JunctionRole roleA,
        out JunctionRole roleB)
    {
        ip = default;
        roleA = roleB = JunctionRole.None;

        // Parallel or degenerate centerlines have no intersection, so no join is made.
        if (!TryInfiniteIntersect(a.Start, a.End, b.Start, b.End,
                out ip, out double tA, out double tB))
            return false;

        double maxThk = Math.Max(a.Thickness, b.Thickness);
        // For example, thicknesses 200 and 100 give a snapTol of 400 and a perpTol of 500.
        double snapTol = Math.Max(maxThk * 2, EndpointTol);
        double perpTol = Math.Max(snapTol, 500);

        roleA = ClassifyEnd(a, b, ip, tA, tB, snapTol, perpTol);
        roleB = ClassifyEnd(b, a, ip, tB, tA, snapTol, perpTol);

        if (roleA == JunctionRole.None && roleB == JunctionRole.None)
            return false;

        // Stem – stem corner
        bool stemA = roleA is JunctionRole.SnapStart or JunctionRole.SnapEnd
            or JunctionRole.ExtendStart or JunctionRole.ExtendEnd;
        bool stemB = roleB is JunctionRole.SnapStart or JunctionRole.SnapEnd
            or JunctionRole.ExtendStart or JunctionRole.ExtendEnd;
        // An L corner, where both walls move an end to ip.
        if (stemA && stemB) return true;

        // Through – stem T
        if (stemA && roleB == JunctionRole.Through) return true;
        if (stemB && roleA == JunctionRole.Through) return true;

        // Không có stem nào → không đụng
        return false;
    }

    private static JunctionRole ClassifyEnd(
        AecWall wall, AecWall other, Vec2 ip,
        double t, double otherT, double snapTol, double perpTol)
    {
        double dStart = Vec2.Distance(wall.Start, ip);
        double dEnd = Vec2.Distance(wall.End, ip);

        // The start is checked first, so a short wall with both ends near ip moves its start. A
        // negative t means ip lies before Start, so the wall is extended; otherwise it is trimmed.
        if (dStart <= snapTol)
            return t < 0 ? JunctionRole.ExtendStart : JunctionRole.SnapStart;
        if (dEnd <= snapTol)
            return t > 1 ? JunctionRole.ExtendEnd : JunctionRole.SnapEnd;

        // IP nằm trên tường khác (T / góc cạnh nhau) — nối đầu gần tường khác hơn
        if (otherT >= -1e-3 && otherT <= 1 + 1e-3)
        {
            double pStart = CadLine.PointToSegmentDistance(wall.Start, other.Start, other.End);
            double pEnd = CadLine.PointToSegmentDistance(wall.End, other.Start, other.End);
            if (pStart <= perpTol && pStart <= pEnd)
                return t < 0 ? JunctionRole.ExtendStart : JunctionRole.SnapStart;
            if (pEnd <= perpTol && pEnd < pStart)
                return t > 1 ? JunctionRole.ExtendEnd : JunctionRole.SnapEnd;
        }

        // ip inside this wall's own span means the wall runs through the junction.
        if (t >= -1e-3 && t <= 1 + 1e-3)
            return JunctionRole.Through;

        return JunctionRole.None;
    }

    private static bool TryInfiniteIntersect(
        Vec2 a1, Vec2 a2, Vec2 b1, Vec2 b2,
        out Vec2 ip, out double t, out double u)
    {
        ip = default;
        t = u = 0;
        var da = a2 - a1;
        var db = b2 - b1;
        double den = Vec2.Cross(da, db);
        if (Math.Abs(den) < 1e-12) return false;
        // t is the position along a (0 at a1, 1 at a2) and u the position along b. Example: a
        // (0,0)-(10,0) and b (5,-5)-(5,5) give den=100, t=0.5 and u=0.5, so ip is (5,0).
        t = Vec2.Cross(b1 - a1, db) / den;
        u = Vec2.Cross(b1 - a1, da) / den;
        ip = a1 + da * t;
        return true;
    }
}
