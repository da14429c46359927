using System.Collections.Concurrent;
using System.Text.Json;

namespace GalbeLix.Core.NgonNgu;

/// <summary>
/// Ngôn ngữ của lời nhắc và thông báo lệnh. Chữ trong mã viết bằng tiếng Việt (ngôn ngữ nguồn);
/// <see cref="Dich"/> đổi sang ngôn ngữ đang chọn theo bảng LenhDich.&lt;mã&gt;.json gói kèm.
/// </summary>
public static class NgonNguLenh
{
    /// <summary>Ngôn ngữ của chữ viết trong mã.</summary>
    public const string Nguon = "vi";

    /// <summary>Các ngôn ngữ có bảng dịch gói kèm (và giao diện Strings.&lt;mã&gt;.xaml).</summary>
    public static IReadOnlyList<string> CacMa { get; } = ["en", "vi"];

    private static string _ma = "en";

    /// <summary>Ngôn ngữ đang chọn; mã lạ thì giữ tiếng Anh, như giao diện.</summary>
    public static string Ma
    {
        get => _ma;
        set => _ma = ChuanHoa(value) ?? "en";
    }

    private static readonly ConcurrentDictionary<string, BangDichLenh?> _bang = new(StringComparer.Ordinal);

    /// <summary>
    /// Mã ngôn ngữ về đúng dạng trong <see cref="CacMa"/>: "EN-us" → "en", "zh" → "zh-Hans" (khi có);
    /// không hỗ trợ thì null.
    /// </summary>
    public static string? ChuanHoa(string? ma)
    {
        if (string.IsNullOrWhiteSpace(ma)) return null;
        var s = ma.Trim();
        var goc = s.Split('-', '_')[0];
        return CacMa.FirstOrDefault(m => m.Equals(s, StringComparison.OrdinalIgnoreCase))
            ?? CacMa.FirstOrDefault(m => m.Split('-')[0].Equals(goc, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Dịch một câu sang ngôn ngữ <paramref name="ma"/> (mặc định <see cref="Ma"/>); câu không có
    /// trong bảng thì giữ nguyên. Bảng tiếng Anh là dự phòng cho ngôn ngữ khác.
    /// </summary>
    public static string Dich(string? cau, string? ma = null)
    {
        if (string.IsNullOrEmpty(cau)) return cau ?? "";
        var dich = ChuanHoa(ma) ?? Ma;
        var bang = Bang(dich);
        if (bang == null) return cau;
        return BoDichLenh.Dich(cau, bang, dich == Nguon ? null : Bang("en")) ?? cau;
    }

    /// <summary>Bảng dịch của một ngôn ngữ (nạp một lần từ tài nguyên nhúng), không có thì null.</summary>
    private static BangDichLenh? Bang(string ma) => _bang.GetOrAdd(ma, static m =>
    {
        using var s = typeof(NgonNguLenh).Assembly.GetManifestResourceStream($"GalbeLix.Core.NgonNgu.LenhDich.{m}.json");
        if (s == null) return null;
        var cap = JsonSerializer.Deserialize<Dictionary<string, string>>(s);
        return cap == null ? null : new BangDichLenh(cap);
    });
}
