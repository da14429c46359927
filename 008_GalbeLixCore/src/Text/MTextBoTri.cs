using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Text;

/// <summary>Mảnh chữ trên giấy, gốc ở điểm chèn — đã gồm tỉ lệ cỡ chữ.</summary>
public readonly record struct MTextManh(string Chu, double Dx, double Dy, double Co);

/// <summary>Đoạn nét thẳng (vạch phân số của phép xếp chồng), gốc ở điểm chèn.</summary>
public readonly record struct MTextNetDoan(double X0, double Y0, double X1, double Y1);

/// <summary>
/// Kết quả bố trí một đoạn: các mảnh chữ, các nét và bề rộng của đoạn.
/// </summary>
public sealed record MTextBoTriDoan(
    IReadOnlyList<MTextManh> Manh,
    IReadOnlyList<MTextNetDoan> Net,
    double Rong);

/// <summary>
/// Bố trí chữ trên giấy.
/// </summary>
/// <remarks>
/// Tỉ lệ xếp chồng 0,7; chữ trên/dưới của phép xếp chồng dịch 0,4/-0,18 cỡ chữ gốc.
/// </remarks>
public static class MTextBoTri
{
    public const double TiLeXepChong = 0.7;
    /// <summary>Độ nâng chữ trên của phép xếp chồng, theo cỡ chữ gốc.</summary>
    public const double DichTren = 0.4;
    public const double DichDuoi = -0.18;
    /// <summary>Độ cao vạch phân số theo cỡ chữ gốc.</summary>
    public const double CaoVach = 0.36;
    /// <summary>Đệm mỗi phía của nét phân số theo cỡ chữ gốc.</summary>
    public const double LeVach = 0.08;

    public static MTextBoTriDoan Dung(
        MTextRun d, double coGoc,
        Func<string, double, double> doRong)
    {
        var kieu = d.Style.Stack;
        // A width factor of zero or below counts as 1.
        var heSo = d.Style.Width > 0 ? d.Style.Width : 1;
        double cot(string chu, double co)
        {
            if (string.IsNullOrEmpty(chu)) return 0;
            var n = doRong(chu, co);
            // Measurer results that are NaN, infinite or not positive count as zero width.
            return double.IsFinite(n) && n > 0 ? n * heSo : 0;
        }

        // Được đi cửa phép xếp chồng chỉ khi cú pháp viết ra đúng; không đúng thì rớt về dạng nguyên văn.
        if (kieu != MTextStack.None && MTextFormat.KhungXepChong(d.Text) is { } khung)
            return DungXepChong(kieu, khung.Item1, khung.Item2, coGoc, cot);

        var tiLe = MTextBaselineGeometry.TiLeCo(d.Style.Baseline);
        var co = coGoc * tiLe;
        var dichLen = coGoc * MTextBaselineGeometry.DichLen(d.Style.Baseline);

        // Giãn ký tự: x tích luỹ theo bề rộng từng chữ × hệ số giãn.
        if (Math.Abs(d.Style.Tracking - 1) < 1e-9 || d.Text.Length <= 1)
            return new MTextBoTriDoan(new[] { new MTextManh(d.Text, 0, dichLen, co) }, [], cot(d.Text, co));

        var manh = new List<MTextManh>();
        var x = 0.0;
        foreach (var chu in KyTu(d.Text))
        {
            manh.Add(new MTextManh(chu, x, dichLen, co));
            // Tracking scales the advance after each piece, so the last piece's spacing is
            // included in the returned width.
            x += cot(chu, co) * d.Style.Tracking;
        }
        return new MTextBoTriDoan(manh, [], x);
    }

    private static MTextBoTriDoan DungXepChong(
        MTextStack kieu, string tren, string duoi, double coGoc,
        Func<string, double, double> rong)
    {
        var coPhu = coGoc * TiLeXepChong;
        var rongTren = rong(tren, coPhu);
        var rongDuoi = rong(duoi, coPhu);

        if (kieu == MTextStack.Diagonal)
        {
            // Phân số chéo: chữ trên nâng lên, gạch '/' cỡ gốc ở giữa, chữ dưới hạ xuống, nối tiếp theo chiều ngang.
            var rongGach = rong("/", coGoc);
            var list = new List<MTextManh>();
            // An empty side adds no piece, but the slash is still placed after the top width,
            // which is zero.
            if (tren.Length > 0) list.Add(new MTextManh(tren, 0, coGoc * DichTren, coPhu));
            list.Add(new MTextManh("/", rongTren, 0, coGoc));
            if (duoi.Length > 0) list.Add(new MTextManh(duoi, rongTren + rongGach, coGoc * DichDuoi, coPhu));
            return new MTextBoTriDoan(list, [], rongTren + rongGach + rongDuoi);
        }

        // Hai chữ canh giữa theo bề rộng lớn hơn; phân số có đệm mỗi phía và vạch ngang ở CaoVach cỡ gốc.
        var dem = kieu == MTextStack.Fraction ? coGoc * LeVach : 0;
        // Example: top 3, bottom 5, coGoc 10 with a fraction gives 5 + 2*0.8 = 6.6. The top sits
        // at x 1.8 and the bottom at 0.8.
        var willenTren = Math.Max(rongTren, rongDuoi) + 2 * dem;
        var listChu = new List<MTextManh>();
        if (tren.Length > 0) listChu.Add(new MTextManh(tren, (willenTren - rongTren) / 2, coGoc * DichTren, coPhu));
        if (duoi.Length > 0) listChu.Add(new MTextManh(duoi, (willenTren - rongDuoi) / 2, coGoc * DichDuoi, coPhu));

        var net = kieu == MTextStack.Fraction
            ? new List<MTextNetDoan> { new(0, coGoc * CaoVach, willenTren, coGoc * CaoVach) }
            : [];
        return new MTextBoTriDoan(listChu, net, willenTren);
    }

    /// <summary>Tách theo phần tử văn bản (dùng khi giãn ký tự) — không tách rời dấu khỏi chữ gốc.</summary>
    private static IEnumerable<string> KyTu(string chu)
    {
        // Text elements keep surrogate pairs and combining marks with their base, so tracking
        // never splits a visible character.
        var e = System.Globalization.StringInfo.GetTextElementEnumerator(chu);
        while (e.MoveNext()) yield return (string)e.Current;
    }

    /// <summary>
    /// Lề trái của một dòng: (lề trái + thụt dòng đầu nếu là dòng đầu) × cao.
    /// <c>cao ≤ 0 → 0</c>: chưa biết cỡ chữ thì không thụt lề bừa.
    /// </summary>
    public static double LeDong(MTextThutLe doan, bool dongDau, double cao)
    {
        // Writing !(cao > 0) also sends a NaN height to 0.
        if (doan is null || !(cao > 0)) return 0;
        var v = (doan.Trai + (dongDau ? doan.Dau : 0)) * cao;
        // A negative total indent, from a hanging first line, is clamped to 0 instead of shifting
        // left.
        return double.IsFinite(v) && v > 0 ? v : 0;
    }

    /// <summary>
    /// This returns the part of the free space le that shifts the line. Center takes half, Right
    /// takes none, and every other justification takes all of it.
    /// </summary>
    public static double DoiNgang(TextJustify canh, double le) => canh switch
    {
        TextJustify.Center => le / 2,
        TextJustify.Right => 0,
        _ => le,
    };

    /// <summary>
    /// Hệ số xiên của góc nghiêng ob (độ).
    /// Ob kẹp ±85 độ vì ở ±90 hệ số xiên không xác định.
    /// </summary>
    public static double HeSoXien(double ob) => Math.Tan(Math.Clamp(ob, -85, 85) * Math.PI / 180);
}
