using GalbeLix.Aec.Model;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Commands;

/// <summary>Dựng sơ đồ nguyên lý một sợi từ các tủ điện đã khai báo.</summary>
public static class SoDoMotSoi
{
    /// <summary>"PANELDIAGRAM"</summary>
    public const string KhoaDanhDau = "PANELDIAGRAM";

    public const double CaoChuMm = 250;
    public const double CaoHangMm = 600;
    public const double DanMm = 500;
    public const double DaiAptomatMm = 1000;
    public const double DoanNhanhMm = 2000;
    /// <summary>Bề dày nét thanh cái.</summary>
    public const double BeDayThanhCaiMm = 75;

    private const double LeMm = 250;

    /// <summary>Khoảng cách giữa hai khung sơ đồ liên tiếp.</summary>
    private const double CachKhungMm = 1200;

    public const string TieuDe = "SƠ ĐỒ NGUYÊN LÝ MỘT SỢI";

    /// <summary>Chữ cho hàng trong tủ chưa có lộ nào.</summary>
    public const string ChuTuChuaCoLo = "(tủ chưa có lộ nào)";

    public const string ChuVongLap = "vòng lặp";
    public const string ChuDaVe = "đã vẽ";
    public const string Gach = "—";

    /// <summary>Giải tên tủ; bị lặp thì cái sau thua.</summary>
    private static Dictionary<string, PanelBoard> TheoTen(
        IReadOnlyList<PanelBoard> tatCa)
    {
        var theoTen = new Dictionary<string, PanelBoard>(StringComparer.Ordinal);
        // TryAdd keeps the first board with a given name, so a later duplicate is never looked up
        // by name.
        foreach (var b in tatCa) theoTen.TryAdd(b.Ten, b);
        return theoTen;
    }

    /// <summary>
    /// Những tủ mà việc vẽ sơ đồ phải bắt đầu từ đó: <b>gốc</b> là tủ nhận nguồn từ bên
    /// ngoài — tức không có lộ nào trỏ tới nó. Thứ tự theo danh sách.
    /// </summary>
    public static IReadOnlyList<string> TuGoc(IReadOnlyList<PanelBoard> tatCa)
    {
        var theoTen = TheoTen(tatCa);
        var biTro = new HashSet<string>(StringComparer.Ordinal);
        foreach (var b in tatCa)
            foreach (var lo in b.Lo)
                if (lo.TuCon is { } con
                    && !string.Equals(con, b.Ten, StringComparison.Ordinal))
                    biTro.Add(con);   // tự trỏ mình không tính

        var goc = new List<string>();
        var voiGoc = new HashSet<string>(StringComparer.Ordinal);
        void Loang(string ten)
        {
            var ngan = new Stack<string>();
            ngan.Push(ten);
            while (ngan.Count > 0)
            {
                var h = ngan.Pop();
                // Checking the visited set first stops the walk from looping on cycles. A name
                // with no declared board still counts as reached, but it has no circuits to
                // follow.
                if (!voiGoc.Add(h) || !theoTen.TryGetValue(h, out var b)) continue;
                foreach (var lo in b.Lo)
                    if (lo.TuCon is { } con) ngan.Push(con);
            }
        }

        foreach (var b in tatCa)
            if (!biTro.Contains(b.Ten))
            {
                goc.Add(b.Ten);
                Loang(b.Ten);
            }

        // Tủ chưa tới được từ gốc nào (nằm trong vòng): lấy tủ đầu tiên theo danh sách làm gốc.
        foreach (var b in tatCa)
            if (!voiGoc.Contains(b.Ten))
            {
                goc.Add(b.Ten);
                Loang(b.Ten);
            }

        return goc;
    }

    private static string So(double? v) => PanelScheduleTable.So(v);

    /// <summary>Đưa chữ về một dòng trước khi đặt vào ô: CR/LF/tab thành khoảng trắng.</summary>
    private static string MotDong(string? s)
        => string.IsNullOrEmpty(s) ? "" : s.Replace("\r\n", " ").Replace('\r', ' ')
                             .Replace('\n', ' ').Replace('\t', ' ').Trim();

    private static string ChuAptomat(double? a)
        => a is { } v && v > 0 ? $"{So(v)} A" : Gach;

    private static string ChuPha(PanelPhase p) => p == PanelPhase.BaPha ? "3 pha" : "1 pha";

    public static string ChuDay(PanelCircuit lo)
    {
        var ruot = lo.SoRuot.Count > 0 ? string.Join("/", lo.SoRuot) : Gach;
        return lo.TietDienMm2 is { } t && t > 0 ? $"{ruot}×{So(t)} mm²" : $"{ruot}×—";
    }

    private static string TenTu(string? ten)
        => string.IsNullOrWhiteSpace(ten) ? "Tủ" : MotDong(ten);

    /// <summary>Tiêu đề một tủ: tên, cấp từ đâu, các hằng số tính tải.</summary>
    private static string DongTieuDeTu(PanelBoard tu, string? capTu, string? capLo)
    {
        var d = $"TỦ {TenTu(tu.Ten)}";
        if (capTu is { } t) d += $" — cấp từ tủ {TenTu(t)} / lộ {MotDong(capLo)}";
        if (tu.Lo.Count == 0) return d + " — chưa có lộ nào";
        bool coTai = tu.Lo.Any(l => !l.ChuaCoDiemTai);
        return d + $" — {ChuPha(tu.SoPha)} {So(tu.DienApV)} V, k đt {So(tu.HeSoDongThoi)}, " +
               $"P tt {(coTai ? So(tu.CongSuatTinhToanW) : Gach)} W";
    }

    private static CadLine Net(Vec2 a, Vec2 b) => new() { Start = a, End = b };
    private static CadText Chu(Vec2 p, string s, double cao = CaoChuMm)
        => new() { Position = p, Content = s, Height = cao, Justify = TextJustify.Left,
                   VerticalJustify = TextVerticalJustify.Middle };

    /// <summary>Ký hiệu aptomat một cực: cuống, tiếp điểm chéo, dấu ngắt và đầu ra.</summary>
    public static List<Entity> HinhAptomat(Vec2 dau)
    {
        double d = DaiAptomatMm;
        double y = dau.Y;
        // With d = 1000: the stalk runs from 0 to 300, the contact rises to (750, +180), the cross
        // is centred at 800 with half-size 120, and the output runs from 800 to 1000.
        double xChan0 = dau.X + 0.30 * d;   // cuống
        double xChan = dau.X + 0.80 * d;    // tâm dấu ngắt
        double n = 0.12 * d;                // nửa cạnh dấu ngắt

        return new List<Entity>
        {
            Net(dau, new Vec2(xChan0, y)),             // cuống (ngang)
            Net(new Vec2(xChan0, y), new Vec2(dau.X + 0.75 * d, y + 180)), // tiếp điểm chéo
            Net(new Vec2(xChan - n, y - n), new Vec2(xChan + n, y + n)),
            Net(new Vec2(xChan - n, y + n), new Vec2(xChan + n, y - n)),
            Net(new Vec2(xChan, y), new Vec2(dau.X + d, y)),           // đầu ra ngang
        };
    }

    // Mũi tên nguồn vào: hai tia gặp nhau ở mũi.
    private static IEnumerable<Entity> MuiTenNguon(Vec2 mui)
    {
        const double t = 125;
        yield return Net(new Vec2(mui.X - t, mui.Y + t), mui);   // tia thứ nhất
        yield return Net(new Vec2(mui.X - t, mui.Y - t), mui);   // tia thứ hai
    }

    /// <summary>
    /// Dựng sơ đồ từ <paramref name="goc"/> (<c>null</c> = tự suy ra gốc); mỗi gốc một khung,
    /// khung sau đặt dưới khung trước, bám góc trên trái tại <paramref name="diem"/>.
    /// </summary>
    public static KetQuaSoDo Dung(IReadOnlyList<PanelBoard> tatCa, IReadOnlyList<string>? goc,
        Vec2 diem, Guid lopId, Guid tangId)
    {
        var ph = new Phien(TheoTen(tatCa));
        var ra = new List<Entity>();
        double y = diem.Y;
        foreach (var ten in goc ?? TuGoc(tatCa))
        {
            // A root already drawn as a sub-board under an earlier frame gets no frame of its own.
            if (ph.DaVe.Contains(ten)) continue;
            var khung = DungKhung(ph, ph.Tu(ten), new Vec2(diem.X, y));
            foreach (var e in khung)
            {
                e.LayerId = lopId;
                e.LevelId = tangId;
                // The tag value is the frame's root name. TimSoDoCu filters on it, so an old
                // diagram of a single root can be found and replaced.
                e.Properties[KhoaDanhDau] = ten;
            }
            ra.AddRange(khung);
            // DungKhung always ends with the four border lines, so Min never runs on an empty set.
            // The next frame starts CachKhungMm below the lowest line of this one.
            y = khung.OfType<CadLine>().Min(l => Math.Min(l.Start.Y, l.End.Y)) - CachKhungMm;
        }
        return new KetQuaSoDo(ra, ph.SoTu, ph.SoLo, ph.VongLap, ph.Aptomat);
    }

    private static List<Entity> DungKhung(Phien ph, PanelBoard tu, Vec2 goc)
    {
        var ra = new List<Entity>();
        // The title sits 550 below the frame top, and the board starts one row lower, 250 in from
        // the left border.
        double y = goc.Y - 250;
        ra.Add(Chu(new Vec2(goc.X + 250, y - 300), TieuDe, 300));
        y -= CaoHangMm;
        VeTu(ph, tu, goc.X + 250, ref y, null, null, null, new List<string> { tu.Ten }, ra);

        double xPhai = goc.X;
        foreach (var e in ra)
            if (e.TryGetBounds(out _, out var max) && double.IsFinite(max.X))
                xPhai = Math.Max(xPhai, max.X);
        // The right border sits 250 past the widest entity. Bounds that are not finite are ignored
        // so they cannot push the border out.
        xPhai += 250;
        double yDay = y - 250;

        ra.Add(Net(goc, new Vec2(xPhai, goc.Y)));
        ra.Add(Net(new Vec2(xPhai, goc.Y), new Vec2(xPhai, yDay)));
        ra.Add(Net(new Vec2(xPhai, yDay), new Vec2(goc.X, yDay)));
        ra.Add(Net(new Vec2(goc.X, yDay), goc));
        return ra;
    }

    private static void VeTu(Phien ph, PanelBoard tu, double x0, ref double y, string? capTu,
        PanelCircuit? loCap, string? dayVao, List<string> duong, List<Entity> ra)
    {
        // Marking happens on entry, so a root or child drawn here is skipped wherever it appears
        // again.
        ph.DaVe.Add(tu.Ten);
        ph.SoTu++;
        double xThanhCai = x0 + DoanNhanhMm;
        double xNhanh = xThanhCai + DoanNhanhMm;
        double xCot = xNhanh + 250;
        bool coTai = tu.Lo.Any(l => !l.ChuaCoDiemTai);

        string[] hangTong =
        [
            "TỔNG",
            ChuAptomat(tu.AptomatTongA),
            tu.Lo.Count == 0 ? Gach : ChuPha(tu.SoPha),
            dayVao ?? Gach,
            capTu is null ? "Nguồn vào" : $"Từ tủ {TenTu(capTu)} / {MotDong(loCap?.SoHieu)}",
            coTai ? So(tu.CongSuatDatW) : Gach,
            coTai ? So(tu.DongTinhToanA) : Gach,
        ];
        // All circuit rows are built before anything is drawn. HangLo claims each child in DaVe,
        // so when two circuits of one board feed the same child, the child is drawn only under the
        // first. The second row says it is drawn on another branch.
        var hangLo = tu.Lo.Select(lo => HangLo(ph, lo, duong)).ToList();
        string[] hangRong = ["", "", "", "", ChuTuChuaCoLo, "", ""];
        // Column widths cover every row this board will show, including the header and the
        // empty-board row, so all rows share one grid.
        var tatCaHang = hangLo.Select(h => h.Chu).Append(hangTong).Append(TieuDeCot).ToList();
        if (tu.Lo.Count == 0) tatCaHang.Add(hangRong);
        double[] cot = BeRongCot(tatCaHang);

        ra.Add(Chu(new Vec2(x0 + 250, y - 300), DongTieuDeTu(tu, capTu, loCap?.SoHieu)));
        y -= CaoHangMm;
        DatHang(ra, TieuDeCot, xCot, cot, y - 300);
        y -= CaoHangMm;

        double yVao = y - 300;
        if (capTu is null) ra.AddRange(MuiTenNguon(new Vec2(x0 + 250, yVao)));
        var dauTong = new Vec2(x0 + DanMm, yVao);
        ra.Add(Net(new Vec2(x0, yVao), dauTong));
        ra.AddRange(HinhAptomat(dauTong));
        ra.Add(Net(new Vec2(dauTong.X + DaiAptomatMm, yVao), new Vec2(xThanhCai, yVao)));
        ph.Aptomat.Add(new ViTriAptomat(tu.Ten, null, dauTong));
        DatHang(ra, hangTong, xCot, cot, yVao);
        y -= CaoHangMm;
        // With no circuits, the busbar still runs one row below the incomer.
        double yCuoi = yVao - CaoHangMm;

        if (tu.Lo.Count == 0)
        {
            DatHang(ra, hangRong, xCot, cot, y - 300);
            y -= CaoHangMm;
        }

        for (int i = 0; i < tu.Lo.Count; i++)
        {
            var lo = tu.Lo[i];
            double yLo = y - 300;
            var dau = new Vec2(xThanhCai + DanMm, yLo);
            ra.Add(Net(new Vec2(xThanhCai, yLo), dau));
            ra.AddRange(HinhAptomat(dau));
            ra.Add(Net(new Vec2(dau.X + DaiAptomatMm, yLo), new Vec2(xNhanh, yLo)));
            ph.Aptomat.Add(new ViTriAptomat(tu.Ten, lo.SoHieu, dau));
            ph.SoLo++;
            DatHang(ra, hangLo[i].Chu, xCot, cot, yLo);
            yCuoi = yLo;
            y -= CaoHangMm;

            if (hangLo[i].Con is { } con)
            {
                // The feeder drops 1500 below the next row before the child board is drawn. The
                // child starts at the branch x, so each level moves right by 2 × DoanNhanhMm.
                double yXuong = y - 1500;
                ra.Add(Net(new Vec2(xNhanh, yLo), new Vec2(xNhanh, yXuong)));
                duong.Add(con.Ten);
                VeTu(ph, con, xNhanh, ref y, tu.Ten, lo, ChuDay(lo), duong, ra);
                // Popping after the recursion keeps duong equal to the chain from the root to the
                // current board. The cycle check relies on this.
                duong.RemoveAt(duong.Count - 1);
                // Extra gap before the next sibling circuit of the parent.
                y -= 300;
            }
        }

        ra.Add(new CadPolyline
        {
            Vertices = new List<Vec2>
            {
                new Vec2(xThanhCai, yVao + 150),
                new Vec2(xThanhCai, yCuoi - 150),
            },
            Width = BeDayThanhCaiMm,
        });
    }

    /// <summary>Chữ của một lộ và tủ con cần vẽ tiếp dưới lộ đó (nếu có).</summary>
    private static (string[] Chu, PanelBoard? Con) HangLo(Phien ph, PanelCircuit lo,
        List<string> duong)
    {
        string phuTai = MotDong(lo.TenPhuTai);
        PanelBoard? tuCon = null;
        if (lo.TuCon is { } con)
        {
            var d = $"→ tủ {TenTu(con)}";
            // This must come before the DaVe check, because every board on the current path is
            // also in DaVe. Example: with path [A, B] and a circuit of B pointing to A, the loop
            // is recorded as "A → B → A".
            if (duong.Contains(con, StringComparer.Ordinal))
            {
                var vong = duong.Skip(duong.FindIndex(t => string.Equals(t, con, StringComparison.Ordinal)))
                                .Append(con);
                ph.VongLap.Add(string.Join(" → ", vong.Select(TenTu)));
                d += " (vòng lặp: tủ này đang vẽ ở trên)";
            }
            else if (ph.DaVe.Contains(con))
            {
                d += " (đã vẽ ở nhánh khác)";
            }
            else
            {
                // The child is claimed here, before it is drawn, so later rows of the same board
                // see it as already drawn.
                ph.DaVe.Add(con);
                tuCon = ph.Tu(con);
            }
            phuTai = phuTai.Length > 0 ? $"{d}; {phuTai}" : d;
        }

        string[] chu =
        [
            lo.SoHieu.Length > 0 ? MotDong(lo.SoHieu) : Gach,
            ChuAptomat(lo.AptomatA),
            ChuPha(lo.SoPha),
            ChuDay(lo),
            phuTai.Length > 0 ? phuTai : Gach,
            lo.ChuaCoDiemTai ? Gach : So(lo.CongSuatDatW),
            lo.ChuaCoDiemTai ? Gach : So(lo.DongTinhToanA),
        ];
        return (chu, tuCon);
    }

    private static double[] BeRongCot(IEnumerable<string[]> hang)
    {
        var cot = new double[TieuDeCot.Length];
        foreach (var h in hang)
            for (int i = 0; i < cot.Length && i < h.Length; i++)
                cot[i] = Math.Max(cot[i], TextMetrics.DoBeRong(h[i], "", CaoChuMm));
        // Each column gets 250 of padding past its widest text.
        for (int i = 0; i < cot.Length; i++) cot[i] += 250;
        return cot;
    }

    private static void DatHang(List<Entity> ra, IReadOnlyList<string> chu, double xCot,
        double[] cot, double yGiua)
    {
        double x = xCot;
        for (int i = 0; i < cot.Length; i++)
        {
            // Empty cells place no text but still advance x, which keeps the columns aligned.
            if (i < chu.Count && chu[i].Length > 0)
                ra.Add(Chu(new Vec2(x, yGiua), chu[i]));
            x += cot[i];
        }
    }

    /// <summary>
    /// Mọi đối tượng mang khoá <see cref="KhoaDanhDau"/>; <paramref name="tenGoc"/> khác
    /// <c>null</c> thì chỉ lấy sơ đồ của đúng tủ gốc đó.
    /// </summary>
    public static List<Entity> TimSoDoCu(ProjectDocument doc, string? tenGoc)
        => doc.ModelEntities.Where(e =>
               e.Properties.TryGetValue(KhoaDanhDau, out var g0)
               && (tenGoc is null || string.Equals(g0, tenGoc, StringComparison.Ordinal)))
           .ToList();

    /// <summary>Góc của sơ đồ cũ, để sơ đồ mới đặt lại đúng chỗ.</summary>
    public static Vec2? GocSoDoCu(IEnumerable<Entity> cu) => ChuGiaiCoDien.GocBangCu(cu);

    public static readonly string[] TieuDeCot = ["SỐ HIỆU", "APTOMAT", "PHA", "DÂY DẪN",
                                                 "PHỤ TẢI", "P ĐẶT (W)", "I TT (A)"];

    private sealed class Phien
    {
        public readonly Dictionary<string, PanelBoard> TheoTen;
        public readonly HashSet<string> DaVe = new(StringComparer.Ordinal);
        public readonly List<string> VongLap = new();
        public readonly List<ViTriAptomat> Aptomat = new();
        public int SoTu;
        public int SoLo;

        public Phien(Dictionary<string, PanelBoard> theoTen) => TheoTen = theoTen;

        /// <summary>Tủ theo tên; không có thì một tủ rỗng mang tên đó.</summary>
        public PanelBoard Tu(string ten)
            => TheoTen.TryGetValue(ten, out var tu) ? tu : new PanelBoard { Ten = ten };
    }
}
