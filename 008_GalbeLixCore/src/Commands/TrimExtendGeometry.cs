using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>Giao của đường đang cắt/kéo dài với một cạnh cắt (TRIM, EXTEND, EXTRIM).</summary>
public static class TrimExtendGeometry
{
    /// <summary>
    /// Giao của đường vô hạn qua <paramref name="a"/>, <paramref name="b"/> với cạnh cắt
    /// <paramref name="c"/>–<paramref name="d"/>: chỉ trong đoạn cạnh, hoặc trên cả đường kéo dài của cạnh khi
    /// <paramref name="extendEdge"/> (EDGEMODE = 1). Song song hoặc suy biến thì không có giao.
    /// </summary>
    public static bool TryIntersectCuttingEdge(Vec2 a, Vec2 b, Vec2 c, Vec2 d, bool extendEdge, out Vec2 ip)
    {
        ip = default;
        Vec2 r = b - a, s = d - c;
        double cheo = Vec2.Cross(r, s);
        if (Math.Abs(cheo) < 1e-12 || r.Length < 1e-12 || s.Length < 1e-12) return false;
        double u = Vec2.Cross(c - a, r) / cheo;
        if (!extendEdge && (u < -1e-9 || u > 1 + 1e-9)) return false;
        ip = c + s * u;
        return true;
    }
}
