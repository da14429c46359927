namespace GalbeLix.Core.Drafting;

/// <summary>
/// Kết quả tách một mẫu nét tại khung nhìn hiện tại — <b>tọa độ màn hình</b>, không phải tỉ lệ
/// bản vẽ. <see cref="ChuKyPx"/> là tổng độ dài các vạch và khe của một chu kỳ.
/// </summary>
public sealed record MauNetXemTruoc(
    bool LaNetLien,
    IReadOnlyList<double> VachKhePx,
    NguonMauNet Nguon)
{
    /// <summary>
    /// This is recomputed on every read, and an empty list gives 0.
    /// </summary>
    public double ChuKyPx => VachKhePx.Sum();
}
