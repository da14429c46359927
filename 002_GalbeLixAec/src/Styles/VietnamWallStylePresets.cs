namespace GalbeLix.Aec.Styles;

/// <summary>Bộ kiểu tường dựng sẵn theo cấu tạo thông dụng ở Việt Nam; vật liệu có trong <see cref="MaterialCatalog.BuiltIn"/>.</summary>
public static class VietnamWallStylePresets
{
    /// <summary>Bản mới mỗi lần gọi, để người nhận sửa không ảnh hưởng lần sau.</summary>
    public static IEnumerable<WallStyle> All()
    {
        yield return Style("VN_T110_GachDac", (15, "VuaTrat", WallLayerRole.Finish), (110, "GachDac", WallLayerRole.Structure), (15, "VuaTrat", WallLayerRole.Finish));
        yield return Style("VN_T220_GachDac", (15, "VuaTrat", WallLayerRole.Finish), (220, "GachDac", WallLayerRole.Structure), (15, "VuaTrat", WallLayerRole.Finish));
        yield return Style("VN_T100_GachOng", (15, "VuaTrat", WallLayerRole.Finish), (100, "GachOng", WallLayerRole.Structure), (15, "VuaTrat", WallLayerRole.Finish));
        yield return Style("VN_T200_GachOng", (15, "VuaTrat", WallLayerRole.Finish), (200, "GachOng", WallLayerRole.Structure), (15, "VuaTrat", WallLayerRole.Finish));
        yield return Style("VN_T200_AAC", (10, "VuaTrat", WallLayerRole.Finish), (200, "GachAAC", WallLayerRole.Structure), (10, "VuaTrat", WallLayerRole.Finish));
        yield return Style("VN_T220_ChongTham", (15, "VuaTrat", WallLayerRole.Finish), (3, "ChongTham", WallLayerRole.Waterproofing),
            (220, "GachDac", WallLayerRole.Structure), (15, "VuaTrat", WallLayerRole.Finish));
    }

    private static WallStyle Style(string name, params (double Mm, string Material, WallLayerRole Role)[] layers) => new()
    {
        Name = name,
        Layers = layers.Select(l => new WallLayer { ThicknessMm = l.Mm, MaterialName = l.Material, Role = l.Role }).ToList(),
    };
}
