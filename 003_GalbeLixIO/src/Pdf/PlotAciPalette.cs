using GalbeLix.Core.Document;

namespace GalbeLix.IO.Pdf;

/// <summary>
/// Bảng <b>cố định</b> ACI → màu khi in. Chỉ các chỉ mục 1–6, 8 và 9 có màu riêng; mọi chỉ mục khác in đen.
/// </summary>
public static class PlotAciPalette
{
    /// <summary>Màu cho một ACI khi in. Chỉ mục không có trong bảng rơi về đen.</summary>
    public static PlotRgb ToPaperRgb(int colorIndex) => colorIndex switch
    {
        1 => new PlotRgb(255, 0, 0),       // đỏ
        2 => new PlotRgb(255, 255, 0),     // vàng
        3 => new PlotRgb(0, 255, 0),       // lục
        4 => new PlotRgb(0, 255, 255),     // lam
        5 => new PlotRgb(0, 0, 255),       // xanh dương
        6 => new PlotRgb(255, 0, 255),     // tím
        8 => new PlotRgb(128, 128, 128),   // xám
        9 => new PlotRgb(192, 192, 192),   // xám nhạt
        _ => PlotRgb.Black
    };

    /// <summary>
    /// Same lookup as ToPaperRgb wrapped as a plot colour, so index 7, 0 and any other unlisted
    /// index plot black.
    /// </summary>
    public static PlotColor ToPaperColor(int colorIndex) => PlotColor.FromRgb(ToPaperRgb(colorIndex));
}
