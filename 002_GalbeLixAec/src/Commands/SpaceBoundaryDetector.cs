using GalbeLix.Aec.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// Spatial Area Boundary Detection — suy "Phòng" của Revit khỏi bản chất tường thẳng.
/// Tách tường tại mọi giao, dựng đồ thị phẳng, tìm mọi mặt nhỏ nhất, lùi vào một nửa bề dày tường:
/// chu vi đó là ranh với hoàn thiện, không phải tâm tường. Không suy theo ngữ nghĩa cũng không đồng bộ —
/// đo từ chính tường, nên đổi tường là phòng theo.
/// </summary>
public static class SpaceBoundaryDetector
{
    private const double NodeTol = 1.0;
    private const double MinFaceAreaMm2 = 50_000;   // 0,05 m² — loại mặt rác do khe hở kẻ

    public static IReadOnlyList<DetectedRoom> DetectRooms(IReadOnlyList<AecWall> walls)
    {
        if (walls.Count == 0) return Array.Empty<DetectedRoom>();

        var segments = SplitAtIntersections(walls);
        var rooms = new List<DetectedRoom>();
        foreach (var face in FindMinimalFaces(segments))
        {
            if (TryInset(face, out var boundary))
                rooms.Add(new DetectedRoom(boundary, "Phòng auto"));
        }

        // Không có mặt nào — dùng hộp giới hạn của tường làm phòng
        if (rooms.Count == 0)
        {
            var fallback = FallbackBoundingRoom(walls);
            var b = fallback.Boundary;
            return b[2].X > b[0].X && b[2].Y > b[0].Y ? new[] { fallback } : Array.Empty<DetectedRoom>();
        }
        return rooms;
    }

    // ---- Bước 1: tách tường tại mọi giao để có đỉnh đơn ----

    /// <summary>Các mảnh centerline sau khi cắt ở mọi điểm giao.</summary>
    private static List<Segment> SplitAtIntersections(IReadOnlyList<AecWall> walls)
    {
        var segments = new List<Segment>();
        for (var i = 0; i < walls.Count; i++)
        {
            var a0 = walls[i].Start;
            var a1 = walls[i].End;
            if (Vec2.Distance(a0, a1) < NodeTol) continue;       // tường suy biến — bỏ qua

            // tham số giao dọc tường i với mọi tường khác
            var ts = new List<double> { 0, 1 };
            for (var j = 0; j < walls.Count; j++)
            {
                if (i == j) continue;
                var b0 = walls[j].Start;
                var b1 = walls[j].End;
                if (Vec2.Distance(b0, b1) < NodeTol) continue;
                if (TryIntersectParam(a0, a1, b0, b1, out var t) && t is > 0 and < 1)
                    ts.Add(t);
            }
            // Sorting puts the cut points in order along the wall, so consecutive pairs give
            // adjacent pieces; pieces shorter than NodeTol are dropped.
            ts.Sort();

            for (var k = 0; k < ts.Count - 1; k++)
            {
                var p = Lerp(a0, a1, ts[k]);
                var q = Lerp(a0, a1, ts[k + 1]);
                if (Vec2.Distance(p, q) < NodeTol) continue;
                segments.Add(new Segment(p, q, walls[i].Thickness));
            }
        }
        return segments;
    }

    /// <summary>Giao tham số của hai đoạn — true nếu cắt nhau; t tính trên đoạn thứ nhất.</summary>
    private static bool TryIntersectParam(Vec2 a0, Vec2 a1, Vec2 b0, Vec2 b1, out double t)
    {
        t = 0;
        var da = a1 - a0;
        var db = b1 - b0;
        var denom = Vec2.Cross(da, db);
        // Parallel or collinear walls (cross product under 1e-9) are never cut against each other,
        // even when they overlap.
        if (Math.Abs(denom) < 1e-9) return false;                // song song
        var w = b0 - a0;
        // t is the crossing on the first segment and u on the second; u accepts its ends within
        // NodeTol of length, so a T-junction where wall j ends on or near wall i still cuts wall i.
        t = Vec2.Cross(w, db) / denom;
        var u = Vec2.Cross(w, da) / denom;
        var uTol = NodeTol / db.Length;
        return t > 1e-9 && t < 1 - 1e-9 && u >= -uTol && u <= 1 + uTol;
    }

    private static Vec2 Lerp(Vec2 a, Vec2 b, double t) => a + (b - a) * t;

    // ---- Bước 2: mặt nhỏ nhất — mỗi cạnh có hai nửa, đi cho đến khi vòng lại ----

    /// <summary>
    /// Liệt kê mọi mặt khép kín nhỏ nhất. Tại mỗi đỉnh, các đầu cạnh xuất phát được sắp theo góc;
    /// đến một đỉnh theo một cạnh thì ra theo cạnh đứng ngay trước cạnh ngược chiều của nó trong thứ tự góc.
    /// Mặt ngoài bị loại theo dấu diện tích.
    /// </summary>
    private static List<List<(Vec2 center, double thickness)>> FindMinimalFaces(List<Segment> segments)
    {
        // Đỉnh: hút các điểm đủ gần nhau
        var nodes = new List<Vec2>();
        var halfEdges = new List<HalfEdge>();
        var seen = new HashSet<(int, int)>();
        foreach (var s in segments)
        {
            // Points within NodeTol (1 mm) of an existing node are merged into it, so wall pieces
            // that meet only approximately still share a vertex.
            var ia = SnapNode(s.A, nodes);
            var ib = SnapNode(s.B, nodes);
            // A piece that snaps to a single node, or duplicates an edge already seen in either
            // direction, is skipped so each node pair gives exactly one twin pair.
            if (ia == ib || !seen.Add((Math.Min(ia, ib), Math.Max(ia, ib)))) continue;

            // Twins are stored next to each other: the forward half-edge at index 2k and its
            // reverse at 2k+1, each pointing to the other.
            var ab = new HalfEdge { From = ia, To = ib, Thickness = s.Thickness, Twin = halfEdges.Count + 1 };
            var ba = new HalfEdge { From = ib, To = ia, Thickness = s.Thickness, Twin = halfEdges.Count };
            ab.Angle = Angle(nodes[ia], nodes[ib]);
            ba.Angle = Angle(nodes[ib], nodes[ia]);
            halfEdges.Add(ab);
            halfEdges.Add(ba);
        }

        // Theo mỗi đỉnh, sắp các đầu cạnh xuất phát theo góc
        var outgoing = new Dictionary<int, List<int>>();
        for (var k = 0; k < halfEdges.Count; k++)
        {
            if (!outgoing.TryGetValue(halfEdges[k].From, out var list))
                outgoing[halfEdges[k].From] = list = new List<int>();
            list.Add(k);
        }
        foreach (var list in outgoing.Values)
            list.Sort((x, y) => halfEdges[x].Angle.CompareTo(halfEdges[y].Angle));

        // Đi theo "rẽ phải" để khép từng mặt
        var faces = new List<List<(Vec2, double)>>();
        for (var start = 0; start < halfEdges.Count; start++)
        {
            if (halfEdges[start].Visited) continue;

            var face = new List<(Vec2, double)>();
            var cur = start;
            var guard = 0;
            // The guard caps the walk at the half-edge count, so an inconsistent graph cannot loop
            // forever; the walk stops when it returns to a visited half-edge.
            while (!halfEdges[cur].Visited && guard++ <= halfEdges.Count)
            {
                halfEdges[cur].Visited = true;
                face.Add((nodes[halfEdges[cur].From], halfEdges[cur].Thickness));

                var twin = halfEdges[cur].Twin;
                var outs = outgoing[halfEdges[twin].From];
                var pos = outs.IndexOf(twin);
                // Stepping one place back in the angle-sorted list, wrapping with a double modulo
                // so -1 becomes the last index, picks the next edge clockwise from the reverse
                // edge; this traces bounded faces counter-clockwise.
                cur = outs[((pos - 1) % outs.Count + outs.Count) % outs.Count];
            }
            if (face.Count >= 3) faces.Add(face);
        }

        // Chỉ giữ mặt có diện tích có dấu dương và đủ lớn
        return faces.Where(f => SignedArea(f.Select(v => v.Item1).ToList()) > MinFaceAreaMm2).ToList();
    }

    private static double Angle(Vec2 from, Vec2 to)
    {
        var d = to - from;
        return Math.Atan2(d.Y, d.X);
    }

    private static int SnapNode(Vec2 p, List<Vec2> nodes)
    {
        for (var i = 0; i < nodes.Count; i++)
            if (Vec2.Distance(p, nodes[i]) <= NodeTol) return i;
        nodes.Add(p);
        return nodes.Count - 1;
    }

    private static double SignedArea(IReadOnlyList<Vec2> poly)
    {
        double a = 0;
        for (var i = 0; i < poly.Count; i++)
        {
            var p = poly[i];
            var q = poly[(i + 1) % poly.Count];
            a += p.X * q.Y - q.X * p.Y;
        }
        return a / 2;
    }

    // ---- Bước 3: lùi vào một nửa bề dày tường, mỗi cạnh theo đúng tường của nó ----

    /// <summary>
    /// Lùi mỗi cạnh mặt về phía trong một nửa bề dày tường của chính nó, rồi giao các đường lệch để
    /// thành đỉnh mới. Hai cạnh liền dùng bề dày khác nhau thì giao của chúng dịch tới, dài ra hoặc rụt
    /// lại — đó là đúng hình học ranh với hoàn thiện. Mặt sau khi lùi quá nhỏ hoặc lộn ngược thì bỏ.
    /// </summary>
    private static bool TryInset(List<(Vec2 center, double thickness)> face, out List<Vec2> boundary)
    {
        boundary = new List<Vec2>();
        var n = face.Count;
        if (n < 3) return false;

        var lineP = new Vec2[n];
        var lineDir = new Vec2[n];
        for (var i = 0; i < n; i++)
        {
            var a = face[i].center;
            var dir = face[(i + 1) % n].center - a;
            if (dir.Length < 1e-9) return false;
            dir = dir.Normalized();
            // The face is counter-clockwise, so rotating the edge direction 90° left points into
            // the room; for edge direction (1,0) the inward normal is (0,1).
            var inward = new Vec2(-dir.Y, dir.X);               // pháp tuyến vào trong (mặt CCW)
            // Each edge moves in by half of its own wall's thickness; a 200 mm wall moves its edge
            // 100 mm.
            lineP[i] = a + inward * (face[i].thickness / 2);    // lùi đúng một nửa bề dày của cạnh này
            lineDir[i] = dir;
        }

        var pts = new List<Vec2>(n);
        for (var i = 0; i < n; i++)
        {
            // giao cạnh i-1 với cạnh i
            var prev = (i - 1 + n) % n;
            // The new vertex i is where offset line i-1 meets offset line i; with different
            // thicknesses the corner shifts rather than staying on a bisector.
            if (TryLineIntersect(lineP[prev], lineDir[prev], lineP[i], lineDir[i], out var p))
                pts.Add(p);
            else
                pts.Add(lineP[i]);                              // song song — giữ chân rơi xuống
        }

        // A face that flips or collapses when inset has area at or below the minimum and is
        // rejected.
        if (SignedArea(pts) <= MinFaceAreaMm2) return false;    // lùi xong mặt lộn nhau — rác
        boundary = Normalize(pts);
        return true;
    }

    private static bool TryLineIntersect(Vec2 p, Vec2 dp, Vec2 q, Vec2 dq, out Vec2 x)
    {
        x = default;
        var denom = Vec2.Cross(dp, dq);
        if (Math.Abs(denom) < 1e-9) return false;
        var t = Vec2.Cross(q - p, dq) / denom;
        x = p + dp * t;
        return true;
    }

    /// <summary>Chuẩn hoá đỉnh: giữ thứ tự, bắt đầu từ đỉnh thấp nhất (cùng độ cao thì trái nhất).</summary>
    private static List<Vec2> Normalize(List<Vec2> pts)
    {
        var start = 0;
        for (var i = 1; i < pts.Count; i++)
        {
            // Rotating the list to start at the lowest vertex, and the leftmost of those on a tie,
            // gives the same outline the same first vertex whatever face-walk start produced it.
            if (pts[i].Y < pts[start].Y - 1e-9 ||
                (Math.Abs(pts[i].Y - pts[start].Y) <= 1e-9 && pts[i].X < pts[start].X))
                start = i;
        }
        var rotated = new List<Vec2>(pts.Count);
        for (var i = 0; i < pts.Count; i++) rotated.Add(pts[(start + i) % pts.Count]);
        return rotated;
    }

    // ---- Nhánh phòng thiếu — nén về phòng bao lớn nhất ----

    /// <summary>
    /// Khi tường không khép được mặt nào: trả về hộp giới hạn các đầu tường, lùi vào một nửa
    /// bề dày tường trung bình.
    /// </summary>
    private static DetectedRoom FallbackBoundingRoom(IReadOnlyList<AecWall> walls)
    {
        var pts = walls.SelectMany(w => new[] { w.Start, w.End }).ToList();
        // The box is inset by the mean half thickness: walls of 200 and 300 mm give 125 mm per
        // side.
        var half = walls.Average(w => w.Thickness) / 2;
        double minX = pts.Min(p => p.X) + half, maxX = pts.Max(p => p.X) - half;
        double minY = pts.Min(p => p.Y) + half, maxY = pts.Max(p => p.Y) - half;
        return new DetectedRoom(
            [new Vec2(minX, minY), new Vec2(maxX, minY), new Vec2(maxX, maxY), new Vec2(minX, maxY)],
            "Phòng auto");
    }

    // ---- Kết quả ----

    /// <summary>
    /// Một phòng tìm thấy: chu vi ranh với hoàn thiện (CCW, tính bằng mm) và tên gợi ý theo Revit.
    /// </summary>
    public sealed record DetectedRoom(IReadOnlyList<Vec2> Boundary, string SuggestedName);

    /// <summary>Một mảnh centerline sau khi tách tại giao.</summary>
    private readonly record struct Segment(Vec2 A, Vec2 B, double Thickness);

    /// <summary>Một đầu cạnh trong đồ thị phẳng — mỗi cạnh có hai đầu ngược chiều.</summary>
    private sealed class HalfEdge
    {
        public int From, To;
        public double Thickness;
        public int Twin;
        public double Angle;
        public bool Visited;
    }
}
