/*
 * Builds a fixed set of site-service symbol blocks (landscape, water and plumbing, paving
 * patterns, electrical) and the palette categories that expose them, then appends both to an
 * ArchitectureCatalog. MergeInto builds the block list once and passes that same list to
 * BuildCategories. BuildCategories turns each selected block into an insert tool through ToTool.
 * Three categories gather blocks by their layer string, while the water category picks blocks by
 * an explicit list of names. What each palette shows therefore depends on the layer and name given
 * to each block when it is added. All sizes are in millimetres.
 */
namespace GalbeLix.Aec.Catalog;

/// <summary>Hạ tầng khu vực.</summary>
public static class BuiltInSiteServicesCatalog
{
    /// <summary>
    /// This appends and never replaces, and nothing checks for existing names, so calling it twice
    /// on the same catalog adds every block and every category a second time.
    /// </summary>
    public static void MergeInto(ArchitectureCatalog cat)
    {
        var blocks = BuildBlocks();
        // Blocks go in before the categories are built from the same local list, so the tools
        // describe exactly the blocks just added, regardless of what cat.Blocks held before.
        cat.Blocks.AddRange(blocks);
        cat.Categories.AddRange(BuildCategories(blocks));
    }

    /// <summary>
    /// Each AddBlock call appends one block in call order, and that order carries through to the
    /// palettes because ByLayer and ByNames both preserve it.
    /// </summary>
    private static List<SymbolBlockDto> BuildBlocks()
    {
        var list = new List<SymbolBlockDto>();

        // ══════════ CẢNH QUAN & CÂY XANH ══════════
        int[] diams = { 400, 600, 800, 1000, 1200, 1500, 1800, 2400, 3000, 4000 };
        // Every diameter yields two blocks, one deciduous and one conifer, with width and depth
        // both equal to the diameter, so the 10 sizes give 20 blocks named like CayLaRong_400 and
        // CayThong_400.
        foreach (var d in diams)
        {
            AddBlock($"CayLaRong_{d}", "LANDSCAPE", "tree_deciduous", d, d, $"Cây lá rộng Ø{d}");
            AddBlock($"CayThong_{d}", "LANDSCAPE", "tree_conifer", d, d, $"Cây thông Ø{d}");
        }
        int[] palmSizes = { 600, 900, 1200, 1500, 2000, 2500, 3000 };
        // Seven sizes give seven palm blocks, for example CayDua_600 at 600 by 600.
        foreach (var d in palmSizes) AddBlock($"CayDua_{d}", "LANDSCAPE", "tree_palm", d, d, $"Cây dừa/cọ Ø{d}");
        int[] bushSizes = { 300, 400, 500, 600, 800, 1000, 1200 };
        // Each of the 7 sizes adds a bush and a flower pot, which gives 14 blocks.
        foreach (var d in bushSizes)
        {
            AddBlock($"BuiCay_{d}", "LANDSCAPE", "bush", d, d, $"Bụi cây Ø{d}");
            AddBlock($"ChauHoa_{d}", "LANDSCAPE", "plant", d, d, $"Chậu hoa Ø{d}");
        }
        // Hàng rào, bờ rào
        AddBlock("HangRao_2000x300", "LANDSCAPE", "hedge", 2000, 300, "Hàng rào 2m");
        // Block names encode width x depth in millimetres, for example HangRao_3000x400 is stored
        // with WidthMm 3000 and DepthMm 400.
        AddBlock("HangRao_3000x400", "LANDSCAPE", "hedge", 3000, 400, "Hàng rào 3m");
        AddBlock("HangRao_5000x400", "LANDSCAPE", "hedge", 5000, 400, "Hàng rào 5m");
        AddBlock("HangRao_10000x500", "LANDSCAPE", "hedge", 10000, 500, "Hàng rào dài");
        AddBlock("BamBo_1200x400", "LANDSCAPE", "hedge", 1200, 400, "Bụi tre/bam bô");
        // Cỏ, thảm xanh
        AddBlock("ThamCo_2000x2000", "LANDSCAPE", "grass", 2000, 2000, "Thảm cỏ 2×2");
        AddBlock("ThamCo_4000x3000", "LANDSCAPE", "grass", 4000, 3000, "Thảm cỏ 4×3");
        AddBlock("ThamCo_6000x4000", "LANDSCAPE", "grass", 6000, 4000, "Thảm cỏ lớn");
        AddBlock("LuongHoa_3000x800", "LANDSCAPE", "grass", 3000, 800, "Luống hoa");
        AddBlock("LuongHoa_5000x1000", "LANDSCAPE", "grass", 5000, 1000, "Luống hoa dài");
        // Bãi đá/sỏi
        AddBlock("BaiDa_1500x1200", "LANDSCAPE", "pat_gravel", 1500, 1200, "Bãi đá");
        // The kind pat_gravel is also used on the PATTERN layer (HoaVan_Soi_), but the layer alone
        // decides which palette a block appears in.
        AddBlock("BaiSoi_2000x1500", "LANDSCAPE", "pat_gravel", 2000, 1500, "Bãi sỏi");
        // Ao hồ cảnh quan
        AddBlock("HoCa_2000x1500", "LANDSCAPE", "pond", 2000, 1500, "Hồ cá");
        // The explicit labelKey "rock" is required because ToTool maps the "ellipse" kind to a
        // null label, so without it these stones would carry no label key.
        AddBlock("DaTrangTri_800", "LANDSCAPE", "ellipse", 800, 600, "Đá trang trí", labelKey: "rock");
        AddBlock("DaTrangTri_1200", "LANDSCAPE", "ellipse", 1200, 900, "Đá lớn", labelKey: "rock");

        // ══════════ NƯỚC & CẤP THOÁT NƯỚC ══════════
        // Hồ phun
        AddBlock("DaiPhun_1200", "PLUMB", "fountain", 1200, 1200, "Đài phun Ø1200");
        AddBlock("DaiPhun_1800", "PLUMB", "fountain", 1800, 1800, "Đài phun Ø1800");
        AddBlock("DaiPhun_2400", "PLUMB", "fountain", 2400, 2400, "Đài phun Ø2400");
        AddBlock("HoNuoc_3000x2000", "PLUMB", "pond", 3000, 2000, "Hồ nước");
        AddBlock("HoNuoc_5000x3000", "PLUMB", "pond", 5000, 3000, "Hồ nước lớn");
        // The sixth positional argument is labelKey. Here "pond" overrides the label, whereas a
        // block without one falls back to its kind in ToTool.
        AddBlock("HoPhanChieu_4000x2000", "PLUMB", "pond_reflect", 4000, 2000, "Hồ phản chiếu", "pond");
        // Bể nước ngầm
        AddBlock("BeNuocNgam_2000x1500", "PLUMB", "tank_under", 2000, 1500, "Bể nước ngầm", "tank");
        AddBlock("BeNuocNgam_3000x2000", "PLUMB", "tank_under", 3000, 2000, "Bể nước ngầm lớn", "tank");
        // Bồn nước trên mái
        AddBlock("BonNuoc_Inox_1000", "PLUMB", "tank_inox", 1000, 1000, "Bồn inox Ø1000", "tank");
        AddBlock("BonNuoc_Inox_1500", "PLUMB", "tank_inox", 1500, 1500, "Bồn inox Ø1500", "tank");
        AddBlock("BonNuoc_Inox_2000", "PLUMB", "tank_inox", 2000, 2000, "Bồn inox Ø2000", "tank");
        AddBlock("ThapNuoc_1500x1500", "PLUMB", "tank_tower", 1500, 1500, "Tháp nước", "tank");
        AddBlock("ThapNuoc_2000x2000", "PLUMB", "tank_tower", 2000, 2000, "Tháp nước lớn", "tank");
        // Giếng & thoát nước
        AddBlock("Gieng_1200", "PLUMB", "well_sym", 1200, 1200, "Giếng", "manhole");
        AddBlock("CongThoat_600", "PLUMB", "sewer_sym", 600, 600, "Cống thoát Ø600", "manhole");
        AddBlock("CongThoat_800", "PLUMB", "sewer_sym", 800, 800, "Cống thoát Ø800", "manhole");
        AddBlock("CongThoat_1000", "PLUMB", "sewer_sym", 1000, 1000, "Cống thoát Ø1000", "manhole");
        AddBlock("NapHoGa_600", "PLUMB", "manhole", 600, 600, "Nắp hố ga");
        AddBlock("NapHoGa_800", "PLUMB", "manhole", 800, 800, "Nắp hố ga 800");
        // Phễu thu sàn
        AddBlock("PhoiSan_150", "PLUMB", "drain", 150, 150, "Phễu sàn");
        AddBlock("PhoiSan_200", "PLUMB", "drain", 200, 200, "Phễu sàn 200");
        // A kind and a label key may differ: drain_grate shows under the shared label "drain", the
        // same label PhoiSan_ gets from its own kind.
        AddBlock("ThoatSan_300x300", "PLUMB", "drain_grate", 300, 300, "Thoát sàn", "drain");
        // Bể phốt, bể tự hoại
        AddBlock("BePhot_2000x1500", "PLUMB", "tank_septic", 2000, 1500, "Bể phốt", "tank");
        AddBlock("BePhot_2500x1800", "PLUMB", "tank_septic", 2500, 1800, "Bể phốt lớn", "tank");
        AddBlock("BeTuHoai_1800x1200", "PLUMB", "tank_septic", 1800, 1200, "Bể tự hoại", "tank");
        // Máy bơm
        AddBlock("MayBom_600x400", "PLUMB", "pump", 600, 400, "Máy bơm");
        AddBlock("MayBom_800x500", "PLUMB", "pump", 800, 500, "Máy bơm lớn");
        AddBlock("MayBomTangAp_700x500", "PLUMB", "pump_booster", 700, 500, "Bơm tăng áp", "pump");
        // Van & phụ kiện
        AddBlock("VanKhoa_200", "PLUMB", "v_stop", 200, 200, "Van khóa", "valve");
        AddBlock("VanKhoa_300", "PLUMB", "v_stop", 300, 300, "Van khóa 300", "valve");
        AddBlock("VanMotChieu_250", "PLUMB", "v_check", 250, 250, "Van một chiều", "check_valve");
        AddBlock("DongHoNuoc_300", "PLUMB", "meter_water", 300, 300, "Đồng hồ nước", "water_meter");
        AddBlock("DongHoNuoc_400", "PLUMB", "meter_water", 400, 400, "Đồng hồ nước lớn", "water_meter");
        AddBlock("BinhNongLanh_500x400", "PLUMB", "heater_sym", 500, 400, "Bình nóng lạnh", "water_heater");
        AddBlock("BinhNongLanh_600x450", "PLUMB", "heater_sym", 600, 450, "Bình NL lớn", "water_heater");
        AddBlock("LocNuoc_400x300", "PLUMB", "filter_unit", 400, 300, "Máy lọc nước", "appliance");
        AddBlock("BeTachMo_1200x800", "PLUMB", "tank_grease", 1200, 800, "Bể tách mỡ", "grease_trap");
        // Tưới vườn
        AddBlock("VoiNuoiVuon_200", "PLUMB", "v_tap", 200, 200, "Vòi tưới vườn", "valve");

        // ══════════ HOA VĂN & LÁT NỀN ══════════
        // Hoa văn gạch
        AddBlock("HoaVan_Gach_1000x1000", "PATTERN", "pat_brick", 1000, 1000, "Hoa văn gạch");
        // Each PATTERN block is picked up by ByLayer("PATTERN"), so adding one here needs no other
        // change to reach the pattern palette.
        AddBlock("HoaVan_Gach_2000x2000", "PATTERN", "pat_brick", 2000, 2000, "Hoa văn gạch lớn");
        AddBlock("HoaVan_GachCheo_1500", "PATTERN", "pat_herringbone", 1500, 1500, "Gạch xương cá");
        AddBlock("HoaVan_GachCheo_2500", "PATTERN", "pat_herringbone", 2500, 2500, "Xương cá lớn");
        AddBlock("HoaVan_GachMen_1000", "PATTERN", "pat_tile", 1000, 1000, "Gạch men lưới");
        AddBlock("HoaVan_GachMen_2000", "PATTERN", "pat_tile", 2000, 2000, "Gạch men lớn");
        AddBlock("HoaVan_KimCuong_1500", "PATTERN", "pat_diamond", 1500, 1500, "Hoa văn kim cương");
        AddBlock("HoaVan_KimCuong_2500", "PATTERN", "pat_diamond", 2500, 2500, "Kim cương lớn");
        AddBlock("HoaVan_Caro_1200", "PATTERN", "pat_checker", 1200, 1200, "Hoa văn caro");
        AddBlock("HoaVan_Caro_2000", "PATTERN", "pat_checker", 2000, 2000, "Caro lớn");
        AddBlock("HoaVan_Go_1500x1000", "PATTERN", "pat_wood", 1500, 1000, "Vân gỗ sàn");
        AddBlock("HoaVan_Go_2500x1500", "PATTERN", "pat_wood", 2500, 1500, "Vân gỗ lớn");
        AddBlock("HoaVan_Soi_1500", "PATTERN", "pat_gravel", 1500, 1500, "Hoa văn sỏi");
        AddBlock("HoaVan_Soi_2500", "PATTERN", "pat_gravel", 2500, 2500, "Sỏi lớn");
        AddBlock("HoaVan_DaLat_2000", "PATTERN", "pat_paving", 2000, 2000, "Đá lát sân");
        AddBlock("HoaVan_DaLat_4000", "PATTERN", "pat_paving", 4000, 4000, "Đá lát lớn");
        AddBlock("HoaVan_BeTong_2000", "PATTERN", "pat_tile", 2000, 2000, "Bê tông kẻ ô");
        AddBlock("HoaVan_ViaHe_1000x500", "PATTERN", "pat_paving", 1000, 500, "Vỉa hè");
        AddBlock("HoaVan_ViaHe_2000x500", "PATTERN", "pat_paving", 2000, 500, "Vỉa hè dài");

        // ══════════ ĐIỆN & THIẾT BỊ ══════════
        AddBlock("OCam_100x100", "ELEC", "socket", 100, 100, "Ổ cắm", "outlet");
        // Many electrical blocks set a label key so that several kinds share one label, for
        // example socket, socket_2, socket_3 and socket_floor all resolve to "outlet".
        AddBlock("OCamDoi_150x100", "ELEC", "socket_2", 150, 100, "Ổ cắm đôi", "outlet");
        AddBlock("OCam3_200x100", "ELEC", "socket_3", 200, 100, "Ổ cắm 3", "outlet");
        AddBlock("OCamAmSan_120", "ELEC", "socket_floor", 120, 120, "Ổ cắm âm sàn", "outlet");
        AddBlock("CongTac_80x80", "ELEC", "sw_1", 80, 80, "Công tắc", "switch");
        AddBlock("CongTacDoi_120x80", "ELEC", "sw_2", 120, 80, "Công tắc đôi", "switch");
        AddBlock("CongTac3_160x80", "ELEC", "sw_3", 160, 80, "Công tắc 3", "switch");
        AddBlock("DenTran_200", "ELEC", "light", 200, 200, "Đèn trần");
        AddBlock("DenTran_300", "ELEC", "light", 300, 300, "Đèn trần 300");
        AddBlock("DenTran_400", "ELEC", "light", 400, 400, "Đèn trần 400");
        AddBlock("DenTuong_150x80", "ELEC", "lamp_wall", 150, 80, "Đèn tường", "light");
        AddBlock("DenLED_Day_1000x40", "ELEC", "lamp_strip", 1000, 40, "Đèn LED dây", "light");
        AddBlock("DenLED_Day_2000x40", "ELEC", "lamp_strip", 2000, 40, "LED dây dài", "light");
        AddBlock("DenSanVuon_300", "ELEC", "lamp_garden", 300, 300, "Đèn sân vườn", "light");
        AddBlock("DenSanVuon_400", "ELEC", "lamp_garden", 400, 400, "Đèn vườn lớn", "light");
        AddBlock("QuatTran_1200", "ELEC", "fan", 1200, 1200, "Quạt trần");
        AddBlock("QuatTran_1400", "ELEC", "fan", 1400, 1400, "Quạt trần lớn");
        AddBlock("DieuHoa_Treo_900x300", "ELEC", "ac", 900, 300, "Điều hòa treo");
        AddBlock("DieuHoa_Treo_1200x350", "ELEC", "ac", 1200, 350, "Điều hòa lớn");
        AddBlock("DieuHoa_AmTran_600x600", "ELEC", "ac_cassette", 600, 600, "ĐH âm trần", "ac");
        AddBlock("DieuHoa_AmTran_900x900", "ELEC", "ac_cassette", 900, 900, "ĐH cassette", "ac");
        AddBlock("CucNong_800x400", "ELEC", "ac_outdoor", 800, 400, "Cục nóng ĐH", "ac");
        AddBlock("CucNong_1000x450", "ELEC", "ac_outdoor", 1000, 450, "Cục nóng lớn", "ac");
        AddBlock("TuDien_600x300", "ELEC", "panel", 600, 300, "Tủ điện");
        AddBlock("TuDien_800x400", "ELEC", "panel", 800, 400, "Tủ điện lớn");
        AddBlock("TuDien_1200x500", "ELEC", "panel", 1200, 500, "Tủ điện tổng");
        AddBlock("DongHoDien_300", "ELEC", "meter_kwh", 300, 300, "Đồng hồ điện", "meter");
        AddBlock("DongHoDien_400", "ELEC", "meter_kwh", 400, 400, "Đồng hồ điện lớn", "meter");
        AddBlock("BaoChay_150", "ELEC", "det_fire", 150, 150, "Báo cháy", "detector");
        AddBlock("BaoKhoi_150", "ELEC", "det_smoke", 150, 150, "Báo khói", "smoke_detector");
        AddBlock("Camera_120x80", "ELEC", "cam_box", 120, 80, "Camera", "cctv");
        AddBlock("ChuongCua_100", "ELEC", "bell_door", 100, 100, "Chuông cửa", "iec_bell");
        // Different kinds can share any label: spk here and iec_earth below both resolve to
        // "detector".
        AddBlock("Loa_150", "ELEC", "spk", 150, 150, "Loa", "detector");
        AddBlock("OMang_100x80", "ELEC", "outlet_data", 100, 80, "Ổ mạng", "outlet");
        AddBlock("OTivi_100x80", "ELEC", "outlet_tv", 100, 80, "Ổ TV", "outlet");
        AddBlock("ODienThoai_100x80", "ELEC", "outlet_phone", 100, 80, "Ổ điện thoại", "outlet");
        AddBlock("TiepDat_200", "ELEC", "iec_earth", 200, 200, "Tiếp địa", "detector");
        AddBlock("MayPhat_1200x800", "ELEC", "pnl_gen", 1200, 800, "Máy phát điện", "iec_generator");
        AddBlock("Ups_600x400", "ELEC", "pnl_ups", 600, 400, "UPS", "panel");
        AddBlock("DenExit_300x150", "ELEC", "sign_exit", 300, 150, "Đèn EXIT", "iec_emerg");
        AddBlock("DenKhancap_250", "ELEC", "lamp_emergency", 250, 250, "Đèn khẩn cấp", "light");

        // AddBlock is a local function declared after this return, which C# allows. It can be
        // called from the lines above and adds to the list it closes over.
        return list;

        // w and d are stored unchanged as WidthMm and DepthMm. labelKey defaults to null, which
        // leaves ToTool to derive the label from the kind.
        void AddBlock(string name, string layer, string kind, double w, double d,
            string caption, string? labelKey = null)
        {
            list.Add(new SymbolBlockDto
            {
                Name = name,
                Layer = layer,
                Kind = kind,
                WidthMm = w,
                DepthMm = d,
                Caption = caption,
                LabelKey = labelKey
            });
        }
    }

    private static List<PaletteCategoryDto> BuildCategories(List<SymbolBlockDto> blocks)
    {
        // Where keeps source order, and == compares ordinally and case-sensitively, so a layer
        // spelled "Elec" would match no block and give an empty tool list.
        List<PaletteToolDto> ByLayer(string layer) =>
            blocks.Where(b => b.Layer == layer).Select(ToTool).ToList();

        // Tools follow the order of the array. First throws InvalidOperationException when a name
        // has no block, and a name listed twice yields two tools.
        List<PaletteToolDto> ByNames(string[] names) =>
            names.Select(n => ToTool(blocks.First(b => b.Name == n))).ToList();

        // The four categories always come back in this order: landscape, water, pattern,
        // electrical.
        return new List<PaletteCategoryDto>
        {
            new()
            {
                Id = "landscape", Title = "Cảnh quan / Cây",
                LabelKey = "cat_landscape",
                Tools = ByLayer("LANDSCAPE")
            },
            new()
            {
                Id = "water", Title = "Nước / Thủy cảnh",
                LabelKey = "cat_water",
                Tools = ByNames(new[]
                {
                    // Phun & hồ
                    "DaiPhun_1200", "DaiPhun_1800", "DaiPhun_2400",
                    "HoNuoc_3000x2000", "HoNuoc_5000x3000", "HoPhanChieu_4000x2000",
                    // Bể & bồn
                    "BeNuocNgam_2000x1500", "BeNuocNgam_3000x2000",
                    "BonNuoc_Inox_1000", "BonNuoc_Inox_1500", "BonNuoc_Inox_2000",
                    "ThapNuoc_1500x1500", "ThapNuoc_2000x2000",
                    // Thoát nước
                    "Gieng_1200",
                    "CongThoat_600", "CongThoat_800", "CongThoat_1000",
                    "NapHoGa_600", "NapHoGa_800",
                    "PhoiSan_150", "PhoiSan_200", "ThoatSan_300x300",
                    "BePhot_2000x1500", "BePhot_2500x1800", "BeTuHoai_1800x1200",
                    // Máy bơm & van
                    "MayBom_600x400", "MayBom_800x500", "MayBomTangAp_700x500",
                    "VanKhoa_200", "VanKhoa_300", "VanMotChieu_250",
                    "DongHoNuoc_300", "DongHoNuoc_400",
                    "BinhNongLanh_500x400", "BinhNongLanh_600x450",
                    "LocNuoc_400x300", "BeTachMo_1200x800",
                    // Tưới
                    "VoiNuoiVuon_200"
                })
            },
            new()
            {
                Id = "pattern", Title = "Hoa văn / Lát nền",
                LabelKey = "cat_pattern",
                Tools = ByLayer("PATTERN")
            },
            new()
            {
                Id = "electrical", Title = "Điện / Thiết bị",
                LabelKey = "cat_electrical",
                Tools = ByLayer("ELEC")
            }
        };
    }

    /// <summary>
    /// The caption falls back to Name when Caption is null and is then cut to 22 characters. Tag
    /// carries the block name after "INSERT|". The label is the block's LabelKey if it is set;
    /// otherwise it is the Kind, unless Kind is rect, circle, ellipse, dxf or null, which give
    /// null. For example, CayLaRong_400 has no LabelKey, so it gets "tree_deciduous", while
    /// HoPhanChieu_4000x2000 gets "pond".
    /// </summary>
    internal static PaletteToolDto ToTool(SymbolBlockDto b) => new()
    {
        Caption = CaptionTrim(b.Caption ?? b.Name),
        Tag = $"INSERT|{b.Name}",
        Icon = "IconInsert",
        LabelKey = string.IsNullOrWhiteSpace(b.LabelKey)
            ? (b.Kind is "rect" or "circle" or "ellipse" or "dxf" or null ? null : b.Kind)
            : b.LabelKey
    };

    /// <summary>
    /// Length counts UTF-16 chars, so a 30-char caption keeps its first 22 and a 17-char one such
    /// as "Cây lá rộng Ø1000" is returned unchanged.
    /// </summary>
    internal static string CaptionTrim(string s) => s.Length > 22 ? s[..22] : s;
}
