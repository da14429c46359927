using System.Runtime.InteropServices;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Spatial;
using GalbeLix.Aec.Model;

namespace GalbeLix.Aec.Entities;

/// <summary>Ống/dây cắt nhau trên mặt bằng: tuyến cao hơn (hoặc vẽ sau khi cao gần bằng nhau)
/// được vẽ một cung nhảy qua tuyến kia, tuyến kia giữ nét liền.</summary>
public static class NhayVuotTuyen
{
    /// <summary>Bán kính vòng nhảy (mm).</summary>
    public const double BanKinhMm = 150;
    /// <summary>Nửa chiều dài tối thiểu của chỗ nhảy mỗi bên điểm cắt (mm); đoạn không đủ
    /// chỗ thì không đặt chỗ nhảy trên đoạn đó.</summary>
    public const double NuaDayToiThieuMm = 75;
    /// <summary>Nửa chiều dài tối đa của chỗ nhảy (mm) khi góc cắt rất chéo.</summary>
    public const double NuaDayToiDaMm = 600;
    /// <summary>Gộp các chỗ nhảy liên tiếp trên cùng đoạn khi cách nhau không quá ngần này mm.</summary>
    public const double GopKhiCachMm = 75;

    /// <summary>Dưới ngưỡng này (độ dài đoạn hoặc sin góc cắt) thì coi là suy biến/song song.</summary>
    private const double SinSongSong = 1e-9;

    /// <param name="canh">Các vật của bản vẽ; chỉ ống và dây được xét. Trả <see cref="BanDoNhayVuot.Rong"/> khi cheDo không nhảy.</param>
    /// <param name="lop">Để bỏ các tuyến thuộc lớp đang ẩn; <c>null</c> thì KHÔNG lọc.</param>
    public static BanDoNhayVuot Tinh(
        IEnumerable<Entity> canh, CheDoNhayVuot cheDo,
        IEnumerable<Layer>? lop = null)
    {
        // Any mode other than the two hop modes yields the empty map, so callers can pass the
        // current mode without checking it first.
        if (canh is null || (cheDo != CheDoNhayVuot.OngDungLuon && cheDo != CheDoNhayVuot.DayDungCuon))
            return BanDoNhayVuot.Rong;

        Dictionary<Guid, Layer>? theoLop = null;
        if (lop is not null)
        {
            theoLop = new Dictionary<Guid, Layer>();
            // A repeated layer id keeps the last one seen; a run whose layer is not in this map is
            // still drawn and still hops.
            foreach (var l in lop) theoLop[l.Id] = l;
        }

        // Thu thập tuyến theo thứ tự vẽ; bỏ tuyến ít hơn hai điểm, trên lớp ẩn,
        // hoặc có tọa độ không hữu hạn.
        var tuyen = new List<HoTuyen>();
        int viTriVe = 0;
        foreach (var vat in canh)
        {
            // The draw position counts every entity, not just runs, so order ties break by
            // position in the drawing as a whole.
            viTriVe++;
            var path = vat switch
            {
                AecWireRun w => w.Path,
                AecPipeRun o => o.Path,
                _ => null
            };
            if (path is null || path.Count < 2) continue;
            if (theoLop is not null && theoLop.TryGetValue(vat.LayerId, out var l) && !l.IsVisible)
                continue;
            var keDuoc = true;
            foreach (var p in path)
                if (!double.IsFinite(p.X) || !double.IsFinite(p.Y)) { keDuoc = false; break; }
            if (!keDuoc) continue;

            tuyen.Add(new HoTuyen(vat, path, viTriVe, vat is AecWireRun));
        }

        // Fewer than two runs cannot cross, so the spatial index is never built.
        if (tuyen.Count < 2) return BanDoNhayVuot.Rong;

        // Reference equality keys the map by object identity, so two run entities that compare
        // equal still get separate indices.
        var viTri = new Dictionary<Entity, int>(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < tuyen.Count; i++) viTri[tuyen[i].Vat] = i;

        var chiSo = new SpatialIndex(cellSizeMm: 2000);
        chiSo.Rebuild(tuyen.Select(t => t.Vat));

        int soGiao = 0;
        long soCap = 0;

        for (int a = 0; a < tuyen.Count; a++)
        {
            var A = tuyen[a];
            var (boMin, boMax) = HopBao(A.Path, pad: 1);
            foreach (var ung in chiSo.Query(boMin, boMax))
            {
                // Only pairs with b greater than a are handled, so each crossing is counted and
                // placed once even though both runs find each other in the index.
                if (!viTri.TryGetValue(ung, out var b) || b <= a) continue;
                var B = tuyen[b];
                // Ở chế độ này chỉ xét cặp cùng loại (ống×ống, dây×dây).
                if (cheDo == CheDoNhayVuot.DayDungCuon && A.LaDay != B.LaDay) continue;
                SoCapTuyen(A, B, ref soGiao, ref soCap);
            }
        }

        var ketQua = new Dictionary<Guid, IReadOnlyList<ChoNhay>>();
        foreach (var t in tuyen)
        {
            if (t.Cho.Count == 0) continue;
            // Hai nguồn chia sẻ một vật ghi đè lẫn nhau: GỘP lại, không ghi đè.
            var ds = Gop(t.Cho);
            if (ketQua.TryGetValue(t.Vat.Id, out var cu))
            {
                ds = Gop(cu.Concat(ds).ToList());
            }
            ketQua[t.Vat.Id] = ds;
        }
        return new BanDoNhayVuot(ketQua, soGiao, soCap);
    }

    private sealed class HoTuyen
    {
        public HoTuyen(Entity vat, IReadOnlyList<Vec2> path, int thuTu, bool laDay)
        {
            Vat = vat; Path = path; ThuTu = thuTu; LaDay = laDay;
            Cho = new List<ChoNhay>();
        }
        public Entity Vat { get; }
        public IReadOnlyList<Vec2> Path { get; }
        public int ThuTu { get; }
        public bool LaDay { get; }
        // Hồ sơ cao chỉ dựng khi lần đầu cần so cao ở một điểm cắt.
        public bool DaDungHoSo;
        public MepClash.HoSoTuyen? HoSo;
        public readonly List<ChoNhay> Cho;
    }

    private static void SoCapTuyen(HoTuyen A, HoTuyen B, ref int soGiao, ref long soCap)
    {
        for (int ia = 0; ia + 1 < A.Path.Count; ia++)
        {
            var p1 = A.Path[ia];
            var p2 = A.Path[ia + 1];
            for (int ib = 0; ib + 1 < B.Path.Count; ib++)
            {
                var q1 = B.Path[ib];
                var q2 = B.Path[ib + 1];
                // Hộp bao hai đoạn không chạm nhau thì bỏ qua, không tính cặp.
                if (Math.Max(p1.X, p2.X) < Math.Min(q1.X, q2.X) || Math.Max(q1.X, q2.X) < Math.Min(p1.X, p2.X)
                    || Math.Max(p1.Y, p2.Y) < Math.Min(q1.Y, q2.Y) || Math.Max(q1.Y, q2.Y) < Math.Min(p1.Y, p2.Y))
                    continue;
                // The pair count includes segment pairs whose boxes touch but which turn out
                // parallel or not to cross; it measures work done, not crossings.
                soCap++;
                var d1 = p2 - p1;
                var d2 = q2 - q1;
                double l1 = d1.Length, l2 = d2.Length;
                if (l1 < SinSongSong || l2 < SinSongSong) continue;
                double num = Vec2.Cross(d1, d2);
                double sin = Math.Abs(num) / (l1 * l2);
                // A sine near zero means parallel or collinear segments, where the division by the
                // cross product below would blow up.
                if (sin < SinSongSong) continue;
                double cosGoc = Vec2.Dot(d1, d2) / (l1 * l2);
                var w = q1 - p1;
                double ta = Vec2.Cross(w, d2) / num;
                double tb = Vec2.Cross(w, d1) / num;
                // Strict bounds drop crossings exactly at a vertex, where one segment ends and the
                // next begins.
                if (ta <= 0 || ta >= 1 || tb <= 0 || tb >= 1) continue;
                var x = p1 + d1 * ta;
                // A crossing within BanKinhMm of either run's first or last point is treated as a
                // joint and gets no hop.
                if (GanDauTuyen(x, A.Path) || GanDauTuyen(x, B.Path)) continue;

                soGiao++;
                // Nửa chiều dài chỗ nhảy tăng theo độ chéo của góc cắt, chặn trong
                // [BanKinhMm, NuaDayToiDaMm].
                double a0 = Math.Abs(cosGoc);
                // Half length is radius times the absolute cotangent of the crossing angle. At 90
                // degrees the cotangent is 0, so the floor gives 150. At 30 degrees it is
                // 150×0.866/0.5≈260. Below about 14 degrees it caps at 600.
                double nua = Math.Clamp(BanKinhMm * a0 / sin, BanKinhMm, NuaDayToiDaMm);
                // Tuyến được chọn nhảy thử trước; đoạn của nó không đủ chỗ thì thử tuyến kia.
                bool uuTien = ChonTuyenNhay(A, ia, ta, B, ib, tb);
                var (ktTruoc, vtTruoc, kdTruoc, viTriTruoc) = uuTien
                    ? (A, ia, l1, ta) : (B, ib, l2, tb);
                var (ktKhac, vtKhac, kdKhac, viTriKhac) = uuTien
                    ? (B, ib, l2, tb) : (A, ia, l1, ta);
                // If neither segment has room, the crossing is still counted in soGiao but no hop
                // is drawn.
                if (!ThuDat(ktTruoc, vtTruoc, viTriTruoc * kdTruoc, kdTruoc, nua))
                    ThuDat(ktKhac, vtKhac, viTriKhac * kdKhac, kdKhac, nua);
            }
        }
    }

    /// <summary>Ghi một chỗ nhảy trên đoạn <paramref name="doan"/> quanh <paramref name="viTriMm"/>,
    /// mỗi bên tối đa <paramref name="nuaMongMuon"/> mm và không vượt đầu đoạn.
    /// Trả <c>false</c> khi chỗ còn lại mỗi bên dưới <see cref="NuaDayToiThieuMm"/>.</summary>
    private static bool ThuDat(
        HoTuyen t, int doan, double viTriMm, double daiDoan, double nuaMongMuon)
    {
        // The room on each side is the distance to the nearer segment end. A crossing 100 mm from
        // the start of a 1000 mm segment has 100 mm of room, so a wanted half of 150 is trimmed to
        // 100.
        var doAnToiDa = Math.Min(viTriMm, daiDoan - viTriMm);
        if (doAnToiDa < NuaDayToiThieuMm) return false;
        var nua = Math.Min(nuaMongMuon, doAnToiDa);
        t.Cho.Add(new ChoNhay(doan, viTriMm - nua, viTriMm + nua));
        return true;
    }

    /// <summary>Tuyến cao hơn ở điểm cắt (chênh quá 1 mm) nhảy; không so được cao hoặc
    /// cao gần bằng nhau thì tuyến vẽ sau nhảy.</summary>
    private static bool ChonTuyenNhay(
        HoTuyen a, int doanA, double tA, HoTuyen b, int doanB, double tB)
    {
        var vtA = TimTai(a, doanA, tA);
        // The heights are compared only when both runs give a finite height; otherwise the draw
        // order decides. A gap of 1 mm or less also falls back to draw order.
        if (vtA is { } ca && TimTai(b, doanB, tB) is { } cb && Math.Abs(ca - cb) > 1.0)
            return ca > cb;
        return a.ThuTu > b.ThuTu;
    }

    /// <summary>Cao giữa dải của tuyến ở đoạn <paramref name="doan"/>, tham số <paramref name="t"/>
    /// trên đoạn; <c>null</c> khi không dựng được hồ sơ cao hoặc kết quả không hữu hạn.</summary>
    private static double? TimTai(HoTuyen h, int doan, double t)
    {
        if (!h.DaDungHoSo)
        {
            // The flag is set before the build, so a profile that fails to build is not retried
            // for every later crossing.
            h.DaDungHoSo = true;
            (h.HoSo, _) = MepClash.LapHoSoTuyen(h.Vat, 0, false);
        }
        // A profile whose point count differs from the path cannot map a segment index onto it, so
        // height is treated as unknown.
        if (h.HoSo is not { } hs || hs.CongDon.Count != h.Path.Count) return null;
        var dai = hs.DaiTai(hs.ThamSo(doan, t));
        var trungD = (dai.BottomMm + dai.TopMm) / 2.0;
        return double.IsFinite(trungD) ? trungD : null;
    }

    /// <summary>Điểm cắt nằm gần ĐẦU hoặc ĐUÔI của một tuyến → đó là chỗ nối/bẻ góc, không
    /// có mép nào để nhảy.</summary>
    private static bool GanDauTuyen(Vec2 x, IReadOnlyList<Vec2> path)
        => Vec2.Distance(x, path[0]) <= BanKinhMm
        || Vec2.Distance(x, path[path.Count - 1]) <= BanKinhMm;

    /// <summary>Sắp theo đoạn rồi gộp chỗ trùm/liền nhau theo <see cref="GopKhiCachMm"/>.</summary>
    private static List<ChoNhay> Gop(List<ChoNhay> cho)
    {
        cho.Sort((p, q) => p.Doan != q.Doan ? p.Doan.CompareTo(q.Doan) : p.TuMm.CompareTo(q.TuMm));
        var ketQua = new List<ChoNhay>(cho.Count);
        foreach (var c in cho)
        {
            if (ketQua.Count > 0)
            {
                var truoc = ketQua[ketQua.Count - 1];
                // Hops overlapping or within GopKhiCachMm on the same segment merge into one, so
                // near crossings draw a single arc rather than several touching ones.
                if (truoc.Doan == c.Doan && c.TuMm <= truoc.DenMm + GopKhiCachMm)
                {
                    // Max keeps the end of a longer earlier hop that already covers the next one.
                    ketQua[ketQua.Count - 1] = truoc with { DenMm = Math.Max(truoc.DenMm, c.DenMm) };
                    continue;
                }
            }
            ketQua.Add(c);
        }
        return ketQua;
    }

    /// <summary>
    /// Bản vẽ một tuyến với các chỗ nhảy: phần liền là các đoạn thẳng, mỗi chỗ nhảy là
    /// một cung dựng bởi <see cref="CungNhay"/>.
    /// </summary>
    public static HinhTuyenNhay Hinh(IReadOnlyList<Vec2> path, IReadOnlyList<ChoNhay>? cho)
    {
        var doan = new List<(Vec2 Dau, Vec2 Cuoi)>();
        var cung = new List<(Vec2 Tam, double BanKinhMm, double GocDauRad, double GocQuetRad)>();
        if (path is null || path.Count < 2) return new HinhTuyenNhay(doan, cung);

        int chiSo = 0;
        for (int i = 0; i + 1 < path.Count; i++)
        {
            var p1 = path[i];
            var p2 = path[i + 1];
            double dai = Vec2.Distance(p1, p2);
            double daVe = 0;
            var hp = dai > SinSongSong ? (p2 - p1) * (1 / dai) : new Vec2(0, 0);

            // Bỏ qua các chỗ thuộc đoạn trước.
            while (chiSo < (cho?.Count ?? 0) && cho![chiSo].Doan < i)
            { chiSo++; }
            while (cho is not null && chiSo < cho.Count && cho[chiSo].Doan == i)
            {
                var c0 = cho[chiSo];
                chiSo++;
                // Clamping to daVe stops a hop from starting behind the end of the previous arc on
                // the same segment.
                var tu = Math.Clamp(c0.TuMm, daVe, dai);
                var den = Math.Clamp(c0.DenMm, tu, dai);
                if (den - tu < 1e-6) continue;
                var dC = p1 + hp * tu;
                var dD = p1 + hp * den;
                if (tu - daVe > 1e-6) doan.Add((p1 + hp * daVe, dC));
                cung.Add(CungNhay(p1, p2, dC, dD));
                daVe = den;
            }
            // A zero-length segment with no hops still adds its point pair, so every segment
            // yields at least one piece when nothing was drawn on it.
            if (dai - daVe > 1e-6 || daVe == 0)
                doan.Add((daVe == 0 ? p1 : p1 + hp * daVe, p2));
        }
        return new HinhTuyenNhay(doan, cung);
    }

    /// <summary>Cung nhảy giữa <paramref name="p1"/> và <paramref name="p2"/> trên đoạn
    /// <paramref name="a"/>→<paramref name="b"/>: đỉnh vồng ra một phía của tuyến một khoảng
    /// bằng <see cref="BanKinhMm"/> nhưng không quá nửa dây cung.</summary>
    public static (Vec2 Tam, double BanKinhMm, double GocDauRad, double GocQuetRad) CungNhay(
        Vec2 a, Vec2 b, Vec2 p1, Vec2 p2)
    {
        double gocDoc = NhanDocTuyen.GocDoc(a, b) * Math.PI / 180;
        var huongTrai = new Vec2(Math.Sin(gocDoc), -Math.Cos(gocDoc));
        double d = Vec2.Distance(p1, p2);
        var giua = (p1 + p2) * 0.5;
        // Độ vồng không quá bán kính và không quá nửa dây (cung không vượt nửa vòng tròn).
        double khoang = Math.Min(BanKinhMm, d / 2);
        double r = (d * d / 4 + khoang * khoang) / (2 * khoang);
        var dinh = giua + huongTrai * khoang;
        var tam = dinh - huongTrai * r;
        double gocDau = Math.Atan2(p1.Y - tam.Y, p1.X - tam.X);
        // The clamp guards asin against rounding that pushes the ratio just past 1 in the
        // semicircle case.
        double ui = Math.Asin(Math.Clamp(d / (2 * r), -1, 1));
        // The sweep sign follows the side of the peak, so the arc passes through the bulge rather
        // than the opposite side.
        int chieu = Vec2.Cross(p1 - tam, dinh - tam) >= 0 ? 1 : -1;
        return (tam, r, gocDau, chieu * 2 * ui);
    }
    private static (Vec2 Min, Vec2 Max) HopBao(IReadOnlyList<Vec2> pts, double pad)
    {
        // The caller must pass at least one point; every run in the list has at least two.
        double minX = pts[0].X, maxX = pts[0].X, minY = pts[0].Y, maxY = pts[0].Y;
        foreach (var p in pts)
        {
            minX = Math.Min(minX, p.X); maxX = Math.Max(maxX, p.X);
            minY = Math.Min(minY, p.Y); maxY = Math.Max(maxY, p.Y);
        }
        return (new Vec2(minX - pad, minY - pad), new Vec2(maxX + pad, maxY + pad));
    }
}
