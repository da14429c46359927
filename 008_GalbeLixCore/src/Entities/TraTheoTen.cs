namespace GalbeLix.Core.Entities;

/// <summary>Bảng tra theo tên không phân biệt hoa thường (ghi đè kiểu kích thước ...).</summary>
public static class TraTheoTen
{
    /// <summary>Bản sao mới tra theo tên không phân biệt hoa thường; null = rỗng; tên trùng khác hoa thường thì cái sau thắng.</summary>
    public static Dictionary<string, string> Chuan(IEnumerable<KeyValuePair<string, string>>? nguon)
    {
        var d = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        if (nguon is not null)
            foreach (var (k, v) in nguon)
                if (k is not null) d[k] = v;
        return d;
    }
}
