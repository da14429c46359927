using static GalbeLix.Core.Script.LoaiLoi;

namespace GalbeLix.Core.Script;

/// <summary>
/// Evaluates script expressions, enforcing the step, nesting depth and output limits of <see cref="HanMuc"/>.
/// </summary>
public sealed class BoDinhTri : INgonCanhChay
{
    private readonly HanMuc _hanMuc;
    private readonly IDongLenh? _dongLenhNgoai;
    /// <summary>
    /// Steps and depth are per run; BatDauLuotChay resets them.
    /// </summary>
    private long _buoc;
    private int _sau;
    private readonly List<string> _dongRa = [];

    public BoDinhTri(BangHam bang, HanMuc hanMuc, IDongLenh? dongLenh = null)
    {
        Bang = bang;
        _hanMuc = hanMuc;
        _dongLenhNgoai = dongLenh;
    }

    /// <summary>Function table in use.</summary>
    public BangHam Bang { get; }

    /// <summary>Steps taken in the current run.</summary>
    public long SoBuocDaDung => _buoc;

    /// <summary>Lines written through <see cref="GhiRa"/> in the current run.</summary>
    public IReadOnlyList<string> DongRa => _dongRa;

    /// <summary>
    /// Without this reset, steps, depth and output lines would carry over from one run to the next.
    /// </summary>
    internal void BatDauLuotChay()
    {
        _buoc = 0;
        _sau = 0;
        _dongRa.Clear();
    }

    /// <summary>Counts one step; exceeding <see cref="HanMuc.SoBuocToiDa"/> stops the script.</summary>
    public void MotBuoc(ViTri vi)
    {
        // With SoBuocToiDa = N, steps 1..N pass and step N+1 throws.
        _buoc++;
        if (_buoc > _hanMuc.SoBuocToiDa)
            throw new LoiKichBanException(VuotHanMuc,
                $"kịch bản đã chạy quá {_hanMuc.SoBuocToiDa} bước và bị dừng. "
                + "Nhiều khả năng có một vòng lặp không bao giờ thoát — hãy soát lại điều kiện dừng.", vi);
    }

    /// <summary>Writes an output line and passes it to the external <see cref="IDongLenh"/>, if any;
    /// exceeding <see cref="HanMuc.SoDongRaToiDa"/> stops the script.</summary>
    public void GhiRa(string dong)
    {
        // The check comes before the add, so at most SoDongRaToiDa lines are kept. The line that
        // overflows reaches neither the list nor the external sink.
        if (_dongRa.Count >= _hanMuc.SoDongRaToiDa)
            throw new LoiKichBanException(VuotHanMuc, $"kịch bản đã in quá {_hanMuc.SoDongRaToiDa} dòng và bị dừng.", ViTri.KhongRo);
        _dongRa.Add(dong);
        _dongLenhNgoai?.Ghi(dong);
    }

    // --- Evaluation -------------------------------------------------

    /// <summary>Evaluates <paramref name="bieuThuc"/> in <paramref name="mt"/>: literals, functions, keywords
    /// and the empty list evaluate to themselves; other symbols to a variable, then a function; non-empty lists
    /// are calls. An unknown name throws <see cref="LoiKichBanException"/> with a spelling suggestion.</summary>
    public GiaTri DinhTri(GiaTri bieuThuc, MoiTruong mt)
    {
        // Every evaluation costs a step, literals included.
        MotBuoc(bieuThuc.Vi);
        switch (bieuThuc)
        {
            case SoEvrofen or SoThuc or Chuoi or LuanLy or HamNguoiDung or HamDungSanGiaTri:
                return bieuThuc;
            // Keywords are tested before variables, so a binding whose name starts with ':' can
            // never be read.
            case KyHieu k when LaTuKhoa(k.Ten):
                return k;
            // Variables come before functions, so a variable shadows a built-in of the same name.
            case KyHieu k when mt.ThuTim(k.Ten, out var gtTim):
                return gtTim;
            // Outside call heads only the exact name is tried; the diacritic-free fallback is in
            // DinhTriDauGoi.
            case KyHieu k when Bang.ThuLayHam(k.Ten, out var ham):
                return new HamDungSanGiaTri(ham);
            case KyHieu k:
                throw ChuaBietTen(k, mt);
            // The empty list is matched first, so DinhTriLoiGoi can always read Phan[0].
            case DanhSach { Phan.Count: 0 } lr:
                return lr; // empty list ()
            case DanhSach ds:
                return DinhTriLoiGoi(ds, mt);
            default:
                throw new LoiKichBanException(NoiBo, "gặp giá trị lạ kiểu " + bieuThuc.GetType().Name + ".", bieuThuc.Vi);
        }
    }

    private GiaTri DinhTriLoiGoi(DanhSach d, MoiTruong mt)
    {
        // Special forms receive the whole list unevaluated.
        if (d.Phan[0] is KyHieu dauDang && Bang.ThuLayDangDacBiet(dauDang.Ten, out var dang))
            return VaoSau(d.Vi, () => dang(this, d, mt));

        // Special forms are checked before this point, so a variable named like a form does not
        // shadow it at the head. The head is evaluated before the arguments, and the arguments run
        // left to right.
        var hamGap = d.Phan[0] is KyHieu dau ? DinhTriDauGoi(dau, mt) : DinhTri(d.Phan[0], mt);
        var tham = new GiaTri[d.Phan.Count - 1];
        for (var i = 1; i < d.Phan.Count; i++)
            tham[i - 1] = DinhTri(d.Phan[i], mt);
        return GoiHam(hamGap, tham, d.Vi);
    }

    /// <summary>Keyword symbols start with ':'.</summary>
    internal static bool LaTuKhoa(string ten) => ten.Length > 0 && ten[0] == ':';

    /// <summary>
    /// Resolves the head symbol of a call: keyword, then variable, then function by exact name,
    /// then function by name ignoring diacritics. Counts one step like <see cref="DinhTri"/>.
    /// </summary>
    private GiaTri DinhTriDauGoi(KyHieu k, MoiTruong mt)
    {
        MotBuoc(k.Vi);
        if (LaTuKhoa(k.Ten))
            return k;
        if (mt.ThuTim(k.Ten, out var gt))
            return gt;
        if (Bang.ThuLayHam(k.Ten, out var ham))
            return new HamDungSanGiaTri(ham);
        if (Bang.ThuLayHamBoDau(k.Ten, out var hamChinh))
            return new HamDungSanGiaTri(hamChinh);
        throw ChuaBietTen(k, mt);
    }

    private LoiKichBanException ChuaBietTen(KyHieu k, MoiTruong mt) =>
        new(TenChuaBiet, "chưa biết tên «" + k.Ten + "»." + GoiYTen(k.Ten, mt) + " Kiểm lại chính tả, hoặc gán giá trị cho nó trước khi dùng.", k.Vi);

    // --- Calls -----------------------------------------------------------

    /// <summary>Calls a built-in or user function after checking the argument count; calling any other value
    /// throws a <see cref="KhongGoiDuoc"/> error, a wrong argument count a <see cref="SaiSoThamSo"/> error.</summary>
    public GiaTri GoiHam(GiaTri ham, IReadOnlyList<GiaTri> thamSo, ViTri vi)
    {
        switch (ham)
        {
            // Argument counts are checked before entering VaoSau, so a count error does not add
            // nesting depth.
            case HamDungSanGiaTri { Ham: var dungSan }:
                KiemSoThamSo(dungSan.Ten, dungSan.SoToiThieu, dungSan.SoToiDa, thamSo.Count, vi);
                return VaoSau(vi, () => dungSan.ThucThi(this, thamSo, vi));
            case HamNguoiDung nd:
                // User functions take exactly as many arguments as they have parameters.
                KiemSoThamSo(nd.Ten, nd.ThamSo.Count, nd.ThamSo.Count, thamSo.Count, vi);
                return VaoSau(vi, () => ChayThan(nd, thamSo));
            default:
                throw new LoiKichBanException(KhongGoiDuoc,
                    ham.TenKieu + " «" + GiaTri.ChuoiVietRa(ham) + "» không phải hàm nên không gọi được.", vi);
        }
    }

    /// <summary>Runs a user function body in a new environment over the captured one, with the parameters bound;
    /// returns the last value, or <see cref="GiaTri.Rong"/> for an empty body.</summary>
    private GiaTri ChayThan(HamNguoiDung h, IReadOnlyList<GiaTri> thamSo)
    {
        // The body runs over the captured environment, not the caller's, so the caller's local
        // bindings are not visible inside.
        var mtNho = new MoiTruong(h.MoiTruongBatDuoc);
        // GoiHam has already checked that the counts match, so thamSo[i] exists for every
        // parameter.
        for (var i = 0; i < h.ThamSo.Count; i++)
            mtNho.DatTaiDay(h.ThamSo[i], thamSo[i]);
        GiaTri ketQua = GiaTri.Rong;
        foreach (var b in h.Than)
            ketQua = DinhTri(b, mtNho);
        return ketQua;
    }

    private void KiemSoThamSo(string ten, int toiThieu, int? toiDa, int thuc, ViTri vi)
    {
        if (thuc >= toiThieu && (toiDa is null || thuc <= toiDa))
            return;
        // Examples of the wording: min 1, max null gives "ít nhất 1"; 2 and 2 gives "đúng 2"; 1
        // and 3 gives "từ 1 đến 3".
        var yeuCau = toiDa is null ? $"ít nhất {toiThieu}" : toiThieu == toiDa ? $"đúng {toiThieu}" : $"từ {toiThieu} đến {toiDa}";
        throw new LoiKichBanException(SaiSoThamSo, $"hàm «{ten}» cần {yeuCau} tham số, nhưng nhận được {thuc}.", vi);
    }

    // --- Name suggestions -------------------------------------------------------

    /// <summary>Suggestion text for an unknown name, or an empty string when no known name is close.</summary>
    private string? GoiYTen(string ten, MoiTruong mt)
    {
        var g = TenGanNhat(ten, mt);
        return g is not null ? " Ý là «" + g + "»?" : string.Empty;
    }

    /// <summary>Closest known name within an edit distance of 1 (names up to 6 characters) or 2 (longer names);
    /// <c>null</c> for names shorter than 3 characters or when none is close enough. Ties go to the
    /// ordinally smaller name.</summary>
    private string? TenGanNhat(string ten, MoiTruong mt)
    {
        // Names under 3 characters get no suggestion.
        if (ten.Length < 3)
            return null;

        // Examples: a 4-letter name allows 1 edit; an 11-letter name allows 2.
        var nguong = ten.Length <= 6 ? 1 : 2;

        string? tot = null;
        var soTot = int.MaxValue;
        foreach (var cv in UngVien(mt))
        {
            // Skip the name itself and candidates whose length alone exceeds the threshold.
            if (string.Equals(cv, ten, StringComparison.Ordinal) || Math.Abs(cv.Length - ten.Length) > nguong)
                continue;
            var kc = KhoangCachSua(ten, cv, nguong);
            // -1 means KhoangCachSua stopped early. On a tie, a candidate replaces the current
            // best only if it sorts ordinally smaller.
            if (kc >= 0 && kc <= nguong && (kc < soTot || (kc == soTot && tot is not null && string.CompareOrdinal(cv, tot) < 0)))
            {
                tot = cv;
                soTot = kc;
            }
        }
        return tot;
    }

    /// <summary>Candidate names: visible variables, functions and special forms.</summary>
    private IEnumerable<string> UngVien(MoiTruong mt)
    {
        // A name that is both a variable and a function may appear twice; the tie rule makes that
        // harmless.
        foreach (var s in mt.TenNhinThay()) yield return s;
        foreach (var s in Bang.TenHam) yield return s;
        foreach (var s in Bang.TenDangDacBiet) yield return s;
    }

    /// <summary>Levenshtein distance between <paramref name="a"/> and <paramref name="b"/> (insert, delete and
    /// substitute each cost 1), or -1 as soon as a whole row exceeds <paramref name="nguong"/>.</summary>
    private static int KhoangCachSua(string a, string b, int nguong)
    {
        // cur holds row i-1 and prev builds row i; they are swapped after each row, so cur always
        // holds the latest full row.
        var cur = new int[b.Length + 1];
        var prev = new int[b.Length + 1];
        // Row 0: turning an empty prefix of a into j characters of b costs j.
        for (var i = 0; i <= b.Length; i++)
            cur[i] = i;
        for (var i = 1; i <= a.Length; i++)
        {
            prev[0] = i;
            var min = prev[0];
            for (var j = 1; j <= b.Length; j++)
            {
                var chinhPhu = a[i - 1] == b[j - 1] ? 0 : 1;
                // The three terms are insertion (prev[j-1]+1), deletion (cur[j]+1) and
                // substitution or match (cur[j-1]+cost).
                prev[j] = Math.Min(Math.Min(prev[j - 1] + 1, cur[j] + 1), cur[j - 1] + chinhPhu);
                if (prev[j] < min) min = prev[j];
            }
            // The minimum of a row never drops in later rows, so once it exceeds the threshold the
            // final distance cannot come back under it.
            if (min > nguong) return -1; // whole row above the threshold
            (cur, prev) = (prev, cur);
        }
        // After the last swap cur holds the final row. Example: "tong" and "tang" give 1.
        return cur[b.Length];
    }

    /// <summary>Runs nested work, stopping the script when the nesting exceeds
    /// <see cref="HanMuc.DoSauToiDa"/>.</summary>
    private GiaTri VaoSau(ViTri vi, Func<GiaTri> viec)
    {
        // The counter goes up before the check. finally brings it back down even when the limit
        // error or any other error is thrown, so the depth stays right after a caught failure.
        _sau++;
        try
        {
            // With DoSauToiDa = D, nesting level D+1 throws.
            if (_sau > _hanMuc.DoSauToiDa)
                throw new LoiKichBanException(VuotHanMuc,
                    $"lời gọi hàm đã lồng quá {_hanMuc.DoSauToiDa} bậc và bị dừng. "
                    + "Nhiều khả năng có đệ quy không có điểm dừng — hãy soát lại nhánh dừng của hàm.", vi);
            return viec();
        }
        finally
        {
            _sau--;
        }
    }
}
