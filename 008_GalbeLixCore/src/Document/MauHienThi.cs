using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Document;

/// <summary>
/// Màu hiển thị: màu thật <see cref="Entity.TrueColorRgb"/>, hoặc khi vật mang màu
/// BYLAYER (ColorIndex = 256) thì màu thật của lớp chứa.
/// </summary>
public static class MauHienThi
{
    /// <summary>Màu 24-bit hiệu lực: màu riêng của vật, không thì màu lớp (<see cref="Layer.TrueColorRgb"/>) khi vật theo lớp; null = không có màu thật.</summary>
    public static int? Rgb(Entity ent, Layer? layer)
    {
        // The value is masked to the low 24 bits so that any alpha or high byte in the stored int
        // is dropped.
        if (ent.TrueColorRgb is int rgb) return rgb & 0xFFFFFF;
        // 256 is the ByLayer colour index; only then is the layer's true colour used.
        if (ent.ColorIndex == 256 && layer?.TrueColorRgb is int file)
            return file & 0xFFFFFF;
        return null;
    }

    /// <summary>Số ACI trong 1..255 gần màu nhất (khoảng cách RGB bình phương).</summary>
    public static int AciGanNhat(int rgb)
    {
        int r = rgb >> 16 & 0xFF, g = rgb >> 8 & 0xFF, b = rgb & 0xFF;
        // If no palette entry is closer than int.MaxValue, the result stays 7; the strict < keeps
        // the lowest index when two distances tie.
        int tot = 7;
        int nhoNhat = int.MaxValue;
        for (int i = 1; i <= 255; i++)
        {
            var (pr, pg, pb) = AciPalette.Rgb(i);
            int dr = pr - r, dg = pg - g, db = pb - b;
            int kc = dr * dr + dg * dg + db * db;
            if (kc < nhoNhat) { nhoNhat = kc; tot = i; }
        }
        return tot;
    }
}
