namespace GalbeLix.Core.NgonNgu;

/// <summary>
/// Ngôn ngữ người dùng đã chọn, lưu giữa các lần chạy: dòng đầu là ngôn ngữ giao diện, dòng hai
/// là ngôn ngữ nội dung thư viện. Chưa từng chọn thì đọc ra (null, null).
/// </summary>
public static class NgonNguDaLuu
{
    /// <summary>Tệp lưu; đổi được để thử.</summary>
    public static string DuongDan { get; set; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalleTia", "ngon-ngu.txt");

    public static (string? GiaoDien, string? NoiDung) Doc()
    {
        try
        {
            if (!File.Exists(DuongDan)) return (null, null);
            var dong = File.ReadAllLines(DuongDan).Select(d => d.Trim()).ToArray();
            string? Lay(int i) => i < dong.Length && dong[i].Length > 0 ? dong[i] : null;
            return (Lay(0), Lay(1));
        }
        catch (IOException) { return (null, null); }
        catch (UnauthorizedAccessException) { return (null, null); }
    }

    /// <summary>Lưu lựa chọn cho cả giao diện lẫn nội dung; mã rỗng thì không ghi.</summary>
    public static void Luu(string? ma)
    {
        if (string.IsNullOrWhiteSpace(ma)) return;
        try
        {
            var dir = Path.GetDirectoryName(DuongDan);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllLines(DuongDan, new[] { ma.Trim(), ma.Trim() });
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
