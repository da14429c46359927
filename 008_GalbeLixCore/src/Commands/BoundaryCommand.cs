/*
 * Turns a picked interior point into a closed polyline that follows the enclosing outline formed
 * by lines, polylines, arcs and circles. The detector turns eligible entities into straight chords
 * and merges endpoints within a snap tolerance into shared nodes. It splits chords where they
 * cross, and for larger tolerances it bridges open ends across small gaps. A ray cast along +X
 * from the seed finds the first edge hit, and a walk that always takes the sharpest right turn
 * traces the face on the seed's side. The command gives the traced loop the document's current
 * layer, level, color and linetype and adds it with undo.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// BOUNDARY: tạo polyline đóng từ biên kín quanh điểm chỉ.
/// Đoán biên bằng ray casting + atomic segments + graph traversal.
/// </summary>
public sealed class BoundaryCommand : CadCommandBase
{
    public override string Name => "BOUNDARY";

    public override void Start(CommandContext ctx)
    {
        RubberBandFrom = null;
        Prompt = "Chỉ điểm bên trong vùng kín:";
        ctx.Msg("BOUNDARY — tạo polyline đóng từ biên line/pline gần điểm");
    }

    /// <summary>
    /// The snap tolerance is eight times Camera.Scale. A failed detection keeps the command running
    /// so another point can be picked.
    /// </summary>
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        double snapTol = ctx.Camera.Scale * 8;
        if (!BoundaryDetector.TryDetect(ctx.Document, point, snapTol, out var boundary))
        {
            ctx.Msg("BOUNDARY: không tìm thấy biên kín quanh điểm.");
            return CommandResult.Continue;
        }

        var poly = new CadPolyline
        {
            Vertices = boundary,
            IsClosed = true,
            LayerId = ctx.Document.CurrentLayerId,
            LevelId = ctx.Document.ActiveLevelId
        };
        ColorCommand.ApplyCurrentColor(poly, ctx);
        LinetypeCommand.ApplyCurrentLinetype(poly, ctx);
        ctx.AddWithUndo(poly, Name);
        ctx.Msg($"BOUNDARY — {boundary.Count} đỉnh.");
        return CommandResult.Completed;
    }

    /// <summary>
    /// Pressing Enter without picking a point repeats the instruction and ends the command as
    /// cancelled.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        ctx.Msg("BOUNDARY: chỉ điểm bên trong vùng kín.");
        return CommandResult.Cancelled;
    }
}

/// <summary>
/// Thuật toán tự phát hiện biên kín quanh điểm chỉ (ray casting + atomic segments).
/// Dùng chung cho BOUNDARY và HATCH pick-interior.
/// </summary>
public static class BoundaryDetector
{
    /// <summary>
    /// Eps is the zero threshold for lengths, cross products and segment parameters. GapExtendMin
    /// is the snap tolerance at or below which gap bridging is skipped.
    /// </summary>
    private const double Eps = 1e-9;
    private const double GapExtendMin = 1e-3;

    /// <summary>
    /// Phát hiện vùng biên kín quanh <paramref name="seed"/>.
    /// </summary>
    public static bool TryDetect(ProjectDocument doc, Vec2 seed, double snapTol,
        out List<Vec2> boundary, IReadOnlySet<Guid>? only = null)
    {
        // Returns false with an empty boundary when there are no segments, no ray hit, a dead end
        // or fewer than three vertices, or when the loop does not contain the seed. When only is
        // given, the detector considers only entities whose Id is in it.
        boundary = new List<Vec2>();
        var raw = CollectSegments(doc, snapTol, only);
        if (raw.Count == 0) return false;

        var nodes = new List<Vec2>();
        var atomic = new List<(int, int)>();
        foreach (var (a, b) in raw)
        {
            // Endpoints become shared node indices, and each pair is stored with the smaller index
            // first so that duplicates compare equal. Chords that collapse to one node are
            // dropped.
            int u = SnapNode(a, nodes, snapTol);
            int v = SnapNode(b, nodes, snapTol);
            if (u != v) atomic.Add(u < v ? (u, v) : (v, u));
        }
        if (atomic.Count == 0) return false;

        var segments = BuildAtomicSegments(nodes, atomic, snapTol);
        if (segments.Count == 0) return false;

        // Bridges are appended to the raw pairs and the whole split is redone, so a bridge that
        // lands partway along a segment also splits that segment.
        if (snapTol > GapExtendMin)
        {
            var gapBridges = ExtendOpenEnds(nodes, segments, snapTol);
            if (gapBridges.Count > 0)
            {
                atomic.AddRange(gapBridges);
                segments = BuildAtomicSegments(nodes, atomic, snapTol);
            }
        }

        // The walk begins at whichever end of the first edge keeps the seed on its right. The ray
        // hit point serves as the previous position for the first turn.
        if (!TryRayPickStart(seed, nodes, segments, out int startSeg, out bool forward, out Vec2 hit))
            return false;

        var (sa, sb) = segments[startSeg];
        var _ = nodes[sa]; var __ = nodes[sb];
        int a0i = forward ? sb : sa;
        var aPrev = hit;
        var aCur = nodes[a0i];
        var boundaryRaw = new List<Vec2> { aCur };

        // The walk is capped at four steps per segment. It closes when the current vertex is back
        // within snapTol of the first vertex, or when the next node is the first vertex's node.
        int guard = 0;
        while (guard++ < segments.Count * 4)
        {
            if (Vec2.Distance(aCur, boundaryRaw[0]) <= snapTol && boundaryRaw.Count >= 3)
                break;
            // A negative result means the current node has no edge except the one leading back to
            // the previous position, so the outline is open there.
            int nextNode = PickNextNode(aCur, aPrev, nodes, segments);
            if (nextNode < 0)
                return false;
            aPrev = aCur;
            aCur = nodes[nextNode];
            if (boundaryRaw.Count > 2 && nextNode == SnapNode(boundaryRaw[0], nodes, snapTol))
                break;
            boundaryRaw.Add(aCur);
        }
        if (boundaryRaw.Count < 3) return false;

        // Rejects loops that do not surround the seed, for example when the ray first hits the
        // outside of an island shape.
        if (!PointInPolygon(seed, boundaryRaw))
            return false;

        boundary = boundaryRaw;
        return true;
    }

    /// <summary>
    /// Từ các nút bậc 1 (đầu mút), kéo dài theo hướng đoạn đến điểm gặp gần nhất trong phạm vi dung sai,
    /// trả về danh sách ghép thêm (node, node).
    /// </summary>
    private static List<(int, int)> ExtendOpenEnds(List<Vec2> nodes, List<(int, int)> atomic, double tol)
    {
        var bridges = new List<(int, int)>();
        var degree = new int[nodes.Count];
        foreach (var (a, b) in atomic)
        {
            degree[a]++;
            degree[b]++;
        }
        // A node of degree one is an open end.
        var dangling = new List<int>();
        for (int i = 0; i < degree.Length; i++)
            if (degree[i] == 1) dangling.Add(i);

        foreach (var node in dangling)
        {
            var seg = atomic.First(s => s.Item1 == node || s.Item2 == node);
            int prev = seg.Item1 == node ? seg.Item2 : seg.Item1;
            // The extension runs outward from the neighbouring node through the open end. It is
            // normalised so that t below is a distance in drawing units.
            var dir0 = nodes[node] - nodes[prev];
            double len0 = Math.Sqrt(dir0.X * dir0.X + dir0.Y * dir0.Y);
            if (len0 < Eps) continue;
            var dir = new Vec2(dir0.X / len0, dir0.Y / len0);

            double best = double.MaxValue;
            Vec2 bestPt = default;
            int bestOther = -1;
            foreach (var (sa, sb) in atomic)
            {
                if (sa == node || sb == node) continue;
                var p1 = nodes[sa];
                var d2raw = nodes[sb] - p1;
                double len2 = Math.Sqrt(d2raw.X * d2raw.X + d2raw.Y * d2raw.Y);
                if (len2 < Eps) continue;
                // t is the distance along the extension to the line through the other segment, and
                // uu is the position on that segment, 0 at sa and 1 at sb. Near-parallel lines and
                // hits behind the open end are skipped.
                double cross = Vec2.Cross(dir, d2raw);
                if (Math.Abs(cross) < Eps * len2) continue;
                var w = p1 - nodes[node];
                double t = Vec2.Cross(w, d2raw) / cross;
                double uu = Vec2.Cross(w, dir) / cross;
                if (t <= Eps) continue;
                double segLen, pDist;
                int otherEnd = -1;
                // A hit inside the segment scores t/2. A hit past the segment's end counts only if
                // that end is also open, and its score uses both gaps: with t = 4 an overshoot of
                // 2 scores max(2, 2) = 2, and an overshoot of 6 scores max(4, 3) = 4.
                if (uu >= -1e-9 && uu <= 1.0 + 1e-9) { segLen = 0; pDist = 0; }
                else {
                    // Giao điểm nằm ngoài đoạn: chỉ chấp nhận khi đầu mút phía đó cũng là nút treo
                    int puDest = uu < 0 ? sa : sb;
                    if (degree[puDest] != 1 || puDest == node) continue;
                    otherEnd = puDest;
                    segLen = (uu < 0 ? -uu : uu - 1.0) * len2;
                    pDist = segLen;
                }
                
                double dist = Math.Max(Math.Min(t, segLen), Math.Max(t, pDist) / 2.0);
                // Only the lowest score not above tol is kept, so each open end gets at most one
                // target.
                if (dist > tol + Eps || dist >= best) continue;
                best = dist;
                bestPt = nodes[node] + dir * t;
                bestOther = otherEnd;
            }

            if (best != double.MaxValue)
            {
                // The hit point becomes a new node unless it lies within 1e-6 of an existing one.
                // When the hit lies past another open end, that end is also joined to the target,
                // closing the gap from both sides.
                int target = SnapNode(bestPt, nodes, 1e-6);
                if (target != node)
                {
                    bridges.Add(node < target ? (node, target) : (target, node));
                    if (bestOther >= 0 && bestOther != target)
                        bridges.Add(bestOther < target ? (bestOther, target) : (target, bestOther));
                }
            }
        }
        return bridges;
    }


    private static List<(Vec2 A, Vec2 B)> CollectSegments(ProjectDocument doc, double snapTol, IReadOnlySet<Guid>? only)
    {
        // Lines are used as they are. Polylines go through their vertices, flattened when they
        // contain arcs, with a closing chord when closed with more than two points. Arcs use
        // SamplePoints(32), and circles become 64 chords starting at angle zero. Other entity
        // types add nothing.
        var segs = new List<(Vec2, Vec2)>();
        foreach (var ent in doc.ActiveEntities)
        {
            if (only != null && !only.Contains(ent.Id)) continue;
            if (!IsEligible(doc, ent)) continue;
            switch (ent)
            {
                case CadLine l:
                    segs.Add((l.Start, l.End));
                    break;
                case CadPolyline pl:
                    var pts = pl.HasArcs ? pl.Flatten() : pl.Vertices;
                    for (int i = 0; i < pts.Count - 1; i++)
                        segs.Add((pts[i], pts[i + 1]));
                    if (pl.IsClosed && pts.Count > 2)
                        segs.Add((pts[^1], pts[0]));
                    break;
                case CadArc ar:
                    var ap = ar.SamplePoints(32);
                    for (int i = 0; i < ap.Count - 1; i++)
                        segs.Add((ap[i], ap[i + 1]));
                    break;
                case CadCircle c:
                    var prev = new Vec2(c.Center.X + c.Radius, c.Center.Y);
                    for (int i = 1; i <= 64; i++)
                    {
                        double t = i * 2 * Math.PI / 64;
                        var next = new Vec2(c.Center.X + c.Radius * Math.Cos(t), c.Center.Y + c.Radius * Math.Sin(t));
                        segs.Add((prev, next));
                        prev = next;
                    }
                    break;
            }
        }
        return segs;
    }

    /// <summary>
    /// Entities whose layer id matches no layer are still included.
    /// </summary>
    private static bool IsEligible(ProjectDocument doc, Entity ent)
    {
        // Chỉ lấy đối tượng trên layer đang hiển thị và không bị khóa
        var layer = doc.Layers.FirstOrDefault(l => l.Id == ent.LayerId);
        return layer == null || (layer.IsVisible && !layer.IsLocked);
    }

    private static List<(int, int)> BuildAtomicSegments(List<Vec2> nodes, List<(int, int)> raw, double snapTol)
    {
        // Each pair is cut at every interior crossing with another pair and wherever another
        // pair's first node lies within snapTol of it. For example, (0,0)-(10,0) crossed at x = 4
        // gives parameters {0, 0.4, 1} and two pieces. Piece ends are snapped to nodes, which
        // creates nodes at the crossings. Every pair is compared with every other pair, so the
        // cost grows with the square of their count.
        var atomic = new List<(int, int)>();
        foreach (var (ia, ib) in raw)
        {
            var ts = new SortedSet<double> { 0.0, 1.0 };
            var a = nodes[ia];
            var b = nodes[ib];
            foreach (var (ja, jb) in raw)
            {
                if (ia == ja && ib == jb) continue;
                var c = nodes[ja];
                var d = nodes[jb];
                if (TrySegmentIntersection(a, b, c, d, out _, out double tAb, out _))
                {
                    if (tAb > Eps && tAb < 1 - Eps) ts.Add(tAb);
                }
                if (PointOnSegment(nodes[ja], a, b, snapTol, out double t) && t > Eps && t < 1 - Eps)
                    ts.Add(t);
            }

            var tArr = ts.ToArray();
            for (int i = 0; i < tArr.Length - 1; i++)
            {
                double t0 = tArr[i];
                double t1 = tArr[i + 1];
                if (t1 - t0 < Eps) continue;
                var p0 = Lerp(a, b, t0);
                var p1 = Lerp(a, b, t1);
                int na = SnapNode(p0, nodes, snapTol);
                int nb = SnapNode(p1, nodes, snapTol);
                if (na != nb) atomic.Add(na < nb ? (na, nb) : (nb, na));
            }
        }
        return DeduplicateSegments(atomic);
    }

    private static List<(int A,int B)> DeduplicateSegments(List<(int A,int B)> segs)
    {
        // Keeps the first occurrence of each pair in its original order.
        var seen = new HashSet<(int, int)>();
        var result = new List<(int, int)>();
        foreach (var s in segs)
        {
            if (seen.Add(s)) result.Add(s);
        }
        return result;
    }

    private static bool TryRayPickStart(Vec2 seed, List<Vec2> nodes, List<(int, int)> segments,
        out int segIdx, out bool forward, out Vec2 hit)
    {
        segIdx = -1;
        forward = false;
        hit = default;
        // Keeps the hit with the smallest ray distance. Because the seed-to-hit vector is along
        // -X, forward reduces to the segment's Y change being non-positive: a=(5,5), b=(5,-5) and
        // seed (0,0) give forward true, so the walk heads south with the seed on its right.
        double best = double.PositiveInfinity;
        for (int i = 0; i < segments.Count; i++)
        {
            var (ia, ib) = segments[i];
            var a = nodes[ia];
            var b = nodes[ib];
            if (!TryRaySegmentHit(seed, a, b, out var h, out double tRay) || tRay <= Eps || tRay >= best) continue;
            best = tRay;
            segIdx = i;
            hit = h;
            var d = b - a;
            forward = Vec2.Cross(d, seed - hit) <= 0;
        }
        return segIdx >= 0;
    }

    private static bool TryRaySegmentHit(Vec2 origin, Vec2 a, Vec2 b, out Vec2 hit, out double rayT)
    {
        hit = default;
        rayT = 0;
        var d = b - a;
        // With the ray along +X, the denominator equals the segment's Y change, so horizontal
        // segments are never hit. rayT is the X distance from origin, and u may exceed either end
        // of the segment by 1e-9.
        var e = new Vec2(1, 0);
        double denom = Vec2.Cross(e, d);
        if (Math.Abs(denom) < Eps) return false;
        var ao = a - origin;
        rayT = Vec2.Cross(ao, d) / denom;
        double u = Vec2.Cross(ao, e) / denom;
        if (rayT <= Eps || u < -1e-9 || u > 1 + 1e-9) return false;
        hit = origin + e * rayT;
        return true;
    }

    private static int PickNextNode(Vec2 current, Vec2 prev, List<Vec2> nodes, List<(int, int)> segments)
    {
        // Angles are measured counterclockwise from the direction back toward prev, so the
        // smallest angle is the sharpest right turn. Arriving northward at edges going east, north
        // and west gives turns of 90, 180 and 270 degrees, so east is picked. A turn of nearly
        // zero, straight back, is pushed past a full circle so it is chosen last.
        int currNode = SnapNode(current, nodes, tol: 1e-6);
        double inDir = NormalizeAngle(Math.Atan2(current.Y - prev.Y, current.X - prev.X));
        double backward = NormalizeAngle(inDir + Math.PI);

        int best = -1;
        double bestTurn = double.PositiveInfinity;

        foreach (var (a, b) in segments)
        {
            int other;
            if (a == currNode) other = b;
            else if (b == currNode) other = a;
            else continue;

            if (Vec2.Distance(nodes[other], prev) <= 1e-6) continue;

            var d = nodes[other] - current;
            double segDir = NormalizeAngle(Math.Atan2(d.Y, d.X));
            double turn = NormalizeAngle(segDir - backward);
            if (turn < Eps) turn += 2 * Math.PI;
            if (turn < bestTurn)
            {
                bestTurn = turn;
                best = other;
            }
        }
        return best;
    }

    private static bool TrySegmentIntersection(Vec2 a, Vec2 b, Vec2 c, Vec2 d,
        out Vec2 point, out double tAb, out double tCd)
    {
        point = default; tAb = tCd = 0;
        var ab = b - a;
        var cd = d - c;
        // Near-parallel pairs, including overlapping ones, report no intersection. tAb and tCd may
        // exceed the 0 to 1 range by up to 1e-9.
        double denom = Vec2.Cross(ab, cd);
        if (Math.Abs(denom) < Eps) return false;
        var ac = c - a;
        tAb = Vec2.Cross(ac, cd) / denom;
        tCd = Vec2.Cross(ac, ab) / denom;
        if (tAb < -1e-9 || tAb > 1 + 1e-9 || tCd < -1e-9 || tCd > 1 + 1e-9) return false;
        point = a + ab * tAb;
        return true;
    }

    private static bool PointOnSegment(Vec2 p, Vec2 a, Vec2 b, double tol, out double t)
    {
        t = 0;
        var ab = b - a;
        double len2 = ab.X * ab.X + ab.Y * ab.Y;
        // A degenerate segment is tested against a alone, with t left at 0. Otherwise t is
        // clamped, so points beyond the ends are measured to the nearest endpoint.
        if (len2 < Eps) return Vec2.Distance(p, a) <= tol;
        t = Math.Clamp(Vec2.Dot(p - a, ab) / len2, 0, 1);
        var proj = a + ab * t;
        return Vec2.Distance(p, proj) <= tol;
    }

    private static Vec2 Lerp(Vec2 a, Vec2 b, double t) => a + (b - a) * t;

    private static int SnapNode(Vec2 p, List<Vec2> nodes, double tol)
    {
        // Returns the first node within tol in list order, or appends p and returns its index. The
        // shared list therefore grows, and existing indices never shift.
        for (int i = 0; i < nodes.Count; i++)
            if (Vec2.Distance(p, nodes[i]) <= tol) return i;
        nodes.Add(p);
        return nodes.Count - 1;
    }

    private static double NormalizeAngle(double a)
    {
        while (a < 0) a += Math.PI * 2;
        while (a >= Math.PI * 2) a -= Math.PI * 2;
        return a;
    }

    /// <summary>Kiểm tra điểm có nằm trong đa giác (ray casting).</summary>
    public static bool PointInPolygon(Vec2 p, IReadOnlyList<Vec2> verts)
    {
        // Even-odd test: each edge that straddles the horizontal line through p, crossing it to
        // the right of p, flips inside. The first edge joins the last vertex to the first, so no
        // repeated closing vertex is needed.
        bool inside = false;
        for (int i = 0, j = verts.Count - 1; i < verts.Count; j = i++)
        {
            var vi = verts[i];
            var vj = verts[j];
            if (((vi.Y > p.Y) != (vj.Y > p.Y)) &&
                (p.X < (vj.X - vi.X) * (p.Y - vi.Y) / ((vj.Y - vi.Y) + double.Epsilon) + vi.X))
                inside = !inside;
        }
        return inside;
    }
}
