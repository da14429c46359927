using System.Globalization;
using System.Text.RegularExpressions;

namespace GalbeLix.Core.Geometry;

/// <summary>
/// Đổi các số viết kiểu feet-inch trong một chuỗi nhập (số, toạ độ, @dx,dy, d&lt;góc) ra số inch thường:
/// <c>5'</c> → 60, <c>5'6"</c> hoặc <c>5'-6"</c> → 66, <c>6-1/2"</c> → 6.5, <c>1/2"</c> → 0.5. Phần không phải
/// feet-inch giữ nguyên, nên chuỗi không có dấu ' hay " đi qua y nguyên.
/// </summary>
public static partial class FeetInchParser
{
    // feet' [ -? inch [ -? tử/mẫu ] " ]   |   inch [ -? tử/mẫu ] "   |   tử/mẫu "
    [GeneratedRegex("""(?<am>-)?(?:(?<ft>\d+(?:\.\d+)?)'(?:\s*-?\s*(?<in>\d+(?:\.\d+)?)?(?:[\s-]*(?<tu>\d+)/(?<mau>\d+))?")?|(?<in2>\d+(?:\.\d+)?)(?:[\s-]+(?<tu2>\d+)/(?<mau2>\d+))?"|(?<tu3>\d+)/(?<mau3>\d+)")""")]
    private static partial Regex MauFeetInch();

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public static string NormalizeEntry(string? text)
    {
        if (string.IsNullOrEmpty(text) || (text.IndexOf('\'') < 0 && text.IndexOf('"') < 0)) return text ?? "";
        return MauFeetInch().Replace(text, m =>
        {
            double So(string nhom) => m.Groups[nhom].Success ? double.Parse(m.Groups[nhom].Value, Inv) : 0;
            double PhanSo(string tu, string mau) =>
                m.Groups[tu].Success && So(mau) != 0 ? So(tu) / So(mau) : 0;
            double inch = So("ft") * 12 + So("in") + PhanSo("tu", "mau") + So("in2") + PhanSo("tu2", "mau2") + PhanSo("tu3", "mau3");
            if (m.Groups["am"].Success) inch = -inch;
            return inch.ToString("0.########", Inv);
        });
    }
}
