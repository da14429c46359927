using System.Globalization;
using System.Text;

namespace GalbeLix.Core.Script;

/// <summary>Bộ đọc: kịch bản thuần văn bản → cây kịch bản.</summary>
/// <remarks>
/// <para><b>Mọi lỗi cú pháp của người viết đều dừng ở đây</b> — thiếu dấu đóng ngoặc, dấu thừa, chuỗi
/// không khép, dãy thoát lạ, ngoặc lồng quá sâu. Bộ chạy sau khỏi phải nghi: nhận vào thì cây đã đúng
/// cú pháp, sai mỗi cái nghĩa.</para>
///
/// <para><b>Chú thích là «;» đến cuối dòng.</b> Mọi khoảng trắng đều bị bỏ qua giữa các giá trị.</para>
/// </remarks>
public static class BoDoc
{
    /// <summary>Đọc cả kịch bản thành danh sách giá trị gốc (mỗi giá trị là một mẩu đầu-dòng).</summary>
    /// <returns>
    /// Danh sách — vì kịch bản có thể chứa nhiều giá trị liền nhau: «16 1.8» là hai giá trị,
    /// «(khu-nhà …) (khu-nhà …)» là hai danh sách liền nhau.
    /// </returns>
    internal static IReadOnlyList<GiaTri> Doc(string nguon, HanMuc? hanMuc = null)
    {
        // A null source reads as an empty script and yields an empty list; the depth limit comes
        // from the given HanMuc or its default.
        var s = new TrangThai(nguon ?? string.Empty, (hanMuc ?? HanMuc.MacDinh).DoSauToiDa);
        var gt = new List<GiaTri>();
        while (true)
        {
            s.BoQuaTrangVaChuThich();
            if (s.HetNguon)
            {
                break;
            }
            // A stray closer at top level is caught here because DocMotGiaTri is only entered when
            // a value is expected.
            if (s.KyTuHienTai == ')')
            {
                // Thừa đóng ngoặc không bao giờ bỏ qua — phải chỉ đúng dòng đúng cột.
                throw new LoiKichBanException(
                    LoaiLoi.CuPhap,
                    "thừa một dấu đóng ngoặc — không có dấu mở nào đang chờ đóng.",
                    s.Vi);
            }
            gt.Add(DocMotGiaTri(s));
        }
        return gt;
    }

    /// <summary>
    /// Skips whitespace and comments first, so callers may point at either; end of source here
    /// means a value was required, so it is a syntax error.
    /// </summary>
    private static GiaTri DocMotGiaTri(TrangThai s)
    {
        s.BoQuaTrangVaChuThich();
        if (s.HetNguon)
        {
            throw new LoiKichBanException(LoaiLoi.CuPhap, "hết kịch bản giữa chừng.", s.Vi);
        }
        var c = s.KyTuHienTai;
        return c switch
        {
            '(' => DocDanhSach(s),
            ')' => throw new LoiKichBanException(
                LoaiLoi.CuPhap, "thừa một dấu đóng ngoặc — không có dấu mở nào đang chờ đóng.", s.Vi),
            '"' => DocChuoi(s),
            '\'' => DocTrichDan(s),
            _ => DocEvrofenTu(s),
        };
    }

    private static GiaTri DocDanhSach(TrangThai s)
    {
        var viMo = s.Vi;
        s.Tien(); // qua dấu mở
        // Depth is counted after stepping past the opener but reported at the opener's position;
        // the finally below undoes it on every exit, including thrown errors, so the counter stays
        // balanced.
        s.VaoSau(viMo);
        try
        {
            var con = new List<GiaTri>();
            while (true)
            {
                s.BoQuaTrangVaChuThich();
                if (s.HetNguon)
                {
                    throw new LoiKichBanException(
                        LoaiLoi.CuPhap, $"thiếu dấu đóng ngoặc cho dấu mở ở {viMo}.", s.Vi);
                }
                if (s.KyTuHienTai == ')')
                {
                    // Step past the closer before returning so the caller resumes on the next
                    // character.
                    s.Tien(); // qua dấu đóng
                    return new DanhSach(con, viMo);
                }
                con.Add(DocMotGiaTri(s));
            }
        }
        finally
        {
            s.RaKhoiSau();
        }
    }

    /// <summary>
    /// 'x reads as the two-element list (trích-dẫn x), both carrying the quote mark's position; a
    /// quote at end of source fails inside DocMotGiaTri.
    /// </summary>
    private static GiaTri DocTrichDan(TrangThai s)
    {
        var viNay = s.Vi;
        s.Tien(); // qua dấu nháy đơn
        s.VaoSau(viNay);
        try
        {
            var biTrich = DocMotGiaTri(s);
            return new DanhSach(new GiaTri[] { new KyHieu("trích-dẫn", viNay), biTrich }, viNay);
        }
        finally
        {
            s.RaKhoiSau();
        }
    }

    /// <summary>Đọc chuỗi «"…"» có dãy thoát. Không chấp nhận xuống dòng bên trong.</summary>
    private static GiaTri DocChuoi(TrangThai s)
    {
        var viMo = s.Vi;
        s.Tien(); // qua dấu mở
        var rap = new StringBuilder();
        while (true)
        {
            if (s.HetNguon)
            {
                // Điều kiện chấm dứt phải luôn tới được — chuỗi không khép thì báo ngay vị trí.
                throw new LoiKichBanException(
                    LoaiLoi.CuPhap, $"chuỗi mở ở {viMo} chưa được đóng.", s.Vi);
            }
            var c = s.KyTuHienTai;
            // A raw newline inside a string is rejected; only the \n escape yields one.
            if (c == '\n')
            {
                throw new LoiKichBanException(
                    LoaiLoi.CuPhap,
                    $"chuỗi mở ở {viMo} chưa đóng đã hết dòng — muốn xuống dòng thì viết \\n.",
                    s.Vi);
            }
            if (c == '"')
            {
                s.Tien();
                return new Chuoi(rap.ToString(), viMo);
            }
            if (c == '\\')
            {
                var viThoat = s.Vi;
                s.Tien();
                if (s.HetNguon)
                {
                    throw new LoiKichBanException(
                        LoaiLoi.CuPhap, "kịch bản hết ngay sau dấu gạch chéo ngược.", viThoat);
                }
                switch (s.KyTuHienTai)
                {
                    case 'n': rap.Append('\n'); break;
                    case 't': rap.Append('\t'); break;
                    case 'r': rap.Append('\r'); break;
                    case '\\': rap.Append('\\'); break;
                    case '"': rap.Append('"'); break;
                    default:
                        // Không có mã này là cố ý: nuốt nhầm một dấu chéo ngược giữa lời thì câu chữ
                        // hỏng âm thầm. Nói sớm + chỉ đúng vị trí thì vào một lần là xong.
                        throw new LoiKichBanException(
                            LoaiLoi.CuPhap,
                            $"dãy thoát \\{s.KyTuHienTai} không có nghĩa — chỉ dùng được \\n \\t \\r \\\\ \\\".",
                            viThoat);
                }
                // Consume the escape letter itself; the backslash was consumed above.
                s.Tien();
            }
            else
            {
                rap.Append(c);
                s.Tien();
            }
        }
    }

    /// <summary>Ký tự kết thúc một nguyên tử: khoảng trắng, ngoặc, dấu nháy kép và «;».</summary>
    private static bool LaNgatEvrofenTu(char c)
    {
        // The single quote is not a breaker, so a'b reads as one atom.
        return char.IsWhiteSpace(c) || c is '"' or '(' or ')' or ';';
    }

    /// <summary>Đọc một nguyên tử (số, tên, từ khoá) cho tới ngoặc hoặc khoảng trắng.</summary>
    private static GiaTri DocEvrofenTu(TrangThai s)
    {
        var viMo = s.Vi;
        var rap = new StringBuilder();
        // Never empty on entry, since DocMotGiaTri routes '(', ')', '"' and '\'' elsewhere and
        // whitespace and ';' were skipped; the TrongNhuSo length check still guards the empty
        // case.
        while (!s.HetNguon && !LaNgatEvrofenTu(s.KyTuHienTai))
        {
            rap.Append(s.KyTuHienTai);
            s.Tien();
        }
        var t = rap.ToString();
        if (TrongNhuSo(t))
        {
            return DocSo(t, viMo);
        }
        return new KyHieu(ChuanHoaTen(t), viMo);
    }

    /// <summary>Có bắt đầu như một số hay không — để một cái tên vụng đừng bị tin là số.</summary>
    private static bool TrongNhuSo(string t)
    {
        if (t.Length == 0)
        {
            return false;
        }
        if (LaChuSo(t[0]))
        {
            return true;
        }
        // Parses as Length >= 2 && (t[0] is '+' or '-' or '.') && LaChuSo(t[1]); so "-5" and ".5"
        // look numeric but "-x" and a lone "-" stay names.
        return t.Length >= 2 && t[0] is '+' or '-' or '.' && LaChuSo(t[1]);
    }

    private static bool LaChuSo(char c) => c >= '0' && c <= '9';

    private static GiaTri DocSo(string t, ViTri vi)
    {
        // Any '.', 'e' or 'E' makes it a real: "1e3" becomes 1000.0, not an integer.
        var laThuc = t.Contains('.', StringComparison.Ordinal)
                     || t.Contains('e', StringComparison.Ordinal)
                     || t.Contains('E', StringComparison.Ordinal);
        if (!laThuc)
        {
            // Out-of-range integers fail here rather than turning into doubles; for example
            // 9223372036854775808 is rejected.
            if (long.TryParse(t, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var so))
            {
                return new SoEvrofen(so, vi);
            }
            // Quá lớn không chứa nổi rồi lẳng lặng coi là số thực là đẻ ra một kết quả không ai nhận ra.
            throw new LoiKichBanException(
                LoaiLoi.CuPhap, $"«{t}» không phải số nguyên hợp lệ (hoặc quá lớn).", vi);
        }
        // Overflow to infinity, e.g. "1e400", is rejected as invalid.
        if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out var thuc)
            && !double.IsInfinity(thuc) && !double.IsNaN(thuc))
        {
            return new SoThuc(thuc, vi);
        }
        throw new LoiKichBanException(LoaiLoi.CuPhap, $"«{t}» không phải số hợp lệ.", vi);
    }

    // ------------------------------------------------------------------
    // Tên: NFC và bỏ dấu — hai cách soi, đều dựa vào Unicode.
    // ------------------------------------------------------------------

    /// <summary>Đưa tên về dạng NFC (tổ hợp sẵn).</summary>
    /// <remarks>
    /// Trùng tên là nguồn lỗi khó nhất về tiếng Việt vì mắt không nhìn ra: chữ «ế» gõ tổ hợp và «ế» gõ
    /// dựng sẵn trông hệt nhau mà là hai tên khác nhau về bit. Đưa hết về một dạng trước khi so thì hết.
    /// </remarks>
    internal static string ChuanHoaTen(string ten)
    {
        try
        {
            // Skips allocation when the name is already NFC.
            return ten.IsNormalized(NormalizationForm.FormC) ? ten : ten.Normalize(NormalizationForm.FormC);
        }
        catch (ArgumentException)
        {
            // Chuỗi có surrogate lạc — trả nguyên.
            return ten;
        }
    }

    /// <summary>Bỏ dấu và đ→d: «Nhà Xưởng» = «nha xuong» = «NHÀ XƯỞNG».</summary>
    /// <remarks>
    /// «đ» là chữ riêng, không phải «d» có dấu nên NFD không tách được nó — gạch riêng một lần.
    /// </remarks>
    internal static string BoDau(string ten)
    {
        var chuan = ChuanHoaTen(ten);
        string rg;
        try
        {
            rg = chuan.IsNormalized(NormalizationForm.FormD) ? chuan : chuan.Normalize(NormalizationForm.FormD);
        }
        catch (ArgumentException)
        {
            rg = chuan;
        }
        var rap = new StringBuilder(rg.Length);
        foreach (var c in rg)
        {
            // Only runs after NFD, so marks are separate characters: "ế" decomposes to e plus two
            // marks, both dropped.
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark)
            {
                continue; // thanh và mũ: rơi đi
            }
            rap.Append(c == 'Đ' ? 'D' : c == 'đ' ? 'd' : c);
        }
        // Lowercased last, after Đ→D, so "ĐƯỜNG" ends as "duong".
        return rap.ToString().ToLowerInvariant();
    }

    /// <summary>Trang thái đọc: con trỏ, số dòng/cột, và độ sâu ngoặc đang mở.</summary>
    private sealed class TrangThai
    {
        private readonly string _n;
        private readonly int _doSauToiDa;
        /// <summary>
        /// Current open-bracket depth; raised by VaoSau, lowered by RaKhoiSau.
        /// </summary>
        private int _sau;

        private int _i;
        private int _dong = 1;
        private int _cot = 1;

        public TrangThai(string nguon, int doSauToiDa)
        {
            _doSauToiDa = doSauToiDa;
            // BOM phải bỏ trước: nếu để nguyên, nó bị đọc thành một phần của nguyên tử đầu tiên.
            _n = nguon.Length > 0 && nguon[0] == '\uFEFF' ? nguon[1..] : nguon;
        }

        public bool HetNguon => _i >= _n.Length;

        /// <summary>
        /// Callers must check HetNguon first; indexing past the end throws.
        /// </summary>
        public char KyTuHienTai => _n[_i];

        /// <summary>
        /// Line and column are 1-based; the column counts UTF-16 units, so a surrogate pair
        /// advances it by two.
        /// </summary>
        public ViTri Vi => new(_dong, _cot);

        /// <summary>Mở thêm một lớp ngoặc; vượt trần là dừng cứng lại ở đúng vị trí dấu mở thừa.</summary>
        /// <remarks>
        /// Cái thắt cổ chai ở đây là đệ quy C#: mỗi <c>DocMotGiaTri→DocDanhSach</c> cất một khung ngăn
        /// xếp, nên ngoặc lồng quá sâu có thể làm tràn ngăn xếp <b>tiến trình</b> — không bắt được.
        /// </remarks>
        public void VaoSau(ViTri viMo)
        {
            _sau++;
            // With a limit of 3, the fourth nested opener throws, at its own position.
            if (_sau > _doSauToiDa)
            {
                throw new LoiKichBanException(
                    LoaiLoi.VuotHanMuc,
                    $"ngoặc lồng nhau quá {_doSauToiDa} lớp nên kịch bản bị từ chối. " +
                    "Kiểm lại xem có thiếu dấu đóng ngoặc ở đâu không.",
                    viMo);
            }
        }

        public void RaKhoiSau() => _sau--;

        public void Tien()
        {
            // A no-op at end of source, so callers may step without checking.
            if (HetNguon)
            {
                return;
            }
            if (_n[_i] == '\n')
            {
                _dong++;
                _cot = 1;
            }
            else
            {
                _cot++;
            }
            _i++;
        }

        /// <summary>Bỏ qua khoảng trắng và chú thích «;» tới cuối dòng.</summary>
        public void BoQuaTrangVaChuThich()
        {
            while (!HetNguon)
            {
                var c = _n[_i];
                if (char.IsWhiteSpace(c))
                {
                    Tien();
                    continue;
                }
                if (c == ';')
                {
                    // Stops before the newline; the outer loop consumes it as whitespace.
                    while (!HetNguon && _n[_i] != '\n')
                    {
                        Tien();
                    }
                    continue;
                }
                return;
            }
        }
    }
}
