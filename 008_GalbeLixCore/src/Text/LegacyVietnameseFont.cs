using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace GalbeLix.Core.Text;

/// <summary>
/// Giải mã/mã hoá chữ viết bằng phông tiếng Việt cũ: TCVN3 (ánh xạ 1–1 trên một byte) và VNI
/// (chữ gốc ghép với mã dấu theo sau).
/// </summary>
public static class LegacyVietnameseFont
{
    /// <summary>
    /// NguonTcvn3 and DichUnicode are parallel by index; both must keep the same length and order,
    /// or the table pairs the wrong letters.
    /// </summary>
    private const string NguonTcvn3 =
        "µ¸¶·¹¨»¾¼½Æ©ÇÊÈÉË®ÌÐÎÏÑªÒÕÓÔÖ×ÝØÜÞßãáâä«åèæçé¬êíëìîïóñòô"
        + "\u00ADõøö÷ùúýûüþ¡¢§£¤¥¦";

    private const string DichUnicode =
        "àáảãạăằắẳẵặâầấẩẫậđèéẻẽẹêềếểễệ"
        + "ìíỉĩịòóỏõọôồốổỗộơờớởỡợ"
        + "ùúủũụưừứửữự"
        + "ỳýỷỹỵĂÂĐÊÔƠƯ";

    /// <summary>Mã VNI một ký tự và chữ Unicode tương ứng.</summary>
    private const string VniDon = "ôöñíìæóòî";
    private const string VniDonRa = "ơưđíìỉĩịỵ";

    /// <summary>Các mã TCVN3 riêng cho chữ hoa.</summary>
    private const string MaHoaRieng = "¡¢§£¤¥¦";

    // VNI: chữ gốc, các mã dấu theo sau, và chữ Unicode kết quả tương ứng từng mã dấu.
    private static readonly (char Goc, string Deo, string Ra)[] VniGhep =
    {
        ('a', "ùøûõïêéèúüëâáàåãä", "áàảãạăắằẳẵặâấầẩẫậ"),
        ('e', "ùøûõïâáàåãä", "éèẻẽẹêếềểễệ"),
        ('o', "ùøûõïâáàåãä", "óòỏõọôốồổỗộ"),
        ('ô', "ùøûõï", "ớờởỡợ"),
        ('u', "ùøûõï", "úùủũụ"),
        ('ö', "ùøûõï", "ứừửữự"),            // ư
        ('y', "ùøûõ", "ýỳỷỹ"),
    };

    private static readonly Dictionary<char, char> Bang = BuildBang();
    private static readonly Dictionary<char, char> BangNguocTcvn3 = BuildBangNguocTcvn3();
    private static readonly Dictionary<string, char> VniGiai = BuildVniGiai();
    private static readonly Dictionary<char, string> VniMa = BuildVniMa();
    private static readonly HashSet<char> VniKyTuMa = BuildVniKyTuMa();

    private static Dictionary<char, char> BuildBang()
    {
        var dict = new Dictionary<char, char>(NguonTcvn3.Length);
        for (int i = 0; i < NguonTcvn3.Length; i++)
            dict[NguonTcvn3[i]] = DichUnicode[i];
        return dict;
    }

    /// <summary>Bảng ngược Unicode tiếng Việt → TCVN3; chữ hoa chưa có mã riêng dùng mã của chữ
    /// thường tương ứng.</summary>
    private static Dictionary<char, char> BuildBangNguocTcvn3()
    {
        var dict = new Dictionary<char, char>();
        for (int i = 0; i < NguonTcvn3.Length; i++)
            dict[DichUnicode[i]] = NguonTcvn3[i];
        // A second pass with TryAdd makes an uppercase letter that already has its own code keep
        // it; only uppercase letters without one borrow the lowercase code.
        for (int i = 0; i < NguonTcvn3.Length; i++)
            dict.TryAdd(char.ToUpperInvariant(DichUnicode[i]), NguonTcvn3[i]);
        return dict;
    }

    private static Dictionary<string, char> BuildVniGiai()
    {
        var dict = new Dictionary<string, char>(StringComparer.Ordinal);
        foreach (var (goc, deo, ra) in VniGhep)
        {
            for (int i = 0; i < deo.Length; i++)
            {
                char kq = ra[i];
                char kqHoa = char.ToUpperInvariant(kq);
                char gocHoa = char.ToUpperInvariant(goc);
                char deoHoa = char.ToUpperInvariant(deo[i]);
                // The exact case pairs overwrite, while mixed-case pairs use TryAdd so they never
                // replace an exact mapping made earlier.
                dict[goc.ToString() + deo[i]] = kq;
                dict[gocHoa.ToString() + deoHoa] = kqHoa;
                dict.TryAdd(gocHoa.ToString() + deo[i], kqHoa);
                dict.TryAdd(goc.ToString() + deoHoa, kq);
            }
        }
        // Single-character codes go in the same table with one-character keys; DecodeVni tries
        // two-character keys first, so a code that can be a tone mark is only read alone when no
        // pair matches.
        for (int i = 0; i < VniDon.Length; i++)
        {
            dict[VniDon[i].ToString()] = VniDonRa[i];
            dict[char.ToUpperInvariant(VniDon[i]).ToString()] = char.ToUpperInvariant(VniDonRa[i]);
        }
        return dict;
    }

    private static Dictionary<char, string> BuildVniMa()
    {
        var dict = new Dictionary<char, string>();
        foreach (var (goc, deo, ra) in VniGhep)
        {
            for (int i = 0; i < deo.Length; i++)
            {
                // When two sequences give the same Unicode letter, the later entry wins; the
                // single-code loop below runs last and overrides pairs for its letters.
                dict[ra[i]] = goc.ToString() + deo[i];
                dict[char.ToUpperInvariant(ra[i])] = char.ToUpperInvariant(goc).ToString()
                    + char.ToUpperInvariant(deo[i]);
            }
        }
        for (int i = 0; i < VniDon.Length; i++)
        {
            dict[VniDonRa[i]] = VniDon[i].ToString();
            dict[char.ToUpperInvariant(VniDonRa[i])] = char.ToUpperInvariant(VniDon[i]).ToString();
        }
        return dict;
    }

    private static HashSet<char> BuildVniKyTuMa()
    {
        var set = new HashSet<char>();
        // Only non-ASCII characters are collected, because ASCII letters in VNI text are base
        // letters, not codes.
        foreach (string key in VniGiai.Keys)
            foreach (char c in key)
                if (c > 127)
                    set.Add(c);
        return set;
    }

    /// <summary>
    /// Nhận diện kiểu mã hoá theo tên phông: tên bắt đầu bằng ".vn" là TCVN3; "VNI-"/"VNI " là VNI;
    /// tên tệp phông bắt đầu bằng "vn" hoặc "nghia" là TCVN3.
    /// </summary>
    public static LegacyEncoding EncodingOfFont(string? font)
    {
        if (string.IsNullOrWhiteSpace(font)) return LegacyEncoding.None;
        string ten = font.Trim();
        // The ".vn" test runs on the full name before any extension is removed, so both ".VnTime"
        // and ".vntime.ttf" count as TCVN3.
        if (ten.StartsWith(".vn", StringComparison.OrdinalIgnoreCase)) return LegacyEncoding.Tcvn3;
        string goc = LaTepPhong(ten) ? Path.GetFileNameWithoutExtension(ten) : ten;
        if (goc.StartsWith("vni-", StringComparison.OrdinalIgnoreCase)
            || goc.StartsWith("vni ", StringComparison.OrdinalIgnoreCase))
            return LegacyEncoding.Vni;
        // The "vn"/"nghia" prefixes count only for file names, so a family such as "Vnxyz" without
        // an extension stays None.
        if (!LaTepPhong(ten)) return LegacyEncoding.None;
        if (goc.StartsWith("vn", StringComparison.OrdinalIgnoreCase)
            || goc.StartsWith("nghia", StringComparison.OrdinalIgnoreCase))
            return LegacyEncoding.Tcvn3;
        return LegacyEncoding.None;
    }

    /// <summary>Tên phông dạng tệp (có đuôi phông) thay vì tên họ phông thuần.</summary>
    public static bool LaTepPhong(string? ten)
    {
        if (string.IsNullOrEmpty(ten)) return false;
        string duoi = Path.GetExtension(ten);
        return duoi.Equals(".shx", StringComparison.OrdinalIgnoreCase)
            || duoi.Equals(".ttf", StringComparison.OrdinalIgnoreCase)
            || duoi.Equals(".ttc", StringComparison.OrdinalIgnoreCase)
            || duoi.Equals(".otf", StringComparison.OrdinalIgnoreCase)
            || duoi.Equals(".pfb", StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsLegacyFont(string? font) => EncodingOfFont(font) != LegacyEncoding.None;

    /// <summary>Phông .vn chỉ có chữ hoa: tên .vn (không phải tên tệp) kết thúc bằng 'H'.</summary>
    public static bool IsUppercaseFont(string? font)
    {
        if (string.IsNullOrWhiteSpace(font)) return false;
        string t = font.Trim();
        return t.StartsWith(".vn", StringComparison.OrdinalIgnoreCase)
            && !LaTepPhong(t)
            && t.EndsWith('H');
    }

    /// <summary>Kiểu mã hoá của một kiểu chữ — ưu tiên phông chính, rồi bigfont, rồi tên kiểu chữ.</summary>
    public static LegacyEncoding EncodingOfStyle(string? styleName, string? fontName, string? bigFontName)
    {
        LegacyEncoding enc = EncodingOfFont(fontName);
        if (enc != LegacyEncoding.None) return enc;
        // A bigfont counts only when it is TCVN3; a VNI bigfont never sets the style's encoding.
        if (EncodingOfFont(bigFontName) == LegacyEncoding.Tcvn3) return LegacyEncoding.Tcvn3;
        if (styleName?.StartsWith("A.SPIRIT", StringComparison.OrdinalIgnoreCase) == true)
            return LegacyEncoding.Tcvn3;
        // This match is ordinal and case-sensitive, unlike the ".vn" prefix test on font names.
        if (styleName != null && styleName.Contains(".Vn", StringComparison.Ordinal)) return LegacyEncoding.Tcvn3;
        return LegacyEncoding.None;
    }

    public static bool LooksLikeLegacyStyle(string? styleName, string? fontFile, string? bigFontFile) =>
        EncodingOfStyle(styleName, fontFile, bigFontFile) == LegacyEncoding.Tcvn3;


    /// <summary>
    /// Giải mã chữ theo kiểu mã hoá của phông sang Unicode tiếng Việt; với phông chỉ có chữ hoa
    /// (<paramref name="uppercase"/>) thì đổi kết quả sang chữ hoa.
    /// </summary>
    public static string Decode(string text, LegacyEncoding encoding, bool uppercase = false)
    {
        if (string.IsNullOrEmpty(text)) return text;
        string ra = encoding == LegacyEncoding.Tcvn3 ? Decode(text)
            : encoding == LegacyEncoding.Vni ? DecodeVni(text)
            : text;
        // Uppercasing is skipped for None so plain text passes through unchanged.
        return !uppercase || encoding == LegacyEncoding.None ? ra : ra.ToUpperInvariant();
    }

    /// <summary>Giải mã TCVN3, nhận diện hoa/thường từng từ từ dữ liệu. Dùng
    /// <see cref="Decode(string,LegacyEncoding,bool)"/> khi đã biết phông.</summary>
    public static string Decode(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;

        var ketQua = new StringBuilder(text.Length);
        var tuHienTai = new StringBuilder();
        // The lowercase check runs over the whole input once, and every word's case decision uses
        // it.
        bool dongCoChuThuong = CoChuThuongAscii(text);

        void XaTu()
        {
            if (tuHienTai.Length == 0) return;
            ketQua.Append(DichTuMotTu(tuHienTai.ToString(), dongCoChuThuong));
            tuHienTai.Clear();
        }

        foreach (char c in text)
        {
            // Whitespace splits words and is copied through as is, so spacing and line breaks are
            // kept.
            if (char.IsWhiteSpace(c))
            {
                XaTu();
                ketQua.Append(c);
            }
            else
            {
                tuHienTai.Append(c);
            }
        }
        XaTu();
        return ketQua.ToString();
    }

    /// <summary>Có chữ Latin thường ASCII trong chuỗi (không tính mã %%X).</summary>
    private static bool CoChuThuongAscii(string s)
    {
        for (int i = 0; i < s.Length; i++)
        {
            // bỏ qua mã %%X, không xét theo hoa thường
            if (s[i] == '%' && i + 1 < s.Length && s[i + 1] == '%') { i += 2; continue; }
            char c = s[i];
            if (c >= 'a' && c <= 'z') return true;
        }
        return false;
    }

    /// <summary>Từ được viết hoa khi có ≥2 mã hoa, hoặc đúng một mã hoa mà cả từ lẫn dòng không có
    /// chữ thường ASCII.</summary>
    private static string DichTuMotTu(string tu, bool dongCoChuThuong)
    {
        int soMaHoa = 0;
        bool coAscii = false;
        for (int i = 0; i < tu.Length; i++)
        {
            if (tu[i] == '%' && i + 1 < tu.Length && tu[i + 1] == '%') { i += 2; continue; } // mã %%X, không xét hoa thường
            char c = tu[i];
            if (c >= 'A' && c <= 'Z' || MaHoaRieng.Contains(tu[i])) soMaHoa++;
            else if (c >= 'a' && c <= 'z') coAscii = true;
        }
        // Example: a lone capital in "Hµ" on a line with no ASCII lowercase makes the whole word
        // uppercase; with lowercase elsewhere on the line it stays as mapped.
        bool vietHoa = soMaHoa >= 2 || (soMaHoa == 1 && !coAscii && !dongCoChuThuong);

        var ketQua = new StringBuilder(tu.Length);
        foreach (char c in tu)
        {
            // Characters without a TCVN3 entry, including ASCII, are copied unchanged and never
            // case-changed.
            if (Bang.TryGetValue(c, out char dich))
                ketQua.Append(vietHoa ? char.ToUpperInvariant(dich) : dich);
            else
                ketQua.Append(c);
        }
        return ketQua.ToString();
    }

    /// <summary>Giải mã VNI: ưu tiên khớp cặp hai ký tự, rồi mới đến mã một ký tự.</summary>
    public static string DecodeVni(string text)
    {
        if (string.IsNullOrEmpty(text)) return text;

        var ketQua = new StringBuilder(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            // The pair is consumed as a unit and the index advances past both characters.
            if (i + 1 < text.Length && VniGiai.TryGetValue(text.Substring(i, 2), out char ro))
            {
                ketQua.Append(ro);
                i++;
                continue;
            }

            char c = text[i];
            // A character with no single-code entry is copied unchanged.
            ketQua.Append(VniGiai.TryGetValue(c.ToString(), out char ra) ? ra : c);
        }
        return ketQua.ToString();
    }

    /// <summary>Một ký tự có biểu diễn được bằng kiểu mã hoá đích không.</summary>
    public static bool CanEncode(char c, LegacyEncoding encoding)
    {
        if (c < 128 || encoding == LegacyEncoding.None) return true;
        return encoding switch
        {
            LegacyEncoding.Tcvn3 => BangNguocTcvn3.ContainsKey(c) || (c <= 255 && !Bang.ContainsKey(c)),
            LegacyEncoding.Vni => VniMa.ContainsKey(c) || (c <= 255 && !VniKyTuMa.Contains(c)),
            _ => true,
        };
    }

    /// <summary>Mã hoá ngược Unicode tiếng Việt thành chữ theo kiểu mã hoá của phông đích; ký tự
    /// không mã hoá được giữ nguyên.</summary>
    public static string Encode(string text, LegacyEncoding encoding)
    {
        if (string.IsNullOrEmpty(text) || encoding == LegacyEncoding.None) return text;
        // The extra capacity allows for VNI, where one letter can become two characters.
        var ketQua = new StringBuilder(text.Length + 8);
        foreach (char c in text)
        {
            // ASCII is always written unchanged, in both encodings.
            if (c < 128) { ketQua.Append(c); continue; }
            if (encoding == LegacyEncoding.Tcvn3 && BangNguocTcvn3.TryGetValue(c, out char deo))
                ketQua.Append(deo);
            else if (encoding == LegacyEncoding.Vni && VniMa.TryGetValue(c, out string? kip))
                ketQua.Append(kip);
            else
                ketQua.Append(c);
        }
        return ketQua.ToString();
    }

    public static bool CanEncode(string text, LegacyEncoding encoding)
    {
        // Empty or null text counts as encodable.
        if (string.IsNullOrEmpty(text)) return true;
        foreach (char c in text)
            if (!CanEncode(c, encoding)) return false;
        return true;
    }
}
