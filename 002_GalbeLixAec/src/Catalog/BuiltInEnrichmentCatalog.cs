namespace GalbeLix.Aec.Catalog;

/// <summary>
/// Bổ sung từ khoá tìm kiếm (Việt + Anh) cho khối ký hiệu theo Kind, để tìm "bồn cầu" ra cả khối tên WC_*.
/// Chỉ thêm vào SearchTags, không đổi khối hay nhóm.
/// </summary>
public static class BuiltInEnrichmentCatalog
{
    private static readonly Dictionary<string, string> TuKhoaTheoKind = new(StringComparer.OrdinalIgnoreCase)
    {
        ["toilet"] = "bồn cầu xí bệt wc toilet",
        ["squat"] = "xí xổm bệ xí wc squat toilet",
        ["urinal"] = "tiểu nam bồn tiểu urinal",
        ["lavatory"] = "chậu rửa lavabo basin sink",
        ["bathtub"] = "bồn tắm bath tub",
        ["shower"] = "sen tắm vòi sen shower",
        ["bidet"] = "vòi rửa bidet",
        ["bed"] = "giường ngủ bed",
        ["sofa"] = "sofa ghế sô pha couch",
        ["chair"] = "ghế chair seat",
        ["table"] = "bàn table",
        ["desk"] = "bàn làm việc desk",
        ["wardrobe"] = "tủ áo tủ quần áo wardrobe closet",
        ["cabinet"] = "tủ kệ cabinet",
        ["fridge"] = "tủ lạnh fridge refrigerator",
        ["stove"] = "bếp nấu stove cooker hob",
        ["washer"] = "máy giặt washer washing machine",
        ["dryer"] = "máy sấy dryer",
        ["appliance"] = "thiết bị gia dụng appliance",
        ["tv"] = "tivi ti vi tv television",
        ["plant"] = "cây xanh chậu cây plant tree",
        ["car"] = "ô tô xe hơi car",
        ["moto"] = "xe máy motorbike",
        ["parking"] = "chỗ đỗ xe bãi đỗ parking",
        ["stairs"] = "cầu thang stair stairs",
        ["elevator"] = "thang máy elevator lift",
        ["person"] = "người person human",
        ["altar"] = "bàn thờ altar",
        ["gate"] = "cổng gate",
        ["tank"] = "bồn nước bể nước tank",
    };

    /// <summary>Gắn từ khoá theo Kind vào SearchTags của mọi khối; trả số khối được bổ sung.</summary>
    public static int MergeInto(ArchitectureCatalog catalog)
    {
        int n = 0;
        foreach (var b in catalog.Blocks)
        {
            if (b.Kind is null || !TuKhoaTheoKind.TryGetValue(b.Kind, out var tu)) continue;
            if (b.SearchTags?.Contains(tu, StringComparison.OrdinalIgnoreCase) == true) continue;
            b.SearchTags = string.IsNullOrWhiteSpace(b.SearchTags) ? tu : b.SearchTags + " " + tu;
            n++;
        }
        return n;
    }
}
