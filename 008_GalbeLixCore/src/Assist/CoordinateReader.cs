using System.Globalization;
using System.Text.RegularExpressions;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Assist;

/// <summary>
/// Tách các cặp toạ độ "x,y" (có thể âm, vd "-500,0") khỏi câu gõ. Dùng RegexOptions.CultureInvariant và
/// dấu "." thập phân để không phụ thuộc văn hoá hệ thống; dấu "-" dính liền sau chữ cái không tính là dấu âm.
/// </summary>
public static class CoordinateReader
{
    /// <summary>
    /// A minus sign counts only when no letter precedes it, so "x-5,3" reads (5,3) while "-500,0"
    /// reads (-500,0).
    /// </summary>
    private static readonly Regex Pair = new(
        @"(?<![a-z0-9.])(?<x>(?:(?<!\p{L})-)?[0-9]+(?:\.[0-9]+)?)\s*,\s*(?<y>(?:(?<!\p{L})-)?[0-9]+(?:\.[0-9]+)?)(?![a-z0-9])(?!\.[0-9])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    public static IReadOnlyList<Vec2> Read(string? matchText)
    {
        // Null, empty or blank text gives an empty list.
        if (string.IsNullOrWhiteSpace(matchText)) return Array.Empty<Vec2>();
        List<Vec2> hits = new();
        foreach (Match m in Pair.Matches(matchText))
        {
            hits.Add(new Vec2(
                double.Parse(m.Groups["x"].Value, CultureInfo.InvariantCulture),
                double.Parse(m.Groups["y"].Value, CultureInfo.InvariantCulture)));
        }
        return hits;
    }
}
