using System.Linq;
using System.Text.RegularExpressions;

namespace GalbeLix.Core.Commands;
// Bộ lọc theo TÊN: phân tách bởi ',' (bỏ rỗng + trim), wildcard '*' (→ .*) và '?' (→ .),
// escape phần còn lại (Regex.Escape), neo toàn chuỗi ^...$, IgnoreCase + CultureInvariant.
// Mẫu "" / "*" = khớp mọi tên.
internal static class MauTen
{
    public static System.Func<string, bool> TaoBoLoc(string mau)
    {
        string kh = (mau ?? "").Trim();
        // An empty or lone "*" pattern skips building a regex and matches every name, including
        // null.
        if (kh.Length == 0 || kh == "*") return _ => true;
        // Example: "A*, b?" becomes ^A.*$ and ^b.$. Empty pieces such as ",," are dropped. Escape
        // runs first so that only the user's * and ? turn into wildcards.
        var regexes = kh.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
            .Select(m => new Regex("^" + System.Text.RegularExpressions.Regex.Escape(m).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
            .ToList();
        // Null names are matched as "", so a pattern of only "*" pieces, such as "*,*", still
        // matches them.
        return ten => regexes.Any(r => r.IsMatch(ten ?? ""));
    }

    /// <summary>Tên có khớp mẫu không (cùng luật với TaoBoLoc).</summary>
    public static bool Khop(string mau, string ten) => TaoBoLoc(mau)(ten);

    /// <summary>Mẫu có ký tự đại diện '*' hoặc '?'.</summary>
    public static bool CoKyTuMau(string mau) => (mau ?? "").IndexOfAny(['*', '?']) >= 0;
}
