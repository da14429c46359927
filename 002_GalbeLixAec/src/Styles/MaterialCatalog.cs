namespace GalbeLix.Aec.Styles;

/// <summary>Danh mục vật liệu của bản vẽ; tên so không phân biệt hoa thường.</summary>
public sealed class MaterialCatalog
{
    public List<MaterialDefinition> Items { get; set; } = new();

    public MaterialDefinition? Find(string? name) => string.IsNullOrWhiteSpace(name) ? null
        : Items.FirstOrDefault(m => string.Equals(m.Name, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>Thêm khi chưa có vật liệu cùng tên; trả true nếu đã thêm.</summary>
    public bool AddIfMissing(MaterialDefinition material)
    {
        if (string.IsNullOrWhiteSpace(material.Name) || Find(material.Name) != null) return false;
        Items.Add(material);
        return true;
    }

    /// <summary>Nạp các vật liệu dựng sẵn còn thiếu; trả số vật liệu thêm vào.</summary>
    public int MergeBuiltIn() => BuiltIn().Count(AddIfMissing);

    /// <summary>Vật liệu dựng sẵn cho các kiểu tường Việt Nam (đơn giá tham khảo, đồng).</summary>
    public static IEnumerable<MaterialDefinition> BuiltIn()
    {
        yield return new() { Name = "VuaTrat", Description = "Vữa trát xi măng mác 75", DensityKgPerM3 = 1800, UnitPriceVnd = 1_600_000, WasteFactor = 1.05 };
        yield return new() { Name = "GachDac", Description = "Gạch đặc đất nung", DensityKgPerM3 = 1800, UnitPriceVnd = 1_900_000, WasteFactor = 1.03 };
        yield return new() { Name = "GachOng", Description = "Gạch ống (gạch rỗng) đất nung", DensityKgPerM3 = 1350, UnitPriceVnd = 1_500_000, WasteFactor = 1.03 };
        yield return new() { Name = "GachAAC", Description = "Gạch bê tông khí chưng áp", DensityKgPerM3 = 650, UnitPriceVnd = 1_700_000, WasteFactor = 1.02 };
        yield return new() { Name = "BeTong", Description = "Bê tông cốt thép B20", DensityKgPerM3 = 2500, UnitPriceVnd = 2_200_000, WasteFactor = 1.02 };
        yield return new() { Name = "ChongTham", Description = "Màng chống thấm gốc xi măng", DensityKgPerM3 = 1500, UnitPriceVnd = 180_000, WasteFactor = 1.05, TakeoffUnit = MaterialTakeoffUnit.Area };
        yield return new() { Name = "BongKhoang", Description = "Bông khoáng cách nhiệt", DensityKgPerM3 = 100, UnitPriceVnd = 120_000, WasteFactor = 1.05, TakeoffUnit = MaterialTakeoffUnit.Area };
        yield return new() { Name = "SonNuoc", Description = "Sơn nước hoàn thiện", DensityKgPerM3 = 1300, UnitPriceVnd = 60_000, WasteFactor = 1.0, TakeoffUnit = MaterialTakeoffUnit.Area };
    }
}
