using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

namespace GalbeLix.Core.Document;

/// <summary>
/// Định dạng hiển thị của một ô. Chuỗi hoá qua <see cref="ToString"/>, đọc lại qua <see cref="Parse"/>.
/// </summary>
public sealed record CellFormat
{
    /// <summary>Số chữ số thập phân tối đa.</summary>
    public const int MaxDecimals = 15;

    /// <summary>Độ dài tối đa của tiền tố, hậu tố và mẫu ngày.</summary>
    public const int MaxAffixLength = 32;

    /// <summary>Mẫu ngày mặc định.</summary>
    public const string DefaultDateFormat = "dd/MM/yyyy";

    private readonly CellDataType _type;
    private readonly int _decimals = 2;
    private readonly bool _thousands;
    private readonly bool _decimalComma;
    private readonly string _prefix = "";
    private readonly string _suffix = "";
    private readonly string _dateFormat = DefaultDateFormat;
    private readonly CellAngleUnit _angleUnit;
    private readonly bool _percentIsFraction;

    /// <summary>Định dạng không kiểu.</summary>
    public static readonly CellFormat General = new CellFormat();

    /// <summary>Kiểu hiển thị của ô; mặc định <see cref="CellDataType.General"/>.</summary>
    public CellDataType Type
    {
        get => _type;
        init => _type = value;
    }

    /// <summary>Số chữ số thập phân, giới hạn trong [0, <see cref="MaxDecimals"/>]. Mặc định 2.</summary>
    public int Decimals
    {
        get => _decimals;
        // Out-of-range input is clamped, so 20 becomes 15 and -1 becomes 0.
        init => _decimals = Math.Clamp(value, 0, MaxDecimals);
    }

    /// <summary>Có tách nhóm hàng nghìn hay không.</summary>
    public bool Thousands
    {
        get => _thousands;
        init => _thousands = value;
    }

    /// <summary>Dùng dấu phẩy làm dấu thập phân (và dấu chấm tách nghìn).</summary>
    public bool DecimalComma
    {
        get => _decimalComma;
        init => _decimalComma = value;
    }

    /// <summary>Tiền tố đặt trước giá trị.</summary>
    public string Prefix
    {
        get => _prefix;
        init => _prefix = LamSach(value);
    }

    /// <summary>Hậu tố đặt sau giá trị.</summary>
    public string Suffix
    {
        get => _suffix;
        init => _suffix = LamSach(value);
    }

    /// <summary>Mẫu ngày .NET dùng khi <see cref="Type"/> là <see cref="CellDataType.Date"/>.</summary>
    public string DateFormat
    {
        get => _dateFormat;
        // A blank pattern falls back to the default instead of being cleaned to empty.
        init => _dateFormat = string.IsNullOrWhiteSpace(value) ? DefaultDateFormat : LamSach(value);
    }

    /// <summary>Đơn vị hiển thị khi kiểu của ô là <see cref="CellDataType.Angle"/>.</summary>
    public CellAngleUnit AngleUnit
    {
        get => _angleUnit;
        init => _angleUnit = value;
    }

    /// <summary>
    /// Với <see cref="CellDataType.Percentage"/>: <see langword="true"/> thì giá trị là phân số
    /// (0,25 hiển 25%), <see langword="false"/> thì hiển nguyên giá trị.
    /// </summary>
    public bool PercentIsFraction
    {
        get => _percentIsFraction;
        init => _percentIsFraction = value;
    }

    /// <summary><c>true</c> khi ô không có kiểu.</summary>
    public bool IsGeneral => Type == CellDataType.General;

    /// <summary>Định dạng mặc định cho mỗi kiểu.</summary>
    public static CellFormat DefaultFor(CellDataType type) => type switch
    {
        CellDataType.Currency => new CellFormat { Type = type, Decimals = 2, Thousands = true, Prefix = "$" },
        CellDataType.WholeNumber => new CellFormat { Type = type, Decimals = 0 },
        CellDataType.Percentage => new CellFormat { Type = type, Decimals = 0 },
        CellDataType.Angle => new CellFormat { Type = type, Decimals = 2 },
        _ => new CellFormat { Type = type },
    };

    /// <summary>Bỏ ký tự điều khiển và cắt còn tối đa <see cref="MaxAffixLength"/> ký tự, không cắt đôi cặp surrogate.</summary>
    private static string LamSach(string? s)
    {
        if (string.IsNullOrEmpty(s)) return "";
        var b = new StringBuilder(s.Length);
        foreach (var c in s) if (!char.IsControl(c)) b.Append(c);
        var r = b.ToString();
        if (r.Length <= MaxAffixLength) return r;
        var den = MaxAffixLength;
        // If the cut would leave a high surrogate as the last char, cut one earlier so no lone
        // half of a pair remains. With a 32 limit the result is then 31 chars.
        if (char.IsHighSurrogate(r[den - 1])) den--;
        return r[..den];
    }

    /// <summary>Bảng kiểu ↔ tên dùng trong chuỗi định dạng.</summary>
    private static readonly (CellDataType Type, string Name)[] TenKieu =
    {
        (CellDataType.General, "General"),
        (CellDataType.Angle, "Angle"),
        (CellDataType.Currency, "Currency"),
        (CellDataType.Date, "Date"),
        (CellDataType.DecimalNumber, "Decimal"),
        (CellDataType.Percentage, "Percentage"),
        (CellDataType.Point, "Point"),
        (CellDataType.Text, "Text"),
        (CellDataType.WholeNumber, "Whole"),
    };

    /// <summary>
    /// Chuỗi hoá định dạng: tên kiểu, theo sau là các cặp <c>;khoá=giá trị</c> (giá trị được mã hoá URI,
    /// số theo <see cref="CultureInfo.InvariantCulture"/>). General và Text chỉ có tên kiểu; Date chỉ có <c>f</c>.
    /// </summary>
    public override string ToString()
    {
        // Every CellDataType needs a row in TenKieu, or First throws here.
        var ten = TenKieu.First(t => t.Type == Type).Name;
        if (Type is CellDataType.General or CellDataType.Text) return ten;
        var sb = new StringBuilder(ten);
        // Values are URI-escaped, so a ';' or '=' inside a prefix, suffix or date pattern cannot
        // break the split in Parse.
        void Ghi(string k, string v) => sb.Append(';').Append(k).Append('=').Append(Uri.EscapeDataString(v));
        var B = CultureInfo.InvariantCulture;
        // Date formats carry only the pattern; the numeric keys are not written.
        if (Type == CellDataType.Date) { Ghi("f", DateFormat); return sb.ToString(); }
        if (Type == CellDataType.Angle) Ghi("u", ((int)AngleUnit).ToString(B));
        Ghi("d", Decimals.ToString(B));
        Ghi("g", Thousands ? "1" : "0");
        Ghi("c", DecimalComma ? "1" : "0");
        Ghi("p", Prefix);
        Ghi("s", Suffix);
        if (Type == CellDataType.Percentage)
            Ghi("r", PercentIsFraction ? "1" : "0");
        return sb.ToString();
    }

    /// <summary>
    /// Đọc lại chuỗi từ <see cref="ToString"/>. Chuỗi rỗng hoặc tên kiểu lạ cho <see cref="General"/>;
    /// khoá lạ hoặc giá trị hỏng bị bỏ qua.
    /// </summary>
    public static CellFormat Parse(string? chuoi)
    {
        if (string.IsNullOrWhiteSpace(chuoi)) return General;
        var phan = chuoi.Split(';');
        // Type names match case-insensitively after trimming.
        var kieu = TenKieu.FirstOrDefault(t => string.Equals(t.Name, phan[0].Trim(), StringComparison.OrdinalIgnoreCase));
        // A name that is not found leaves the default tuple, whose Name is null.
        if (kieu.Name is null || kieu.Type == CellDataType.General) return General;
        if (kieu.Type == CellDataType.Text) return DefaultFor(CellDataType.Text);
        // Keys are laid over the type defaults, so a missing key keeps its default, for example
        // "$" for Currency.
        var f = DefaultFor(kieu.Type);
        for (int i = 1; i < phan.Length; i++)
        {
            var eq = phan[i].IndexOf('=');
            // Entries with no '=' or an empty key are skipped.
            if (eq <= 0) continue;
            var khoa = phan[i][..eq];
            string gia;
            // A malformed escape drops only that one entry.
            try { gia = Uri.UnescapeDataString(phan[i][(eq + 1)..]); }
            catch (UriFormatException) { continue; }
            switch (khoa)
            {
                case "d": if (!int.TryParse(gia, NumberStyles.Integer, CultureInfo.InvariantCulture, out var d)) continue;
                    // Out-of-range counts are clamped by the Decimals setter.
                    f = f with { Decimals = d }; break;
                case "g": f = f with { Thousands = gia == "1" }; break;
                case "c": f = f with { DecimalComma = gia == "1" }; break;
                case "p": f = f with { Prefix = gia }; break;
                case "s": f = f with { Suffix = gia }; break;
                case "f": f = f with { DateFormat = gia }; break;
                case "r": f = f with { PercentIsFraction = gia == "1" }; break;
                case "u":
                    // Unit numbers outside the enum are ignored, and the default unit stays.
                    if (int.TryParse(gia, NumberStyles.Integer, CultureInfo.InvariantCulture, out var u)
                        && Enum.IsDefined(typeof(CellAngleUnit), u)) f = f with { AngleUnit = (CellAngleUnit)u };
                    break;
            }
        }
        return f;
    }
}

/// <summary>
/// Áp <see cref="CellFormat"/> lên giá trị thô của ô để được chuỗi hiển thị.
/// </summary>
public static class CellFormatter
{
    /// <summary>
    /// Định dạng giá trị thô. Giá trị không khớp kiểu được trả nguyên; <see langword="null"/> cho chuỗi rỗng.
    /// </summary>
    public static string Format(string? giaTri, CellFormat? f)
    {
        if (giaTri is null) return "";
        // General and Text return the raw value untrimmed.
        if (f is null || f.Type is CellDataType.General or CellDataType.Text) return giaTri;
        var s = giaTri.Trim();
        // Whitespace-only input is returned unchanged.
        if (s.Length == 0) return giaTri;
        // Any formatter returning null falls back to the raw value.
        return ((f.Type switch
        {
            CellDataType.Date => DinhDangNgay(s, f),
            CellDataType.Point => DinhDangDiem(s, f),
            _ when DocSo(s) is { } so => DinhDangSo(so, f),
            _ => null,
        }) ?? giaTri);
    }

    /// <summary>
    /// Đọc số theo <see cref="CultureInfo.InvariantCulture"/>: số vừa decimal thì giữ dạng decimal,
    /// số rất lớn giữ dạng double; không phải số thì trả <see langword="null"/>.
    /// </summary>
    private static So? DocSo(string s)
    {
        var B = CultureInfo.InvariantCulture;
        if (decimal.TryParse(s, NumberStyles.Float, B, out var dec)
            && Math.Abs(dec) < 1e20m)
            return new So(dec == decimal.Zero ? decimal.Zero : dec, 0);            // "-0.0" → 0
        if (double.TryParse(s, NumberStyles.Float, B, out var dbl) && double.IsFinite(dbl))
            return Math.Abs(dbl) < 1e-28 ? new So(0m, 0)
                 : Math.Abs(dbl) < NguongDecimal ? new So((decimal)dbl, 0) : new So(null, dbl);
        return null;
    }

    /// <summary>
    /// When Dec is null, the value exceeds the decimal threshold and Lon holds it.
    /// </summary>
    private readonly record struct So(decimal? Dec, double Lon);

    /// <summary>Từ ngưỡng này trở lên số được giữ dạng double.</summary>
    private const double NguongDecimal = 1e20;

    /// <summary>Các mẫu ngày được chấp nhận khi nhập.</summary>
    private static readonly string[] MauNgayVao =
    {
        "yyyy-M-d", "yyyy-M-d H:mm", "yyyy-M-d H:mm:ss",
        "yyyy-M-d'T'H:mm", "yyyy-M-d'T'H:mm:ss", "yyyy-M-d'T'H:mm:ss.FFFFFFF",
        "d/M/yyyy", "d/M/yyyy H:mm", "d/M/yyyy H:mm:ss",
    };

    /// <summary>Dấu thập phân và dấu tách nghìn theo <see cref="CellFormat.DecimalComma"/>.</summary>
    private static NumberFormatInfo Dau(CellFormat f) => new NumberFormatInfo
    {
        NumberDecimalSeparator = f.DecimalComma ? "," : ".",
        NumberGroupSeparator = f.DecimalComma ? "." : ",",
        NumberGroupSizes = new[] { 3 },
        NumberNegativePattern = 1,
    };

    private static string? DinhDangSo(So so, CellFormat f)
    {
        var nf = Dau(f);
        switch (f.Type)
        {
            case CellDataType.Angle:
                return DinhDangGoc(so, f, nf);
            case CellDataType.Percentage:
                if (so.Dec is { } p)
                    return Bao(f, Chuoi(f.PercentIsFraction ? p * 100m : p, f.Decimals, f.Thousands, nf), "%");
                return Bao(f, ChuoiLon(f.PercentIsFraction ? so.Lon * 100 : so.Lon, f.Decimals, f.Thousands, nf), "%");
            case CellDataType.WholeNumber:
                if (so.Dec is { } w)
                    return Bao(f, Chuoi(w, 0, f.Thousands, nf), "");
                return Bao(f, ChuoiLon(so.Lon, 0, f.Thousands, nf), "");
            default:
                if (so.Dec is { } v)
                    return Bao(f, Chuoi(v, f.Decimals, f.Thousands, nf), "");
                return Bao(f, ChuoiLon(so.Lon, f.Decimals, f.Thousands, nf), "");
        }
    }

    /// <summary>Ghép dấu âm, tiền tố, số, đơn vị và hậu tố.</summary>
    private static string Bao(CellFormat f, (bool Au, string Chuoi) kq, string donVi)
        => (kq.Au ? "-" : "") + f.Prefix + kq.Chuoi + donVi + f.Suffix;

    /// <summary>Góc (giá trị tính bằng độ) hiển theo <see cref="CellFormat.AngleUnit"/>; số quá lớn thì không định dạng.</summary>
    private static string? DinhDangGoc(So so, CellFormat f, NumberFormatInfo nf) => so.Dec is { } d0 ? (f.AngleUnit switch
    {
        CellAngleUnit.Grads => Bao(f, Chuoi(d0 * 10m / 9m, f.Decimals, f.Thousands, nf), "g"),
        CellAngleUnit.Radians => Bao(f, Chuoi(d0 * 3.14159265358979m / 180m, f.Decimals, f.Thousands, nf), "rad"),
        CellAngleUnit.DegMinSec => DinhDangGoc2(d0, f, nf),
        _ => Bao(f, Chuoi(d0, f.Decimals, f.Thousands, nf), "°"),
    }) : null;

    private static string DinhDangGoc2(decimal v, CellFormat f, NumberFormatInfo nf)
    {
        // Làm tròn tổng số giây trước rồi mới tách độ/phút/giây.
        var giay = Math.Round(Math.Abs(v) * 3600m, f.Decimals, MidpointRounding.AwayFromZero);
        var d = Math.Floor(giay / 3600m); var m = Math.Floor((giay - d * 3600m) / 60m); var s = giay - d * 3600m - m * 60m;
        var chuoi = d.ToString("0", nf) + "°" + m.ToString("0", nf) + "'" + s.ToString("F" + f.Decimals, nf) + "\"";
        // The minus sign is shown only when the rounded value is nonzero, so a tiny negative angle
        // prints without "-".
        return Bao(f, (giay != decimal.Zero && v < decimal.Zero, chuoi), "");
    }

    private static string? DinhDangDiem(string s, CellFormat f)
    {
        var tach = s.Split(',');
        // Only 2 or 3 coordinates are accepted.
        if (tach.Length is < 2 or > 3) return null;      // 2 hoặc 3 toạ độ
        var nf = Dau(f);
        var thanh = new List<string>(3);
        foreach (var evrofen in tach)
        {
            var t = evrofen.Trim();
            if (t.Length == 0) return null;
            // Each coordinate must fit the decimal range; huge values reject the whole point.
            if (DocSo(t) is not { Dec: { } d }) return null;
            var (au, chuoi) = Chuoi(d, f.Decimals, f.Thousands, nf);
            thanh.Add((au ? "-" : "") + chuoi);
        }
        // With a decimal comma, coordinates are joined by "; " so the separator differs from the
        // decimal mark.
        return f.Prefix + string.Join(f.DecimalComma ? "; " : ", ", thanh) + f.Suffix;
    }

    private static string? DinhDangNgay(string s, CellFormat f)
    {
        if (!DateTime.TryParseExact(s, MauNgayVao, CultureInfo.InvariantCulture,
                DateTimeStyles.None, out var dt)) return null;
        var dinh = f.DateFormat;
        // A one-char pattern such as "d" would be read as a standard format. The "%" prefix makes
        // .NET treat it as a custom specifier.
        if (dinh.Length == 1) dinh = "%" + dinh;         // mẫu một ký tự là mẫu tùy chỉnh, không phải mẫu chuẩn
        try { return dt.ToString(dinh, CultureInfo.InvariantCulture); }
        catch (FormatException) { return null; }
    }

    /// <summary>
    /// Làm tròn (xa số 0) rồi định dạng trị tuyệt đối; dấu âm trả riêng.
    /// </summary>
    private static (bool Au, string Chuoi) Chuoi(decimal v, int d, bool nghin, NumberFormatInfo nf)
    {
        var dua = Math.Round(v, d, MidpointRounding.AwayFromZero);
        // The sign is taken after rounding, so -0.004 with 2 decimals prints "0.00", not "-0.00".
        var au = dua < decimal.Zero;
        var mag = Math.Abs(dua);
        return (au, mag.ToString((nghin ? "N" : "F") + d, nf));
    }

    private static (bool Au, string Chuoi) ChuoiLon(double v, int d, bool nghin, NumberFormatInfo nf)
    {
        var chu = ChuSoLon(Math.Abs(v));
        if (nghin)
        {
            var sb = new StringBuilder();
            for (var i = 0; i < chu.Length; i++)
            {
                // A separator goes before each digit whose distance from the end is a multiple of
                // 3. "1234567" becomes "1,234,567".
                if (i > 0 && (chu.Length - i) % 3 == 0) sb.Append(nf.NumberGroupSeparator);
                sb.Append(chu[i]);
            }
            chu = sb.ToString();
        }
        // A double at this size has no fractional precision left, so the decimals are filled with
        // zeros.
        return (v < 0, (d > 0 ? chu + nf.NumberDecimalSeparator + new string('0', d) : chu));
    }

    /// <summary>Các chữ số phần nguyên của <paramref name="v"/>, viết đầy đủ không dùng số mũ.</summary>
    internal static string ChuSoLon(double v)
    {
        if (v < 1) return "0";
        var e = v.ToString("R", CultureInfo.InvariantCulture);
        var x = e.IndexOfAny(new[] { 'E', 'e' });
        var man = x < 0 ? e : e[..x];
        var mu = x < 0 ? 0 : int.Parse(e[(x + 1)..], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture);
        var cham = man.IndexOf('.');
        var chu = man.Replace(".", "");
        // Worked example: "1.2345E+21" gives mantissa "1.2345", exponent 21 and digits "12345".
        // Its integer part has 1+21=22 digits, so 17 zeros are appended.
        var evrofen = (cham < 0 ? man.Length : cham) + mu;
        if (evrofen <= 0) return "0";
        // With fewer integer digits than mantissa digits, the fraction digits are dropped rather
        // than rounded.
        return evrofen >= chu.Length ? chu + new string('0', evrofen - chu.Length) : chu[..evrofen];
    }
}
