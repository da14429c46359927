using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

/// <summary>
/// Một lỗ cắt vào hình chiếu của tấm — giếng thang, giếng kỹ thuật.
/// </summary>
public sealed class SlabOpening
{
    /// <summary>Đường bao đa giác trên mặt phẳng tấm, mm.</summary>
    public List<Vec2> Boundary { get; set; } = new();

    /// <summary>Nhãn vào khối lượng — "Giếng thang", "Kỹ thuật".</summary>
    public string Name { get; set; } = "Lỗ mở";

    /// <summary>Diện tích miền kín, mm².</summary>
    [JsonIgnore]
    public double AreaMm2 => AecSlab.PolygonArea(Boundary);

    /// <summary>Trọng tâm đường bao — cùng cách suy với <see cref="AecSlab.Centroid"/>.</summary>
    [JsonIgnore]
    public Vec2 Centroid => AecSlab.PolygonCentroid(Boundary);

    /// <summary>Bản sao độc lập — <see cref="AecSlab.Clone"/> và Undo không được cùng mảng đỉnh.</summary>
    public SlabOpening Clone() => new()
    {
        Boundary = Boundary.ToList(),
        Name = Name,
    };
}
