using System.IO;
using System.Text;
using System.Text.Json;

namespace GalbeLix.Core.Document;

/// <summary>
/// Mẫu bản vẽ — một bản vẽ đã dựng trước, tệp riêng đuôi <see cref="DuoiMau"/>. Bản vẽ
/// mới (NEW, QNEW, Ctrl+N) dựng từ mẫu đặt làm mặc định; chưa đặt thì bộ mặc định +
/// bộ lớp của bản vẽ đang mở (<see cref="KeThuaBoLop"/>).
/// </summary>
public static class MauBanVe
{
    public const string DuoiMau = ".zalletiat.json";
    public const string TenTepCaiDat = "mau-ban-ve.txt";
    public const string TenThuMucMau = "Template";

    /// <summary>Thư mục gốc lưu trữ — mặc định %APPDATA%\ZalleTia, app có thể đổi trước khi tải bản vẽ đầu tiên.</summary>
    public static string ThuMucGoc { get; set; }
        = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalleTia");

    /// <summary>Thư mục mặc định gợi ý cho hộp Lưu Mẫu.</summary>
    public static string ThuMucMau => Path.Combine(ThuMucGoc, TenThuMucMau);

    private static string TepCaiDat => Path.Combine(ThuMucGoc, TenTepCaiDat);

    /// <summary>Đường dẫn là tệp mẫu (đuôi <see cref="DuoiMau"/>)?</summary>
    public static bool LaTepMau(string? duongDan) =>
        !string.IsNullOrEmpty(duongDan)
        && duongDan.EndsWith(DuoiMau, StringComparison.OrdinalIgnoreCase);

    public static string ThemDuoiMau(string duongDan)
    {
        if (LaTepMau(duongDan)) return duongDan;
        // The double suffix ".zalletia.json" is checked before ".json", so "a.zalletia.json" becomes
        // "a.zalletiat.json" and not "a.zalletia.zalletiat.json".
        foreach (var duoi in new[] { ".zalletia.json", ".json" })
            if (duongDan.EndsWith(duoi, StringComparison.OrdinalIgnoreCase))
                return duongDan[..^duoi.Length] + DuoiMau;
        return duongDan + DuoiMau;
    }

    /// <summary>Đường dẫn mẫu đặt mặc định (ghi một dòng duy nhất vào mau-ban-ve.txt); null = chưa đặt → bản vẽ mới dùng bộ mặc định + bộ lớp bản đang mở.</summary>
    public static string? MauMacDinh
    {
        get
        {
            try
            {
                if (!File.Exists(TepCaiDat)) return null;
                // Only the first line counts; Trim also removes a trailing '\r' from CRLF files.
                // Any read error is treated as "not set".
                var dong = File.ReadAllText(TepCaiDat).Split('\n')[0].Trim();
                return dong.Length == 0 ? null : dong;
            }
            catch (Exception)
            {
                return null;
            }
        }
        set
        {
            try
            {
                var duongDan = value?.Trim();
                if (string.IsNullOrEmpty(duongDan))
                {
                    // Setting null or whitespace clears the default by deleting the file; I/O
                    // errors on write or delete are ignored, so the setting may stay unchanged.
                    if (File.Exists(TepCaiDat)) File.Delete(TepCaiDat);
                    return;
                }
                Directory.CreateDirectory(ThuMucGoc);
                // The file is written as UTF-8 without a BOM, so the first line read back does not
                // start with a BOM character.
                File.WriteAllText(TepCaiDat, duongDan, new UTF8Encoding(false));
            }
            catch (Exception)
            {
            }
        }
    }

    /// <summary>Đặt mẫu mặc định và báo kết quả.</summary>
    public static void DaLuuMau(string duongDan, Action<string>? bao)
    {
        MauMacDinh = duongDan;
        bao?.Invoke("Đã lưu mẫu bản vẽ " + duongDan + " — bản vẽ mới (NEW, QNEW, Ctrl+N) sẽ dựng từ mẫu này.");
    }

    /// <summary>
    /// Bản vẽ mới: có mẫu mặc định thì nạp từ đĩa; không có thì bộ mặc định kèm
    /// <see cref="KeThuaBoLop"/>. Mẫu thiếu/hỏng/không phải bản vẽ → rơi về mặc định kèm báo.
    /// </summary>
    public static ProjectDocument TaoBanVeMoi(
        ProjectDocument dangMo, Func<string, ProjectDocument> napMau, Action<string>? bao)
    {
        var duongDan = MauMacDinh;
        if (duongDan != null)
        {
            if (!File.Exists(duongDan))
                bao?.Invoke("Không tìm thấy mẫu bản vẽ " + duongDan + " — bản vẽ mới dùng bộ mặc định.");
            else
            {
                var moi = NapMau(duongDan, napMau);
                if (moi != null) return moi;
                bao?.Invoke("Mẫu bản vẽ " + duongDan + " hỏng hoặc không phải bản vẽ ZalleTia — bản vẽ mới dùng bộ mặc định.");
            }
        }
        var doc = ProjectDocument.CreateDefault();
        KeThuaBoLop.Chep(dangMo, doc);
        return doc;
    }

    private static ProjectDocument? NapMau(string duongDan, Func<string, ProjectDocument> napMau)
    {
        ProjectDocument doc;
        try { doc = napMau(duongDan); }
        catch (Exception) { return null; }
        // An empty layer table or a missing construct counts as a broken template, so the caller
        // falls back to the default document.
        if (doc == null || doc.Layers.Count == 0 || doc.ActiveConstruct == null) return null;
        // The path and source are cleared so the new drawing is not saved over the template file;
        // the timestamps are reset to now.
        doc.FilePath = null;
        doc.TepCadNguon = null;
        doc.CreatedUtc = doc.ModifiedUtc = DateTime.UtcNow;
        // A current layer Id that is not in the table is replaced by layer "0", or otherwise by
        // the first layer.
        if (doc.Layers.All(l => l.Id != doc.CurrentLayerId))
            doc.CurrentLayerId = (doc.Layers.FirstOrDefault(l => l.Name == "0") ?? doc.Layers[0]).Id;
        return doc;
    }
}
