namespace GalbeLix.Ui.Wpf;

/// <summary>
/// Màu khung/nền của tham chiếu ngoài (ảnh, PDF, DWF, DGN) theo độ sáng, tương phản, độ mờ
/// (0..100; 50/50/0 là trung tính), và làm mờ theo phần trăm (LAYLOCKFADECTL, XFADECTL ...).
/// </summary>
public static class UnderlayAdjust
{
    /// <summary>Độ sáng dời màu, tương phản giãn quanh 128, độ mờ giảm alpha.</summary>
    public static (byte R, byte G, byte B, byte A) Apply(byte r, byte g, byte b, byte a, int brightness, int contrast, int fade)
    {
        double dich = (Math.Clamp(brightness, 0, 100) - 50) / 50.0 * 128;
        double gian = Math.Clamp(contrast, 0, 100) / 50.0;
        byte Kenh(byte c) => (byte)Math.Clamp(Math.Round((c - 128) * gian + 128 + dich), 0, 255);
        return (Kenh(r), Kenh(g), Kenh(b), FadeAlpha(a, fade));
    }

    /// <summary>Alpha của lớp tô nhạt bên trong khung: một phần năm alpha của nét.</summary>
    public static byte FillAlpha(byte a) => (byte)(a / 5);

    /// <summary>Làm mờ <paramref name="phanTram"/>% (kẹp 0..90; số âm = không mờ).</summary>
    public static byte FadeAlpha(byte a, int phanTram) =>
        phanTram <= 0 ? a : (byte)Math.Round(a * (100 - Math.Min(phanTram, 90)) / 100.0);
}
