namespace GalbeLix.App;

/// <summary>
/// Tham số dòng lệnh khi khởi động — hiện chỉ <c>--kich-ban</c>.
/// Đọc qua <see cref="Doc"/> (không phân biệt hoa/thường).
/// </summary>
public sealed record ThamSoKhoiDong(string? KichBan)
{
    /// <summary>Cờ `--kich-ban`.</summary>
    public const string CoKichBan = "--kich-ban";

    /// <summary>Giá trị mặc định: không có kịch bản.</summary>
    public static readonly ThamSoKhoiDong Trong = new((string?)null);

    /// <summary>Tham số khởi động cho lần chạy hiện tại.</summary>
    public static ThamSoKhoiDong? HienTai { get; set; }

    /// <summary>
    /// Đọc mảng tham số dòng lệnh truyền vào <c>Main</c>.
    /// <para>
    /// * `--kich-ban &lt;đường dẫn file>` hoặc `--kich-ban=&lt;đường dẫn file>`.
    /// </para>
    /// <para>
    /// Bất cứ tham số nào không nhận biết, hay cờ có giá trị rỗng, đều bị bỏ qua (trả
    /// <see cref="Trong"/>: không có kịch bản) — không bao giờ throw.
    /// </para>
    /// </summary>
    public static ThamSoKhoiDong Doc(string[]? args)
    {
        if (args is null || args.Length == 0) return Trong;
        string? kichBan = null;
        for (var i = 0; i < args.Length; i++)
        {
            var a = args[i];
            if (string.IsNullOrEmpty(a)) continue;
            // The bare flag takes the next argument. A trailing flag with no value is ignored.
            if (string.Equals(a, CoKichBan, StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
            {
                var duong = args[++i];
                // A blank value is still consumed but keeps the earlier path, so the last
                // non-blank flag wins.
                if (!string.IsNullOrWhiteSpace(duong)) kichBan = duong; // ưu tiên cờ sau cùng
                continue;
            }
            // The length check requires text after "=", e.g. "--kich-ban=a.scr" gives "a.scr".
            if (a.Length > CoKichBan.Length + 1 && a.StartsWith(CoKichBan + "=", StringComparison.OrdinalIgnoreCase))
            {
                var duong = a[(CoKichBan.Length + 1)..];
                if (!string.IsNullOrWhiteSpace(duong)) kichBan = duong;
            }
        }
        // Without a path, the shared Trong instance is returned.
        return kichBan is null ? Trong : new ThamSoKhoiDong(kichBan);
    }
}
