using System.Text.Json.Serialization;

namespace GalbeLix.Core.Document;

public sealed class LinetypeDefinition
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public List<double> Pattern { get; set; } = new();
    // Có ít nhất một rãnh mang chữ/hình.
    [JsonIgnore]
    public bool CoChu => Elements.Any(e => e.LaChu);
    /// <summary>
    /// When non-empty, Elements take precedence over Pattern for lengths.
    /// </summary>
    public List<LinetypeElement> Elements { get; set; } = new();
    // Độ dài rãnh: lấy từ Elements nếu có, không thì từ Pattern.
    public IReadOnlyList<double> DoDai()
        => Elements.Count > 0 ? Elements.Select(e => e.Length).ToList() : Pattern;
    /// <summary>
    /// Absolute values count gaps too; example 12.7 and −6.35 give 19.05. A cycle of 0 marks a
    /// name-only type.
    /// </summary>
    public double ChuKy() => DoDai().Sum(Math.Abs);
}

// Một rãnh của kiểu nét, có thể mang chữ/hình.
public sealed class LinetypeElement
{
    /// <summary>
    /// Sign follows Pattern: negative for gaps, positive for drawn dashes.
    /// </summary>
    public double Length { get; set; }          // âm=khoảng trống, dương=vẽ
    public string? Text { get; set; }           // [FT1,STANDARD]
    public string? Style { get; set; } = "Standard";
    public double Rotation { get; set; }        // r0
    public double Scale { get; set; } = 1;      // s1
    public double OffsetX { get; set; }         // x-10
    public double OffsetY { get; set; }         // y-0
    [JsonIgnore]
    public bool LaChu => !string.IsNullOrEmpty(Text);
}
