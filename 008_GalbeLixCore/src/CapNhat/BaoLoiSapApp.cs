using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;

namespace GalbeLix.Core.CapNhat;

/// <summary>
/// Báo lỗi sập app. Phần ghi chỉ ghi lỗi ra tệp chờ, không biết đến HttpClient. Phần gửi lo nửa
/// kia: gửi tệp chờ lên máy chủ, rồi xóa (gửi xong) hoặc giữ lại (gửi hụt). Cả hai nửa chung một
/// tệp quyền riêng tư và một tệp chờ — đổi cài đặt thì nửa kia cũng biết ngay.
///
/// Có hai kiểm tra khác nhau: quyền riêng tư hiện tại (DuocPhepGui) và sự hiện diện của tệp chờ
/// (việc có một lỗi nào cần gửi hay không).
/// </summary>
public static class BaoLoiSapApp
{
    public const string TenTepCho = "loi-cho-gui.txt";
    public const string TenTepRiengTu = "quyen-rieng-tu.txt";

    public static string ThuMucGoc { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalleTia");

    private static string TepCho => Path.Combine(ThuMucGoc, TenTepCho);
    private static string TepRiengTu => Path.Combine(ThuMucGoc, TenTepRiengTu);

    /// <summary>
    /// Sending is allowed unless a line reads "bao-loi=0". A missing or unreadable file counts as
    /// allowed.
    /// </summary>
    public static bool DuocPhepGui()
    {
        try
        {
            if (!File.Exists(TepRiengTu)) return true;
            foreach (string dong in File.ReadAllLines(TepRiengTu))
            {
                int bang = dong.IndexOf('=');
                // Key and value are trimmed, so " bao-loi = 0 " also turns reporting off.
                if (bang > 0 && dong[..bang].Trim() == "bao-loi" && dong[(bang + 1)..].Trim() == "0")
                    return false;
            }
            return true;
        }
        catch (Exception) { return true; }
    }

    public static void GhiChoLanSau(Exception loi, string phienBan)
    {
        try
        {
            // When the user has opted out, nothing is written, so no report waits on disk.
            if (!DuocPhepGui()) return;
            string? ban = ThongKeApp.SoPhienBan(phienBan);
            string? kieu = loi?.GetType().FullName;
            // Only the normalized version and a type name matching KhuonKieu are stored. The
            // exception message and stack trace never reach the file.
            if (ban == null || kieu == null || !KhuonKieu.IsMatch(kieu)) return;
            Directory.CreateDirectory(ThuMucGoc);
            // Each call overwrites the pending file, so only the latest crash is kept.
            File.WriteAllText(TepCho, $"ban={ban}\nkieu={kieu}\n");
        }
        catch (Exception) { }
    }

    private static readonly Regex KhuonKieu = new(@"^[A-Za-z0-9_.`+]{1,200}$",
        RegexOptions.CultureInvariant);

    public static async Task<bool> GuiNeuCoAsync(HttpClient http,
        string goc = "https://zalletia.com", CancellationToken huy = default)
    {
        try
        {
            if (!File.Exists(TepCho)) return false;
            // Opting out after a crash was saved discards the pending report unsent.
            if (!DuocPhepGui()) { File.Delete(TepCho); return false; }

            string? ban = null, kieu = null;
            foreach (string dong in File.ReadAllLines(TepCho))
            {
                int bang = dong.IndexOf('=');
                if (bang <= 0) continue;
                string khoa = dong[..bang], gia = dong[(bang + 1)..].Trim();
                if (khoa == "ban") ban = ThongKeApp.SoPhienBan(gia);
                else if (khoa == "kieu" && KhuonKieu.IsMatch(gia)) kieu = gia;
            }
            // A pending file missing either field is deleted rather than retried on every start.
            if (ban == null || kieu == null) { File.Delete(TepCho); return false; }

            using var noiDung = new StringContent(kieu, Encoding.UTF8, "text/plain");
            using HttpResponseMessage reply = await http.PostAsync(
                    goc + "/loi/" + ban, noiDung, huy)
                .ConfigureAwait(false);
            // On a failed status the file stays for the next attempt.
            if (!reply.IsSuccessStatusCode) return false;
            File.Delete(TepCho);
            return true;
        }
        catch (Exception) { return false; }
    }

    public static async Task<bool> GuiBangMangThatAsync(string phienBan)
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
        http.DefaultRequestHeaders.UserAgent.TryParseAdd(ThongKeApp.UserAgent(phienBan));
        return await GuiNeuCoAsync(http).ConfigureAwait(false);
    }
}
