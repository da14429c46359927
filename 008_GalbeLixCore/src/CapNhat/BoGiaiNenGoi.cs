using System.IO;
using System.IO.Compression;
using System.Linq;

namespace GalbeLix.Core.CapNhat;

public sealed record KetQuaGiaiNen(bool ThanhCong, string? ThuMucBanMoi, string Loi);

/// <summary>
/// Giải gói đã KIỂM SỐ xong (<c>BoTaiGoiCapNhat</c>) vào thư mục bản mới đặt cạnh bản đang
/// chạy.
/// </summary>
public static class BoGiaiNenGoi
{
    public static KetQuaGiaiNen GiaiNen(string duongDanGoi, string thuMucRa)
    {
        try
        {
            // The output folder is emptied first so files from an earlier extraction cannot mix
            // into the new version.
            if (Directory.Exists(thuMucRa))
                Directory.Delete(thuMucRa, recursive: true);
            Directory.CreateDirectory(thuMucRa);
            string thuMucRaGoc = Path.GetFullPath(thuMucRa);

            using (ZipArchive archive = ZipFile.OpenRead(duongDanGoi))
            {
                foreach (ZipArchiveEntry muc in archive.Entries)
                {
                    // Mục thư mục: thư mục sẽ được tạo khi tới mục tệp nằm bên trong.
                    if (muc.Name == "") continue;

                    string diaChi = Path.GetFullPath(Path.Combine(thuMucRaGoc, muc.FullName));
                    // Tên chèn "../" hay đường dẫn tuyệt đối (Zip Slip) bị chặn ở đây.
                    if (!diaChi.StartsWith(thuMucRaGoc + Path.DirectorySeparatorChar,
                            StringComparison.OrdinalIgnoreCase))
                        return new KetQuaGiaiNen(false, null,
                            $"Gói có mục ghi ra ngoài thư mục giải nén: '{muc.FullName}' — không dùng gói này.");

                    Directory.CreateDirectory(Path.GetDirectoryName(diaChi)!);
                    // overwrite lets a later entry with the same path replace an earlier one.
                    muc.ExtractToFile(diaChi, overwrite: true);
                }
            }

            // The shortest path wins, so ZalleTia.exe at the top level beats a copy in a
            // subfolder. Its folder becomes the new version folder.
            string? tepChay = Directory.EnumerateFiles(
                    thuMucRaGoc, "ZalleTia.exe", SearchOption.AllDirectories)
                .OrderBy(p => p.Length)
                .FirstOrDefault();
            if (tepChay == null)
                return new KetQuaGiaiNen(false, null, "Gói giải nén ra không có ZalleTia.exe.");

            return new KetQuaGiaiNen(true, Path.GetDirectoryName(tepChay)!, "");
        }
        catch (Exception ex)
        {
            return new KetQuaGiaiNen(false, null, $"Không giải nén được gói: {ex.Message}");
        }
    }
}
