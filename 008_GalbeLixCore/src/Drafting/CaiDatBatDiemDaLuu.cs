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

    /// <summary>Các thuộc tính được <see cref="Luu"/> ghi: trạng thái bắt điểm, polar, snap, lưới, nhập động.</summary>
    public static readonly string[] TenLuu =
    {
        nameof(DraftingSettings.OsMode), nameof(DraftingSettings.AutoSnap), nameof(DraftingSettings.Ortho),
        nameof(DraftingSettings.PolarIncrementDeg), nameof(DraftingSettings.PolarMode), nameof(DraftingSettings.PolarDist),
        nameof(DraftingSettings.SnapToGrid), nameof(DraftingSettings.SnapUnitX), nameof(DraftingSettings.SnapUnitY),
        nameof(DraftingSettings.SnaptypeCount), nameof(DraftingSettings.SnapstylCount), nameof(DraftingSettings.ShowGrid),
        nameof(DraftingSettings.GridUnitX), nameof(DraftingSettings.GridUnitY), nameof(DraftingSettings.GridmajorCount),
        nameof(DraftingSettings.GriddisplayCount), nameof(DraftingSettings.GridSubdivide), nameof(DraftingSettings.GridstyleCount),
        nameof(DraftingSettings.DynMode), nameof(DraftingSettings.DynPrompt),
    };

    /// <summary>Ghi các thuộc tính <see cref="TenLuu"/> của <paramref name="s"/> ra tệp, để lần chạy sau <see cref="ApDung"/> nạp lại.</summary>
    public static void Luu(DraftingSettings s)
    {
        ArgumentNullException.ThrowIfNull(s);
        try
        {
            Directory.CreateDirectory(ThuMucGoc);
            File.WriteAllLines(Path.Combine(ThuMucGoc, TenTep), TenLuu.Select(ten =>
                ten + "=" + Convert.ToString(typeof(DraftingSettings).GetProperty(ten)!.GetValue(s), CultureInfo.InvariantCulture)));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Không ghi được thì lần sau dùng cài đặt mặc định.
        }
    }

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
