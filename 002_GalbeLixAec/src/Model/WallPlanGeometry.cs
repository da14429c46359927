using GalbeLix.Aec.Entities;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Model;

public static class WallPlanGeometry
{
    /// <summary>
    /// Tolerance in millimetres for every station comparison in this class.
    /// </summary>
    private const double EpsMm = 1e-6;

    // Hai lỗ cách nhau chưa tới 1 mm thì gộp làm một: mảnh thân tường hẹp hơn thế giữa
    // hai lỗ không phải trụ đặc và không vẽ.
    private const double MinPierMm = 1.0;

    // ---------------------------------------------------------------
    // Chỉ mục lỗ theo tường chủ — gom một lần cho cả ngữ cảnh dựng, để mỗi tường không phải
    // lặp toàn bộ entity.
    // ---------------------------------------------------------------

    /// <summary>Lỗ theo <c>HostWallId</c> của tường chủ; <c>null</c> khi tài liệu không có lỗ nào.</summary>
    public sealed class OpeningIndex
    {
        public static OpeningIndex? Build(System.Collections.Generic.IEnumerable<Entity> entities)
        {
            // Stays null until the first opening that has a host and a positive width, so a
            // document without one yields a null index.
            OpeningIndex? index = null;
            foreach (var e in entities)
                if (e is AecHostedOpening h && h.HostWallId != Guid.Empty && h.Width > EpsMm)
                {
                    index ??= new OpeningIndex();
                    if (!index._byHost.TryGetValue(h.HostWallId, out var list))
                        index._byHost[h.HostWallId] = list = new List<AecHostedOpening>();
                    list.Add(h);
                }
            return index;
        }

        public IReadOnlyList<AecHostedOpening>? For(Guid wallId)
            => _byHost.TryGetValue(wallId, out var list) ? list : null;

        private readonly Dictionary<Guid, List<AecHostedOpening>> _byHost = new();
    }

    // ---------------------------------------------------------------
    // Đường bìa bình diện có trừ lỗ
    // ---------------------------------------------------------------

    /// <summary>
    /// Đường bìa bình diện của tường dựng từ bốn góc <paramref name="outline"/>: mỗi mặt tường bị
    /// cắt bỏ đoạn nằm trong lỗ cửa, mép lỗ được nối ngang bằng nét má cửa.
    /// <paramref name="capStart"/> / <paramref name="capEnd"/> cho biết có vẽ nắp đầu mút hay không;
    /// đầu mút nằm trong lỗ thì không nắp.
    /// </summary>
    public static void Outline(
        AecWall wall, (Vec2 StartLeft, Vec2 EndLeft, Vec2 EndRight, Vec2 StartRight) outline,
        IReadOnlyList<AecHostedOpening>? openings,
        bool capStart, bool capEnd, List<(Vec2 A, Vec2 B)> buffer)
    {
        buffer.Clear();

        var len = Vec2.Distance(wall.Start, wall.End);
        // A zero-length wall has no axis to measure openings along, so it is drawn unbroken.
        var holes = len > EpsMm ? CollectHoles(openings, len) : null;
        if (holes == null)
        {
            buffer.Add((outline.StartLeft, outline.EndLeft));
            buffer.Add((outline.StartRight, outline.EndRight));
            if (capStart) buffer.Add((outline.StartLeft, outline.StartRight));
            if (capEnd) buffer.Add((outline.EndLeft, outline.EndRight));
            return;
        }

        var u = (wall.End - wall.Start).Normalized();
        // Station of a point along the wall axis, in mm from wall.Start.
        double S(Vec2 p) => Vec2.Dot(p - wall.Start, u);

        var tL = S(outline.StartLeft);
        var tR = S(outline.EndLeft);
        var bL = S(outline.StartRight);
        var bR = S(outline.EndRight);

        // Each face line moved back to station 0, so origin + u * s lands on that face at station
        // s even when mitered ends put the two faces' ends at different stations.
        var o1 = outline.StartLeft - u * tL;
        var o2 = outline.StartRight - u * bL;

        // Miters can reverse the end stations, so each face range is ordered before use.
        var tLo = Math.Min(tL, tR); var tHi = Math.Max(tL, tR);
        var bLo = Math.Min(bL, bR); var bHi = Math.Max(bL, bR);

        EmitRuns(o1, u, tLo, tHi, holes, buffer);
        EmitRuns(o2, u, bLo, bHi, holes, buffer);

        // Má cửa: mép lỗ nằm hẳn trong đoạn chung của hai mặt tường thì nối ngang từ mặt này
        // sang mặt kia.
        var safeLo = Math.Max(tLo, bLo);
        // A jamb is drawn only where both faces exist. An edge at or beyond a face end would
        // duplicate the cap or miter line there.
        var safeHi = Math.Min(tHi, bHi);
        foreach (var h in holes)
        {
            if (h.Lo > safeLo + EpsMm && h.Lo < safeHi - EpsMm)
                buffer.Add((o1 + u * h.Lo, o2 + u * h.Lo));
            if (h.Hi > safeLo + EpsMm && h.Hi < safeHi - EpsMm)
                buffer.Add((o1 + u * h.Hi, o2 + u * h.Hi));
        }

        // Đầu mút nằm trong lỗ thì không nắp: lỗ đã mở tới đó.
        if (capStart && !MidInHole(holes, (tL + bL) / 2.0))
            buffer.Add((outline.StartLeft, outline.StartRight));
        // The end's midpoint station decides whether an opening swallows that end; the eps in
        // MidInHole counts an edge touching it.
        if (capEnd && !MidInHole(holes, (tR + bR) / 2.0))
            buffer.Add((outline.EndLeft, outline.EndRight));
    }

    public static List<(Vec2 A, Vec2 B)> Outline(
        AecWall wall, (Vec2 StartLeft, Vec2 EndLeft, Vec2 EndRight, Vec2 StartRight) outline,
        IReadOnlyList<AecHostedOpening>? openings, bool capStart = true, bool capEnd = true)
    {
        // The opening-free case adds at most four segments.
        var buffer = new List<(Vec2, Vec2)>(8);
        Outline(wall, outline, openings, capStart, capEnd, buffer);
        return buffer;
    }

    /// <summary>
    /// Đường bìa đã miệt đỉnh của một bức tường, trừ lỗ cắm vào nó. Đầu mút có mối nối thì
    /// không nắp.
    /// </summary>
    public static void Outline(
        AecWall wall, WallMiter.JointIndex? joints, OpeningIndex? openings, List<(Vec2 A, Vec2 B)> buffer)
    {
        var outline = joints != null
            ? WallMiter.GetMiteredOutline(wall, joints)
            : wall.GetOutline();

        var capStart = joints == null || !WallMiter.HasJoint(wall, true, joints);
        var capEnd = joints == null || !WallMiter.HasJoint(wall, false, joints);

        Outline(wall, outline, openings?.For(wall.Id), capStart, capEnd, buffer);
    }

    /// <summary>
    /// Khoảng toạ độ dọc trục tường của các lỗ, sắp theo đầu dưới; lỗ cách nhau không quá
    /// MinPierMm được gộp lại. <c>null</c> khi không có lỗ nào.
    /// </summary>
    private static List<(double Lo, double Hi)>? CollectHoles(
        IReadOnlyList<AecHostedOpening>? openings, double len)
    {
        if (openings == null || openings.Count == 0) return null;

        List<(double Lo, double Hi)>? holes = null;
        foreach (var h in openings)
        {
            if (h.Width <= EpsMm) continue;
            // Parameter is a fraction of the wall length. For example, 0.5 on a 4000 mm wall with
            // a 900 mm opening gives [1550, 2450]. Ranges may run past 0 or len; EmitRuns clamps
            // them.
            var c = h.Parameter * len;
            var half = h.Width / 2.0;
            (holes ??= new List<(double, double)>(openings.Count)).Add((c - half, c + half));
        }
        if (holes == null || holes.Count == 1) return holes;

        holes.Sort((a, b) => a.Lo.CompareTo(b.Lo));
        var n = 0;
        for (var i = 1; i < holes.Count; i++)
        {
            // Sorted by Lo, so overlap or a gap up to MinPierMm merges. [1000,1900] and
            // [1900.5,2800] become [1000,2800]. Max keeps Hi when one hole contains the next.
            if (holes[i].Lo <= holes[n].Hi + MinPierMm)
                holes[n] = (holes[n].Lo, Math.Max(holes[n].Hi, holes[i].Hi));
            else
                holes[++n] = holes[i];
        }
        // Merging compacted in place; drop the unused tail.
        holes.RemoveRange(n + 1, holes.Count - n - 1);
        return holes;
    }

    // Các đoạn của một mặt tường trong [lo, hi] nằm ngoài mọi lỗ.
    private static void EmitRuns(Vec2 origin, Vec2 u, double lo, double hi,
        List<(double Lo, double Hi)> holes, List<(Vec2 A, Vec2 B)> buffer)
    {
        if (hi - lo <= EpsMm) return;

        var cursor = lo;
        foreach (var h in holes)
        {
            // Holes are sorted by Lo, so the first one starting past hi ends the scan.
            if (h.Hi <= lo + EpsMm) continue;
            if (h.Lo >= hi - EpsMm) break;

            var holeLo = Math.Max(h.Lo, lo);
            var holeHi = Math.Min(h.Hi, hi);
            if (holeLo - cursor > EpsMm)
                buffer.Add((origin + u * cursor, origin + u * holeLo));
            // Cursor only moves forward, so no segment ever runs backwards.
            if (holeHi > cursor) cursor = holeHi;
        }
        if (hi - cursor > EpsMm)
            buffer.Add((origin + u * cursor, origin + u * hi));
    }

    private static bool MidInHole(List<(double Lo, double Hi)> holes, double s)
    {
        foreach (var h in holes)
            if (s >= h.Lo - EpsMm && s <= h.Hi + EpsMm) return true;
        return false;
    }
}
