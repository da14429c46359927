namespace GalbeLix.Core.Drafting;

public static class TextDisplay
{
    public const double CoChuNhoNhatPx = 1.0;

    public const double CoChuLonNhatPx = 2000.0;

    /// <summary>TEXTFILL. Khác <c>0</c> là lấp chữ; <c>0</c> là chữ rỗng (nét bao).</summary>
    public static bool IsFilled(DraftingSettings settings) => settings.TextfillEnabled != 0;

    /// <summary>
    /// Kẹp cỡ chữ trên canvas màn hình. Trả <c>null</c> khi quá nhỏ không vẽ.
    /// </summary>
    public static float? CoChuManHinh(double caoManHinhPx)
    {
        // NaN, infinities and heights under 1 px return null, so the caller skips drawing instead
        // of getting a degenerate size.
        if (!double.IsFinite(caoManHinhPx) || caoManHinhPx < CoChuNhoNhatPx) return null;
        // Heights are capped at 2000 px; e.g. 5000 becomes 2000.
        return (float)Math.Min(caoManHinhPx, CoChuLonNhatPx);
    }
}
