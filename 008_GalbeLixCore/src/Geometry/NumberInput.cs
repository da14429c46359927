using System.Globalization;

namespace GalbeLix.Core.Geometry;

/// <summary>
/// Đọc một số người dùng gõ: theo <see cref="CultureInfo.InvariantCulture"/> ("1.5"), rồi dấu phẩy thập phân
/// ("1,5"), rồi văn hóa hiện hành. Bỏ khoảng trắng hai đầu. Không tự loại NaN/vô cực — bên gọi kiểm tra.
/// </summary>
public static class NumberInput
{
    public static bool TryParse(string? text, out double value)
    {
        value = 0;
        var s = text?.Trim();
        if (string.IsNullOrEmpty(s)) return false;
        if (double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return true;
        // Một dấu phẩy, không dấu chấm: dấu phẩy là dấu thập phân.
        if (s.Count(c => c == ',') == 1 && !s.Contains('.')
            && double.TryParse(s.Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out value)) return true;
        return double.TryParse(s, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
    }

    /// <summary>Như <see cref="TryParse"/> nhưng chỉ nhận số hữu hạn lớn hơn 0.</summary>
    public static bool TryParsePositive(string? text, out double value) =>
        TryParse(text, out value) && double.IsFinite(value) && value > 0;
}
