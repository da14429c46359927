using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

/// <summary>Ghi đè riêng của một bản chèn cho một thuộc tính (toạ độ khối); null = lấy theo định nghĩa.</summary>
public sealed class AttributeOverride
{
    public Vec2? Position { get; set; }
    public double? Height { get; set; }
    public double? RotationDeg { get; set; }
    public TextJustify? Justify { get; set; }
    public TextVerticalJustify? VerticalJustify { get; set; }
    public string? StyleName { get; set; }
    public double? WidthFactor { get; set; }
    public TextMirror? Mirror { get; set; }
    public bool? Invisible { get; set; }
    public Guid? LayerId { get; set; }
    public int? ColorIndex { get; set; }

    /// <summary>Không ghi đè gì.</summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool Trong => Position is null && Height is null && RotationDeg is null && Justify is null
        && VerticalJustify is null && StyleName is null && WidthFactor is null && Mirror is null
        && Invisible is null && LayerId is null && ColorIndex is null;
}
