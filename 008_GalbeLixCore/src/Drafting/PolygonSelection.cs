using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Drafting;

/// <summary>Phép thử hình học cho chọn bằng đa giác (WPolygon/CPolygon, lasso) và hàng rào (Fence).</summary>
public static class PolygonSelection
{
    /// <summary>Hai đoạn AB và CD cắt hoặc chạm nhau.</summary>
    public static bool SegmentsIntersect(Vec2 a, Vec2 b, Vec2 c, Vec2 d)
    {
        double d1 = Vec2.Cross(b - a, c - a), d2 = Vec2.Cross(b - a, d - a);
        double d3 = Vec2.Cross(d - c, a - c), d4 = Vec2.Cross(d - c, b - c);
        if (((d1 > 0 && d2 < 0) || (d1 < 0 && d2 > 0)) && ((d3 > 0 && d4 < 0) || (d3 < 0 && d4 > 0))) return true;
        return (d1 == 0 && TrenDoan(a, b, c)) || (d2 == 0 && TrenDoan(a, b, d))
            || (d3 == 0 && TrenDoan(c, d, a)) || (d4 == 0 && TrenDoan(c, d, b));
    }

    private static bool TrenDoan(Vec2 a, Vec2 b, Vec2 p) =>
        p.X >= Math.Min(a.X, b.X) && p.X <= Math.Max(a.X, b.X) && p.Y >= Math.Min(a.Y, b.Y) && p.Y <= Math.Max(a.Y, b.Y);

    /// <summary>Điểm trong đa giác (luật chẵn lẻ; đa giác tự khép).</summary>
    public static bool PointInPolygon(Vec2 p, IReadOnlyList<Vec2> dg)
        => Commands.BoundaryDetector.PointInPolygon(p, dg);

    /// <summary>Mọi đỉnh của đường nằm trong đa giác.</summary>
    public static bool ContainedInPolygon(IReadOnlyList<Vec2> duong, IReadOnlyList<Vec2> dg) =>
        duong.Count > 0 && duong.All(p => PointInPolygon(p, dg));

    /// <summary>Một đoạn của đường cắt một cạnh của đa giác (đa giác tự khép).</summary>
    public static bool CatBienDaGiac(IReadOnlyList<Vec2> duong, IReadOnlyList<Vec2> dg)
    {
        for (int i = 0; i + 1 < duong.Count; i++)
            for (int j = 0; j < dg.Count; j++)
                if (SegmentsIntersect(duong[i], duong[i + 1], dg[j], dg[(j + 1) % dg.Count])) return true;
        return false;
    }

    /// <summary>Đường chạm đa giác: có đỉnh bên trong, cắt cạnh, hoặc bao lấy đa giác.</summary>
    public static bool IntersectsPolygon(IReadOnlyList<Vec2> duong, IReadOnlyList<Vec2> dg) =>
        duong.Any(p => PointInPolygon(p, dg)) || CatBienDaGiac(duong, dg)
        || (dg.Count > 0 && duong.Count > 2 && PointInPolygon(dg[0], duong));

    /// <summary>Đường cắt hàng rào (đường gấp khúc hở).</summary>
    public static bool IntersectsFence(IReadOnlyList<Vec2> duong, IReadOnlyList<Vec2> hangRao)
    {
        for (int i = 0; i + 1 < duong.Count; i++)
            for (int j = 0; j + 1 < hangRao.Count; j++)
                if (SegmentsIntersect(duong[i], duong[i + 1], hangRao[j], hangRao[j + 1])) return true;
        return false;
    }
}
