using System.Collections.Concurrent;
using GalbeLix.Core.Entities;
using SkiaSharp;

namespace GalbeLix.Ui.Wpf;

/// <summary>
/// Đo chữ bằng SkiaSharp cho <see cref="TextMetrics"/>: cùng phông màn hình mà canvas vẽ chữ,
/// nên bề ngang đo được khớp với chữ hiện trên màn.
/// </summary>
public static class SkiaTextMetrics
{
    private static readonly ConcurrentDictionary<(string Ten, bool Dam, bool Nghieng), SKTypeface> _phongDoan = new();
    private static SKTypeface? _phongManHinh;

    /// <summary>Phông màn hình: phông thông dụng đầu tiên có đủ chữ Việt, không có thì phông mặc định.</summary>
    public static SKTypeface PhongManHinh => _phongManHinh ??= ChonPhongManHinh();

    /// <summary>Đăng ký trình đo chung và trình đo theo phông với <see cref="TextMetrics"/>.</summary>
    public static void DangKy()
    {
        TextMetrics.DangKy((chuoi, _, caoChu) => Do(PhongManHinh, chuoi, caoChu), PhongManHinh.FamilyName);
        TextMetrics.DangKyTheoPhong((chuoi, phong, dam, nghieng, caoChu) => Do(PhongDoan(phong, dam, nghieng), chuoi, caoChu));
    }

    /// <summary>
    /// Phông của một đoạn chữ (tên phông, đậm, nghiêng); tên trống hoặc máy không có phông ấy thì
    /// dùng phông màn hình với cùng kiểu đậm/nghiêng.
    /// </summary>
    public static SKTypeface PhongDoan(string? phong, bool dam, bool nghieng)
    {
        if (string.IsNullOrWhiteSpace(phong) && !dam && !nghieng) return PhongManHinh;
        var ten = string.IsNullOrWhiteSpace(phong) ? PhongManHinh.FamilyName : phong.Trim();
        return _phongDoan.GetOrAdd((ten.ToLowerInvariant(), dam, nghieng), k =>
        {
            var kieu = new SKFontStyle(dam ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
                SKFontStyleWidth.Normal, nghieng ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright);
            var ty = SKTypeface.FromFamilyName(ten, kieu);
            // The font manager may hand back another family when the asked-for one is missing.
            if (ty is not null && string.Equals(ty.FamilyName, ten, StringComparison.OrdinalIgnoreCase)) return ty;
            ty?.Dispose();
            return SKTypeface.FromFamilyName(PhongManHinh.FamilyName, kieu) ?? PhongManHinh;
        });
    }

    /// <summary>Bề ngang của chuỗi ở cỡ chữ <paramref name="caoChu"/>, cùng đơn vị với cỡ chữ.</summary>
    private static double Do(SKTypeface phong, string chuoi, double caoChu)
    {
        using var font = new SKFont(phong, (float)caoChu, 1f, 0f);
        return font.MeasureText(chuoi);
    }

    private static SKTypeface ChonPhongManHinh()
    {
        const string dien = "ếữợẩằ";
        foreach (var ten in new[] { "Segoe UI", "Arial", "Tahoma", "DejaVu Sans", "Liberation Sans", "Noto Sans" })
        {
            var ty = SKTypeface.FromFamilyName(ten);
            if (ty is null) continue;
            using var thu = new SKFont(ty, 12, 1, 0);
            if (thu.ContainsGlyphs(dien)) return ty;
            ty.Dispose();
        }
        return SKFontManager.Default.MatchCharacter(dien[0]) ?? SKTypeface.Default;
    }
}
