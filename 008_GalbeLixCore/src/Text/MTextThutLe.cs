using System.Globalization;
using System.Text;

namespace GalbeLix.Core.Text;

/// <summary>
/// Thụt lề một đoạn MText, tính theo bội của cao chữ: <see cref="Dau"/> thụt dòng đầu (so với lề trái,
/// có thể âm — thụt treo), <see cref="Trai"/> lề trái. <see cref="Ma"/> giữ nguyên văn các mã <c>\p…;</c>
/// của đoạn (null khi đoạn không có mã).
/// </summary>
public sealed record MTextThutLe(double Dau, double Trai, string? Ma = null)
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static readonly MTextThutLe Khong = new(0, 0);

    public bool CoThut => Dau != 0 || Trai != 0;

    public bool CungThut(double dau, double trai) => Math.Abs(Dau - dau) < 1e-9 && Math.Abs(Trai - trai) < 1e-9;

    /// <summary>
    /// Các tham số của mọi mã <c>\p…;</c> trong <paramref name="ma"/>, theo thứ tự: <c>\pxi-3,l3;</c> →
    /// <c>i-3</c>, <c>l3</c> (bỏ tiền tố <c>x</c>).
    /// </summary>
    public static IEnumerable<string> ThamSoCacMa(string? ma)
    {
        if (string.IsNullOrEmpty(ma)) yield break;
        int i = 0;
        while ((i = ma.IndexOf("\\p", i, StringComparison.Ordinal)) >= 0)
        {
            int semi = ma.IndexOf(';', i + 2);
            if (semi < 0) yield break;
            var than = ma.Substring(i + 2, semi - i - 2);
            if (than.StartsWith('x')) than = than[1..];
            foreach (var t in than.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                yield return t;
            i = semi + 1;
        }
    }

    /// <summary>Áp một tham số lên (thụt đầu, lề trái): <c>i</c> đặt thụt đầu, <c>l</c> đặt lề trái; tham số khác giữ nguyên.</summary>
    public static (double, double) ApThamSo(double dau, double trai, string thamSo)
    {
        if (thamSo.Length < 2 || thamSo[0] is not ('i' or 'l')) return (dau, trai);
        if (!double.TryParse(thamSo.AsSpan(1), NumberStyles.Float, Inv, out double v) || !double.IsFinite(v)) return (dau, trai);
        return thamSo[0] == 'i' ? (v, trai) : (dau, v);
    }

    /// <summary>Mã có tham số nào ngoài thụt đầu/lề trái (căn lề, tab, lề phải…) không.</summary>
    public static bool CoMucKhac(string? ma) => ThamSoCacMa(ma).Any(t => t[0] is not ('i' or 'l'));

    /// <summary>Dựng mã <c>\pxi…,l…[,tham số khác của ma];</c> cho thụt lề mới, giữ các tham số khác của mã cũ.</summary>
    public static string MaVoi(string? ma, double dau, double trai)
    {
        var sb = new StringBuilder("\\pxi");
        sb.Append(dau.ToString("0.####", Inv)).Append(",l").Append(trai.ToString("0.####", Inv));
        foreach (var t in ThamSoCacMa(ma))
            if (t[0] is not ('i' or 'l')) sb.Append(',').Append(t);
        return sb.Append(';').ToString();
    }
}
