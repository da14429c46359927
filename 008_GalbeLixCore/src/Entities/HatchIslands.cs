using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

/// <summary>
/// Phát hiện các hòn đảo (khoét lỗ) trong một đường viền - báo cáo Phụ lục C.5 phương án 1.
/// Một entity (PL khép kín, hình tròn, đường thẳng) nằm HOÀN TOÀN trong viền được xem là đảo
/// và sẽ là một vòng lỗ; điểm nằm trên viền hoặc vắt qua cạnh thì không tính.
/// PL khép kín test bằng điểm đỉnh; hình tròn tạm xấp xỉ một đa giác N cạnh; đường thẳng test 2 đầu mút.
/// </summary>
public static class HatchIslands
{
    /// <summary>Dung sai tiếp giáp (mm): không có topology, các đầu mút khớp nhau chỉ số học.</summary>
    public const double JoinTolerance = 1e-6;

    /// <summary>
    /// A circle is tested as this many polygon vertices, so a circle whose true edge grazes the
    /// outline between two vertices can still count as inside.
    /// </summary>
    private const int CircleSegments = 32;

    /// <summary>
    /// Tìm các đảo nằm hoàn toàn trong viền: PL khép kín, hình tròn (xấp xỉ đa giác) và
    /// các vòng kín ghép từ những đoạn thẳng có cả hai đầu mút nằm trong viền.
    /// </summary>
    public static List<List<Vec2>> FindIslands(IEnumerable<Entity> candidates, IReadOnlyList<Vec2> outer)
    {
        var islands = new List<List<Vec2>>();
        // Fewer than three outline points enclose no area, so nothing can lie inside and no island
        // is reported.
        if (outer.Count < 3) return islands;

        var segments = new List<(Vec2 A, Vec2 B)>();
        foreach (var entity in candidates)
        {
            switch (entity)
            {
                case CadPolyline pl:
                    if (!pl.IsClosed) break;
                    // Every vertex must be strictly inside; one vertex on the outline or outside
                    // drops the whole polyline.
                    if (pl.Vertices.Count >= 3 && AllStrictlyInside(pl.Vertices, outer))
                        islands.Add(pl.Vertices.ToList());
                    break;
                case CadCircle c:
                    // Written as a negated comparison so a NaN radius is rejected along with zero
                    // and negative ones.
                    if (!(c.Radius > 0)) break;
                    var poly = CircleToPolygon(c, CircleSegments);
                    if (AllStrictlyInside(poly, outer))
                        islands.Add(poly);
                    break;
                case CadLine l:
                    // Only both endpoints are tested, not the segment between them; qualifying
                    // lines are collected and only count once they close into a loop.
                    if (StrictlyInside(l.Start, outer) && StrictlyInside(l.End, outer))
                        segments.Add((l.Start, l.End));
                    break;
            }
        }
        islands.AddRange(ClosedLoopsFrom(segments));
        return islands;
    }

    /// <summary>
    /// 0 = mọi đảo đều thành một vòng lỗ; 1 = chỉ các đảo trực tiếp (bỏ đảo lồng trong đảo khác);
    /// 2 = không nhận diện đảo, không ghép lỗ.
    /// </summary>
    public static List<Vec2> BoundaryWithIslands(
        IEnumerable<Entity> candidates, IReadOnlyList<Vec2> outer, int islandDetectionStyle = 1)
    {
        // Style 2 skips detection entirely and returns a copy of the outline.
        if (islandDetectionStyle == 2)
            return [.. outer];                      // mỗi miền một polygon, không ghép lỗ
        var islands = FindIslands(candidates, outer);
        if (islands.Count == 0)
            return [.. outer];
        // 0: mọi đảo đều thành lỗ; 1: chỉ đảo trực tiếp.
        var holes = islandDetectionStyle == 0 ? islands : DirectChildren(islands);
        return holes.Count == 0 ? [.. outer] : StitchHoles(outer, holes);
    }

    /// <summary>Giữ lại các đảo trực tiếp bên trong viền (bỏ những đảo lồng trong đảo khác).</summary>
    public static List<List<Vec2>> DirectChildren(List<List<Vec2>> islands) =>
        islands.Where(s => !islands.Any(other => !ReferenceEquals(other, s)
                                                 && AllStrictlyInside(s, other))).ToList();

    /// <summary>Diện tích có dấu (shoelace/2): dương = CCW, âm = CW.</summary>
    public static double SignedArea(IReadOnlyList<Vec2> poly)
    {
        double sum = 0;
        for (int i = 0; i < poly.Count; i++)
        {
            // Wraps to vertex 0 so the closing edge is included; for the square
            // (0,0),(2,0),(2,2),(0,2) the sum is 8 and the area +4, counterclockwise.
            int j = (i + 1) % poly.Count;
            sum += poly[i].X * poly[j].Y - poly[j].X * poly[i].Y;
        }
        return sum / 2;
    }

    /// <summary>Điểm nằm HOÀN TOÀN bên trong viền: trong đa giác, không trên cạnh, không đỉnh.</summary>
    public static bool StrictlyInside(Vec2 p, IReadOnlyList<Vec2> poly)
    {
        if (poly.Count < 3) return false;
        // không trên cạnh / đỉnh
        for (int i = 0; i < poly.Count; i++)
        {
            var a = poly[i];
            var b = poly[(i + 1) % poly.Count];
            // Points within the join tolerance of any edge or vertex are rejected before the
            // parity test, so touching counts as outside.
            if (CadLine.PointToSegmentDistance(p, a, b) <= JoinTolerance) return false;
        }
        // ray-casting lẻ/chẵn
        bool inside = false;
        for (int i = 0, j = poly.Count - 1; i < poly.Count; j = i++)
        {
            var pi = poly[i];
            var pj = poly[j];
            // Adding double.Epsilon only guards a zero denominator; the straddle test before it
            // already excludes horizontal edges.
            if ((pi.Y > p.Y) != (pj.Y > p.Y)
                && p.X < (pj.X - pi.X) * (p.Y - pi.Y) / (pj.Y - pi.Y + double.Epsilon) + pi.X)
                inside = !inside;
        }
        return inside;
    }

    private static bool AllStrictlyInside(IReadOnlyList<Vec2> pts, IReadOnlyList<Vec2> outer) =>
        pts.Count > 0 && pts.All(p => StrictlyInside(p, outer));

    /// <summary>Xấp xỉ hình tròn bằng đa giác đều N cạnh (mm).</summary>
    public static List<Vec2> CircleToPolygon(CadCircle c, int segments = CircleSegments)
    {
        // Fewer than three segments would give a degenerate polygon, so three is the floor.
        int n = Math.Max(3, segments);
        var poly = new List<Vec2>(n);
        for (int i = 0; i < n; i++)
        {
            double a = 2 * Math.PI * i / n;
            poly.Add(new Vec2(c.Center.X + c.Radius * Math.Cos(a), c.Center.Y + c.Radius * Math.Sin(a)));
        }
        return poly;
    }

    /// <summary>
    /// "Vẽ theo nét" → vòng kín có khả năng (Phụ lục C.5): ghép các đoạn thẳng rời rạc thành vòng
    /// nếu chúng tạo thành một đường viền khép kín; nếu không kín thì bỏ qua (trả rỗng).
    /// </summary>
    public static List<List<Vec2>> ClosedLoopsFrom(List<(Vec2 A, Vec2 B)> segments)
    {
        var result = new List<List<Vec2>>();
        // Fewer than three segments cannot form a loop with at least three corners.
        if (segments.Count < 3) return result;

        // nối các đoạn có đầu mút trùng nhau (dung sai tiếp giáp), giữ vòng có >= 3 điểm
        var used = new bool[segments.Count];
        for (int s = 0; s < segments.Count; s++)
        {
            if (used[s]) continue;
            var chain = new List<int> { s };
            var poly = new List<Vec2> { segments[s].A, segments[s].B };
            used[s] = true;
            var end = segments[s].B;
            bool closedLoop = false;
            while (true)
            {
                int next = -1;
                bool reversed = false;
                for (int k = 0; k < segments.Count; k++)
                {
                    if (used[k]) continue;
                    // A segment may join at either end; matching its B end means it is walked
                    // backwards, so its A becomes the new chain end.
                    if (Near(segments[k].A, end)) { next = k; reversed = false; break; }
                    if (Near(segments[k].B, end)) { next = k; reversed = true; break; }
                }
                if (next < 0) break;
                used[next] = true;
                chain.Add(next);
                end = reversed ? segments[next].A : segments[next].B;
                // The closing point is not appended, so the loop holds each corner once; a chain
                // of only two segments meeting back at the start is not kept.
                if (Near(end, poly[0])) { closedLoop = poly.Count >= 3; break; }
                poly.Add(end);
            }
            if (closedLoop)
            {
                result.Add(poly);
            }
            else
            {
                // không kín → trả các đoạn này lại để có thể ghép vào vòng khác
                foreach (var k in chain) used[k] = false;
            }
        }
        return result;
    }

    /// <summary>
    /// Tách một viền đã ghép lỗ thành các vòng RIÊNG biệt tại các đỉnh trùng nhau:
    /// vòng ngoài trước, sau đó là các vòng đã tách ra.
    /// </summary>
    public static List<List<Vec2>> SplitStitched(IReadOnlyList<Vec2> boundary)
    {
        var result = new List<List<Vec2>>();
        int n = boundary.Count;
        if (n < 3) return result;
        // A repeated closing point would otherwise look like a revisit and split off the whole
        // outline as one loop.
        if (Near(boundary[0], boundary[n - 1])) n--; // bỏ điểm lặp đầu/cuối

        // tra đỉnh đã gặp theo đúng toạ độ
        var current = new List<Vec2>(n);
        // Keys are exact coordinates, not the join tolerance, so only bit-identical repeated
        // vertices split a loop.
        var seenAt = new Dictionary<(double, double), int>();
        var closedLoops = new List<List<Vec2>>();

        for (int i = 0; i < n; i++)
        {
            var p = boundary[i];
            if (seenAt.TryGetValue((p.X, p.Y), out int idx))
            {
                // p là đỉnh đã gặp → tách vòng [idx..hiện tại]
                var loop = current.GetRange(idx, current.Count - idx);
                // The revisited vertex at idx stays in the current ring; only the vertices after
                // it are removed with their lookup entries.
                for (int k = current.Count - 1; k > idx; k--)
                {
                    seenAt.Remove((current[k].X, current[k].Y));
                    current.RemoveAt(k);
                }
                // Splits shorter than three points, such as the back-and-forth of a bridge, are
                // dropped.
                if (loop.Count >= 3) closedLoops.Add(loop);
            }
            else
            {
                seenAt[(p.X, p.Y)] = current.Count;
                current.Add(p);
            }
        }
        // The ring left after all splits is reported first as the outer boundary.
        if (current.Count >= 3) result.Add(current); // vòng ngoài
        result.AddRange(closedLoops);
        return result;
    }

    private static bool Near(Vec2 a, Vec2 b) => Vec2.Distance(a, b) <= JoinTolerance;

    /// <summary>
    /// Ghép các đảo vào viền thành một polygon DUY NHẤT: mỗi đảo được nối bằng một cầu hai chiều
    /// từ đỉnh có X lớn nhất của đảo tới đỉnh gần nhất của viền (hoặc của vòng cha nếu đảo lồng
    /// trong đảo khác). Hướng của đảo suy ra từ độ sâu lồng.
    /// </summary>
    public static List<Vec2> StitchHoles(IReadOnlyList<Vec2> outer, IReadOnlyList<List<Vec2>> holes)
    {
        var result = new List<Vec2>(outer);
        if (result.Count < 3 || holes.Count == 0) return result;

        // viền đúng hướng (CCW) để so sánh "bên trong"
        if (SignedArea(result) < 0) result.Reverse();

        // ghép theo độ sâu tăng dần, cùng độ sâu thì X lớn nhất trước
        var ordered = holes.Where(h => h.Count >= 3).ToList();
        // Depth counts every containing hole plus one, so a hole inside nothing has depth 1 and
        // one nested inside it depth 2.
        int[] doSau = DoSauLong(ordered, out int[] cha);
        // Shallower holes are stitched first so a nested hole's parent vertices are already in the
        // result when its bridge is searched.
        foreach (int i in Enumerable.Range(0, ordered.Count).OrderBy(k => doSau[k]).ThenByDescending(k => ordered[k].Max(p => p.X)))
        {
            var hole = ordered[i].ToList();
            bool lon = doSau[i] % 2 == 1;                 // độ sâu lẻ: vòng nét nghịch chiều vòng cha
            // Odd depth is made clockwise against the counterclockwise outline, even depth
            // counterclockwise, so nesting alternates direction.
            if ((SignedArea(hole) > 0) == lon) hole.Reverse();

            int xMaxIdx = IndexOfMaxX(hole);
            var target = hole[xMaxIdx];
            int nearIdx = cha[i] < 0
                ? IndexOfNearest(result, target)                       // vòng ngoài: giữ đỉnh liên tiếp gần nhất toàn vòng
                : IndexOfNearestIn(result, target, ordered[cha[i]]);   // vòng trong: chỉ bên trong vòng cha

            var result2 = new List<Vec2>(result.Count + hole.Count + 2);
            result2.AddRange(result.Take(nearIdx + 1));
            // The loop runs one step past the end so the hole's start vertex appears twice and the
            // hole is closed before returning.
            for (int k = 0; k <= hole.Count; k++) result2.Add(hole[(xMaxIdx + k) % hole.Count]); // start .. start (đóng lỗ)
            // The bridge vertex is repeated so the path returns along the same edge it left by; a
            // hole of n points adds n + 2 points.
            result2.Add(result[nearIdx]);
            result2.AddRange(result.Skip(nearIdx + 1));
            result = result2;
        }
        return result;
    }

    /// <summary>
    /// Mức sâu ĐẦY ĐỦ của từng vòng = 1 + số vòng khác CHỨA nó; `cha` là vòng chứa có diện tích
    /// nhỏ nhất (-1 nếu không có).
    /// </summary>
    public static int[] DoSauLong(
        IReadOnlyList<IReadOnlyList<Vec2>> vong,
        out int[] cha)
    {
        int n = vong.Count;
        var depth = new int[n];
        cha = new int[n];
        var area = vong.Select(v => Math.Abs(SignedArea(v))).ToArray();
        var bb = vong.Select(v => (
            minX: v.Min(p => p.X), minY: v.Min(p => p.Y),
            maxX: v.Max(p => p.X), maxY: v.Max(p => p.Y))).ToArray();
        for (int i = 0; i < n; i++)
        {
            depth[i] = 1; cha[i] = -1;
            for (int j = 0; j < n; j++)
            {
                if (j == i) continue;
                // A candidate parent must be larger by more than the tolerance, so two equal-area
                // rings never contain each other.
                if (area[j] <= area[i] + JoinTolerance) continue; // cha phải LỚN HƠN ĐÁNG KỂ
                // bbox của cha phải bao bbox của vòng con
                bool bboxOk = bb[j].minX <= bb[i].minX + JoinTolerance
                            && bb[j].minY <= bb[i].minY + JoinTolerance
                            && bb[j].maxX >= bb[i].maxX - JoinTolerance
                            && bb[j].maxY >= bb[i].maxY - JoinTolerance;
                if (!bboxOk) continue;
                if (!ChuaTron(vong[j], vong[i])) continue;
                depth[i]++; // độ sâu ĐẦY ĐỦ
                // cha trực tiếp = vòng diện tích nhỏ nhất chứa nó
                if (cha[i] < 0 || area[j] < area[cha[i]]) cha[i] = j;
            }
        }
        return depth;
    }

    private static bool ChuaTron(IReadOnlyList<Vec2> ngoai, IReadOnlyList<Vec2> trong)
    {
        // trong chứa trong ngoài nếu mọi đỉnh nằm bên trong hoặc trên cạnh, ít nhất một đỉnh ở hẳn bên trong
        bool coTrong = false;
        foreach (var p in trong)
        {
            if (StrictlyInside(p, ngoai)) { coTrong = true; continue; }
            if (TrenCanh(p, ngoai)) continue;
            return false;
        }
        // Vertices on the parent's edge are allowed, but at least one must be strictly inside so a
        // ring does not contain an identical copy of itself.
        return coTrong;
    }

    private static bool TrenCanh(Vec2 p, IReadOnlyList<Vec2> poly)
    {
        for (int i = 0; i < poly.Count; i++)
            if (CadLine.PointToSegmentDistance(p, poly[i], poly[(i + 1) % poly.Count]) <= JoinTolerance)
                return true;
        return false;
    }

    private static int IndexOfMaxX(IReadOnlyList<Vec2> poly)
    {
        int idx = 0;
        for (int i = 1; i < poly.Count; i++) if (poly[i].X > poly[idx].X) idx = i;
        return idx;
    }

    /// <summary>
    /// Đỉnh gần `target` nhất của vòng đã ghép mà cũng là một đỉnh của `vongCha` (so toạ độ chính xác);
    /// không có đỉnh nào như vậy thì lấy đỉnh gần nhất toàn vòng.
    /// </summary>
    private static int IndexOfNearestIn(IReadOnlyList<Vec2> poly, Vec2 target, IReadOnlyList<Vec2> vongCha)
    {
        // Matching is exact on coordinates, because stitching copies parent vertices unchanged
        // into the result.
        var setCha = new HashSet<(double X, double Y)>(vongCha.Select(p => (p.X, p.Y)));
        int bestIdx = -1;
        double best = double.MaxValue;
        for (int i = 0; i < poly.Count; i++)
        {
            if (!setCha.Contains((poly[i].X, poly[i].Y))) continue;
            double d = Vec2.Distance(poly[i], target);
            if (d < best) { best = d; bestIdx = i; }
        }
        // Falls back to the nearest vertex overall when no parent vertex appears in the result.
        return bestIdx >= 0 ? bestIdx : IndexOfNearest(poly, target);
    }

    private static int IndexOfNearest(IReadOnlyList<Vec2> poly, Vec2 target)
    {
        int bestIdx = 0;
        double best = double.MaxValue;
        for (int i = 0; i < poly.Count; i++)
        {
            double d = Vec2.Distance(poly[i], target);
            if (d < best) { best = d; bestIdx = i; }
        }
        return bestIdx;
    }
}
