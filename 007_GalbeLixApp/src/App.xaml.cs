using System.Windows;
using GalbeLix.Core;
using GalbeLix.Core.CapNhat;
using GalbeLix.Core.NgonNgu;
using GalbeLix.IO;

namespace GalbeLix.App;

public partial class App : Application
{
    static App()
    {
        // Dấu sớm nhất trong log khởi động: cho biết app đã vào tới lớp App.
        KhoiDongTrace.Moc("App: khởi tạo tĩnh (trước App.xaml)");
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        KhoiDongTrace.Moc("App: OnStartup (sau App.xaml, trước cửa sổ)");
        // Đăng ký bắt lỗi toàn cục ngay đầu: lỗi crash được ghi lại để lần chạy sau đọc.
        DispatcherUnhandledException += (_, ev) =>
        {
            BaoLoiSapApp.GhiChoLanSau(ev.Exception, ProductInfo.Version);
        };
        AppDomain.CurrentDomain.UnhandledException += (_, ev) =>
        {
            // ExceptionObject is typed as object and need not be an Exception; in that case `as`
            // passes null to the crash writer.
            BaoLoiSapApp.GhiChoLanSau(ev.ExceptionObject as System.Exception, ProductInfo.Version);
        };

        // Tiến trình được gọi để hoàn tất cập nhật thì làm xong việc đó rồi thoát.
        if (HoanTatCapNhat.ChayNeuDuocYeuCau(e.Args))
        {
            // Shut down and return at once, so an update run never reads arguments, installs the
            // loader, asks for the language or creates a window.
            Shutdown();
            return;
        }

        // Arguments are parsed only after the update check, so HienTai is never set in a process
        // that only finishes an update.
        ThamSoKhoiDong.HienTai = ThamSoKhoiDong.Doc(e.Args);

        // Đăng ký bộ nạp tham chiếu trước khi tạo cửa sổ đầu tiên.
        XrefLoader.Install();

        // Hỏi ngôn ngữ trước khi tạo cửa sổ chính để nó tải đúng ngôn ngữ ngay từ đầu.
        // Trong lúc hộp thoại mở chưa có cửa sổ chính, nên tạm đặt OnExplicitShutdown để
        // đóng hộp thoại không kết thúc app.
        if (ChonNgonNguWindow.NenHoi(e.Args))
        {
            var mode = ShutdownMode;
            ShutdownMode = ShutdownMode.OnExplicitShutdown;
            var dlg = new ChonNgonNguWindow(ChonNgonNguWindow.DoanMacDinh());
            dlg.ShowDialog();
            NgonNguDaLuu.Luu(dlg.MaDaChon);
            // The previous mode comes back only after the dialog has closed. Closing the main
            // window later then ends the app as it normally would.
            ShutdownMode = mode;
        }

        // base.OnStartup raises the Startup event. It runs after the chosen language has been
        // saved.
        base.OnStartup(e);

        var mainWindow = new MainWindow();
        // Khôi phục vị trí cửa sổ đã lưu, đối chiếu với vùng làm việc và toàn bộ màn hình ảo.
        ViTriCuaSoDaLuu.ApDung(mainWindow,
            ViTriCuaSoDaLuu.ChonKhiMo(
                ViTriCuaSoDaLuu.Doc(),
                SystemParameters.WorkArea,
                new System.Windows.Rect(
                    SystemParameters.VirtualScreenLeft, SystemParameters.VirtualScreenTop,
                    SystemParameters.VirtualScreenWidth, SystemParameters.VirtualScreenHeight)));
        ViTriCuaSoDaLuu.TheoDoi(mainWindow);
        MainWindow = mainWindow;
        mainWindow.Show();
    }
}
