using System.Collections.Generic;
using GalbeLix.Core.Document;

namespace GalbeLix.IO.Pdf;

/// <summary>Màu bút: tên dùng khi xuất SVG cộng giá trị RGB.</summary>
public readonly record struct PlotColor(string Svg, PlotRgb Rgb)
{
    public static PlotColor FromHex(string hex)
    {
        // The leading '#' is optional.
        var h = hex.StartsWith('#') ? hex[1..] : hex;
        // Exactly six hex digits are required; a three-digit shorthand, an alpha channel or any
        // bad digit returns Black.
        if (h.Length != 6
            || !byte.TryParse(h[..2], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var r)
            || !byte.TryParse(h[2..4], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var g)
            || !byte.TryParse(h[4..6], System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out var b))
        {
            return Black;
        }

        // Svg always carries the leading '#', whether or not the input had it.
        return new PlotColor("#" + h, new PlotRgb(r, g, b));
    }

    /// <summary>Màu từ RGB: tên SVG là mã hex của chính màu đó.</summary>
    public static PlotColor FromRgb(PlotRgb rgb) => new(rgb.ToHex(), rgb);

    public static PlotColor Black { get; } = new("black", new PlotRgb(0, 0, 0));
    public static PlotColor White { get; } = new("white", new PlotRgb(255, 255, 255));
    public static PlotColor Blue { get; } = new("blue", new PlotRgb(0, 0, 255));
    public static PlotColor Teal { get; } = new("teal", new PlotRgb(0, 128, 128));
}

/// <summary>Kiểu nét đứt: độ dài các đoạn liền/hở xen kẽ.</summary>
public readonly record struct PlotDash(IReadOnlyList<double> Intervals)
{
    /// <summary>
    /// One dash length followed by one gap length.
    /// </summary>
    public static PlotDash OnOff(double on, double off) => new([on, off]);
}

/// <summary>Bút nét: màu, độ rộng, kiểu nét đứt và độ mờ (null = mặc định).</summary>
public readonly record struct PlotPen(
    PlotColor Color,
    double? Width = null,
    PlotDash? Dash = null,
    double? Opacity = null);

/// <summary>Màu tô vùng (SOLID); null = không tô.</summary>
public readonly record struct PlotFill(PlotColor? Color, double? Opacity = null)
{
    /// <summary>
    /// None has a null Color, which means no fill.
    /// </summary>
    public static PlotFill None { get; } = new(null);
    public static PlotFill Solid(PlotColor color) => new(color);
}
