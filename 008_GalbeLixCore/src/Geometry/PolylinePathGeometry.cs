using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Geometry;

/// <summary>Độ dài, diện tích và điểm chia dọc đường đa tuyến (kể cả đoạn cong theo bulge).</summary>
public static class PolylinePathGeometry
{
    private static double DoDai(Vec2 a, Vec2 b, double bulge)
        => BulgeArc.TryResolve(a, b, bulge, out _, out var r, out _, out var quet) ? r * Math.Abs(quet) : Vec2.Distance(a, b);

    /// <summary>Tổng độ dài các đoạn (đường kín có đoạn khép).</summary>
    public static double ComputeLength(CadPolyline pl) => pl.Segments().Sum(s => DoDai(s.Dau, s.Cuoi, s.Bulge));

    /// <summary>
    /// Diện tích có dấu (dương khi đi ngược kim): đa giác các đỉnh, coi như khép, cộng phần cung của các đoạn cong
    /// (đường hở tính như có đoạn thẳng khép về đỉnh đầu).
    /// </summary>
    public static double ComputeArea(CadPolyline pl)
    {
        var v = pl.Vertices;
        if (v.Count < 2) return 0;
        double a = 0;
        for (int i = 0; i < v.Count; i++) a += v[i].Cross(v[(i + 1) % v.Count]);
        a /= 2;
        foreach (var (dau, cuoi, bulge) in pl.Segments())
            if (BulgeArc.TryResolve(dau, cuoi, bulge, out _, out var r, out _, out var quet))
                // Hình viên phân giữa dây và cung, cùng dấu với chiều quét.
                a += Math.Sign(quet) * r * r / 2 * (Math.Abs(quet) - Math.Sin(Math.Abs(quet)));
        return a;
    }

    /// <summary>Điểm tại độ dài <paramref name="s"/> tính từ đầu đường (kẹp trong đường).</summary>
    private static Vec2 DiemTai(List<(Vec2 Dau, Vec2 Cuoi, double Bulge)> doan, double s)
    {
        foreach (var (a, b, bulge) in doan)
        {
            double l = DoDai(a, b, bulge);
            if (s > l) { s -= l; continue; }
            double t = l > 1e-12 ? Math.Clamp(s / l, 0, 1) : 0;
            if (BulgeArc.TryResolve(a, b, bulge, out var c, out var r, out var g0, out var quet))
            {
                double g = g0 + quet * t;
                return c + new Vec2(Math.Cos(g), Math.Sin(g)) * r;
            }
            return a + (b - a) * t;
        }
        return doan.Count > 0 ? doan[^1].Cuoi : default;
    }

    /// <summary>Các điểm cách nhau <paramref name="spacing"/> dọc đường, từ điểm đầu tới hết đường.</summary>
    public static IReadOnlyList<Vec2> SamplePointsBySpacing(CadPolyline pl, double spacing)
    {
        var doan = pl.Segments().ToList();
        double tong = doan.Sum(s => DoDai(s.Dau, s.Cuoi, s.Bulge));
        var ra = new List<Vec2>();
        if (doan.Count == 0 || !(spacing > 1e-9)) return ra;
        for (int k = 0; k * spacing <= tong + 1e-9; k++) ra.Add(DiemTai(doan, k * spacing));
        return ra;
    }

    /// <summary><paramref name="count"/> điểm chia đều từ đầu tới cuối đường (kể cả hai đầu).</summary>
    public static IReadOnlyList<Vec2> SamplePointsByCount(CadPolyline pl, int count)
    {
        var doan = pl.Segments().ToList();
        var ra = new List<Vec2>();
        if (doan.Count == 0 || count < 1) return ra;
        double tong = doan.Sum(s => DoDai(s.Dau, s.Cuoi, s.Bulge));
        if (count == 1) { ra.Add(doan[0].Dau); return ra; }
        for (int k = 0; k < count; k++) ra.Add(DiemTai(doan, tong * k / (count - 1)));
        return ra;
    }
}
