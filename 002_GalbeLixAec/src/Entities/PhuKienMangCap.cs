using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

// PhuKienMangCap (phụ kiện suy ra từ nối giữa các đoạn máng) là record trong AecCableTray.cs, dạng mà BocKhoiLuong đọc.

/// <summary>
/// Đếm phụ kiện mang cáp: cút góc ở chỗ đổi hướng; tê khi đoạn nhánh gặp thân ở đoạn giữa.
/// </summary>
public static class PhuKienMangCapDem
{
    /// <summary>
    /// Bends sharper than one degree are treated as straight and produce no elbow.
    /// </summary>
    public const double GocCoToiThieuDo = 1.0;

    /// <summary>Đếm cho cả tuyến mang: cút trong tuyến, cút ở chỗ hai mang nối đầu-đầu, tê giữa các mang.</summary>
    public static List<PhuKienMangCap> Dem(IReadOnlyList<AecCableTray> mang)
    {
        var ra = new List<PhuKienMangCap>();
        foreach (var m in mang) CoTrongTuyen(m, ra);

        // Endpoints and bounding boxes are computed once per tray so the pairwise loop below does
        // not recompute them for every pair.
        var dau = new List<(Vec2 p, Vec2 u)>[mang.Count];
        var hop = new (Vec2, Vec2)?[mang.Count];
        for (int i = 0; i < mang.Count; i++)
        {
            dau[i] = DauMut(mang[i]).ToList();
            var pts = DinhSach(mang[i]);
            if (pts.Count == 0) continue;
            hop[i] = (new Vec2(pts.Min(p => p.X), pts.Min(p => p.Y)),
                      new Vec2(pts.Max(p => p.X), pts.Max(p => p.Y)));
        }
        for (int a = 0; a < mang.Count; a++)
        for (int b = 0; b < mang.Count; b++)
        {
            // A tray with no finite vertices has no box and can never act as the main tray.
            if (a == b || hop[b] is null) continue;
            var (bMin, bMax) = hop[b]!.Value;
            var nhanh = mang[a]; var chinh = mang[b];
            double noi = chinh.NuaRongMm + nhanh.NuaRongMm + 1.0;
            // Cheap rejection: skip the pair unless some end of the branch lies within the
            // combined half-widths plus 1 mm of the main tray's box.
            if (!dau[a].Any(x => x.p.X >= bMin.X - noi && x.p.X <= bMax.X + noi
                                && x.p.Y >= bMin.Y - noi && x.p.Y <= bMax.Y + noi)) continue;
            foreach (var (p, u) in dau[a])
            {
                var (gap, q, doDaiChinh) = GanNhatTrenTim(chinh, p);
                if (!double.IsFinite(gap)) continue;

                // If no end of the main tray is that close, the default tuple gives a zero-length
                // direction, so the test below reads it as no end-to-end joint.
                var (_, tcChinh) = dau[b].FirstOrDefault(x =>
                    Vec2.Distance(x.p, p) <= Math.Max(nhanh.NuaRongMm, chinh.NuaRongMm));
                bool noiDauDau = tcChinh.Length > 0.5;
                if (noiDauDau)
                {
                    // Every end-to-end pair is visited twice (a,b and b,a); the ordinal Id
                    // comparison keeps only one of them so the elbow is counted once.
                    if (string.CompareOrdinal(nhanh.Id.ToString(), chinh.Id.ToString()) < 0
                        && CungTang(nhanh, chinh, p))
                    {
                        // Both vectors point outward from their own tray, so a straight run gives
                        // 180 degrees between them and an elbow angle of 0.
                        double goc = 180 - GocGiua(u, tcChinh);
                        if (goc >= GocCoToiThieuDo)
                            ra.Add(new PhuKienMangCap(false, nhanh, null, p, goc));
                    }
                    continue;
                }

                // A tee needs the branch end to touch the main tray's centreline within its
                // half-width plus 1 mm.
                if (gap > chinh.NuaRongMm + 1.0) continue;
                // A foot within one half-width of either end of the main tray is a corner, not a
                // tee, so it is skipped.
                if (doDaiChinh <= chinh.NuaRongMm) continue;
                if (!CungTang(nhanh, chinh, p)) continue;
                ra.Add(new PhuKienMangCap(true, chinh, nhanh, q, 0));
            }
        }
        return ra;
    }

    /// <summary>Hai mang có nối được (nối hợp lệ trừ khi đổi cao độ) không.</summary>
    public static bool NoiNhau(AecCableTray a, AecCableTray b)
    {
        // A tee, or an elbow at an end of both trays, counts as joined; the distance loop below
        // also accepts end-to-end contact when Dem found no elbow because the trays run straight
        // on.
        foreach (var ph in Dem(new[] { a, b }))
            if (ph.LaTe || (LaDauMut(a, ph.Diem) && LaDauMut(b, ph.Diem))) return true;
        foreach (var (pa, _) in DauMut(a))
            foreach (var (pb, _) in DauMut(b))
                if (Vec2.Distance(pa, pb) <= Math.Max(a.NuaRongMm, b.NuaRongMm) && CungTang(a, b, pa))
                    return true;
        return false;
    }

    private static bool LaDauMut(AecCableTray m, Vec2 p)
        => DauMut(m).Any(x => Vec2.Distance(x.p, p) <= m.NuaRongMm + 1e-6);

    private static void CoTrongTuyen(AecCableTray m, List<PhuKienMangCap> ra)
    {
        var pts = DinhSach(m);
        // Only interior vertices can bend; the first and last points have a single neighbour.
        for (int i = 1; i + 1 < pts.Count; i++)
        {
            double goc = GocGiua(pts[i] - pts[i - 1], pts[i + 1] - pts[i]);
            if (goc < GocCoToiThieuDo) continue;
            ra.Add(new PhuKienMangCap(false, m, null, pts[i], goc));
        }
    }

    /// <summary>Các đầu mút: điểm và vector hướng "ra ngoài" đoạn tại đầu đó.</summary>
    private static IEnumerable<(Vec2 p, Vec2 u)> DauMut(AecCableTray m)
    {
        var d = DinhSach(m);
        if (d.Count < 2) yield break;
        // Each direction points away from the tray, from the second point toward the end point.
        yield return (d[0], (d[0] - d[1]).Normalized());
        yield return (d[^1], (d[^1] - d[^2]).Normalized());
    }

    private static List<Vec2> DinhSach(AecCableTray m)
    {
        var pts = new List<Vec2>(m.Path.Count);
        foreach (var p in m.Path)
            if (double.IsFinite(p.X) && double.IsFinite(p.Y)) pts.Add(p);
        // Non-finite points are dropped before duplicates are removed, so every count and length
        // below uses the cleaned path.
        return TuyenBeRong.LocDinhTrung(pts);
    }

    private static double GocGiua(Vec2 a, Vec2 b)
    {
        var a1 = a.Normalized(); var b1 = b.Normalized();
        // A zero-length vector normalizes to a short vector; the angle is reported as 0 instead of
        // an undefined value.
        if (a1.Length < 0.5 || b1.Length < 0.5) return 0;
        // The clamp keeps rounding errors from pushing the dot product just outside [-1, 1], where
        // Acos returns NaN.
        return Math.Acos(Math.Clamp(Vec2.Dot(a1, b1), -1, 1)) * 180 / Math.PI;
    }

    /// <summary>Khoảng cách tới tim mang, chân vuông góc, và khoảng cách dọc tim từ chân tới đầu mang gần hơn.</summary>
    private static (double gap, Vec2 foot, double dist) GanNhatTrenTim(AecCableTray m, Vec2 p)
    {
        var pts = DinhSach(m);
        // NaN tells the caller that there is no centreline, and the caller skips that end.
        if (pts.Count < 2) return (double.NaN, p, 0);
        double tong = 0;
        for (int i = 1; i < pts.Count; i++) tong += Vec2.Distance(pts[i - 1], pts[i]);
        double best = double.MaxValue; var bestF = p; double bestD = 0, acc = 0;
        for (int i = 1; i < pts.Count; i++)
        {
            var a = pts[i - 1];
            Vec2 ab = pts[i] - a;
            double len = ab.Length;
            double t = len > 1e-12 ? Math.Clamp(Vec2.Dot(p - a, ab) / (len * len), 0, 1) : 0;
            var f = a + ab * t;
            double d = Vec2.Distance(p, f);
            if (d < best) { best = d; bestF = f; bestD = acc + t * len; }
            acc += len;
        }
        // The distance is measured to the nearer end: a foot 200 mm along a 1000 mm tray gives
        // 200, and one 900 mm along gives 100.
        return (best, bestF, Math.Min(bestD, tong - bestD));
    }

    /// <summary>Hai mang cùng tầng cao tại điểm nối; thiếu cao độ khai báo thì coi là cùng tầng.</summary>
    private static bool CungTang(AecCableTray a, AecCableTray b, Vec2 diem)
    {
        // If either tray has no declared invert, the trays are treated as being at the same level.
        if (DayTai(a, diem) is not double za || DayTai(b, diem) is not double zb) return true;
        // The allowed level difference is the taller tray's height; negative heights count as
        // zero.
        double cao = Math.Max(Math.Max(0, a.HeightMm), Math.Max(0, b.HeightMm));
        return Math.Abs(za - zb) <= cao + 1e-6;
    }

    /// <summary>Cao độ đáy mang nội suy theo chiều dài tại điểm gần nhất trên tim.</summary>
    private static double? DayTai(AecCableTray m, Vec2 diem)
    {
        if (!m.InvertDeclared) return null;
        // When only the end invert is declared it is used for both ends, which gives a flat tray.
        double dauTuyen = m.DeclaredStartInvertMm ?? m.DeclaredEndInvertMm.Value;
        double cuoiTuyen = m.DeclaredEndInvertMm ?? dauTuyen;
        var pts = DinhSach(m);
        double tong = 0;
        for (int i = 1; i < pts.Count; i++) tong += Vec2.Distance(pts[i - 1], pts[i]);
        if (tong <= 1e-9) return dauTuyen;
        double best = double.MaxValue, viTri = 0, acc = 0;
        for (int i = 1; i < pts.Count; i++)
        {
            var a = pts[i - 1];
            Vec2 ab = pts[i] - a;
            double len = ab.Length;
            double t = len > 1e-12 ? Math.Clamp(Vec2.Dot(diem - a, ab) / (len * len), 0, 1) : 0;
            double d = Vec2.Distance(diem, a + ab * t);
            if (d < best) { best = d; viTri = acc + t * len; }
            acc += len;
        }
        // Linear in length: start 3000, end 2000, 250 mm along a 1000 mm path gives 2750.
        return dauTuyen + (cuoiTuyen - dauTuyen) * (viTri / tong);
    }
}
