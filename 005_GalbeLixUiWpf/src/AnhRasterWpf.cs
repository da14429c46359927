using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using GalbeLix.IO.Pdf;
using SkiaSharp;

namespace GalbeLix.Ui.Wpf;

/// <summary>
/// Bộ giải mã ảnh raster dự phòng bằng WPF (TIFF, GIF, BMP, JPEG XR, ICO ...): dùng khi SkiaSharp
/// không đọc được tệp ảnh gắn vào bản vẽ.
/// </summary>
public static class AnhRasterWpf
{
    /// <summary>Đăng ký bộ giải mã với <see cref="AnhRasterBoNho.GiaiMaDuPhong"/>.</summary>
    public static void DangKy() => AnhRasterBoNho.GiaiMaDuPhong = GiaiMa;

    /// <summary>Khung đầu của tệp ảnh thành SKBitmap BGRA; null nếu WPF cũng không đọc được.</summary>
    public static SKBitmap? GiaiMa(string duongDan)
    {
        try
        {
            using var luong = File.OpenRead(duongDan);
            var boGiai = BitmapDecoder.Create(luong, BitmapCreateOptions.IgnoreColorProfile, BitmapCacheOption.OnLoad);
            if (boGiai.Frames.Count == 0) return null;
            var khung = new FormatConvertedBitmap(boGiai.Frames[0], PixelFormats.Bgra32, null, 0);
            int w = khung.PixelWidth, h = khung.PixelHeight;
            if (w < 1 || h < 1) return null;
            var anh = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Unpremul));
            khung.CopyPixels(System.Windows.Int32Rect.Empty, anh.GetPixels(), anh.RowBytes * h, anh.RowBytes);
            return anh;
        }
        catch
        {
            return null;
        }
    }
}
