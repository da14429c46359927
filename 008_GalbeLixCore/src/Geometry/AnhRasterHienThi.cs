using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Geometry;

/// <summary>
/// Cách hiển thị ảnh raster chèn (IMAGE) dùng chung cho màn hình và khi in: vùng thấy được sau cắt xén kèm
/// phần ảnh nguồn tương ứng, độ đục theo FADE, ma trận màu 4×5 (hàng trước, cột dịch theo thang 0..255) cho
/// BRIGHTNESS và CONTRAST (50 là trung tính).
/// </summary>
public static class AnhRasterHienThi
{
    /// <summary>Vùng thế giới thấy được và phần ảnh nguồn (u, v từ 0 đến 1, v tính từ mép trên ảnh).</summary>
    public readonly record struct VungAnh(Vec2 Min, Vec2 Max, double U0, double V0, double U1, double V1);

    public const int TrungTinh = 50;

    public static bool TryVung(CadImageReference anh, out VungAnh vung)
    {
        vung = default;
        double w = anh.EffectiveWidth, h = anh.EffectiveHeight;
        if (!(Math.Abs(w) > 1e-12) || !(Math.Abs(h) > 1e-12) || !anh.TryGetVisibleRect(out var min, out var max)) return false;
        if (max.X - min.X <= 0 || max.Y - min.Y <= 0) return false;
        var goc = anh.Insertion;
        vung = new VungAnh(min, max,
            Math.Clamp((min.X - goc.X) / w, 0, 1), Math.Clamp(1 - (max.Y - goc.Y) / h, 0, 1),
            Math.Clamp((max.X - goc.X) / w, 0, 1), Math.Clamp(1 - (min.Y - goc.Y) / h, 0, 1));
        return true;
    }

    /// <summary>Độ đục 0..1 từ FADE 0..100 (0 = đục hẳn).</summary>
    public static double DoDuc(int fade) => 1.0 - Math.Clamp(fade, 0, 100) / 100.0;

    public static bool LaTrungTinh(int doSang, int tuongPhan) => doSang == TrungTinh && tuongPhan == TrungTinh;

    /// <summary>Dịch đều ba kênh màu: mỗi đơn vị lệch khỏi 50 là 5.1 (0 → −255, 100 → +255).</summary>
    public static float[] MaTranDoSang(int doSang)
    {
        float d = (Math.Clamp(doSang, 0, 100) - TrungTinh) * 5.1f;
        return [1, 0, 0, 0, d, 0, 1, 0, 0, d, 0, 0, 1, 0, d, 0, 0, 0, 1, 0];
    }

    /// <summary>Kéo giãn quanh xám giữa 128: hệ số tuongPhan/50 (0 → xám phẳng, 100 → gấp đôi).</summary>
    public static float[] MaTranTuongPhan(int tuongPhan)
    {
        float k = Math.Clamp(tuongPhan, 0, 100) / (float)TrungTinh;
        float t = 128f * (1 - k);
        return [k, 0, 0, 0, t, 0, k, 0, 0, t, 0, 0, k, 0, t, 0, 0, 0, 1, 0];
    }
}
