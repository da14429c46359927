using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Drafting;

/// <summary>
/// DIMBREAK — khoảng trống trên dây đo nơi các đường khác cắt qua; tính các đoạn dây đo còn hiển thị.
/// </summary>
public static class DimBreakGeometry
{
    /// <summary>Khoảng trống MẶC ĐỊNH tại mỗi điểm cắt (đơn vị vẽ).</summary>
    public const double DefaultGapMm = 80;

    /// <summary>Tính các khoảng trống (theo tham số t trên dây đo) do các đường khác cắt.
    /// Chỉ đường đơn giản (Line / tim đường / Polyline): tách thành đoạn, intersect từng đoạn với dây đo.</summary>
    public static List<DimBreakSpan> Compute(CadDimension dim,
        IEnumerable<Entity> others, double gapMm = DefaultGapMm)
    {
        var generics = new List<DimBreakSpan>();
        // Non-linear dims get no breaks.
        if (!dim.IsLinear) return generics;
        var (p, q) = dim.DimLineEndpoints();
        var axis = q - p;
        double len = axis.Length;
        if (len < 1e-6) return generics;
        var u = axis.Normalized();
        var seenT = new List<double>();
        {
            foreach (var e in others)
            {
                // Dimensions never break each other, and a dim never breaks itself.
                if (e.Id == dim.Id || e is CadDimension) continue;   // chính nó / chú thích
                foreach (var (s, t1) in SegmentsOf(e))
                    if (SnapEngine.TryIntersect(p, q, s, t1, out var ip))
                    {
                        // t is the fraction along the dim line from p (0) to q (1).
                        double tg = Vec2.Dot(ip - p, u) / len;       // tham số trên dây đo
                        // Crossings within 2% of either end are ignored, so the gaps never eat the
                        // extension-line junctions.
                        if (tg > 0.02 && tg < 0.98) seenT.Add(tg);
                    }
            }
        }
        // Half the gap is taken as a fraction of the length; the width is at least 1. Example: 80
        // mm on a 2000 mm line gives 0.02 each side.
        double half = Math.Max(gapMm, 1) * 0.5 / len;                                  // nửa bề rộng khoảng trống
        // Spans are clamped to [0,1], slivers under 1e-4 are dropped, and overlapping gaps merge
        // into one.
        return Merge(seenT.Select(t => new DimBreakSpan(Math.Clamp(t - half, 0.0, 1.0), Math.Clamp(t + half, 0.0, 1.0))).Where(g => g.End - g.Start > 1e-4).OrderBy(g => g.Start).ToList());
    }

    /// <summary>Các đoạn dây đo CÒN HIỂN THỊ — không có khoảng trống thì là nguyên dây đo.</summary>
    public static IReadOnlyList<(Vec2 A, Vec2 B)> VisibleDimLineSegments(
        CadDimension dim, IReadOnlyList<DimBreakSpan>? breaks = null)
    {
        // Dây đo có jog: các đoạn hiển thị là các mảnh jog, bỏ qua khoảng trống.
        if (dim.HasJog) return dim.GetJogSegments();

        var (p, q) = dim.DimLineEndpoints();
        // Explicit breaks passed in still need DimBreakEnabled; otherwise the whole line is
        // returned.
        var list = breaks ?? (dim.DimBreakEnabled ? dim.DimBreaks : (IReadOnlyList<DimBreakSpan>)Array.Empty<DimBreakSpan>());
        if (!dim.DimBreakEnabled || list.Count == 0)
            return new[] { (p, q) };
        return SplitByBreaks(p, q, list);
    }

    /// <summary>Phân mảnh đoạn theo các khoảng trống — TÁCH để test độc lập.</summary>
    public static List<(Vec2 A, Vec2 B)> SplitByBreaks(Vec2 a, Vec2 b, IReadOnlyList<DimBreakSpan> breaks)
    {
        var segs = new List<(Vec2, Vec2)>();
        double cur = 0;
        // The breaks are re-merged here, so the input may be unsorted or overlapping.
        foreach (var (s, e) in Merge(breaks))
        {
            // Only a piece longer than 1e-6 in t before the gap becomes a visible segment.
            if (s > cur + 1e-6) segs.Add((Lerp(a, b, cur), Lerp(a, b, s)));
            cur = Math.Max(cur, e);
        }
        // The tail after the last gap is added unless the gaps reach the end of the line.
        if (cur < 1 - 1e-6) segs.Add((Lerp(a, b, cur), b));
        return segs;
    }

    private static IEnumerable<(Vec2 A, Vec2 B)> SegmentsOf(Entity ent)
    {
        switch (ent)
        {
            case CadLine l: yield return (l.Start, l.End); break;
            // This is tested after CadLine, so a line that is also a centerline host is yielded
            // only once.
            case IHasCenterline c2: yield return (c2.Start, c2.End); break;
            case CadPolyline pl:
                for (var i = 0; i < pl.Vertices.Count - 1; i++) yield return (pl.Vertices[i], pl.Vertices[i + 1]);
                // The closing edge is added only when there are more than two vertices, which
                // avoids repeating a two-vertex edge.
                if (pl.IsClosed && pl.Vertices.Count > 2) yield return (pl.Vertices[pl.Vertices.Count - 1], pl.Vertices[0]);
                break;
        }
    }

    private static List<DimBreakSpan> Merge(IReadOnlyList<DimBreakSpan> gaps)
    {
        if (gaps.Count == 0) return new();
        var g = gaps.OrderBy(x => x.Start).ToList();
        var outList = new List<DimBreakSpan> { g[0] };
        for (int i = 1; i < g.Count; i++)
        {
            var last = outList[^1];
            // Spans that touch or overlap within 1e-6 are joined; Max keeps a contained span from
            // shortening the one around it.
            if (g[i].Start <= last.End + 1e-6) outList[^1] = new DimBreakSpan(last.Start, Math.Max(last.End, g[i].End));
            else outList.Add(g[i]);
        }
        return outList;
    }

    private static Vec2 Lerp(Vec2 a, Vec2 b, double t) => a + (b - a) * t;
}
