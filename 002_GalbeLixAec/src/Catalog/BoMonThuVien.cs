namespace GalbeLix.Aec.Catalog;

/// <summary>Bộ môn của các nhóm công cụ trên bảng thư viện, để xếp danh mục theo bộ môn.</summary>
public static class BoMonThuVien
{
    /// <summary>Mọi bộ môn, theo thứ tự hiện trên danh mục.</summary>
    public static IReadOnlyList<string> TatCa { get; } =
        ["bm_kien_truc", "bm_ket_cau", "bm_noi_that", "bm_dien", "bm_cap_thoat_nuoc", "bm_hvac", "bm_pccc", "bm_canh_quan", "bm_ban_ve", "bm_khac"];

    /// <summary>Bộ môn của một nhóm công cụ theo Id nhóm; nhóm lạ thuộc "bm_khac".</summary>
    public static string Cua(string? categoryId) => (categoryId ?? "").Trim().ToLowerInvariant() switch
    {
        "architectural" or "transport" or "dxf_doors" or "dxf_windows" or "dxf_elev" or "dxf_neo" => "bm_kien_truc",
        "structure" => "bm_ket_cau",
        "kitchen" or "furniture" or "dxf_furniture" or "dxf_cabinets" or "dxf_appliances" or "dxf_fixtures" => "bm_noi_that",
        "electrical" or "dxf_electrical" => "bm_dien",
        "plumbing" or "sanitary" or "dxf_mep" => "bm_cap_thoat_nuoc",
        "hvac" => "bm_hvac",
        "fire" => "bm_pccc",
        "outdoor" or "landscape" or "water" or "pattern" or "dxf_landscape" => "bm_canh_quan",
        "drafting" or "iso_sheets" or "dxf_symbols" or "dxf_title" => "bm_ban_ve",
        _ => "bm_khac",
    };

    /// <summary>Tên hiển thị của bộ môn: tiếng Việt khi ngôn ngữ là "vi", còn lại tiếng Anh; null lấy ngôn ngữ thư viện.</summary>
    public static string Ten(string boMon, string? languageCode)
    {
        bool vi = string.Equals(languageCode ?? ArchitectureContent.UiLanguage, "vi", StringComparison.OrdinalIgnoreCase);
        return boMon switch
        {
            "bm_kien_truc" => vi ? "Kiến trúc" : "Architecture",
            "bm_ket_cau" => vi ? "Kết cấu" : "Structure",
            "bm_noi_that" => vi ? "Nội thất" : "Interior",
            "bm_dien" => vi ? "Điện" : "Electrical",
            "bm_cap_thoat_nuoc" => vi ? "Cấp thoát nước / Vệ sinh" : "Plumbing / Sanitary",
            "bm_hvac" => vi ? "Điều hoà thông gió" : "HVAC",
            "bm_pccc" => vi ? "PCCC" : "Fire protection",
            "bm_canh_quan" => vi ? "Cảnh quan" : "Landscape",
            "bm_ban_ve" => vi ? "Ký hiệu bản vẽ" : "Drafting",
            _ => vi ? "Khác" : "Other",
        };
    }
}
