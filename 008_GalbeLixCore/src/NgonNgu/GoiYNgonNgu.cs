using System.Text.RegularExpressions;
using GalbeLix.Core.NgonNgu;

namespace GalbeLix.Core.NgonNgu;

/// <summary>
/// Suy ngôn ngữ của một bản cài ZalleTia: từ tham số lang trong đường tải, đuôi ngôn ngữ trong
/// tên tệp zip, hoặc tên thư mục chứa bản cài.
/// </summary>
public static class GoiYNgonNgu
{
    /// <summary>Tham số lang=XX trong đường tải (...?lang=zh)</summary>
    private static readonly Regex ThamSoLang = new(@"[?&]lang=([A-Za-z]{2,3}(?:-[A-Za-z]{2,4})?)",
        RegexOptions.CultureInvariant);

    /// <summary>
    /// Mã ngôn ngữ ở đuôi tên tệp zip ("-vi.zip"), cho phép số bản sao trình duyệt thêm vào ("-vi (1).zip").
    /// Đuôi x64/x86 không phải mã ngôn ngữ — bị loại ở nơi dùng.
    /// </summary>
    private static readonly Regex DuoiTenTep = new(@"-([A-Za-z]{2,3}(?:-[A-Za-z]{2,4})?)(?: \(\d+\))?\.zip$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <param name="urlHoacTep">nơi tải (có thể null) hoặc tên tệp zip ZalleTia-*.zip</param>
    public static string? TuDuongTai(string? urlHoacTep)
    {
        if (string.IsNullOrWhiteSpace(urlHoacTep)) return null;
        var giaTri = urlHoacTep.Trim();

        // A lang= parameter wins over a file-name suffix. The key is matched case-sensitively, so
        // "LANG=" is not seen.
        string? tho = ThamSoLang.Match(giaTri) is { Success: true } dung ? dung.Groups[1].Value : null;
        if (tho == null)
        {
            // Query and fragment are cut first, so "ZalleTia-vi (1).zip?dl=1" still ends in ".zip".
            var duong = giaTri.Split('?', '#')[0];
            if (DuoiTenTep.Match(duong) is { Success: true } ten
                && !ten.Groups[1].Value.Equals("x64", StringComparison.OrdinalIgnoreCase)
                && !ten.Groups[1].Value.Equals("x86", StringComparison.OrdinalIgnoreCase))
                tho = ten.Groups[1].Value;
        }

        return tho == null ? null : NgonNguLenh.ChuanHoa(tho);
    }

    /// <summary>
    /// Tên văn hoá → mã ngôn ngữ: bắt đầu bằng "zh" thì là tiếng Trung giản thể, còn lại lấy phần
    /// trước "-" hoặc "_" và tìm trong các mã được hỗ trợ.
    /// </summary>
    public static string? TuVanHoa(string? tenVanHoa)
    {
        if (string.IsNullOrWhiteSpace(tenVanHoa)) return null;
        var giaTri = tenVanHoa.Trim();
        // Any name starting with "zh", "zh-TW" included, maps to "zh-Hans". Other names use the
        // part before the first '-' or '_', returned in the casing held by CacMa, or null if not
        // listed.
        if (giaTri.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) return "zh-Hans";
        var goc = giaTri.Split('-', '_')[0];
        return NgonNguLenh.CacMa.FirstOrDefault(m => m.Equals(goc, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Đọc các dòng HostUrl/ReferrerUrl trong nội dung Zone.Identifier của tệp tải về.
    /// </summary>
    public static (string? VanHoa, string? NguoiGioi) DocZoneIdentifier(string? noiDung)
    {
        if (string.IsNullOrEmpty(noiDung)) return (null, null);
        string? vanHoa = null, nguoiGioi = null;
        // Lines are trimmed, so CRLF content works. Keys are case-insensitive, and a later line
        // with the same key overwrites an earlier one.
        foreach (var dong in noiDung.Split('\n'))
        {
            var sach = dong.Trim();
            if (sach.StartsWith("HostUrl=", StringComparison.OrdinalIgnoreCase)) vanHoa = sach["HostUrl=".Length..];
            else if (sach.StartsWith("ReferrerUrl=", StringComparison.OrdinalIgnoreCase)) nguoiGioi = sach["ReferrerUrl=".Length..];
        }

        return (vanHoa, nguoiGioi);
    }

    /// <summary>Tên các thư mục cha của tệp, từ gần tới xa, tối đa soCap cấp</summary>
    public static IEnumerable<string> ThuMucCha(string? duongDanTep, int soCap = 4)
    {
        if (string.IsNullOrEmpty(duongDanTep)) yield break;
        var thuMuc = Path.GetDirectoryName(duongDanTep);
        // Stops after soCap names or at the root, whose GetFileName is empty. On Windows,
        // "C:\a\b\c\f.zip" with soCap 4 yields "c", "b", "a".
        for (var i = 0; i < soCap && !string.IsNullOrEmpty(thuMuc); i++)
        {
            var ten = Path.GetFileName(thuMuc);
            if (string.IsNullOrEmpty(ten)) yield break;
            yield return ten;
            thuMuc = Path.GetDirectoryName(thuMuc);
        }
    }

    /// <summary>
    /// Tên tệp zip "ZalleTia..." trong thư mục chứa bản cài, tệp sửa gần nhất lên trước.
    /// </summary>
    public static IEnumerable<string> ZipCanh(IEnumerable<(string Ten, DateTime LuuLan)>? tep)
        => tep == null
            ? []
            : tep.Where(t => t.Ten.StartsWith("ZalleTia", StringComparison.OrdinalIgnoreCase)
                    && t.Ten.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(t => t.LuuLan)
                .Select(t => t.Ten)
                .ToList();

    /// <summary>Mã từ đường tải đầu tiên gỡ được, rồi từ tên văn hoá, cuối cùng "en"</summary>
    public static string Doan(IEnumerable<string> duongTai, string tenVanHoa)
    {
        // Order matters: the first entry that yields a code wins, and "en" is used only when
        // neither the paths nor the culture name give one.
        foreach (var tep in duongTai)
        {
            var ma = TuDuongTai(tep);
            if (ma != null) return ma;
        }

        return TuVanHoa(tenVanHoa) ?? "en";
    }
}
