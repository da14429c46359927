using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Geometry;

<<<<<<< HEAD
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
=======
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
>>>>>>> coretypes
    }
}
