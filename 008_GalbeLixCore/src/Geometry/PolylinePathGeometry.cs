using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Geometry;

/// <summary>
/// Độ dài, diện tích và điểm mẫu dọc một đa tuyến, tính đúng cung của các đoạn có bulge. Đa tuyến kín có thêm
/// đoạn khép; diện tích của đa tuyến hở tính như khi khép bằng dây nối đỉnh cuối về đỉnh đầu.
/// </summary>
public static class PolylinePathGeometry
{
    /// <summary>Các đoạn theo thứ tự: (đầu, cuối, bulge).</summary>
    private static IEnumerable<(Vec2 A, Vec2 B, double Bulge)> Doan(CadPolyline pl, bool khep)
    {
        var v = pl.Vertices;
        for (int i = 0; i + 1 < v.Count; i++) yield return (v[i], v[i + 1], pl.BulgeAt(i));
        double bKhep = pl.IsClosed ? pl.BulgeAt(v.Count - 1) : 0;
        // Hai đỉnh khép bằng đoạn thẳng chỉ có một đoạn (như CadPolyline.SegmentCount).
        if (khep && v.Count >= 2 && !(v.Count == 2 && BulgeArc.IsStraight(bKhep))) yield return (v[^1], v[0], bKhep);
    }

    private static double DoDai(Vec2 a, Vec2 b, double bulge) =>
        BulgeArc.TryResolve(a, b, bulge, out _, out var r, out _, out var quet) ? Math.Abs(quet) * r : Vec2.Distance(a, b);

    public static double ComputeLength(CadPolyline pl) => Doan(pl, pl.IsClosed).Sum(d => DoDai(d.A, d.B, d.Bulge));

    /// <summary>Diện tích (không âm): công thức dây giày cộng phần hình viên phân của mỗi cung.</summary>
    public static double ComputeArea(CadPolyline pl)
    {
        if (pl.Vertices.Count < 2) return 0;
        double s = 0;
        foreach (var (a, b, bulge) in Doan(pl, khep: true))
        {
            s += Vec2.Cross(a, b) / 2;
            if (BulgeArc.TryResolve(a, b, bulge, out _, out var r, out _, out var quet))
            {
                double th = Math.Abs(quet);
                s += Math.Sign(bulge) * r * r / 2 * (th - Math.Sin(th));
            }
        }
        return Math.Abs(s);
    }

    /// <summary>Điểm cách đầu đa tuyến một quãng <paramref name="khoangCach"/> đo dọc đường (kẹp vào [0, dài]).</summary>
    public static Vec2 PointAtDistance(CadPolyline pl, double khoangCach)
    {
        var v = pl.Vertices;
        if (v.Count == 0) return Vec2.Zero;
        double conLai = Math.Max(0, khoangCach);
        foreach (var (a, b, bulge) in Doan(pl, pl.IsClosed))
        {
            double dai = DoDai(a, b, bulge);
            if (conLai <= dai && dai > 0)
            {
                double t = conLai / dai;
                if (!BulgeArc.TryResolve(a, b, bulge, out var tam, out var r, out var goc0, out var quet)) return a + (b - a) * t;
                double g = goc0 + quet * t;
                return tam + new Vec2(Math.Cos(g), Math.Sin(g)) * r;
            }
            conLai -= dai;
        }
        return pl.IsClosed ? v[0] : v[^1];
    }

    /// <summary>Điểm ở 0, d, 2d … dọc đường (không vượt quá độ dài). Khoảng không dương cho chỉ điểm đầu.</summary>
    public static List<Vec2> SamplePointsBySpacing(CadPolyline pl, double spacing)
    {
        double dai = ComputeLength(pl);
        var ds = new List<Vec2> { PointAtDistance(pl, 0) };
        if (!(spacing > 0) || !double.IsFinite(spacing)) return ds;
        for (int i = 1; i * spacing <= dai + 1e-9; i++) ds.Add(PointAtDistance(pl, i * spacing));
        return ds;
    }

    /// <summary><paramref name="count"/> điểm cách đều từ đầu tới cuối đường (gồm cả hai đầu); dưới 2 cho chỉ điểm đầu.</summary>
    public static List<Vec2> SamplePointsByCount(CadPolyline pl, int count)
    {
        var ds = new List<Vec2> { PointAtDistance(pl, 0) };
        if (count < 2) return ds;
        double dai = ComputeLength(pl);
        for (int i = 1; i < count; i++) ds.Add(PointAtDistance(pl, dai * i / (count - 1)));
        return ds;
    }
}
