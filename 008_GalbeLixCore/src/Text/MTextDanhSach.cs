using System.Globalization;
using System.Text.RegularExpressions;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Text;

public static class MTextDanhSach
{
    /// <summary>
    /// Matches a bullet, 1–3 digits or 1–2 letters, then a dot, followed by exactly one space or
    /// tab. That space or tab counts in the match length.
    /// </summary>
    private static readonly Regex DauDong = new(@"^(?:•|[0-9]{1,3}\.|[A-Za-z]{1,2}\.)[ \t]", RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Ordinals below 1 are clamped to 1. Khong and unknown kinds give an empty prefix.
    /// </summary>
    public static string TienTo(MTextDanhSachKieu kieu, int thuTu) => kieu switch
    {
        MTextDanhSachKieu.GachDau => "• ",
        MTextDanhSachKieu.So => System.Math.Max(1, thuTu).ToString(CultureInfo.InvariantCulture) + ". ",
        MTextDanhSachKieu.ChuThuong => Chu(System.Math.Max(1, thuTu), false) + ". ",
        MTextDanhSachKieu.ChuHoa => Chu(System.Math.Max(1, thuTu), true) + ". ",
        _ => "",
    };

    /// <summary>
    /// Bijective base 26, so 1→a, 26→z, 27→aa and 28→ab.
    /// </summary>
    private static string Chu(int n, bool hoa)
    {
        string s = "";
        while (n > 0) { n--; s = (char)((hoa ? 'A' : 'a') + n % 26) + s; n /= 26; }
        return s;
    }

    public static int DoDaiTienTo(string? dong)
    {
        if (string.IsNullOrEmpty(dong)) return 0;
        var m = DauDong.Match(dong);
        return m.Success ? m.Length : 0;                                            // gồm cả khoảng trắng sau đầu
    }

    public static MTextDanhSachKieu NhanDien(string? dong)
    {
        if (DoDaiTienTo(dong) == 0) return MTextDanhSachKieu.Khong;
        // A nonzero prefix length implies dong is non-empty. The kind is read from the first
        // character only, so "I." counts as ChuHoa.
        char c = dong![0];
        return c == '•' ? MTextDanhSachKieu.GachDau
             : char.IsDigit(c) ? MTextDanhSachKieu.So
             : char.IsUpper(c) ? MTextDanhSachKieu.ChuHoa
             : MTextDanhSachKieu.ChuThuong;
    }

    /// <summary>Gắn/bỏ đầu dòng theo <paramref name="kieu"/>. Chế độ auto: nếu MỌI dòng không rỗng
    /// đang mang đầu cùng kiểu thì hiểu là gỡ danh sách.</summary>
    public static List<string> Ap(IReadOnlyList<string> dong, MTextDanhSachKieu kieu)
    {
        var ketQua = new List<string>(dong.Count);
        // Blank lines and lines holding only a marker are left out of the all-same-kind test.
        var coDong = dong.Where(d => !string.IsNullOrWhiteSpace(Bo(d))).ToList();
        bool moDongDauCungKieu = kieu != MTextDanhSachKieu.Khong
            && coDong.Count > 0 && coDong.All(d => NhanDien(d) == kieu);
        // Only non-blank lines are numbered, so blank lines get no marker and use up no number.
        int stt = 0;
        foreach (string d in dong)
        {
            string lo = Bo(d);
            if (kieu == MTextDanhSachKieu.Khong || moDongDauCungKieu || string.IsNullOrWhiteSpace(lo))
                ketQua.Add(lo);                                                     // gỡ danh sách / dòng rỗng
            else
            {
                stt++;
                ketQua.Add(TienTo(kieu, stt) + lo);
            }
        }
        return ketQua;
    }

    /// <summary>Số lùi (dương, tính theo bội cao chữ) phải đặt vào dòng treo để đầu dòng tiếp theo thẳng hàng:
    /// độ rộng của đầu dòng ở cỡ chữ hiệu dụng của dòng đó.</summary>
    public static MTextThutLe ThutTreo(IReadOnlyList<MTextRun> doanVan, double cao, string kieuChu)
    {
        if (cao <= 0 || doanVan.Count == 0) return MTextThutLe.Khong;
        // The marker may span several runs. Its length is found on the joined text, then each part
        // is measured at its own run's height.
        int doDai = DoDaiTienTo(string.Concat(doanVan.Select(r => r.Text)));
        if (doDai == 0) return MTextThutLe.Khong;

        double rong = 0;
        int conDuoc = doDai;
        foreach (var r in doanVan)
        {
            if (conDuoc <= 0) break;
            int n = System.Math.Min(conDuoc, r.Text.Length);
            if (n == 0) continue;
            var st = r.Style;
            rong += MTextBoTri.Dung(new MTextRun(r.Text[..n], st), st.HeightMm ?? cao,
                (chu, co) => TextMetrics.DoBeRongTheoPhong(chu, kieuChu ?? "", co, st.Font, st.Bold, st.Italic)).Rong;
            conDuoc -= n;
        }

        // Width is in multiples of cao. For example, a 3.75 mm prefix at cao 2.5 gives 1.5,
        // returned as (-1.5, 1.5).
        double w = System.Math.Round(rong / cao, 4);
        return w > 0 && double.IsFinite(w) ? new MTextThutLe(-w, w) : MTextThutLe.Khong;
    }

    /// <summary>Gắn danh sách vào NỘI DUNG đã định dạng (giữ nguyên kiểu chữ). Trả <c>\P</c>-string mới.
    /// Đầu dòng cũ được bỏ/thay; nếu mọi dòng không rỗng đều mang đầu
    /// đúng <paramref name="kieu"/> thì hiểu là gỡ danh sách.</summary>
    public static string ApNoiDung(string? noiDung, MTextDanhSachKieu kieu, double cao,
        string kieuChu = "")
    {
        var thutLe = MTextFormat.DocDoan(noiDung);
        var doanVan = TachDoanVan(MTextFormat.Parse(noiDung, cao));
        // doanVan, chu and moi stay index-aligned, with one entry per paragraph.
        var chu = doanVan.Select(d => string.Concat(d.Select(r => r.Text))).ToList();
        var moi = Ap(chu, kieu);

        var runs = new List<MTextRun>();
        var thuTu = new List<MTextThutLe>(chu.Count);
        MTextThutLe? truocDo = null;
        for (int i = 0; i < chu.Count; i++)
        {
            var doan = thutLe.Count > i ? thutLe[i] : MTextThutLe.Khong;            // lề TRÁI/PHẢI nguyên gốc
            var goc = doanVan[i];
            int dai = DoDaiTienTo(chu[i]);
            // Ap returns either the body or prefix plus body. Trimming off the body length leaves
            // the new prefix, which is empty when the marker was removed.
            string dauMoi = moi[i][..^Bo(chu[i]).Length];
            MTextThutLe tl;
            // A blank paragraph copies the previous paragraph's indent, so a gap inside a list
            // keeps the list's indent.
            if (string.IsNullOrWhiteSpace(Bo(chu[i])))
                tl = truocDo is null ? doan : truocDo with { Ma = null };
            else if (dai == 0 && dauMoi.Length == 0)
                tl = doan;                                                          // gỡ danh sách → lề gốc
            else
            {
                // CatDau returns a new list, so the Insert below leaves doanVan untouched.
                goc = CatDau(goc, dai);                                             // bỏ/thay phần đầu dòng
                if (dauMoi.Length > 0) goc.Insert(0, new MTextRun(dauMoi, KieuDau(goc)));
                tl = (dauMoi.Length > 0 ? ThutTreo(goc, cao, kieuChu) : MTextThutLe.Khong) with { Ma = doan.Ma };
            }
            // This paragraph separator mirrors the '\n' split in TachDoanVan.
            if (i > 0) runs.Add(new MTextRun("\n", MTextRunStyle.Default));
            runs.AddRange(goc);
            thuTu.Add(tl);
            truocDo = tl;
        }
        return MTextFormat.Serialize(runs, null, thuTu);
    }

    private static List<List<MTextRun>> TachDoanVan(IEnumerable<MTextRun> runs)
    {
        // Starts with one paragraph, so n newlines give n+1 entries, even for empty input. Empty
        // segments are dropped, which leaves blank paragraphs as empty lists.
        var doan = new List<List<MTextRun>> { new() };
        foreach (var r in runs)
        {
            var pn = r.Text.Split('\n');
            for (int k = 0; k < pn.Length; k++)
            {
                if (k > 0) doan.Add(new());
                if (pn[k].Length > 0) doan[^1].Add(new MTextRun(pn[k], r.Style));
            }
        }
        return doan;
    }

    private static List<MTextRun> CatDau(List<MTextRun> doan, int n)
    {
        var ketQua = new List<MTextRun>(doan.Count);
        foreach (var r in doan)
        {
            // Runs wholly inside the cut are dropped. The run holding the cut is trimmed, and
            // later runs are kept whole.
            if (n >= r.Text.Length) { n -= r.Text.Length; continue; }
            ketQua.Add(n <= 0 ? r : r with { Text = r.Text[n..] });
            n = 0;
        }
        return ketQua;
    }

    /// <summary>Kiểu chữ của đầu dòng mới: của ký tự đầu đoạn, nhưng bỏ hết biến dạng để đầu dòng không
    /// bị nghiêng/kéo giãn/chồng trên-dưới.</summary>
    private static MTextRunStyle KieuDau(List<MTextRun> doan)
        => doan.Count == 0 ? MTextRunStyle.Default
            : doan[0].Style with { ObliqueDeg = 0, Tracking = 1, Width = 1, Stack = MTextStack.None, Baseline = MTextBaseline.Normal };

    /// <summary>
    /// Null or empty gives "". Text without a marker is returned unchanged.
    /// </summary>
    public static string Bo(string? dong)
        => string.IsNullOrEmpty(dong) ? "" : dong[DoDaiTienTo(dong)..];
}
