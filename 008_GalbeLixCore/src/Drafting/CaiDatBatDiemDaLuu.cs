using System.Globalization;

namespace GalbeLix.Core.Drafting;

/// <summary>
/// Cài đặt bắt điểm lưu giữa các lần chạy, trong thư mục <see cref="ThuMucGoc"/> (chung với tệp tuỳ chọn):
/// tệp <c>bat-diem.txt</c>, mỗi dòng <c>Tên=giá trị</c> của một thuộc tính bool/int/double của
/// <see cref="DraftingSettings"/> (OsMode, Polar, PolarIncrementDeg, Ortho …). Lỗi tệp được bỏ qua.
/// </summary>
public static class CaiDatBatDiemDaLuu
{
    public const string TenTep = "bat-diem.txt";

    public static string ThuMucGoc { get; set; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ZalleTia");

    /// <summary>Nạp các giá trị đã lưu vào <paramref name="s"/>; dòng sai tên/kiểu bị bỏ qua.</summary>
    public static void ApDung(DraftingSettings s)
    {
        ArgumentNullException.ThrowIfNull(s);
        try
        {
            var tep = Path.Combine(ThuMucGoc, TenTep);
            if (!File.Exists(tep)) return;
            foreach (var dong in File.ReadAllLines(tep))
            {
                int bang = dong.IndexOf('=');
                if (bang <= 0) continue;
                var p = typeof(DraftingSettings).GetProperty(dong[..bang].Trim());
                if (p is null || !p.CanWrite) continue;
                var chu = dong[(bang + 1)..].Trim();
                object? giaTri = p.PropertyType == typeof(bool) ? (bool.TryParse(chu, out var b) ? b : chu is "1" ? true : chu is "0" ? false : null)
                    : p.PropertyType == typeof(int) ? (int.TryParse(chu, NumberStyles.Integer, CultureInfo.InvariantCulture, out var i) ? i : null)
                    : p.PropertyType == typeof(double) ? (double.TryParse(chu, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && double.IsFinite(d) ? d : null)
                    : null;
                if (giaTri is not null) p.SetValue(s, giaTri);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or System.Reflection.TargetInvocationException)
        {
            // Tệp hỏng hay không đọc được: giữ cài đặt mặc định.
        }
    }
}
