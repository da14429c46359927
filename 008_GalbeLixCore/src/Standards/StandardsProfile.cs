namespace GalbeLix.Core.Standards;

/// <summary>
/// Null values are not enforced, and neither are empty text values. Name alone requires the item to
/// exist in the drawing.
/// </summary>
public sealed class LayerRule
{
    public string Name { get; set; } = "";
    public int? ColorIndex { get; set; }
    public string? Linetype { get; set; }
    public double? LineweightMm { get; set; }
}

public sealed class TextStyleRule
{
    public string Name { get; set; } = "";
    public string? FontName { get; set; }
    public double? HeightMm { get; set; }
}

public sealed class DimStyleRule
{
    public string Name { get; set; } = "";
    public double? TextHeightMm { get; set; }
    public double? ArrowSizeMm { get; set; }
}
