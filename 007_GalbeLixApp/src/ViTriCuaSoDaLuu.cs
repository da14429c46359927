using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Windows;

namespace GalbeLix.App;

/// <summary>Vị trí/kích thước cửa sổ ZalleTia.
/// Lưu ở %AppData%\ZalleTia\cua-so.txt (key=value).
/// Nguyên tắc: QUAY LẠI ĐÚNG NƠI ĐÃ BỎ, nhưng cửa sổ không bao giờ mất: nếu phần cửa sổ hiển thị quá ít
/// thì đưa về GIỮA màn hình chính; nếu nhớ kích thước lớn hơn màn hình hiện tại thì thu vừa vặn.</summary>
public static class ViTriCuaSoDaLuu
{
    public const double RongToiThieu = 640, CaoToiThieu = 480;
    private const double RongMacDinh = 1440, CaoMacDinh = 920;    // lần đầu chạy
    private const double PhanPhaiThay = 100;                      // ≥100 px trong vùng hiển thị thì coi là "thấy được"
    /// <summary>
    /// This is internal and settable so the folder can be redirected.
    /// </summary>
    internal static string ThuMucGoc { get; set; } =
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "ZalleTia");
    private static string DuongDanTep => Path.Combine(ThuMucGoc, "cua-so.txt");

    /// <summary>Đọc vị trí đã lưu; null nếu chưa có tệp hoặc tệp hỏng/thiếu khóa → dùng mặc định.</summary>
    public static TrangThaiCuaSo? Doc()
    {
        try
        {
            if (!File.Exists(DuongDanTep)) return null;
            var d = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var ln in File.ReadAllLines(DuongDanTep))
            {
                int i = ln.IndexOf('=');
                // Lines without '=' or with an empty key are skipped, and a repeated key keeps its
                // last value.
                if (i > 0) d[ln[..i].Trim()] = ln[(i + 1)..].Trim();
            }
            // Only the exact values "0" and "1" are accepted; anything else rejects the whole
            // file.
            if (!d.TryGetValue("phong-to", out var pt) || pt is not ("0" or "1")) return null;
            if (!DocSo(d, "trai", out var trai) || !DocSo(d, "tren", out var tren)
                || !DocSo(d, "rong", out var rong) || !DocSo(d, "cao", out var cao)) return null;
            return new TrangThaiCuaSo(pt == "1", trai, tren, rong, cao);
        }
        catch (Exception) { return null; }
    }

    /// <summary>Ghi trạng thái cửa sổ. Lỗi I/O nuốt nhẹ.</summary>
    public static void Luu(TrangThaiCuaSo t)
    {
        try
        {
            Directory.CreateDirectory(ThuMucGoc);
            var ci = CultureInfo.InvariantCulture;
            // The "R" format with the invariant culture round-trips doubles exactly, whatever the
            // user's locale.
            File.WriteAllLines(DuongDanTep, new[]
            {
                "phong-to=" + (t.PhongTo ? "1" : "0"),
                "trai=" + t.Trai.ToString("R", ci),
                "tren=" + t.Tren.ToString("R", ci),
                "rong=" + t.Rong.ToString("R", ci),
                "cao=" + t.Cao.ToString("R", ci),
            });
        }
        catch (Exception) { }   // ghi: bỏ qua — không chặn thoát
    }

    /// <summary>Trạng thái mở lần này, đã kiểm hợp lệ. <paramref name="manHinh"/>: vùng làm việc của màn hình chính;
    /// <paramref name="manHinhAo"/>: hợp mọi màn hình (mặc định = <paramref name="manHinh"/>).
    /// Chưa lưu → kích thước mặc định, phóng to, giữa màn hình chính. Kích thước không hợp lệ → mặc định, rồi thu
    /// vừa màn hình ảo. Vị trí không hợp lệ hoặc phần thấy được &lt;100px → về GIỮA màn hình chính; ngược lại
    /// kẹp vào trong màn hình ảo. Hàm thuần túy: nhận màn hình làm tham số, không tự đọc SystemParameters.</summary>
    public static TrangThaiCuaSo ChonKhiMo(TrangThaiCuaSo? daLuu, Rect manHinh, Rect? manHinhAo = null)
    {
        static bool HopLe(double v, double min) => double.IsFinite(v) && v >= min;
        if (daLuu is null) return GiuaManHinh(true, RongMacDinh, CaoMacDinh, manHinh);
        var ao = manHinhAo ?? manHinh;
        // NaN, infinity or values below the minimum fall back to the default size.
        double rong = HopLe(daLuu.Rong, RongToiThieu) ? daLuu.Rong : RongMacDinh;
        double cao = HopLe(daLuu.Cao, CaoToiThieu) ? daLuu.Cao : CaoMacDinh;
        // Size is shrunk to the virtual screen before the visibility test, so the test uses the
        // size that will actually open.
        rong = Math.Min(rong, ao.Width); cao = Math.Min(cao, ao.Height);
        double trai = daLuu.Trai, tren = daLuu.Tren;
        if (!double.IsFinite(trai) || !double.IsFinite(tren)) return GiuaManHinh(daLuu.PhongTo, rong, cao, manHinh);
        // For a screen spanning x 0..1920, a 1440-wide window saved at trai=-1400 shows only 40
        // px, so it is re-centered.
        var phanThay = Rect.Intersect(new Rect(trai, tren, rong, cao), ao);
        if (phanThay.IsEmpty || phanThay.Width < PhanPhaiThay || phanThay.Height < PhanPhaiThay)
            return GiuaManHinh(daLuu.PhongTo, rong, cao, manHinh);
        // Math.Clamp throws when min > max. The Max keeps the upper bound at or above the lower
        // bound.
        trai = Math.Clamp(trai, ao.Left, Math.Max(ao.Left, ao.Right - rong));
        tren = Math.Clamp(tren, ao.Top, Math.Max(ao.Top, ao.Bottom - cao));
        return new TrangThaiCuaSo(daLuu.PhongTo, trai, tren, rong, cao);
    }

    private static TrangThaiCuaSo GiuaManHinh(bool phongTo, double rong, double cao, Rect manHinh)
    {
        rong = Math.Min(rong, manHinh.Width); cao = Math.Min(cao, manHinh.Height);
        // With a 1920×1040 work area and a 1440×920 window, the result is left=240, top=60.
        return new TrangThaiCuaSo(phongTo, manHinh.Left + (manHinh.Width - rong) / 2,
            manHinh.Top + (manHinh.Height - cao) / 2, rong, cao);
    }

    // Thứ tự QUAN TRỌNG: đặt Left/Top/Width/Height trước, WindowState sau cùng.
    public static void ApDung(System.Windows.Window w, TrangThaiCuaSo t)
    {
        // Manual is needed, otherwise the startup location would override the Left and Top set
        // below.
        w.WindowStartupLocation = WindowStartupLocation.Manual;
        w.Left = t.Trai; w.Top = t.Tren;
        w.Width = t.Rong; w.Height = t.Cao;
        // Maximize only after the bounds are set, so the saved bounds become the normal (restore)
        // bounds and the window maximizes on the screen that holds them.
        w.WindowState = t.PhongTo ? WindowState.Maximized : WindowState.Normal;   // SAU cùng
    }

    /// <summary>Lưu trạng thái khi đóng cửa sổ. StateChanged nhớ <c>phongToTruocKhiThuNho</c> mỗi khi ở
    /// Normal/Maximized, để nếu đóng lúc đang thu nhỏ thì vẫn ghi đúng trạng thái phóng to trước đó.</summary>
    public static void TheoDoi(System.Windows.Window w)
    {
        bool phongToTruocKhiThuNho = w.WindowState == WindowState.Maximized;
        // Minimized is ignored so the flag keeps the last Normal or Maximized state.
        w.StateChanged += (_, _) => { if (w.WindowState != WindowState.Minimized) phongToTruocKhiThuNho = w.WindowState == WindowState.Maximized; };
        w.Closing += (_, _) =>
        {
            // Normal: ghi vị trí/kích thước thực tế; Maximized/Minimized: ghi RestoreBounds.
            // Rỗng thì không ghi đè.
            Rect ban = w.WindowState == WindowState.Normal
                ? new Rect(w.Left, w.Top, w.ActualWidth, w.ActualHeight)
                : w.RestoreBounds;
            // When minimized, the flag remembered by StateChanged decides whether the window
            // reopens maximized.
            bool phongTo = w.WindowState == WindowState.Minimized ? phongToTruocKhiThuNho : w.WindowState == WindowState.Maximized;
            // An empty rect means there is nothing usable to save, so the previous file is kept
            // rather than overwritten.
            if (ban.IsEmpty) return;
            Luu(new TrangThaiCuaSo(phongTo, ban.Left, ban.Top, ban.Width, ban.Height));
        };
    }

    internal static bool DocSo(Dictionary<string, string> d, string k, out double v)
    {
        // The invariant culture matches the "R" format used when writing. "NaN" and "Infinity" can
        // parse here and are then filtered by ChonKhiMo.
        v = 0; return d.TryGetValue(k, out var s) && double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    }
}
