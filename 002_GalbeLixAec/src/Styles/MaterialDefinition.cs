using System.Text.Json.Serialization;

namespace GalbeLix.Aec.Styles;

/// <summary>Một vật liệu của danh mục: khối lượng riêng, đơn giá và hệ số hao hụt.</summary>
public sealed class MaterialDefinition
{
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public double DensityKgPerM3 { get; set; }
    /// <summary>Đơn giá theo <see cref="TakeoffUnit"/> (đồng/m³, đồng/m² hoặc đồng/cái).</summary>
    public double UnitPriceVnd { get; set; }
    /// <summary>Hệ số hao hụt, ví dụ 1.05 = hao 5%.</summary>
    public double WasteFactor { get; set; } = 1.0;
    public MaterialTakeoffUnit TakeoffUnit { get; set; } = MaterialTakeoffUnit.Volume;

    /// <summary>Hệ số hao hụt dùng để tính: số không hợp lệ (nhỏ hơn 1, NaN) coi như 1.</summary>
    [JsonIgnore] public double SafeWasteFactor => WasteFactor >= 1 ? WasteFactor : 1.0;
}
