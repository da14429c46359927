namespace GalbeLix.Core.Document;

/// <summary>
/// Màu RGB của mã ACI 1–255. 1–9 là màu chuẩn; 10–249 là 24 sắc (mỗi sắc cách 15°) × 5 mức sáng,
/// mã chẵn là màu đậm, mã lẻ là màu nhạt (pha nửa trắng); 250–255 là thang xám. Mã khác (0, 256 …) cho màu trắng.
/// </summary>
public static class AciPalette
{
    private static readonly (byte R, byte G, byte B)[] ChuanVaXam =
    [
        (255, 255, 255), (255, 0, 0), (255, 255, 0), (0, 255, 0), (0, 255, 255), (0, 0, 255), (255, 0, 255),
        (255, 255, 255), (128, 128, 128), (192, 192, 192),
    ];

    private static readonly byte[] Xam = [51, 80, 105, 130, 190, 255];
    private static readonly double[] MucSang = [255, 204, 153, 127, 76];

    public static (byte R, byte G, byte B) Rgb(int aci)
    {
        if (aci is >= 1 and <= 9) return ChuanVaXam[aci];
        if (aci is >= 250 and <= 255) { byte x = Xam[aci - 250]; return (x, x, x); }
        if (aci is < 10 or > 249) return ChuanVaXam[0];
        double sac = (aci / 10 - 1) * 15.0;
        double v = MucSang[aci % 10 / 2];
        bool nhat = aci % 2 == 1;
        byte Kenh(double c) => (byte)Math.Floor(v * (nhat ? 0.5 + 0.5 * c : c));
        return (Kenh(ThanhPhan(sac, 0)), Kenh(ThanhPhan(sac, 120)), Kenh(ThanhPhan(sac, 240)));
    }

    /// <summary>Độ mạnh 0..1 của một kênh (đỏ ở 0°, lục 120°, lam 240°) cho sắc <paramref name="sac"/> độ, bão hoà đầy.</summary>
    private static double ThanhPhan(double sac, double tam)
    {
        double d = Math.Abs((sac - tam + 540) % 360 - 180);
        return d <= 60 ? 1 : d >= 120 ? 0 : (120 - d) / 60;
    }
}
