using System.Globalization;
using System.Text.RegularExpressions;

namespace GalbeLix.Core.Assist;

/// <summary>
/// Đọc các số kèm đơn vị trong câu đã qua <see cref="TextNormalizer.NormalizeForMatch"/>:
/// "5m", "4x3", "bán kính 500", "6 cạnh", "dày 200". Số không đơn vị tính là mm. Cặp toạ độ "x,y"
/// là việc của <see cref="CoordinateReader"/>, không tính ở đây.
/// </summary>
public static class UnitParser
{
    /// <summary>Cặp toạ độ, để che đi trước khi đọc số.</summary>
    private static readonly Regex Pair = new(@"-?\d+(?:\.\d+)?\s*,\s*-?\d+(?:\.\d+)?",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>Số (dấu trừ chỉ khi không dính sau chữ), rồi đơn vị; "x" được đứng sát hai bên ("4x3").</summary>
    private static readonly Regex Number = new(
        @"(?<!(?!x)[\p{L}\d.])(?<n>-?\d+(?:\.\d+)?)\s*(?<u>mm|cm|dm|km|metres|metre|meters|meter|met|m2|m²|m|do|deg|°)?(?!(?!x)[\p{L}\d])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private static readonly (string[] Words, MeasureLabel Label)[] Before =
    [
        (["ban kinh", "radius", "bk", "r"], MeasureLabel.Radius),
        (["duong kinh", "diameter", "dk", "phi"], MeasureLabel.Diameter),
        (["be day", "do day", "day", "thickness", "thick"], MeasureLabel.Thickness),
        (["goc", "angle"], MeasureLabel.Angle),
    ];

    public static IReadOnlyList<Measure> Extract(string? matchText)
    {
        if (string.IsNullOrWhiteSpace(matchText)) return [];
        // Toạ độ được thay bằng dấu cách cùng độ dài, để vị trí các số còn lại không đổi.
        var text = Pair.Replace(matchText, m => new string(' ', m.Length));
        var list = new List<Measure>();
        foreach (Match m in Number.Matches(text))
        {
            double raw = double.Parse(m.Groups["n"].Value, CultureInfo.InvariantCulture);
            string unit = m.Groups["u"].Value;
            var label = LabelOf(text, m);
            double scale = unit switch
            {
                "" or "mm" => 1,
                "cm" => 10,
                "dm" => 100,
                "km" => 1_000_000,
                "m" or "met" or "metre" or "metres" or "meter" or "meters" => 1000,
                _ => 0, // m2, độ: không phải độ dài
            };
            if (label is MeasureLabel.Angle or MeasureLabel.Count) scale = 0;
            list.Add(new Measure(raw, raw * scale, unit.Length > 0, m.Index, label));
        }
        return list;
    }

    private static MeasureLabel LabelOf(string text, Match m)
    {
        var after = text[(m.Index + m.Length)..].TrimStart();
        if (after.StartsWith("canh") || after.StartsWith("side")) return MeasureLabel.Count;
        if (m.Groups["u"].Value is "do" or "deg" or "°") return MeasureLabel.Angle;
        var before = text[..m.Index].TrimEnd(' ', ':', '=');
        foreach (var (words, label) in Before)
        {
            foreach (var w in words)
            {
                if (before.EndsWith(w, StringComparison.Ordinal)
                    && (before.Length == w.Length || !char.IsLetterOrDigit(before[^(w.Length + 1)])))
                    return label;
            }
        }
        return MeasureLabel.Unlabeled;
    }

    /// <summary>Số đầu tiên mang vai <paramref name="label"/>.</summary>
    public static Measure? WithLabel(IReadOnlyList<Measure> measures, MeasureLabel label)
    {
        foreach (var m in measures)
            if (m.Label == label) return m;
        return null;
    }

    /// <summary>Độ dài: số không vai đầu tiên khác 0.</summary>
    public static Measure? PickLength(IReadOnlyList<Measure> measures)
    {
        foreach (var m in measures)
            if (m.Label == MeasureLabel.Unlabeled && m.Millimeters != 0) return m;
        return null;
    }

    /// <summary>Bán kính: số mang vai bán kính, không có thì độ dài đầu tiên.</summary>
    public static Measure? PickRadius(IReadOnlyList<Measure> measures)
        => WithLabel(measures, MeasureLabel.Radius) ?? PickLength(measures);

    /// <summary>Rộng × cao: hai số không vai đầu tiên khác 0 ("4m x 3m", "4x3").</summary>
    public static (double, double)? PickSize(IReadOnlyList<Measure> measures)
    {
        var two = measures.Where(m => m.Label == MeasureLabel.Unlabeled && m.Millimeters != 0).Take(2).ToList();
        return two.Count == 2 ? (two[0].Millimeters, two[1].Millimeters) : null;
    }
}
