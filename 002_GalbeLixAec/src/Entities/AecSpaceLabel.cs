using System.Globalization;
using System.Text;

namespace GalbeLix.Aec.Entities;

/// <summary>Nhãn phòng trên mặt bằng: tên phòng và diện tích m².</summary>
public static class AecSpaceLabel
{
    /// <summary>Tên và diện tích, ví dụ "Phòng khách 20.00 m²"; Strict bỏ dấu và viết "m2".</summary>
    public static string Text(AecSpace space, AecSpaceLabelCharset charset)
    {
        var area = (space.AreaMm2 / 1e6).ToString("0.00", CultureInfo.InvariantCulture);
        if (charset == AecSpaceLabelCharset.Unicode) return $"{space.SpaceName} {area} m²";
        var sb = new StringBuilder();
        foreach (var c in space.SpaceName.Replace('đ', 'd').Replace('Đ', 'D').Normalize(NormalizationForm.FormD))
            if (c < 128) sb.Append(c);
        return $"{sb} {area} m2";
    }

    /// <summary>Mô tả một dòng cho PlanDisplay.</summary>
    public static string Describe(AecSpace space) => "Space " + Text(space, AecSpaceLabelCharset.Unicode);
}
