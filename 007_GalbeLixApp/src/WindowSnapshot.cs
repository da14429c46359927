using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace GalbeLix.App;

/// <summary>
/// Chụp cửa sổ ra PNG cho kiểm thử bằng mắt. CHỈ KÍCH HOẠT KHI biến ZALLETIA_SNAPSHOT đặt đường
/// dẫn tệp PNG; chụp một lần sau khi khung hình đầu đã vẽ xong.
/// </summary>
internal static class WindowSnapshot
{
    public static void HookIfRequested(Window window)
    {
        string? path = Environment.GetEnvironmentVariable("ZALLETIA_SNAPSHOT");
        if (string.IsNullOrWhiteSpace(path)) return;
        // ApplicationIdle runs after layout and rendering, so the picture shows the finished window.
        window.Dispatcher.BeginInvoke(DispatcherPriority.ApplicationIdle, new Action(() =>
        {
            try
            {
                var dpi = VisualTreeHelper.GetDpi(window);
                var bmp = new RenderTargetBitmap(
                    Math.Max(1, (int)Math.Ceiling(window.ActualWidth * dpi.DpiScaleX)),
                    Math.Max(1, (int)Math.Ceiling(window.ActualHeight * dpi.DpiScaleY)),
                    dpi.PixelsPerInchX, dpi.PixelsPerInchY, PixelFormats.Pbgra32);
                bmp.Render(window);
                var dir = Path.GetDirectoryName(Path.GetFullPath(path));
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                var png = new PngBitmapEncoder();
                png.Frames.Add(BitmapFrame.Create(bmp));
                using var tep = File.Create(path);
                png.Save(tep);
            }
            catch (Exception ex)
            {
                try { File.WriteAllText(path + ".err", ex.ToString()); }
                catch (IOException) { }
            }
        }));
    }
}
