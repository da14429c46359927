using GalbeLix.Core.Geometry;
using GalbeLix.Core.View;

namespace GalbeLix.Core.Drafting;

/// <summary>
/// Khẩu độ bắt điểm và ô chọn đổi từ điểm ảnh ra đơn vị bản vẽ theo tỉ lệ camera (đơn vị bản vẽ / px).
/// APERTURE lưu trong <see cref="DraftingSettings.SnapApertureMm"/> (giá trị là px), PICKBOX trong
/// <see cref="DraftingSettings.PickBox"/>.
/// </summary>
public static class KhauDoBatDiem
{
    /// <summary>Nửa cạnh ô khẩu độ, tính bằng px (ít nhất 1).</summary>
    public static double NuaCanhOApBoxPx(DraftingSettings settings, double cameraScale) => Math.Max(1, settings.SnapApertureMm);

    /// <summary>Khẩu độ theo đơn vị bản vẽ: dùng cho Polar, Otrack và khoảng kết thúc vòng Tab.</summary>
    public static double BanVe(DraftingSettings settings, double cameraScale) => NuaCanhOApBoxPx(settings, cameraScale) * cameraScale;

    /// <summary>Nửa cạnh ô vuông nhận ứng viên bắt điểm, theo đơn vị bản vẽ.</summary>
    public static double NuaCanhONgam(DraftingSettings settings, double cameraScale) => BanVe(settings, cameraScale);

    /// <summary>Bán kính chọn đối tượng theo đơn vị bản vẽ: PICKBOX px (ít nhất 1).</summary>
    public static double ChonDoiTuong(Camera2D camera, DraftingSettings settings) => camera.Scale * Math.Max(1, settings.PickBox);

    /// <summary>Con trỏ đang khoá vào một hướng cực quanh <paramref name="tu"/> (trong khẩu độ).</summary>
    public static bool DuongPolarDangKhoa(DraftingSettings settings, Vec2 tu, Vec2 conTro, double cameraScale, double gocGocDo) =>
        SnapEngine.TryApplyPolar(tu, conTro, settings.PolarIncrementDeg > 0 ? settings.PolarIncrementDeg : 90.0,
            BanVe(settings, cameraScale), 0.0, settings.PolaraddangActive ? settings.PolaraddangAngles : null, gocGocDo).Snapped;
}
