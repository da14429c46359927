using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows;
using GalbeLix.Core.CapNhat;

namespace GalbeLix.App;

/// <summary>
/// Tiến trình hoàn tất cập nhật: chờ bản cũ thoát, chép bản mới đè lên thư mục
/// cài rồi mở lại ZalleTia.
/// </summary>
internal static class HoanTatCapNhat
{
    private static readonly TimeSpan HanCho = TimeSpan.FromSeconds(60);

    /// <summary>Nếu được gọi với -hoantat, chạy xong và trả true để Main không mở cửa sổ.</summary>
    public static bool ChayNeuDuocYeuCau(string[] args)
    {
        // A fixed file in the temp folder, appended to on every run, so several attempts
        // accumulate in one log.
        string nhatKy = Path.Combine(Path.GetTempPath(), "zalletia-capnhat.log");
        void ghiLai(string dong)
        {
            try
            {
                // UTF-8 with BOM so the Vietnamese text opens correctly in plain editors.
                File.AppendAllText(nhatKy, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {dong}{Environment.NewLine}", new UTF8Encoding(true));
            }
            catch (IOException)
            {
                // Nhật ký không hiện với người dùng; đừng để hỏng nó kéo theo
                // việc không ghi được bản báo lỗi bên dưới.
            }
        }

        ThamSoHoanTat? ts = ThamSoHoanTat.Doc(args);
        if (ts is null)
            return false;

        try
        {
            ghiLai($"Bắt đầu hoàn tất: thư mục cài='{ts.ThuMucCai}', pid cũ={ts.PidCu}");

            // Waits up to HanCho (60 s) for the old process; files are only replaced once it is
            // gone, since a running copy holds its files open.
            if (!BoThayTep.ChoTienTrinhThoat(ts.PidCu, HanCho, TienTrinhConSong))
            {
                // Chưa biết bản cũ đã đóng hay chưa thì không đụng vào tệp.
                ghiLai("Hết hạn chờ mà tiến trình cũ còn sống — KHÔNG thay tệp.");
                Bao("Bản cũ chưa đóng hẳn nên chưa cập nhật được. Đóng hết ZalleTia rồi mở lại để thử tiếp — bản đang dùng vẫn nguyên vẹn.");
                // Returns true even on failure so Main does not open a window from the updater
                // copy.
                return true;
            }

            // The running updater's own folder is the source of the new files; the trailing
            // separator is trimmed so path joins stay consistent.
            string noiMo = AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            KetQuaThay kq = BoThayTep.Thay(noiMo, ts.ThuMucCai);

            ghiLai($"Thay tệp: thành công={kq.ThanhCong}, số tệp={kq.SoTepDaThay}, " +
                   $"khôi phục={kq.DaKhoiPhuc}, lỗi='{kq.Loi}'");
            if (!string.IsNullOrEmpty(kq.GhiChu))
                ghiLai(kq.GhiChu);

            if (!kq.ThanhCong)
            {
                // Two messages: if a rollback happened the old install still runs; otherwise the
                // folder may be half-replaced and the user is pointed to the log.
                Bao(kq.DaKhoiPhuc
                    ? "Cập nhật không xong nên đã trả lại bản cũ — bản đang dùng vẫn chạy được.\n\n" + kq.Loi
                    : "Cập nhật hỏng giữa chừng và không trả lại được bản cũ.\n\n" + kq.Loi +
                      "\n\nHãy tải lại gói đầy đủ tại zalletia.com và giải nén đè lên thư mục này." +
                      "\n\nNhật ký: " + nhatKy);
            }

            // Reopened even after a failed replace, since the rolled-back or partial install is
            // what the user must get back to.
            MoLai(ts.ThuMucCai, ghiLai);
            return true;
        }
        catch (Exception ex)
        {
            ghiLai("Nổ: " + ex);
            Bao("Cập nhật gặp lỗi: " + ex.Message + "\n\nNhật ký: " + nhatKy);
            // Also reopens on an unexpected error so the user is not left without the app.
            MoLai(ts.ThuMucCai, ghiLai);
            return true;
        }
    }

    private static void MoLai(string thuMucCai, Action<string> ghi)
    {
        string exe = Path.Combine(thuMucCai, "ZalleTia.exe");
        try
        {
            if (!File.Exists(exe))
            {
                ghi("Không thấy " + exe + " để mở lại.");
                return;
            }
            // Started through the shell with the install folder as working directory, so the
            // restarted app resolves relative files there rather than in the updater folder.
            Process.Start(new ProcessStartInfo(exe)
            {
                WorkingDirectory = thuMucCai,
                UseShellExecute = true,
            });
            ghi("Đã mở lại " + exe);
        }
        catch (Exception ex)
        {
            ghi("Không mở lại được: " + ex.Message);
            Bao("Đã cập nhật nhưng không tự mở lại được. Hãy chạy ZalleTia.exe trong " + thuMucCai);
        }
    }

    private static bool TienTrinhConSong(int pid)
    {
        try
        {
            using Process p = Process.GetProcessById(pid);
            return !p.HasExited;
        }
        catch (ArgumentException)
        {
            // GetProcessById throws ArgumentException when no process has that id; that counts as
            // exited.
            return false;
        }
    }

    private static void Bao(string loi)
    {
        System.Windows.MessageBox.Show(loi, "ZalleTia — cập nhật", MessageBoxButton.OK, MessageBoxImage.Warning);
    }
}
