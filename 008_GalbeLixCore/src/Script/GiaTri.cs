using System.Globalization;
using System.Text;

namespace GalbeLix.Core.Script;

/// <summary>Giá trị sống lúc chạy.</summary>
public abstract class GiaTri
{
    protected GiaTri(ViTri vi)
    {
        Vi = vi;
    }

    /// <summary>Vị trí trong bản viết của giá trị này; <see cref="ViTri.KhongRo" /> nếu không rõ.</summary>
    public ViTri Vi { get; }

    /// <summary>Tên kiểu của giá trị, đưa ra thông báo cho người dùng.</summary>
    public abstract string TenKieu { get; }

    /// <summary>"Có" logic trong ngữ cảnh của Salsa: <c>sai</c> là "không", mọi thứ còn lại đều "có".</summary>
    public static bool LaDung(GiaTri gt) => gt is not (LuanLy { Gia: false });

    /// <summary>
    /// So sánh hai giá trị theo nghĩa của phép "=" ở hai đầu phép chia. Hai giá trị thuộc kiểu khác
    /// nhau lúc nào cũng không bằng nhau.
    /// </summary>
    /// <remarks>
    /// Số nguyên và số thực ở hai kiểu khác nhau, nhưng chỉ là độ chính xác của cùng một số — gặp nhau
    /// là Salsa nâng số nguyên lên, rồi mới so. Từ điển và hàm thì so theo danh tính.
    /// </remarks>
    public static bool LaBang(GiaTri a, GiaTri b)
    {
        // Same instance is always equal, so dictionaries and functions compare by identity here
        // and fall through to false later.
        if (ReferenceEquals(a, b))
        {
            return true;
        }

        // Two integers compare as long before any promotion; converting both to double would merge
        // distinct values above 2^53.
        if (a is SoEvrofen na && b is SoEvrofen nb)
        {
            return na.Gia == nb.Gia;
        }

        // Mixed integer and real promote to double, so 2 equals 2.0; NaN never equals anything,
        // including itself, except the same instance.
        if (LaSo(a) && LaSo(b))
        {
            return SoThucCua(a) == SoThucCua(b);
        }

        // Either side implementing ITuNoi decides equality, checked before the type pair switch so
        // it can match values of other kinds.
        if (a is ITuNoi ta)
        {
            return ta.BangVoi(b);
        }

        if (b is ITuNoi tb)
        {
            return tb.BangVoi(a);
        }

        return (a, b) switch
        {
            (Chuoi x, Chuoi y) => string.Equals(x.Gia, y.Gia, System.StringComparison.Ordinal),
            (KyHieu x, KyHieu y) => string.Equals(x.Ten, y.Ten, System.StringComparison.Ordinal),
            (LuanLy x, LuanLy y) => x.Gia == y.Gia,
            (DanhSach x, DanhSach y) => LaBangDanhSach(x, y),
            _ => false
        };
    }

    /// <summary>
    /// Lists are equal element by element with the same rules, recursively; different lengths exit
    /// early.
    /// </summary>
    private static bool LaBangDanhSach(DanhSach x, DanhSach y)
    {
        if (x.Phan.Count != y.Phan.Count)
        {
            return false;
        }

        for (var i = 0; i < x.Phan.Count; i++)
        {
            if (!LaBang(x.Phan[i], y.Phan[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Đúng với hai kiểu số; <see cref="SoEvrofen" /> và <see cref="SoThuc" /> khác kiểu với nhau.</summary>
    public static bool LaSo(GiaTri gt) => gt is SoEvrofen or SoThuc;

    /// <summary>Số ấy dưới dạng số thực.</summary>
    public static double SoThucCua(GiaTri gt) => gt switch
    {
        SoEvrofen x => x.Gia,
        SoThuc x => x.Gia,
        _ => throw new System.InvalidOperationException("SoThucCua chỉ gọi được sau khi đã kiểm LaSo.")
    };

    /// <summary>Giá trị thành chữ gốc: chuỗi trả nguyên nội dung, không bọc dấu ngoặc.</summary>
    public static string ChuoiHienThi(GiaTri gt) => gt is Chuoi chu ? chu.Gia : ChuoiVietRa(gt);

    /// <summary>Giá trị thành dạng mã nguồn của Salsa, phục vụ <c>in</c> và mọi chỗ hiện giá trị ra cho người xem.</summary>
    /// <remarks>
    /// Chuỗi có bọc ngoặc kép. Giá trị không nhận ra thì trả <c>&lt;giá trị lạ&gt;</c> thay vì ném lỗi.
    /// </remarks>
    public static string ChuoiVietRa(GiaTri gt) => gt switch
    {
        SoEvrofen x => x.Gia.ToString(CultureInfo.InvariantCulture),
        SoThuc x => ChuoiSoThuc(x.Gia),
        Chuoi x => ThoatChuoi(x.Gia),
        KyHieu x => x.Ten,
        LuanLy x => x.Gia ? "đúng" : "sai",
        DanhSach x => DanhSachRa(x),
        TuDien x => $"<từ điển {x.SoKhoa} khoá>",
        HamNguoiDung x => $"<hàm {x.Ten}>",
        HamDungSanGiaTri x => $"<hàm dựng sẵn {x.Ham.Ten}>",
        ITuNoi x => x.VietRa(),
        _ => "<giá trị lạ>"
    };

    /// <summary>
    /// Elements are space separated inside parentheses, e.g. a list of 1, "a" and 2.5 gives (1 "a"
    /// 2.5); an empty list gives ().
    /// </summary>
    private static string DanhSachRa(DanhSach ds)
    {
        var sb = new StringBuilder("(");
        for (var i = 0; i < ds.Phan.Count; i++)
        {
            if (i > 0)
            {
                sb.Append(' ');
            }

            sb.Append(ChuoiVietRa(ds.Phan[i]));
        }

        return sb.Append(')').ToString();
    }

    /// <summary>Số thực dạng mã nguồn: luôn có phần thập phân để không lẫn với số nguyên.</summary>
    public static string ChuoiSoThuc(double d)
    {
        // Round-trip format keeps every digit; without the ".0" suffix 3.0 would print as 3 and
        // read back as an integer.
        var chuoi = d.ToString("R", CultureInfo.InvariantCulture);
        // Exponent, NaN and infinity forms are left as is because appending ".0" would make them
        // malformed.
        return chuoi.Contains('.') || chuoi.Contains('E') || chuoi.Contains("NaN") || chuoi.Contains('∞')
            ? chuoi
            : chuoi + ".0";
    }

    /// <summary>
    /// Only quote, backslash, newline, carriage return and tab are escaped; other characters,
    /// including other control characters, pass through unchanged.
    /// </summary>
    private static string ThoatChuoi(string s)
    {
        var sb = new StringBuilder("\"");
        foreach (var c in s)
        {
            switch (c)
            {
                case '"': sb.Append("\\\""); break;
                case '\\': sb.Append("\\\\"); break;
                case '\n': sb.Append("\\n"); break;
                case '\r': sb.Append("\\r"); break;
                case '\t': sb.Append("\\t"); break;
                default: sb.Append(c); break;
            }
        }

        return sb.Append('"').ToString();
    }

    /// <summary>
    /// Shared empty list, also returned by TuDien.ThuTra when a key is missing.
    /// </summary>
    public static readonly DanhSach Rong = new(System.Array.Empty<GiaTri>());
}
