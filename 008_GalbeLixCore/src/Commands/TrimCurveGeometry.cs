using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Cắt / kéo dài các đường cong theo mặt cắt:
///  - polyline: chỉ đoạn thẳng (không bulge); kéo dài đầu mút theo hướng cạnh cuối.
///  - ARC: giao mặt cắt với đường tròn của cung (kết quả vẫn là cung).
///  - CIRCLE → cung: bỏ phần nằm giữa hai giao điểm kẹp điểm chọn.
/// </summary>
public static class TrimCurveGeometry
{
    /// <summary>
    /// Shared tolerance for near-zero lengths, endpoint parameters and the minimum sweep a valid
    /// arc must have.
    /// </summary>
    private const double Eps = 1e-9;

    /// <summary>
    /// Cắt polyline thẳng: cắt các cạnh mà mặt cắt CẮT (không phải chạm) và giữ đoạn
    /// chứa điểm chọn. Nhiều giao điểm → phần nằm giữa hai giao điểm gần điểm chọn nhất
    /// bị bỏ. Polyline hở có thể thành hai mẩu; khép kín giữ một vòng và mở ra.
    /// </summary>
    public static bool TryTrimPolyline(
        CadPolyline pl, Vec2 pick,
        IReadOnlyList<CadLine> cutters, bool extendEdges,
        out List<CadPolyline> ketQua)
    {
        ketQua = new List<CadPolyline>();
        // Bulged segments are not handled here; returning false leaves the polyline untouched
        // rather than flattening its arcs.
        if (pl.HasArcs || pl.Vertices.Count < 2) return false;   // bài thẳng

        var v = pl.Vertices;
        // A closed polyline has one more segment than an open one: the closing edge from the last
        // vertex back to the first.
        int n = pl.IsClosed ? v.Count : v.Count - 1;             // số đoạn
        if (n < 1) return false;

        // Tham số (phần thập phân, 0..n) mọi giao điểm trên các cạnh thẳng.
        var thamSo = new List<double>();
        for (int i = 0; i < n; i++)
        {
            var a = v[i]; var b = v[(i + 1) % v.Count];
            double len2 = Vec2.Dot(b - a, b - a);
            if (len2 < Eps) continue;                            // vertex trùng nhau
            foreach (var c in cutters)
            {
                if (c.Id == pl.Id) continue;
                if (!TrimExtendGeometry.TryIntersectCuttingEdge(a, b, c.Start, c.End,
                        extendEdges, out var ip)) continue;
                // Projects the hit onto the segment, so t is 0 at a and 1 at b; the small slack
                // keeps hits exactly on a vertex.
                double t = Vec2.Dot(ip - a, b - a) / len2;
                if (t < -1e-9 || t > 1 + 1e-9) continue;
                // Path parameter: integer part is the segment index, fraction is the position
                // along it. A hit halfway along segment 2 gives 2.5.
                double p = i + Math.Clamp(t, 0, 1);              // tham số trên đường
                // đa tuyến hở: bỏ giao điểm trùng đầu mút
                if (!pl.IsClosed && (p <= Eps || p >= n - Eps)) continue;
                // A cutter through a shared vertex hits both adjacent segments at the same
                // parameter; keep it once.
                if (thamSo.Any(q => Math.Abs(q - p) < 1e-7)) continue;
                thamSo.Add(p);
            }
        }
        if (thamSo.Count == 0) return false;
        thamSo.Sort();

        double pBam = ThamSoGanNhat(v, n, pick);                // tham số điểm chọn trên path

        if (pl.IsClosed)
        {
            // A loop needs two cuts to remove a span; with one cut there is nothing to drop.
            if (thamSo.Count < 2) return false;                  // vòng chỉ một lát xuyên 2 cạnh
            // The removed span runs from the last cut at or before the pick to the next one; if
            // the pick is before the first cut or after the last, the span wraps across parameter
            // 0.
            int k = thamSo.FindLastIndex(g => g <= pBam);
            double keptStart, keptEnd;                           // bắt đầu/kết thúc phần BỎ
            if (k < 0 || k == thamSo.Count - 1)
            { keptStart = thamSo[^1]; keptEnd = thamSo[0] + n; }
            else { keptStart = thamSo[k]; keptEnd = thamSo[k + 1]; }

            // The kept part starts where the removed span ends and has length n minus the removed
            // length. With n = 4 and cuts at 1 and 3 around a pick at 2, it runs from 3 to 5,
            // wrapping through vertex 0.
            double start = keptEnd % n;
            double end = start + (n - (keptEnd - keptStart));
            // Walked with wrap-around so parameters past n map back onto the first segments.
            var keotDai = LayKhuc(v, n, start, end, khep: true);
            if (keotDai.Count >= 2)                              // phần còn lại thành đa tuyến hở
                ketQua.Add(TaoTu(pl, n, keotDai, false));
            return ketQua.Count > 0;
        }

        // Hở: các giao điểm chia nó thành mẩu dọc theo chỗ chọn.
        var moc = new List<double> { 0 };
        moc.AddRange(thamSo);
        moc.Add(n);
        int idx = 0;
        for (; idx < moc.Count - 1; idx++)
            if (pBam >= moc[idx] - 1e-12 && pBam <= moc[idx + 1] + 1e-12) break;
        double from = moc[idx], to = moc[idx + 1];
        // The pick lies between the two ends with no cut in between, so there is nothing to trim.
        if (from <= Eps && to >= n - Eps) return false;          // cả đa tuyến là một mẩu bị cắt

        if (from > Eps)
        {
            var dau = LayKhuc(v, n, 0, from, false);
            if (dau.Count >= 2)
                ketQua.Add(TaoTu(pl, n, dau, false));
        }
        if (to < n - Eps)
        {
            var cuoi = LayKhuc(v, n, to, n, false);
            if (cuoi.Count >= 2)
                ketQua.Add(TaoTu(pl, n, cuoi, false));
        }
        return ketQua.Count > 0;
    }

    /// <summary>
    /// Kéo dài endpoint của polyline hở: kéo dài tiếp tuyến của cạnh ở đó thẳng tới
    /// cạnh biên gần nhất trên tia.
    /// </summary>
    public static bool TryExtendPolyline(
        CadPolyline pl, Vec2 pick, IReadOnlyList<CadLine> boundaries, bool extendEdges,
        out int chiSo, out Vec2 diemMoi)
    {
        chiSo = -1; diemMoi = default;
        if (pl.IsClosed || pl.HasArcs || pl.Vertices.Count < 2) return false;

        var v = pl.Vertices;
        // Extends whichever end is nearer the pick; a tie goes to the last vertex.
        bool dau = Vec2.Distance(pick, v[0]) < Vec2.Distance(pick, v[^1]);
        var e  = dau ? v[0] : v[^1];
        var f1 = dau ? v[1] : v[^2];
        // Direction points outward from the end along its last segment, so the ray leaves the
        // polyline instead of running back over it.
        var huong = (e - f1).Normalized();
        if (huong.Length < Eps) return false;
        if (!GiaoGanNhatTheoTia(e, huong, boundaries, extendEdges, pl.Id, out var ip)) return false;

        chiSo = dau ? 0 : v.Count - 1;
        diemMoi = ip;
        return true;
    }

    /// <summary>
    /// Trim CIRCLE: bỏ cung nằm giữa hai giao điểm kẹp điểm chọn, phần còn lại thành một cung.
    /// Cần ít nhất hai giao điểm.
    /// </summary>
    public static bool TryTrimCircle(
        CadCircle c, Vec2 pick, IReadOnlyList<CadLine> cutters, bool extendEdges,
        out CadArc? cung)
    {
        cung = null;
        var gocGiao = GiaoVoiDuongTron(c.Center, c.Radius, cutters, extendEdges, c.Id);
        if (gocGiao.Count < 2) return false;
        gocGiao.Sort();

        double gBam = GocCua(c.Center, pick);
        int k = gocGiao.FindLastIndex(g => g <= gBam);
        double boDau, boCuoi;                                    // cung bị bỏ (chứa điểm chọn)
        // Same wrap rule as the closed polyline: with the pick outside the sorted range, the
        // removed arc crosses angle 0.
        if (k < 0 || k == gocGiao.Count - 1)
        { boDau = gocGiao[^1]; boCuoi = gocGiao[0] + 2 * Math.PI; }
        else { boDau = gocGiao[k]; boCuoi = gocGiao[k + 1]; }

        double gocDau = boCuoi % (2 * Math.PI);
        // The kept arc runs counter-clockwise from the end of the removed arc back to its start,
        // adding 2π when that start is numerically smaller.
        double gocCuoi = boDau + (boDau < gocDau ? 2 * Math.PI : 0);
        if (gocCuoi - gocDau < 1e-6) return false;

        cung = CungTuGoc(c.Center, c.Radius, gocDau, gocCuoi, c);
        return true;
    }

    /// <summary>
    /// Trim ARC: cắt cung tròn bằng mặt cắt, trả về phần không bị cắt của cung (1 hoặc
    /// 2 mẩu, vẫn bán kính giữ nguyên). Lát nằm giữa hai giao điểm gần điểm chọn nhất bị bỏ.
    /// </summary>
    public static bool TryTrimArc(
        CadArc arc, Vec2 pick, IReadOnlyList<CadLine> cutters, bool extendEdges,
        out List<CadArc> ketQua)
    {
        ketQua = new List<CadArc>();
        if (!ThamSoCung(arc, out var tam, out var r, out var a0, out var quet)) return false;

        var gocGiao = GiaoVoiDuongTron(tam, r, cutters, extendEdges, arc.Id);
        var thamSo = new List<double>();
        foreach (var g in gocGiao)
        {
            double t = ThamSoTrenCung(g, a0, quet);
            // Hits at an end of the arc or outside its sweep (t outside 0..1) do not split it.
            if (t <= 1e-7 || t >= 1 - 1e-7) continue;            // giao ở đầu mút/ngoài không phải "cắt"
            if (thamSo.Any(x => Math.Abs(x - t) < 1e-7)) continue;
            thamSo.Add(t);
        }
        if (thamSo.Count == 0) return false;
        thamSo.Sort();

        // A pick outside the sweep is clamped to the nearer end so a segment is still found.
        double tBam = ThamSoTrenCung(GocCua(tam, pick), a0, quet);
        if (tBam > 1) tBam = tBam - 1 < 2 * Math.PI / Math.Abs(quet) - tBam ? 1 : 0;
        double pBam = Math.Clamp(tBam, 0, 1);
        var moc = new List<double> { 0 }; moc.AddRange(thamSo); moc.Add(1);
        int idx = 0;
        for (; idx < moc.Count - 1; idx++)
            if (pBam >= moc[idx] - 1e-12 && pBam <= moc[idx + 1] + 1e-12) break;
        double from = moc[idx], to = moc[idx + 1];

        if (from > 1e-7)
            ketQua.Add(CungTuGoc(tam, r, a0, a0 + quet * from, arc));
        if (to < 1 - 1e-7)
            ketQua.Add(CungTuGoc(tam, r, a0 + quet * to, a0 + quet, arc));
        return ketQua.Count > 0;
    }

    /// <summary>
    /// Kéo dài ARC ở đầu mút gần điểm chọn theo chiều quét của nó cho tới đường
    /// biên gần nhất (vẫn là cung, giữ chiều quét và bán kính).
    /// </summary>
    public static bool TryExtendArc(
        CadArc arc, Vec2 pick, IReadOnlyList<CadLine> boundaries, bool extendEdges,
        out CadArc? moi)
    {
        moi = null;
        if (!ThamSoCung(arc, out var tam, out var r, out var a0, out var quet)) return false;
        bool dau = Vec2.Distance(pick, arc.Start) < Vec2.Distance(pick, arc.End);
        var gocGiao = GiaoVoiDuongTron(tam, r, boundaries, extendEdges, arc.Id);
        if (gocGiao.Count == 0) return false;

        int sign = Math.Sign(quet);
        double gocDut = dau ? a0 : a0 + quet;
        double nhoNhat = double.MaxValue;
        foreach (var g in gocGiao)
        {
            // Angular distance from the cut end outward in sweep direction, always in 0..2π. Going
            // backwards from the start reverses the sign.
            double extend = dau ? ChuanHoa((gocDut - g) * sign) : ChuanHoa((g - gocDut) * sign);
            // An extension that would reach around into the existing arc, making the sweep a full
            // turn or more, is rejected.
            if (extend < 1e-7 || extend >= 2 * Math.PI - Math.Abs(quet) - 1e-7) continue;
            if (extend < nhoNhat) nhoNhat = extend;
        }
        if (nhoNhat == double.MaxValue) return false;

        moi = dau
            ? CungTuGoc(tam, r, a0 - sign * nhoNhat, a0 + quet, arc)
            : CungTuGoc(tam, r, a0, a0 + quet + sign * nhoNhat, arc);
        return true;
    }

    // ---------- polyline ----------

    private static double ThamSoGanNhat(IReadOnlyList<Vec2> v, int n, Vec2 pick)
    {
        double baTai = 0, best = double.MaxValue;
        for (int i = 0; i < n; i++)
        {
            var a = v[i]; var ab = v[(i + 1) % v.Count] - a;
            double len2 = Vec2.Dot(ab, ab);
            // A zero-length segment is measured from its start vertex.
            double t = len2 < Eps ? 0 : Math.Clamp(Vec2.Dot(pick - a, ab) / len2, 0, 1);
            double d = Vec2.Distance(pick, a + ab * t);
            if (d < best) { best = d; baTai = i + t; }
        }
        return baTai;
    }

    private static Vec2 DiemTai(IReadOnlyList<Vec2> v, int n, double p, bool khep)
    {
        double pp = p;
        if (khep)
            while (pp >= n && n > 0) pp -= n;
        else if (pp >= n - 1e-12) return v[^1];
        // The tiny offset keeps a value like 2.9999999999 from landing on the wrong segment
        // through rounding.
        int i = (int)Math.Floor(pp + 1e-12);
        if (i >= n) i = n - 1;
        double f = pp - i;
        var a = v[i]; var b = v[(i + 1) % v.Count];
        return a + (b - a) * f;
    }

    private static List<(Vec2 p, double tham)> LayKhuc(
        IReadOnlyList<Vec2> v, int n, double tu, double den, bool khep)
    {
        var ds = new List<(Vec2, double)> { (DiemTai(v, n, tu, khep), tu) };
        // Adds every whole vertex strictly inside (tu, den); closed paths wrap vertex indices
        // modulo the vertex count.
        for (int k = (int)Math.Floor(tu + Eps) + 1; k <= (int)Math.Floor(den - Eps); k++)
        {
            int idx = khep ? k % v.Count : Math.Min(k, v.Count - 1);
            Them(ds, v[idx], k);
        }
        Them(ds, DiemTai(v, n, den, khep), den);
        return ds;
    }

    private static void Them(List<(Vec2, double)> ds, Vec2 p, double t)
    {
        // Drops a point equal to the previous one, such as a cut landing exactly on a vertex.
        if (ds.Count > 0 && Vec2.Distance(ds[^1].Item1, p) < 1e-7) return;
        ds.Add((p, t));
    }

    private static CadPolyline TaoTu(CadPolyline mau, int n, List<(Vec2 p, double tham)> khuc, bool khep)
    {
        var pl = (CadPolyline)mau.CloneEntity();
        pl.Vertices = khuc.Select(x => x.p).ToList();
        pl.Bulges = new List<double>();
        pl.IsClosed = khep;

        // bề rộng mỗi đoạn lấy theo phần cạnh gốc tương ứng.
        var rong = new List<(double, double)>(khuc.Count);
        for (int i = 0; i + 1 < khuc.Count; i++)
        {
            double ta = khuc[i].tham, tb = khuc[i + 1].tham;
            double sa = Math.Floor(ta + Eps);
            // Maps a parameter past n back to its segment on a closed path, so widths come from
            // the right original segment.
            int canh = n > 0 ? (int)(((long)sa % n + n) % n) : 0;
            // Widths are sampled at the piece's positions within the source segment, with the end
            // capped at that segment's end.
            rong.Add((mau.WidthAtParam(canh, ta - sa), mau.WidthAtParam(canh, Math.Min(tb - sa, 1))));
        }
        pl.ApplyWidths(rong);
        return pl;
    }

    // ---------- chung ----------

    /// <summary>
    /// Giao với đường biên gần gốc nhất trên TIA (nửa đường thẳng) phát từ
    /// <paramref name="goc"/> theo <paramref name="huong"/>.
    /// </summary>
    internal static bool GiaoGanNhatTheoTia(
        Vec2 goc, Vec2 huong, IReadOnlyList<CadLine> bien, bool extendEdges, Guid boQua, out Vec2 ip)
    {
        ip = default;
        // The ray is stood in for by a segment 1e6 units long, so boundaries farther away are not
        // found.
        var xa = goc + huong * 1e6;
        double best = double.MaxValue;
        foreach (var c in bien)
        {
            if (c.Id == boQua) continue;
            if (!TrimExtendGeometry.TryIntersectCuttingEdge(goc, xa, c.Start, c.End, extendEdges, out var p)) continue;
            double d = Vec2.Distance(goc, p);
            // Hits at the origin itself are skipped so an end already on a boundary extends to the
            // next one.
            if (d < 1e-7 || d >= best) continue;
            best = d; ip = p;
        }
        return best < double.MaxValue;
    }

    private static double GocCua(Vec2 tam, Vec2 p) =>
        ChuanHoa(Math.Atan2(p.Y - tam.Y, p.X - tam.X));

    private static double ChuanHoa(double g)
    {
        g %= 2 * Math.PI;
        return g < 0 ? g + 2 * Math.PI : g;
    }

    /// <summary>
    /// Các góc (0..2π) nơi các cạnh mặt cắt giao đường tròn tâm <paramref name="tam"/>
    /// bán kính <paramref name="r"/>. <paramref name="boQua"/> loại chính thực thể đó khỏi mặt cắt.
    /// </summary>
    private static List<double> GiaoVoiDuongTron(
        Vec2 tam, double r, IReadOnlyList<CadLine> cutters, bool extendEdges, Guid? boQua)
    {
        var ketQua = new List<double>();
        foreach (var c in cutters)
        {
            // The entity being trimmed never cuts itself.
            if (boQua is { } id && c.Id == id) continue;
            var d = c.End - c.Start;
            double a = Vec2.Dot(d, d);
            if (a < Eps) continue;
            var f = c.Start - tam;
            double b = 2 * Vec2.Dot(f, d);
            double cc = Vec2.Dot(f, f) - r * r;
            double delta = b * b - 4 * a * cc;
            if (delta < 0) continue;
            double sq = Math.Sqrt(delta);
            // The two roots of |Start + t·d - tam|² = r², where t in 0..1 lies within the cutter
            // segment.
            foreach (double t in new[] { (-b - sq) / (2 * a), (-b + sq) / (2 * a) })
            {
                if (!extendEdges && (t < -1e-9 || t > 1 + 1e-9)) continue;
                var p = c.Start + d * t;
                double g = GocCua(tam, p);
                // Angles within 1e-7 on either side of the 0/2π seam count as the same point, so a
                // tangent hit is kept once.
                bool trung = ketQua.Any(x => Math.Abs(ChuanHoa(x - g)) < 1e-7
                                          || Math.Abs(ChuanHoa(g - x)) < 1e-7);
                if (!trung) ketQua.Add(g);
            }
        }
        return ketQua;
    }

    /// <summary>Bán kính + góc đầu + góc quét (± theo chiều) của cung.</summary>
    private static bool ThamSoCung(CadArc arc, out Vec2 tam, out double r, out double a0, out double quet)
    {
        a0 = quet = 0;
        if (!arc.TryGetCircle(out tam, out r)) return false;
        a0 = GocCua(tam, arc.Start);
        double gMid = GocCua(tam, arc.Mid);
        double toEnd = ChuanHoa(GocCua(tam, arc.End) - a0);
        double toMid = ChuanHoa(gMid - a0);
        // If the middle point comes before the end going counter-clockwise, the sweep is positive;
        // otherwise it is the clockwise complement, which is negative.
        quet = toMid <= toEnd ? toEnd : toEnd - 2 * Math.PI;
        return Math.Abs(quet) > Eps;
    }

    private static double ThamSoTrenCung(double goc, double a0, double quet)
    {
        double theo = quet >= 0 ? ChuanHoa(goc - a0) : ChuanHoa(a0 - goc);
        // Fraction along the sweep in its own direction: 0 at the start, 1 at the end, above 1
        // beyond the end.
        return theo / Math.Abs(quet);
    }

    private static CadArc CungTuGoc(Vec2 tam, double r, double gocDau, double gocCuoi, Entity mau)
    {
        // Mid is placed at the angle halfway between the two ends, which stays on the arc because
        // gocCuoi already carries the sweep sign.
        Vec2 P(double g) => new(tam.X + r * Math.Cos(g), tam.Y + r * Math.Sin(g));
        return new CadArc
        {
            LayerId = mau.LayerId, LevelId = mau.LevelId, ColorIndex = mau.ColorIndex,
            LinetypeName = mau.LinetypeName, LinetypeScale = mau.LinetypeScale,
            LineweightMm = mau.LineweightMm, Transparency = mau.Transparency,
            TransparencyMode = mau.TransparencyMode,
            Start = P(gocDau), Mid = P((gocDau + gocCuoi) / 2), End = P(gocCuoi),
        };
    }
}
