using GalbeLix.Core;
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Geometry;

/// <summary>Tính mẫu nét/chữ không Win32 cho engine OpenGL.</summary>
public static class LinetypeGeometry
{
    /// <summary>Chu kỳ tối thiểu 2px; mẫu ngắn hơn không được dùng.</summary>
    public const double ChuKyToiThieuPx = 2.0;
    /// <summary>Độ dài 0 (chấm) được biểu diễn bằng 0,75px; không gán >=1.</summary>
    public const double ChamPx = 0.75;
    /// <summary>Giới hạn sinh chữ theo tổng chiều dài, tránh mẫu rất nhỏ trên đường rất dài.</summary>
    public const int ToiDaChu = 5000;

    public readonly record struct ChuNhung(Vec2 ViTri, double GocRad, string Chu, double CaoDonVi, string KieuChu);

    public static float[]? NhipOnOff(IReadOnlyList<double> doDai, double pxMoiDonVi)
    {
        if (!double.IsFinite(pxMoiDonVi) || pxMoiDonVi <= 0 || doDai.Count == 0) return null;
        List<(bool Noi, double Px)> pt = new();
        foreach (double con in doDai)
        {
            if (!double.IsFinite(con)) return null;
            bool noi = con >= 0;
            // Negative lengths are gaps; a zero length is a dot drawn at 0.75px.
            double px = con == 0 ? ChamPx : Math.Abs(con) * pxMoiDonVi;
            // Hợp nhất các phần tử liền kề cùng loại (nét hoặc khe hở).
            if (pt.Count > 0 && pt[^1].Noi == noi) pt[^1] = (noi, pt[^1].Px + px);
            else pt.Add((noi, px));
        }
        // OpenGL yêu cầu bắt đầu bằng pixel sáng; nếu bắt đầu bằng khe hở thì chèn nét độ dài 0.
        if (pt.Sum(k => k.Px) < ChuKyToiThieuPx || !pt.Any(k => !k.Noi) || !pt.Any(k => k.Noi)) return null;
        // A zero-length dash keeps the on/off alternation when the pattern opens with a gap.
        if (!pt[0].Noi) pt.Insert(0, (true, 0));
        // An odd count is padded with a zero gap so the array is always on/off pairs.
        if (pt.Count % 2 == 1) pt.Add((false, 0));
        return pt.Select(k => (float)k.Px).ToArray();
    }

    public static IReadOnlyList<ChuNhung> ViTriChu(IReadOnlyList<Vec2> diem, bool khep, LinetypeDefinition dn, double thang)
    {
        if (!dn.CoChu || !double.IsFinite(thang) || thang <= 0 || diem.Count < 2) return Array.Empty<ChuNhung>();
        double chu = dn.Elements.Sum(e => double.IsFinite(e.Length) ? Math.Abs(e.Length) : 0) * thang;
        // Written as !(x > eps) so NaN is rejected too.
        if (!(chu > 1e-12)) return Array.Empty<ChuNhung>();
        List<Vec2> d = new(diem.Count + 1);
        foreach (Vec2 p in diem)
            if (double.IsFinite(p.X) && double.IsFinite(p.Y)) d.Add(p);
        // Closing only adds a segment back to the first point when there are at least three
        // points.
        if (khep && d.Count > 2) d.Add(d[0]);
        if (d.Count < 2) return Array.Empty<ChuNhung>();
        double[] tich = new double[d.Count];
        for (int i = 1; i < d.Count; i++) tich[i] = tich[i - 1] + Vec2.Distance(d[i - 1], d[i]);
        double tong = tich[^1];
        if (!(tong > 1e-12)) return Array.Empty<ChuNhung>();
        int so = dn.Elements.Count(e => e.LaChu);
        // Estimated label count is pattern repeats times labels per pattern; for example, length
        // 1000, period 1 and 6 labels gives 6000, which is over 5000, so no labels are returned.
        if ((tong / chu) * so > ToiDaChu) return Array.Empty<ChuNhung>();
        List<ChuNhung> ket = new();
        double x = 0;
        // Each pass adds the full period, which is greater than 1e-12, so the loop always ends.
        while (x < tong)
        {
            foreach (LinetypeElement e in dn.Elements)
            {
                if (x >= tong) break;
                if (e.LaChu)
                {
                    var (A, t) = TaiKhoangCach(d, tich, x);
                    double goc = Math.Atan2(t.Y, t.X);
                    Vec2 nv = new(-t.Y, t.X);
                    Vec2 g = A + t * (e.OffsetX * thang) + nv * (e.OffsetY * thang);
                    // Rotation is given in degrees and added to the tangent angle.
                    ket.Add(new ChuNhung(g, goc + e.Rotation * Math.PI / 180, e.Text, e.Scale * thang,
                        string.IsNullOrWhiteSpace(e.Style) ? "Standard" : e.Style));
                }
                x += (double.IsFinite(e.Length) ? Math.Abs(e.Length) : 0) * thang;
            }
        }
        return ket;
    }

    static (Vec2 Diem, Vec2 Huong) TaiKhoangCach(List<Vec2> d, double[] tich, double s)
    {
        int lo = 0, hi = tich.Length - 1;
        // Binary search for the segment where tich[lo] <= s < tich[lo+1].
        while (hi - lo > 1) { int m = (lo + hi) / 2; if (tich[m] <= s) lo = m; else hi = m; }
        double dai = tich[lo + 1] - tich[lo];
        // A zero-length segment has no direction, so +X is used.
        Vec2 h = dai > 1e-12 ? (d[lo + 1] - d[lo]) * (1 / dai) : new Vec2(1, 0);
        double a = dai > 1e-12 ? Math.Clamp((s - tich[lo]) / dai, 0, 1) : 0;
        return (d[lo] + (d[lo + 1] - d[lo]) * a, h);
    }
}
