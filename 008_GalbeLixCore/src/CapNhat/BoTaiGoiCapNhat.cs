using System.IO;
using System.Security.Cryptography;

namespace GalbeLix.Core.CapNhat;

public sealed record KetQuaTai(bool ThanhCong, string? DuongDanGoi, string Loi);

/// <summary>
/// Tải gói cập nhật rồi KIỂM TRA TRƯỚC KHI CHO DÙNG: cỡ và mã băm SHA-256 phải khớp bản tin —
/// khớp thì mới đổi tên vào chỗ của nó, không khớp thì XÓA và báo, không giải nén gói ấy.
///
/// Tệp tạm nằm NGAY cạnh gói cuối cùng, không phải ở %TEMP%: lúc đổi tên phải cùng một ổ đĩa.
/// </summary>
public static class BoTaiGoiCapNhat
{
    /// <summary>Đuôi của tệp tạm trong lúc đang tải.</summary>
    public const string DuoiDangTai = ".dangtai";

    public static async Task<KetQuaTai> TaiVaDoiChieu(
        BanTinCapNhat tin, string thuMucTam,
        Func<CancellationToken, Task<Stream>> moNguon,
        Action<long, long>? bao = null, CancellationToken huy = default)
    {
        // Tên gói: chỉ từ phiên bản AN TOÀN (đã qua HopLePhienBan) và đuôi cố định — không ghép
        // chuỗi tùy ý của bản tin (chống đi-lui thư mục).
        string tenGoi = $"ZalleTia-{tin.PhienBan}-win-x64.zip";
        string dich = Path.Combine(thuMucTam, tenGoi);
        // The partial file sits next to the target so File.Move stays on one volume.
        string tam = dich + DuoiDangTai;
        try
        {
            Directory.CreateDirectory(thuMucTam);
            // A partial file left from an earlier attempt is removed first, because CreateNew
            // below fails if the file exists.
            if (File.Exists(tam)) File.Delete(tam);

            long daTai = 0;
            bool qua = false;
            using (Stream nguon = await moNguon(huy).ConfigureAwait(false))
            using (var ra = new FileStream(tam, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var dem = new byte[64 * 1024];
                while (true)
                {
                    int doc = await nguon.ReadAsync(dem, huy).ConfigureAwait(false);
                    if (doc <= 0) break;
                    daTai += doc;
                    // Chặn nguồn gửi về NHIỀU hơn bản tin khai — không đợi tải hết rồi mới phát hiện.
                    if (daTai > tin.CoByte) { qua = true; break; }
                    await ra.WriteAsync(dem.AsMemory(0, doc), huy).ConfigureAwait(false);
                    // Progress is reported as (bytes so far, declared size).
                    bao?.Invoke(daTai, tin.CoByte);
                }
            }
            // Cleanup happens after the using block so the file handle is already closed.
            if (qua)
            {
                Don(tam);
                return new KetQuaTai(false, null, $"Gói tải về dài hơn khai báo ({tin.CoByte} byte) — đã dừng.");
            }

            long thucTe = new FileInfo(tam).Length;
            // Only a short download can reach here; an oversized one was stopped in the loop.
            if (thucTe != tin.CoByte)
            {
                File.Delete(tam);
                return new KetQuaTai(false, null, $"Gói tải về {thucTe} byte, bản tin khai {tin.CoByte} byte — tải thiếu.");
            }
            // The hash is computed over the finished file, only after its size matched.
            if (!string.Equals(BamTep(tam), tin.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(tam);
                return new KetQuaTai(false, null, "Mã băm gói tải về không khớp bản tin — không dùng gói này.");
            }

            // An existing package with the same name is replaced only after the new one passed
            // both checks.
            if (File.Exists(dich)) File.Delete(dich);
            File.Move(tam, dich);
            return new KetQuaTai(true, dich, "");
        }
        catch (OperationCanceledException)
        {
            // Hủy giữa chừng phải dọn tệp tạm, không bỏ lại.
            Don(tam);
            return new KetQuaTai(false, null, "Đã hủy tải.");
        }
        catch (Exception ex)
        {
            Don(tam);
            return new KetQuaTai(false, null, $"Không tải được gói cập nhật: {ex.Message}");
        }
    }

    private static void Don(string tam)
    {
        try { if (File.Exists(tam)) File.Delete(tam); }
        catch (IOException) { /* đang bị tiến trình khác dùng — bỏ qua */ }
    }

    public static string BamTep(string duongDan)
    {
        using FileStream fs = File.OpenRead(duongDan);
        // Lowercase hex, 64 characters, the same form the notice stores.
        return Convert.ToHexString(SHA256.HashData(fs)).ToLowerInvariant();
    }
}
