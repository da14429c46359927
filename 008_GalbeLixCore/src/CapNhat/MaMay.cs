namespace GalbeLix.Core.CapNhat;

/// <summary>
/// Mã máy ẩn danh: một Guid ngẫu nhiên tạo lần đầu chạy và lưu trong thư mục dữ liệu của ZalleTia.
/// </summary>
public static class MaMay
{
    public const string TenTep = "ma-may.txt";

    public static string ThuMucGoc { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalleTia");

    /// <summary>Mã đã lưu, hoặc mã mới (Moi = true) khi chưa có hay tệp hỏng. Không ghi được thì vẫn trả mã mới.</summary>
    public static (string Ma, bool Moi) LayHoacTao()
    {
        string tep = Path.Combine(ThuMucGoc, TenTep);
        try
        {
            if (File.Exists(tep) && Guid.TryParseExact(File.ReadAllText(tep).Trim(), "N", out Guid cu))
                return (cu.ToString("N"), false);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        string ma = Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(ThuMucGoc);
            File.WriteAllText(tep, ma);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return (ma, true);
    }
}
