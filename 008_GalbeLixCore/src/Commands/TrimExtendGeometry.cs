using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>Giao điểm dùng chung cho TRIM / EXTEND / EXTRIM.</summary>
public static class TrimExtendGeometry
{
    /// <summary>
    /// Giao của đường thẳng vô hạn qua <paramref name="a1"/>–<paramref name="a2"/> (nét đang cắt / kéo dài, người gọi tự lọc
    /// theo tham số) với cạnh cắt <paramref name="b1"/>–<paramref name="b2"/>: đoạn thẳng, hoặc đường vô hạn khi
    /// <paramref name="extendEdges"/> (EDGEMODE = 1). Song song hoặc suy biến → false.
    /// </summary>
    public static bool TryIntersectCuttingEdge(Vec2 a1, Vec2 a2, Vec2 b1, Vec2 b2, bool extendEdges, out Vec2 hit)
    {
        hit = default;
        var d1 = a2 - a1;
        var d2 = b2 - b1;
        double den = Vec2.Cross(d1, d2);
        if (Math.Abs(den) < 1e-12 || d1.Length < 1e-12 || d2.Length < 1e-12) return false;
        double u = Vec2.Cross(b1 - a1, d1) / den;
        if (!extendEdges && (u < -1e-9 || u > 1 + 1e-9)) return false;
        hit = b1 + d2 * u;
        return true;
    }
}
