namespace GalbeLix.Core.Ui;

/// <summary>
/// Đếm số lần mỗi lệnh đã khởi chạy (để gợi ý lệnh xếp lệnh hay dùng lên trước),
/// lưu mỗi dòng "TÊN&lt;tab&gt;số lần" vào tệp của người dùng.
/// </summary>
public sealed class LenhDaDung
{
    private readonly Dictionary<string, int> _soLan = new(StringComparer.OrdinalIgnoreCase);

    public static string DuongDanMacDinh => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalleTia", "lenh-da-dung.txt");

    public string DuongDan { get; }

    private LenhDaDung(string duongDan) => DuongDan = duongDan;

    /// <summary>Nạp số đếm đã lưu; tệp thiếu, hỏng dòng nào thì bỏ dòng đó.</summary>
    public static LenhDaDung Nap(string? duongDan = null)
    {
        var kq = new LenhDaDung(duongDan ?? DuongDanMacDinh);
        try
        {
            if (File.Exists(kq.DuongDan))
                foreach (var dong in File.ReadAllLines(kq.DuongDan))
                {
                    var phan = dong.Split('\t');
                    if (phan.Length == 2 && phan[0].Trim().Length > 0 && int.TryParse(phan[1], out var n) && n > 0)
                        kq._soLan[phan[0].Trim()] = n;
                }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        return kq;
    }

    public int SoLan(string ten) => _soLan.TryGetValue(ten, out var n) ? n : 0;

    /// <summary>Ghi nhận một lần chạy lệnh rồi lưu.</summary>
    public void GhiNhan(string ten)
    {
        if (string.IsNullOrWhiteSpace(ten)) return;
        ten = ten.Trim().ToUpperInvariant();
        _soLan[ten] = SoLan(ten) + 1;
        try
        {
            var dir = Path.GetDirectoryName(DuongDan);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllLines(DuongDan, _soLan.Select(p => p.Key + "\t" + p.Value));
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
