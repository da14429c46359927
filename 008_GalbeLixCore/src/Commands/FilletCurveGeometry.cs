using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Tính cung fillet giữa hai nét đã có (không tạo entity).
/// Xử lý các tổ hợp Line/Arc và Arc/Arc; hai Line không cho ứng viên ở đây.
/// </summary>
internal static class FilletCurveGeometry
{
    private const double Eps = 1e-9;

    /// <summary>Có áp dụng được FILLET lên nét này không (Line/Arc).</summary>
    public static bool LaVatBoDuoc(Entity e) => e is CadLine || e is CadArc;

    /// <summary>Kết quả fillet: cung nối và phần còn lại của hai nét.</summary>
    internal sealed class KetQua
    {
        public Vec2 BoStart, BoMid, BoEnd;
        /// <summary>Phần Line còn lại sau khi cắt; null nếu nét là Arc.</summary>
        public (Vec2 P, Vec2 Dung)? NetA;
        public (Vec2 Giua, Vec2 Dau, Vec2 Dung)? CungA;
        public (Vec2 P, Vec2 Dung)? NetB;
        public (Vec2 Giua, Vec2 Dau, Vec2 Dung)? CungB;
    }

    private readonly struct Hinh
    {
        public bool LaNet { get; init; }
        public Vec2 P0 { get; init; }
        public Vec2 P1 { get; init; }
        public Vec2 Tam { get; init; }
        public double BanKinh { get; init; }
        public double Goc0 { get; init; }
        public double Quet { get; init; }
    }

    public static bool TryTinh(Entity a, Entity b, double r,
        Vec2 bamA, Vec2 bamB, out KetQua ketQua)
    {
        ketQua = null;
        // Written as !(r > Eps) so a NaN radius is also rejected; zero or negative radius gives no
        // arc.
        if (!(r > Eps) || double.IsInfinity(r)) return false;
        // Nét rỗng hoặc không phải Line/Arc: không dựng được.
        if (!TryLayHinh(a, out var ha) || !TryLayHinh(b, out var hb)) return false;

        KetQua tot = null;
        var diemThap = double.MaxValue;
        // Every geometric candidate is tried; the one whose tangent points lie closest in total to
        // the two pick points wins. Ties keep the first found.
        foreach (var (tam, chamA, chamB) in UngVien(ha, hb, r))
        {
            if (!TryDungKetQua(ha, hb, tam, chamA, chamB, r, out var kq)) continue;
            var chiPhi = Vec2.Distance(chamA, bamA) + Vec2.Distance(chamB, bamB);
            if (chiPhi < diemThap)
            {
                diemThap = chiPhi;
                tot = kq;
            }
        }

        if (tot == null) return false;
        ketQua = tot;
        return true;
    }

    private static bool TryLayHinh(Entity e, out Hinh h)
    {
        h = default;
        switch (e)
        {
            case CadLine l when Vec2.Distance(l.Start, l.End) > Eps:
                h = new Hinh { LaNet = true, P0 = l.Start, P1 = l.End };
                return true;
            case CadArc a when a.TryGetSweep(out var c, out var r, out var g0, out var quet)
                && Math.Abs(quet) > Eps:
                h = new Hinh { Tam = c, BanKinh = r, Goc0 = g0, Quet = quet };
                return true;
            default:
                return false;
        }
    }

    /// <summary>Tâm ứng viên cua cong fillet: { tâm, bám A, bám B }.</summary>
    private static IEnumerable<(Vec2 tam, Vec2 bamA, Vec2 bamB)> UngVien(Hinh a, Hinh b, double r)
    {
        if (a.LaNet && b.LaNet) yield break;
        if (a.LaNet || b.LaNet)
        {
            // Line/arc pairs are solved with the line first, then the tangent points are swapped
            // back so the tuple order still matches (a, b).
            var doi = !a.LaNet;             // cho net luon la a: doi lai o moi chiều
            var net = doi ? b : a;
            var tron = doi ? a : b;
            foreach (var (tam, baNet, baTron) in NetVaTron(net, tron, r))
                yield return doi ? (tam, baTron, baNet) : (tam, baNet, baTron);
            yield break;
        }

        foreach (var ungVien in TronVaTron(a, b, r)) yield return ungVien;
    }

    private static IEnumerable<(Vec2, Vec2, Vec2)> NetVaTron(Hinh net, Hinh tron, double r)
    {
        var u = (net.P1 - net.P0).Normalized();
        var n = u.Perp();
        foreach (var dau in new[] { +1.0, -1.0 })
        {
            // The fillet centre lies on a line offset by r on either side of the input line; both
            // sides are tried.
            var goc = net.P0 + n * (dau * r);   // điểm gốc trên đường dời song song cách nét r
            var g = tron.Tam - goc;
            var doc = Vec2.Dot(g, u);
            var ngang = Vec2.Dot(g, n);
            foreach (var banKinhTam in BanKinhTamCach(tron.BanKinh, r))
            {
                // Intersect the offset line with a circle of radius R + r or |R - r| around the
                // arc centre; a slightly negative h2 is treated as tangent so near-touching cases
                // are not lost.
                var h2 = banKinhTam * banKinhTam - ngang * ngang;
                if (h2 < -Eps) continue;
                var can = Math.Sqrt(Math.Max(h2, 0));
                // A single root when the offset line just touches, otherwise both intersection
                // points.
                foreach (var dau2 in can < Eps ? new[] { 0.0 } : new[] { -1.0, +1.0 })
                {
                    var tam = goc + u * (doc + dau2 * can);
                    var baNet = tam - n * (dau * r);
                    if (TryTiepDiemTrenTron(tron, tam, r, out var baTron))
                        yield return (tam, baNet, baTron);
                }
            }
        }
    }

    private static IEnumerable<(Vec2, Vec2, Vec2)> TronVaTron(Hinh a, Hinh b, double r)
    {
        var d = Vec2.Distance(a.Tam, b.Tam);
        // Concentric arcs have no centre line to intersect along.
        if (d < Eps) yield break;
        var u = (b.Tam - a.Tam) * (1.0 / d);
        // Khoảng cách từ mỗi tâm cung tới tâm fillet: R + r hoặc |R − r|.
        foreach (var ra in BanKinhTamCach(a.BanKinh, r))
        foreach (var rb in BanKinhTamCach(b.BanKinh, r))
        {
            // Standard two-circle intersection: x is the distance along the centre line to the
            // chord, h the half chord. Example: ra = 5, rb = 5, d = 6 gives x = 3, h = 4.
            var x = (ra * ra - rb * rb + d * d) / (2 * d);
            var h2 = ra * ra - x * x;
            if (h2 < -Eps) continue;
            var h = Math.Sqrt(Math.Max(h2, 0));
            var goc = a.Tam + u * x;
            var v = u.Perp();
            foreach (var dau in h < Eps ? new[] { 0.0 } : new[] { -1.0, +1.0 })
            {
                var tam = goc + v * (dau * h);
                if (TryTiepDiemTrenTron(a, tam, r, out var baA)
                    && TryTiepDiemTrenTron(b, tam, r, out var baB))
                    yield return (tam, baA, baB);
            }
        }
    }

    /// <summary>Khoảng cách từ tâm cung tới tâm fillet: R + r và |R − r| (bỏ khi gần bằng 0).</summary>
    private static IEnumerable<double> BanKinhTamCach(double banKinh, double r)
    {
        // R + r is an outside tangent, |R - r| an inside one; the inside case is dropped when it
        // collapses to zero.
        yield return banKinh + r;
        var boc = Math.Abs(banKinh - r);
        if (boc > Eps) yield return boc;
    }

    private static bool TryTiepDiemTrenTron(Hinh tron, Vec2 tam, double r, out Vec2 diem)
    {
        diem = default;
        var tia = tam - tron.Tam;
        var khoang = tia.Length;
        if (khoang < Eps) return false;
        var huong = tia * (1.0 / khoang);
        // When the fillet circle encloses the arc circle, the tangent point lies on the far side
        // of the arc centre, so the direction is flipped.
        var voBenNgoai = r > tron.BanKinh && Math.Abs(khoang - (r - tron.BanKinh)) < 1e-6 * Math.Max(1.0, r);
        diem = voBenNgoai ? tron.Tam - huong * tron.BanKinh : tron.Tam + huong * tron.BanKinh;
        return true;
    }

    private static bool TryDungKetQua(Hinh a, Hinh b, Vec2 tam, Vec2 ta, Vec2 tb, double r,
        out KetQua kq)
    {
        kq = null;
        var c0 = Math.Atan2(ta.Y - tam.Y, ta.X - tam.X);
        var quet = ChuanHoa(Math.Atan2(tb.Y - tam.Y, tb.X - tam.X) - c0);
        // A zero or full-turn sweep means the tangent points coincide, so no arc is built.
        if (quet < Eps || 2 * Math.PI - quet < Eps) return false;
        // The shorter way round is used; its sign gives the direction, which orients both
        // tangents.
        var dai = quet <= Math.PI ? quet : quet - 2 * Math.PI;
        var dau = Math.Sign(dai);
        var tiepA = TiepTuyen(tam, ta) * dau;
        var tiepB = TiepTuyen(tam, tb) * dau;

        // The first curve is kept in the direction the fillet leaves it, hence the reversed
        // tangent; the second is kept in the direction the fillet enters.
        if (!TryGiuLai(a, ta, tiepA * -1, out var moiA)) return false;
        if (!TryGiuLai(b, tb, tiepB, out var moiB)) return false;

        kq = new KetQua
        {
            BoStart = ta,
            BoMid = tam + new Vec2(Math.Cos(c0 + dai / 2), Math.Sin(c0 + dai / 2)) * r,
            BoEnd = tb,
        };
        if (a.LaNet) kq.NetA = (moiA[0], moiA[1]);
        else kq.CungA = (moiA[0], moiA[1], moiA[2]);
        if (b.LaNet) kq.NetB = (moiB[0], moiB[1]);
        else kq.CungB = (moiB[0], moiB[1], moiB[2]);
        return true;
    }

    private static Vec2 TiepTuyen(Vec2 tam, Vec2 diem)
    {
        var im = (diem - tam).Normalized();
        return new Vec2(-im.Y, im.X);        // ngược chiều kim đồng hồ
    }

    /// <summary>Phần còn lại khi cắt đường cong ở điểm t: hai điểm mút của net, hoặc cung
    /// {đầu, giữa, cuối} theo chiều quét của arc. Giữ phần mà hướng fillet đi vào.</summary>
    private static bool TryGiuLai(Hinh h, Vec2 t, Vec2 huongGiu, out Vec2[] moi)
    {
        moi = Array.Empty<Vec2>();
        if (h.LaNet)
        {
            var t0 = Vec2.Dot(h.P0 - t, huongGiu);
            var t1 = Vec2.Dot(h.P1 - t, huongGiu);
            // Fails when both line ends lie behind the cut point, leaving no piece to keep.
            if (Math.Max(t0, t1) < Eps) return false;
            // Keeps the end that lies farther along the keep direction.
            moi = t1 >= t0 ? new[] { t, h.P1 } : new[] { h.P0, t };
            return true;
        }

        var gocT = Math.Atan2(t.Y - h.Tam.Y, t.X - h.Tam.X);
        var tiep = TiepTuyen(h.Tam, t);
        // Decides whether the kept piece runs from the cut point toward the arc end or from the
        // arc start to the cut point, in counterclockwise terms.
        var giuSau = Vec2.Dot(huongGiu, tiep) > 0;
        var dau = h.Quet > 0 ? h.Goc0 : h.Goc0 + h.Quet;
        var cuoi = h.Quet > 0 ? h.Goc0 + h.Quet : h.Goc0;
        double o0;
        double sang;
        if (giuSau) { o0 = gocT; sang = ChuanHoa(cuoi - gocT); }
        else { o0 = dau; sang = ChuanHoa(gocT - dau); }
        // A near-empty remainder would give a degenerate arc.
        if (sang < 1e-7) return false;

        Vec2 Pt(double o) => new(h.Tam.X + h.BanKinh * Math.Cos(o), h.Tam.Y + h.BanKinh * Math.Sin(o));
        var moiDau = Pt(o0);
        var moiGiua = Pt(o0 + sang / 2);
        var moiCuoi = Pt(o0 + sang);
        // Points are returned in the arc's own sweep order, so a clockwise arc gets them reversed.
        moi = h.Quet > 0 ? new[] { moiDau, moiGiua, moiCuoi } : new[] { moiCuoi, moiGiua, moiDau };
        return true;
    }

    private static double ChuanHoa(double goc)
    {
        // The C# remainder keeps the sign, so negatives are shifted into [0, 2π).
        var g = goc % (2 * Math.PI);
        return g < 0 ? g + 2 * Math.PI : g;
    }
}
