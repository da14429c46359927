using System.Text.Json.Serialization;

namespace GalbeLix.Aec.Styles;

/// <summary>Kiểu tường. Có lớp cấu tạo thì bề dày là tổng các lớp; chưa khai lớp thì là số tự đặt.</summary>
public sealed class WallStyle
{
    private double _thicknessMm = 200;

    public string Name { get; set; } = "Standard";
    public List<WallLayer> Layers { get; set; } = new();

    [JsonIgnore] public bool HasLayers => Layers.Count > 0;

    /// <summary>Tổng bề dày các lớp khi có lớp; gán chỉ đổi số dùng khi không có lớp.</summary>
    public double ThicknessMm
    {
        get => HasLayers ? Layers.Sum(l => l.ThicknessMm) : _thicknessMm;
        set => _thicknessMm = value;
    }
}
