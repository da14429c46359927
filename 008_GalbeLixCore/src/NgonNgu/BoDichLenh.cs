using System.Text.RegularExpressions;

namespace GalbeLix.Core.NgonNgu;

/// <summary>
/// Bộ dịch lệnh: dùng một BangDichLenh chính và một bảng dự phòng tuỳ chọn.
///
/// Thứ tự tra ở mỗi câu: bảng cố định → mẫu có tham số → tách tiền tố lệnh "LỆNH: câu"
/// → tách dạng "Nhãn: giá trị" (nhãn có thể kèm "(ghi chú)") → dịch từng dòng.
/// Bản dịch còn chữ nguồn thì ưu tiên bản khác không còn chữ nguồn.
/// </summary>
public static class BoDichLenh
{
    /// <summary>Độ lặp tự đệ quy tối đa — phòng bảng dịch có câu quay vòng vô hạn</summary>
    private const int SauToiDa = 2;

    private static readonly Regex TienToLenh = new(@"^(-?[A-Z][A-Z0-9_\-\.]*)(: | — )(.+)$",
        RegexOptions.Singleline | RegexOptions.CultureInvariant);

    private static readonly Regex ChuNguon = new(@"[ăđơưảạằắẳẵặầấẩẫậẻẽẹềếểễệỉĩịỏọồốổỗộờớởỡợủũụừứửữựỳỷỹỵ]",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex NhanGiaTri = new(@"^(\s*)([^:\r\n]+): (.+)$",
        RegexOptions.Singleline | RegexOptions.CultureInvariant);

    private static readonly Regex NhanNgoac = new(@"^(.+?) \(([^()]+)\)$", RegexOptions.CultureInvariant);

    /// <summary>
    /// Dịch một câu; không dịch được thì trả nguyên câu.
    /// </summary>
    public static string? Dich(string cau, BangDichLenh bang, BangDichLenh? duPhong = null)
    {
        // Null becomes empty text; empty and all-whitespace input comes back unchanged.
        if (string.IsNullOrEmpty(cau)) return cau ?? "";
        if (string.IsNullOrWhiteSpace(cau)) return cau;

        return DichMotCau(cau, bang, duPhong) ?? cau;
    }

    /// <summary>
    /// Dịch một câu: tra bảng, chưa ổn thì thử tách câu con; cuối cùng thử lại trên câu đã cắt
    /// khoảng trắng hai đầu và giữ nguyên khoảng trắng đó. Không dịch được thì null.
    /// </summary>
    private static string? DichMotCau(string cau, BangDichLenh bang, BangDichLenh? duPhong)
    {
        var dich = DichCau(cau, bang, duPhong);
        // Bản dịch nguyên câu còn chữ nguồn thì thử tách từng phần.
        if (dich == null || ChuNguon.IsMatch(dich))
        {
            var cat = DichTungPhan(cau, bang, duPhong);
            // The split result replaces the whole-sentence one only when the latter failed, or
            // when the split result has no source letters left.
            if (cat != null && (dich == null || !ChuNguon.IsMatch(cat))) return cat;
        }
        if (dich != null) return dich;

        // This retry runs only after both attempts failed and only when trimming shortens the
        // text, so the recursion ends. The original leading and trailing whitespace is put back
        // unchanged.
        var loi = cau.Trim();
        if (loi.Length > 0 && loi.Length < cau.Length)
        {
            var dichLoi = DichMotCau(loi, bang, duPhong);
            if (dichLoi != null)
                return cau[..(cau.Length - cau.TrimStart().Length)] + dichLoi + cau[(cau.TrimEnd().Length)..];
        }

        return null;
    }

    /// <summary>Tra bảng cố định, rồi mẫu có tham số và điền giá trị đã dịch.</summary>
    private static string? DichCau(string cau, BangDichLenh bang, BangDichLenh? duPhong, int sau = 0)
    {
        // Exact entries of both tables win over any template in either. Within each step the
        // primary table comes first.
        foreach (var b in DayBang(bang, duPhong))
            if (b.TryCoDinh(cau, out var dich)) return dich;

        foreach (var b in DayBang(bang, duPhong))
            if (b.TryKhop(cau, out var mau, out var gt))
            {
                var dien = DienMau(mau!, gt, bang, duPhong, sau);
                // Bản điền còn chữ nguồn thì thử bản khớp tham lam.
                if (ChuNguon.IsMatch(dien) && b.TryKhop(cau, out var mau2, out var gt2, true))
                {
                    var dien2 = DienMau(mau2!, gt2, bang, duPhong, sau);
                    // The greedy fill is kept only if it has no source letters; otherwise the lazy
                    // fill stands. The greedy pass may pick a different template.
                    if (!ChuNguon.IsMatch(dien2)) return dien2;
                }

                // The first table with a matching template decides; the fallback's templates are
                // then not tried.
                return dien;
            }

        return null;
    }

    /// <summary>
    /// Dịch từng giá trị rồi điền vào mẫu; giá trị không dịch được thì giữ nguyên.
    /// </summary>
    private static string DienMau(BangDichLenh.Mau mau, string?[] gt, BangDichLenh bang, BangDichLenh? duPhong, int sau)
    {
        for (int i = 0; i < gt.Length; i++)
        {
            var raw = gt[i];
            // Empty and null values, including unused slot numbers, are left as captured.
            if (raw == null || raw.Length == 0) continue;
            var dich = DichGiaTri(raw, bang, duPhong, sau);
            if (dich != null) gt[i] = dich;
        }

        return mau.Dien(gt!);
    }

    /// <summary>
    /// Tách câu con: tiền tố lệnh "LỆNH: câu", dạng "Nhãn: giá trị" (một dòng), hoặc dịch từng dòng.
    /// </summary>
    private static string? DichTungPhan(string cau, BangDichLenh bang, BangDichLenh? duPhong)
    {
        var tienTo = TienToLenh.Match(cau);
        // The command prefix and separator are kept verbatim, as in "-LINE: ..." or "MOVE — ...".
        // Only the rest is translated, whole or by further splitting.
        if (tienTo.Success && TotHon(DichCau(tienTo.Groups[3].Value, bang, duPhong),
                () => DichTungPhan(tienTo.Groups[3].Value, bang, duPhong)) is { } p)
            return tienTo.Groups[1].Value + tienTo.Groups[2].Value + p;

        var gt = NhanGiaTri.Match(cau);
        // Label-value form applies only to single-line text and needs at least one side changed. A
        // non-ASCII value with no translation makes the whole form fail; an all-ASCII label or
        // value is kept as is.
        if (gt.Success && !cau.Contains('\n') && DichNhan(gt.Groups[2].Value, bang, duPhong) is { } nhan
            && DaXongHoacDich(gt.Groups[3].Value, bang, duPhong) is { } gtri
            && (nhan != gt.Groups[2].Value || gtri != gt.Groups[3].Value))
        {
            return gt.Groups[1].Value + nhan + ": " + gtri;
        }

        if (cau.Contains('\n'))
        {
            // Split on \n only. A trailing \r is stripped and restored so CRLF endings survive.
            // Empty and untranslated lines stay as they were; the result is null if no line
            // changed.
            var dong = cau.Split('\n');
            bool doi = false;
            for (var i = 0; i < dong.Length; i++)
            {
                var daXuongDong = dong[i].EndsWith('\r');
                var x = daXuongDong ? dong[i][..^1] : dong[i];
                if (x.Length == 0) continue;
                var xDich = DichCau(x, bang, duPhong) ?? DichTungPhan(x, bang, duPhong);
                if (xDich != null) { dong[i] = daXuongDong ? xDich + "\r" : xDich; doi = true; }
            }

            return doi ? string.Join('\n', dong) : null;
        }

        return null;
    }

    /// <summary>Phần giá trị: bản nguồn không còn chữ ngôn ngữ cần dịch thì dùng luôn.</summary>
    private static string? DaXongHoacDich(string s, BangDichLenh bang, BangDichLenh? duPhong)
        => s.All(c => c < 128) ? s : DichCau(s, bang, duPhong);

    /// <summary>Tên tham số: dịch cả nhãn, rồi thử tách "tên (ghi chú)" và dịch từng phần.</summary>
    private static string? DichNhan(string s, BangDichLenh bang, BangDichLenh? duPhong)
        => TotHon(DaXongHoacDich(s, bang, duPhong), () =>
        {
            var m = NhanNgoac.Match(s);
            return m.Success && DaXongHoacDich(m.Groups[1].Value, bang, duPhong) is { } tenN
                && DaXongHoacDich(m.Groups[2].Value, bang, duPhong) is { } gtriN ? tenN + " (" + gtriN + ")" : null;
        });

    /// <summary>Trả thứ nhất nếu có (null → bản thứ hai) — ưu tiên bản không còn chữ ngôn ngữ cần dịch</summary>
    private static string? TotHon(string? thuNhat, Func<string?> thuHai)
        => thuNhat != null && !ChuNguon.IsMatch(thuNhat) ? thuNhat
            : thuHai() is { } hai && (thuNhat == null || !ChuNguon.IsMatch(hai)) ? hai : thuNhat;

    /// <summary>Dịch một giá trị — bảng cố định trước, rồi mẫu lồng nhau (có giới hạn độ sâu),
    /// rồi dạng tuỳ chọn; giữ nguyên khoảng trắng bao quanh.</summary>
    private static string? DichGiaTri(string g, BangDichLenh bang, BangDichLenh? duPhong, int sau)
    {
        var s = g.Trim();
        if (s.Length == 0) return null;
        // Nesting guard: DienMau passes sau on and this call adds one, so at depth SauToiDa only
        // exact lookups run. Templates whose values fill each other therefore cannot recurse
        // without end.
        var dich = TraCoDinh(s, bang, duPhong) ?? (sau < SauToiDa ? DichCau(s, bang, duPhong, sau + 1) : null);
        if (dich == null || ChuNguon.IsMatch(dich))
        {
            var dichTuyChon = DichTuyChon(s, bang, duPhong);
            if (dichTuyChon != null && (dich == null || !ChuNguon.IsMatch(dichTuyChon))) dich = dichTuyChon;
        }

        if (dich == null) return null;

        // Giữ khoảng trống bao quanh bản nguồn.
        var traiDau = g.Length - g.TrimStart().Length;
        var phaiDuoi = g.Length - g.TrimEnd().Length;

        // Example: g = "  abc " gives traiDau 2 and phaiDuoi 1, so the result is "  " + dich + "
        // ". With phaiDuoi 0, g[^0..] is empty.
        return g[..traiDau] + dich + g[^phaiDuoi..];
    }

    /// <summary>
    /// Giá trị dạng "tên=giá trị/tên=giá trị": dịch từng đoạn phân cách bởi "/",
    /// cả đoạn hoặc phần sau "=". Không đoạn nào đổi thì null.
    /// </summary>
    private static string? DichTuyChon(string s, BangDichLenh bang, BangDichLenh? duPhong)
    {
        // Needs both '=' and '/'. Only exact lookups are used, on the whole segment first and then
        // on the part after '=', keeping the name before '='. Segments without '=' or starting
        // with it are left alone.
        if (!s.Contains('=') || !s.Contains('/')) return null;
        var phan = s.Split('/');
        bool doi = false;
        for (int i = 0; i < phan.Length; i++)
        {
            var dau = phan[i].IndexOf('=');
            if (dau <= 0) continue;
            if (TraCoDinh(phan[i], bang, duPhong) is { } toan) { phan[i] = toan; doi = true; }
            else if (TraCoDinh(phan[i][(dau + 1)..], bang, duPhong) is { } goc)
            { phan[i] = phan[i][..(dau + 1)] + goc; doi = true; }
        }

        return doi ? string.Join('/', phan) : null;
    }

    /// <summary>Tra bảng cố định trên cả hai bảng</summary>
    private static string? TraCoDinh(string s, BangDichLenh bang, BangDichLenh? duPhong)
    {
        foreach (var b in DayBang(bang, duPhong))
            if (b.TryCoDinh(s, out var dich)) return dich;

        return null;
    }

    private static IEnumerable<BangDichLenh> DayBang(BangDichLenh bang, BangDichLenh? duPhong)
    {
        yield return bang;
        // Bảng dự phòng chỉ dùng khi khác bảng chính.
        if (duPhong != null && !ReferenceEquals(duPhong, bang)) yield return duPhong;
    }

}
