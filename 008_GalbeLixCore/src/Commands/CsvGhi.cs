using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Đường ra của <b>mọi</b> CSV dự án sinh trong C#.
/// </summary>
public static class CsvGhi
{
    /// <summary>RFC 4180: bọc trong ngoặc kép nếu có dấu phẩy, ngoặc kép hoặc xuống dòng.</summary>
    public static string O(string? gia) => O(gia, ',');

    /// <summary>
    /// Có tham số <b>dấu phân cách</b> (ví dụ CSV chấm phẩy).
    /// </summary>
    public static string O(string? gia, char phanCach)
    {
        // The formula guard runs before quoting, so the added apostrophe ends up inside the
        // quotes.
        string s = ChanCongThuc(gia ?? "");
        // Example: a"b becomes "a""b"; a value with no separator, quote or line break is returned
        // unquoted.
        return s.IndexOf(phanCach) < 0 && s.IndexOfAny(['"', '\n', '\r']) < 0
            ? s
            : "\"" + s.Replace("\"", "\"\"") + "\"";
    }

    /// <summary>
    /// Chặn công thức ở đường ra CSV (Excel, LibreOffice, Numbers dùng chung CSV làm container tính toán).
    ///
    /// <para>Thêm <c>'</c> đầu chuỗi nguy hiểm để ô bị ép kiểu chuỗi khi mở. Giá trị nguyên là <b>số có dấu</b> được giữ lại.</para>
    /// </summary>
    public static string ChanCongThuc(string s)
    {
        // Empty input is returned as is and quoted as nothing.
        if (s.Length == 0) return s;
        // Order matters: the signed-number arm comes first, so "-12.5" and "+1e3" stay as they
        // are, while "-1+2" or "=SUM(A1)" get a leading apostrophe.
        return s[0] switch
        {
            '+' or '-' when SoThuan.IsMatch(s) => s,
            '=' or '+' or '-' or '@' or '\t' or '\r' => "'" + s,
            _ => s,
        };
    }

    /// <summary>
    /// Số có dấu <b>toàn bộ</b>.
    /// </summary>
    private static readonly Regex SoThuan =
        new(@"^[+-]?(\d+([.,]\d+)?|[.,]\d+)([eE][+-]?\d+)?\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Always uses a comma, so fields containing a semicolon are not quoted; for semicolon files,
    /// call O with that separator instead.
    /// </summary>
    public static string Dong(IEnumerable<string?> o) => string.Join(",", o.Select(O));

    /// <summary>
    /// Written with a byte-order mark so spreadsheet programs detect UTF-8.
    /// </summary>
    public static void GhiTep(string path, string noiDung)
        => File.WriteAllText(path, noiDung, new System.Text.UTF8Encoding(true));
}
