/*
 * Builds the default architecture catalog in one call: wall, door and window styles as literal
 * lists, a list of symbol blocks with footprint sizes, and tool palette categories built from
 * those blocks. Create builds the blocks first and passes that same list to BuildCategories, which
 * looks up each block-based palette entry by block name, so every block name quoted in a category
 * must exist in BuildBlocks. Once the catalog object is assembled, four other built-in catalogs
 * receive it through MergeInto, in a fixed order, before it is returned. The class holds no
 * fields, so each call builds everything anew.
 */
namespace GalbeLix.Aec.Catalog;

/// <summary>Seed — wall/door/window styles + symbol blocks + tool palette.</summary>
public static class BuiltInArchitectureCatalog
{
    /// <summary>
    /// Each call allocates new lists and new DTOs, so changes a caller makes to one returned
    /// catalog never reach a later call's result.
    /// </summary>
    public static ArchitectureCatalog Create()
    {
        // The blocks are built before the initializer because the same list is used twice: it is
        // stored as Blocks and passed to BuildCategories. Palette tools are therefore made from
        // exactly the blocks the catalog stores.
        var blocks = BuildBlocks();

        // Wall thickness, door width and window width are in millimetres. Two wall styles,
        // "Standard" and "Wall_200", are both 200 mm, while the palette's WALL tags carry only a
        // thickness, such as WALL|200. Every door has SwingLeft true except CuaDi_900_R. The door
        // and window names are what the DOOR| and WINDOW| palette tags quote, and BuildCategories
        // never checks those tags against these lists, so renaming a style here means editing its
        // tag by hand.
        var catalog = new ArchitectureCatalog
        {
            Walls =
            [
                new WallStyleDto { Name = "Wall_100", ThicknessMm = 100 },
                new WallStyleDto { Name = "Wall_120", ThicknessMm = 120 },
                new WallStyleDto { Name = "Wall_150", ThicknessMm = 150 },
                new WallStyleDto { Name = "Wall_180", ThicknessMm = 180 },
                new WallStyleDto { Name = "Standard", ThicknessMm = 200 },
                new WallStyleDto { Name = "Wall_200", ThicknessMm = 200 },
                new WallStyleDto { Name = "Wall_250", ThicknessMm = 250 },
                new WallStyleDto { Name = "Wall_300", ThicknessMm = 300 },
                new WallStyleDto { Name = "Wall_400", ThicknessMm = 400 },
            ],
            Doors =
            [
                // Đơn
                new DoorStyleDto { Name = "CuaDi_600", WidthMm = 600, SwingLeft = true },
                new DoorStyleDto { Name = "CuaDi_700", WidthMm = 700, SwingLeft = true },
                new DoorStyleDto { Name = "CuaDi_800", WidthMm = 800, SwingLeft = true },
                new DoorStyleDto { Name = "CuaDi_900", WidthMm = 900, SwingLeft = true },
                new DoorStyleDto { Name = "CuaDi_900_R", WidthMm = 900, SwingLeft = false },
                new DoorStyleDto { Name = "CuaDi_1000", WidthMm = 1000, SwingLeft = true },
                new DoorStyleDto { Name = "CuaDi_1100", WidthMm = 1100, SwingLeft = true },
                new DoorStyleDto { Name = "CuaDi_1200", WidthMm = 1200, SwingLeft = true },
                // Đôi
                new DoorStyleDto { Name = "CuaDoi_1400", WidthMm = 1400, SwingLeft = true },
                new DoorStyleDto { Name = "CuaDoi_1600", WidthMm = 1600, SwingLeft = true },
                // Trượt / lùa
                new DoorStyleDto { Name = "CuaTruot_1800", WidthMm = 1800, SwingLeft = true },
                new DoorStyleDto { Name = "CuaLua_900", WidthMm = 900, SwingLeft = true },
                new DoorStyleDto { Name = "CuaLua_1200", WidthMm = 1200, SwingLeft = true },
                new DoorStyleDto { Name = "CuaLua_1800", WidthMm = 1800, SwingLeft = true },
                new DoorStyleDto { Name = "CuaLua_2400", WidthMm = 2400, SwingLeft = true },
                // Xếp / cuốn / kính
                new DoorStyleDto { Name = "CuaXep_2400", WidthMm = 2400, SwingLeft = true },
                new DoorStyleDto { Name = "CuaXep_3000", WidthMm = 3000, SwingLeft = true },
                new DoorStyleDto { Name = "CuaGarage_2400", WidthMm = 2400, SwingLeft = true },
                new DoorStyleDto { Name = "CuaGarage_3000", WidthMm = 3000, SwingLeft = true },
                new DoorStyleDto { Name = "CuaCuon_3000", WidthMm = 3000, SwingLeft = true },
                new DoorStyleDto { Name = "CuaCuon_4000", WidthMm = 4000, SwingLeft = true },
                new DoorStyleDto { Name = "CuaKinh_1200", WidthMm = 1200, SwingLeft = true },
                new DoorStyleDto { Name = "CuaKinh_1800", WidthMm = 1800, SwingLeft = true },
            ],
            Windows =
            [
                new WindowStyleDto { Name = "CuaSo_600", WidthMm = 600 },
                new WindowStyleDto { Name = "CuaSo_900", WidthMm = 900 },
                new WindowStyleDto { Name = "CuaSo_1200", WidthMm = 1200 },
                new WindowStyleDto { Name = "CuaSo_1500", WidthMm = 1500 },
                new WindowStyleDto { Name = "CuaSo_1800", WidthMm = 1800 },
                new WindowStyleDto { Name = "CuaSo_2100", WidthMm = 2100 },
                new WindowStyleDto { Name = "CuaSo_2400", WidthMm = 2400 },
                new WindowStyleDto { Name = "CuaSo_BanCong_3000", WidthMm = 3000 },
                // Đặc / mở lùa
                new WindowStyleDto { Name = "CuaSo_Fix_1000", WidthMm = 1000 },
                new WindowStyleDto { Name = "CuaSo_Fix_1500", WidthMm = 1500 },
                new WindowStyleDto { Name = "CuaSoLua_1200", WidthMm = 1200 },
                new WindowStyleDto { Name = "CuaSoLua_1800", WidthMm = 1800 },
                new WindowStyleDto { Name = "CuaSoLua_2400", WidthMm = 2400 },
                new WindowStyleDto { Name = "CuaSoChop_600", WidthMm = 600 },
                new WindowStyleDto { Name = "CuaSoChop_900", WidthMm = 900 },
                new WindowStyleDto { Name = "CuaSoMai_1000", WidthMm = 1000 },
            ],
            Blocks = blocks,
            Categories = BuildCategories(blocks),
        };

        // The merges run only after Blocks and Categories are set, so each one receives the full
        // built-in architecture data. They run in the order written, and each later merge sees the
        // catalog as the earlier ones left it.
        BuiltInSiteServicesCatalog.MergeInto(catalog);
        BuiltInMepCatalog.MergeInto(catalog);
        BuiltInEnrichmentCatalog.MergeInto(catalog);
        BuiltInIsoStandardsCatalog.MergeInto(catalog);
        // The catalog is returned only after all four merges have run; an exception from any of
        // them propagates out of Create, and no catalog is returned.
        return catalog;
    }

    /// <summary>
    /// Returns the blocks in the order they are added. That order becomes the catalog's Blocks
    /// order, but palette order comes from the name lists in BuildCategories. Block names should
    /// stay unique, because lookups by name take the first match.
    /// </summary>
    private static List<SymbolBlockDto> BuildBlocks()
    {
        // The local Add function below captures this list, and every call appends to it.
        var list = new List<SymbolBlockDto>();

        // w and d are the footprint width and depth in millimetres and follow the name suffix, so
        // WC_600x800 gets 600 × 800. Round and square items pass the same value twice, such as
        // 1200 and 1200 for a round table. labelKey defaults to null, and BuildCategories then
        // derives a key from kind.
        void Add(string name, string layer, string kind, double w, double d, string caption, string? labelKey = null)
            => list.Add(new SymbolBlockDto { Name = name, Layer = layer, Kind = kind, WidthMm = w, DepthMm = d, Caption = caption, LabelKey = labelKey });

        // --- Vệ sinh nâng cao ---
        Add("WC_600x800", "SANITARY", "toilet", 600, 800, "Bồn cầu 600×800");
        Add("WC_400x650", "SANITARY", "toilet", 400, 650, "Bồn cầu nhỏ");
        Add("WC_700x750", "SANITARY", "toilet", 700, 750, "Bồn cầu treo");
        Add("WC_Xom_500x600", "SANITARY", "squat", 500, 600, "WC xổm");
        Add("WC_Xom_600x700", "SANITARY", "squat", 600, 700, "WC xổm lớn");
        // An explicit label key overrides the one derived from kind: this block gets
        // "smart_toilet", while the toilets above without a key fall back to "toilet".
        Add("WC_Smart_700x750", "SANITARY", "toilet", 700, 750, "Bồn cầu thông minh", "smart_toilet");
        Add("WC_Disabled_900x1400", "SANITARY", "toilet", 900, 1400, "WC khuyết tật");
        Add("Bidet_400x600", "SANITARY", "bidet", 400, 600, "Bidet");
        Add("Urinal_400x350", "SANITARY", "urinal", 400, 350, "Bệ tiểu");
        Add("Urinal_500x400", "SANITARY", "urinal", 500, 400, "Bệ tiểu lớn");

        // Basins use kind "lavatory". The same kind is reused below for the service sinks on the
        // SANITARY layer and for the kitchen sinks on the FURN layer, so kind alone does not tell
        // the two rooms apart.
        Add("Lavabo_600x450", "SANITARY", "lavatory", 600, 450, "Lavabo 600×450");
        Add("Lavabo_500x400", "SANITARY", "lavatory", 500, 400, "Lavabo 500×400");
        Add("Lavabo_800x500", "SANITARY", "lavatory", 800, 500, "Lavabo đôi");
        Add("Lavabo_Corner_600", "SANITARY", "lavatory", 600, 600, "Lavabo góc");
        Add("Lavabo_AmBan_600x450", "SANITARY", "lavatory", 600, 450, "Lavabo âm bàn");
        Add("Lavabo_DatBan_500x400", "SANITARY", "lavatory", 500, 400, "Lavabo đặt bàn");
        Add("Lavabo_Treo_500x400", "SANITARY", "lavatory", 500, 400, "Lavabo treo");

        Add("BonTam_1700x700", "SANITARY", "bathtub", 1700, 700, "Bồn tắm 1700×700");
        Add("BonTam_1500x700", "SANITARY", "bathtub", 1500, 700, "Bồn tắm 1500×700");
        Add("BonTam_1800x800", "SANITARY", "bathtub", 1800, 800, "Bồn tắm 1800×800");
        // The corner tub passes 1350 for both width and depth, giving a square footprint, unlike
        // the oblong tubs around it.
        Add("BonTam_Corner_1350", "SANITARY", "bathtub", 1350, 1350, "Bồn tắm góc");
        Add("BonTam_Free_1700x800", "SANITARY", "bathtub", 1700, 800, "Bồn tắm độc lập");
        Add("BonTam_Massage_1800x900", "SANITARY", "bathtub", 1800, 900, "Bồn tắm massage");

        Add("SenTam_900x900", "SANITARY", "shower", 900, 900, "Sen 900×900");
        Add("SenTam_800x800", "SANITARY", "shower", 800, 800, "Sen 800×800");
        Add("SenTam_1000x1000", "SANITARY", "shower", 1000, 1000, "Sen 1000×1000");
        Add("SenTam_1200x900", "SANITARY", "shower", 1200, 900, "Sen chữ nhật");
        // The cabins share kind "shower" with the SenTam entries but carry the label key
        // "shower_cabin", so their palette label differs while their kind stays the same.
        Add("CabinTam_900x900", "SANITARY", "shower", 900, 900, "Cabin tắm 900", "shower_cabin");
        Add("CabinTam_1200x900", "SANITARY", "shower", 1200, 900, "Cabin tắm 1200", "shower_cabin");
        // These two are only 40 mm deep. Kind "rect" maps to no label key, so each carries its own
        // key ("glass_screen", "mirror").
        Add("VachKinhTam_900x40", "SANITARY", "rect", 900, 40, "Vách kính tắm", "glass_screen");
        Add("GuongWC_600x40", "SANITARY", "rect", 600, 40, "Gương WC", "mirror");

        // --- Giặt / chậu dịch vụ ---
        Add("ChauRua_800x500", "SANITARY", "lavatory", 800, 500, "Chậu rửa");
        Add("ChauRua_1200x500", "SANITARY", "lavatory", 1200, 500, "Chậu rửa dài");
        Add("ChauRuaTay_400x300", "SANITARY", "lavatory", 400, 300, "Chậu rửa tay");
        // The washer and dryer sit on the SANITARY layer, and their kinds "washer" and "dryer"
        // become their label keys, since no explicit key is given.
        Add("MayGiat_600x600", "SANITARY", "washer", 600, 600, "Máy giặt");
        Add("MaySay_600x600", "SANITARY", "dryer", 600, 600, "Máy sấy");
        Add("TuChau_600x450", "SANITARY", "cabinet", 600, 450, "Tủ chậu");
        Add("TuChau_900x500", "SANITARY", "cabinet", 900, 500, "Tủ chậu 900");

        // --- Bếp & tủ lạnh ---
        Add("BepGas_600x600", "FURN", "stove", 600, 600, "Bếp gas");
        // The stoves all share kind "stove". Gas, electric and induction hobs differ only in name,
        // caption and size.
        Add("BepGas_750x600", "FURN", "stove", 750, 600, "Bếp gas đôi");
        Add("BepDien_600x600", "FURN", "stove", 600, 600, "Bếp điện");
        Add("BepTu_600x600", "FURN", "stove", 600, 600, "Bếp từ");
        Add("BepTu_750x600", "FURN", "stove", 750, 600, "Bếp từ 750");
        Add("BepTu_900x600", "FURN", "stove", 900, 600, "Bếp từ 900");
        // Kind "appliance" with the label "dishwasher". The microwave and oven below use the same
        // kind without a key, so both get the label key "appliance".
        Add("MayRuaChen_600x600", "FURN", "appliance", 600, 600, "Máy rửa chén", "dishwasher");
        Add("TuLanh_600x650", "FURN", "fridge", 600, 650, "Tủ lạnh");
        Add("TuLanh_Side_900x700", "FURN", "fridge", 900, 700, "Tủ lạnh side-by-side");
        Add("TuLanh_French_900x750", "FURN", "fridge", 900, 750, "Tủ lạnh French");
        // The freezer shares kind "fridge" with the refrigerators but has its own label key,
        // "freezer".
        Add("TuDong_600x650", "FURN", "fridge", 600, 650, "Tủ đông", "freezer");
        // The wine cabinet (kind "cabinet") and the bar stool (kind "chair") are listed in the
        // kitchen category, even though their kinds match furniture blocks.
        Add("TuRuou_400x400", "FURN", "cabinet", 400, 400, "Tủ rượu", "wine_cabinet");
        Add("GheBar_400x400", "FURN", "chair", 400, 400, "Ghế bar", "bar_stool");
        Add("LoViSong_500x400", "FURN", "appliance", 500, 400, "Lò vi sóng");
        Add("LoNuong_600x600", "FURN", "appliance", 600, 600, "Lò nướng");
        // Range hoods are kind "rect", so they depend on the explicit "range_hood" key for a
        // label.
        Add("HutMui_600x500", "FURN", "rect", 600, 500, "Hút mùi", "range_hood");
        Add("HutMui_900x500", "FURN", "rect", 900, 500, "Hút mùi 900", "range_hood");
        // Kitchen sinks use kind "lavatory" on the FURN layer, while the bathroom basins with the
        // same kind are on SANITARY.
        Add("ChauRuaBep_800x500", "FURN", "lavatory", 800, 500, "Chậu rửa bếp");
        Add("ChauRuaBep_Doi_1000x500", "FURN", "lavatory", 1000, 500, "Chậu rửa bếp đôi");
        Add("BanDao_1800x900", "FURN", "island", 1800, 900, "Bàn đảo bếp");
        Add("BanDao_2400x1000", "FURN", "island", 2400, 1000, "Bàn đảo lớn");
        Add("TuBepDuoi_600x600", "FURN", "cabinet", 600, 600, "Tủ bếp dưới 600");
        Add("TuBepDuoi_800x600", "FURN", "cabinet", 800, 600, "Tủ bếp dưới 800");
        Add("TuBepDuoi_1000x600", "FURN", "cabinet", 1000, 600, "Tủ bếp dưới 1000");
        Add("TuBepTren_600x350", "FURN", "cabinet", 600, 350, "Tủ bếp trên 600");
        Add("TuBepTren_800x350", "FURN", "cabinet", 800, 350, "Tủ bếp trên 800");
        Add("TuBepGoc_900x900", "FURN", "cabinet", 900, 900, "Tủ bếp góc");
        Add("QuayBar_2000x600", "FURN", "counter", 2000, 600, "Quầy bar");

        // --- Giường ---
        Add("Giuong_900x2000", "FURN", "bed", 900, 2000, "Giường đơn");
        Add("Giuong_1200x2000", "FURN", "bed", 1200, 2000, "Giường 1m2");
        Add("Giuong_1400x2000", "FURN", "bed", 1400, 2000, "Giường 1m4");
        Add("Giuong_1600x2000", "FURN", "bed", 1600, 2000, "Giường đôi");
        Add("Giuong_1800x2000", "FURN", "bed", 1800, 2000, "Giường king");
        Add("Giuong_2000x2000", "FURN", "bed", 2000, 2000, "Giường 2m");
        // The bunk bed has the same kind and 900 × 2000 footprint as the single bed. Only its name
        // and caption set it apart.
        Add("GiuongTang_900x2000", "FURN", "bed", 900, 2000, "Giường tầng");
        Add("Tab_450x400", "FURN", "cabinet", 450, 400, "Tab đầu giường");
        Add("Tab_500x450", "FURN", "cabinet", 500, 450, "Tab lớn");

        // --- Bàn ghế ---
        Add("Ban_1200x600", "FURN", "table", 1200, 600, "Bàn 1200×600");
        Add("Ban_1400x800", "FURN", "table", 1400, 800, "Bàn ăn");
        Add("Ban_1600x900", "FURN", "table", 1600, 900, "Bàn ăn 6 ghế");
        Add("Ban_1800x900", "FURN", "table", 1800, 900, "Bàn ăn 8 ghế");
        Add("Ban_2000x1000", "FURN", "table", 2000, 1000, "Bàn họp");
        Add("Ban_800x800", "FURN", "table", 800, 800, "Bàn vuông");
        // Round tables are kind "circle", and both dimensions hold the diameter. The "round_table"
        // key is needed because LabelKeyFor maps "circle" to null.
        Add("Ban_Tron_1200", "FURN", "circle", 1200, 1200, "Bàn tròn Ø1200", "round_table");
        Add("Ban_Tron_1500", "FURN", "circle", 1500, 1500, "Bàn tròn Ø1500", "round_table");
        // The oval table is kind "ellipse" but carries the key "table", so its palette label
        // matches that of the rectangular tables, which get "table" from their kind.
        Add("BanOval_1800x1000", "FURN", "ellipse", 1800, 1000, "Bàn oval", "table");
        Add("BanCaPhe_800x800", "FURN", "table", 800, 800, "Bàn cà phê");
        Add("BanCaPhe_1200x600", "FURN", "table", 1200, 600, "Bàn trà");
        Add("Ghe_450x450", "FURN", "chair", 450, 450, "Ghế");
        Add("Ghe_An_500x500", "FURN", "chair", 500, 500, "Ghế ăn");
        Add("Ghe_VanPhong_600x600", "FURN", "chair", 600, 600, "Ghế văn phòng");
        Add("Ghe_Lounge_700x700", "FURN", "chair", 700, 700, "Ghế thư giãn");

        Add("Sofa_1800x800", "FURN", "sofa", 1800, 800, "Sofa 3 chỗ");
        Add("Sofa_1200x800", "FURN", "sofa", 1200, 800, "Sofa 2 chỗ");
        Add("Sofa_2200x900", "FURN", "sofa", 2200, 900, "Sofa lớn");
        // The corner sofa and the U sofa have square footprints (2200 and 2800 on each side),
        // unlike the oblong sofas.
        Add("Sofa_Goc_2200x2200", "FURN", "sofa", 2200, 2200, "Sofa góc");
        Add("Sofa_U_2800x2800", "FURN", "sofa", 2800, 2800, "Sofa chữ U");
        Add("Sofa_Don_900x800", "FURN", "sofa", 900, 800, "Sofa đơn");
        Add("GiuongSofa_2000x900", "FURN", "sofa", 2000, 900, "Giường sofa", "sofa_bed");

        Add("BanLamViec_1200x600", "FURN", "desk", 1200, 600, "Bàn LV 1200");
        Add("BanLamViec_1400x700", "FURN", "desk", 1400, 700, "Bàn làm việc");
        Add("BanLamViec_1600x800", "FURN", "desk", 1600, 800, "Bàn LV lớn");
        Add("BanLamViec_Goc_1400", "FURN", "desk", 1400, 1400, "Bàn LV góc");

        Add("Tu_600x500", "FURN", "wardrobe", 600, 500, "Tủ 600");
        Add("Tu_900x600", "FURN", "wardrobe", 900, 600, "Tủ 900");
        Add("Tu_1200x600", "FURN", "wardrobe", 1200, 600, "Tủ 1200");
        Add("Tu_1500x600", "FURN", "wardrobe", 1500, 600, "Tủ 1500");
        Add("Tu_1800x600", "FURN", "wardrobe", 1800, 600, "Tủ 1800");
        Add("Tu_2400x600", "FURN", "wardrobe", 2400, 600, "Tủ âm tường");
        Add("KeSach_800x300", "FURN", "wardrobe", 800, 300, "Kệ sách");
        Add("KeSach_1200x350", "FURN", "wardrobe", 1200, 350, "Kệ sách dài");
        Add("KeTivi_1200x400", "FURN", "cabinet", 1200, 400, "Kệ tivi");
        Add("KeTivi_1800x450", "FURN", "cabinet", 1800, 450, "Kệ tivi lớn");
        // TV depths are 80–90 mm. The screen size exists only in the caption, written with an
        // escaped quote as the inch mark.
        Add("Tivi_1200x80", "FURN", "tv", 1200, 80, "Tivi 50\"");
        Add("Tivi_1400x80", "FURN", "tv", 1400, 80, "Tivi 55\"");
        Add("Tivi_1600x90", "FURN", "tv", 1600, 90, "Tivi 65\"");
        Add("BanTrangDiem_1000x450", "FURN", "desk", 1000, 450, "Bàn trang điểm");
        Add("GheDai_1500x500", "FURN", "sofa", 1500, 500, "Ghế dài");
        // This floor mattress is kind "rect" with the key "mattress", while the crib below is kind
        // "bed" with the key "crib". Both keys override what their kinds would give.
        Add("Nem_Floor_1800x2000", "FURN", "rect", 1800, 2000, "Nệm trải sàn", "mattress");
        Add("CuiEmBe_800x1400", "FURN", "bed", 800, 1400, "Cũi em bé", "crib");
        Add("QuayLeTan_2400x700", "FURN", "counter", 2400, 700, "Quầy lễ tân", "reception");
        Add("VachNgan_2000x100", "FURN", "rect", 2000, 100, "Vách ngăn", "partition");
        // The pool table uses kind "table", so without its "pool_table" key it would share the
        // generic table label.
        Add("BanBia_2540x1270", "FURN", "table", 2540, 1270, "Bàn bi-a", "pool_table");
        Add("Piano_1500x500", "FURN", "rect", 1500, 500, "Piano", "piano");
        Add("MayTap_1200x800", "FURN", "rect", 1200, 800, "Máy tập", "gym");
        Add("ThungRac_400x400", "FURN", "rect", 400, 400, "Thùng rác", "trash");
        // The ottoman is kind "sofa" with the key "ottoman", so its label differs from the sofas'.
        Add("Don_600x600", "FURN", "sofa", 600, 600, "Đôn", "ottoman");

        // --- Bàn thờ / dịch vụ ---
        Add("BanTho_1200x600", "FURN", "altar", 1200, 600, "Bàn thờ 1200");
        // Altars have their own kind, "altar", which with no explicit key also serves as their
        // label key.
        Add("BanTho_1500x700", "FURN", "altar", 1500, 700, "Bàn thờ 1500");
        Add("BanTho_1800x800", "FURN", "altar", 1800, 800, "Bàn thờ lớn");
        // The shoe cabinets use kind "wardrobe", like the wardrobes and bookshelves, but carry the
        // "shoe_cabinet" key.
        Add("TuGiay_800x350", "FURN", "wardrobe", 800, 350, "Tủ giày", "shoe_cabinet");
        Add("TuGiay_1200x400", "FURN", "wardrobe", 1200, 400, "Tủ giày dài", "shoe_cabinet");

        // --- Cây & sân vườn ---
        Add("Cay_600", "FURN", "plant", 600, 600, "Cây Ø600");
        // The plants pass the same value for width and depth, so their footprint is square.
        Add("Cay_900", "FURN", "plant", 900, 900, "Cây Ø900");
        Add("Cay_1200", "FURN", "plant", 1200, 1200, "Cây Ø1200");
        Add("Cay_1800", "FURN", "plant", 1800, 1800, "Cây lớn");
        Add("ChauCay_400", "FURN", "plant", 400, 400, "Chậu cây");
        Add("ChauCay_600", "FURN", "plant", 600, 600, "Chậu cây lớn");
        // The fence is one segment, 1000 long and 150 deep, under kind "rect" with the key
        // "fence".
        Add("HangRao_Segment_1000", "FURN", "rect", 1000, 150, "Hàng rào 1m", "fence");
        // Pools are ellipses (8000 × 4000 and 5000 × 3000) that share the "pool" key.
        Add("BeBoi_8000x4000", "FURN", "ellipse", 8000, 4000, "Bể bơi", "pool");
        Add("BeBoi_Nho_5000x3000", "FURN", "ellipse", 5000, 3000, "Bể bơi nhỏ", "pool");
        Add("BanNgoaiTroi_1200x700", "FURN", "table", 1200, 700, "Bàn ngoài trời");
        Add("GheNgoaiTroi_500", "FURN", "chair", 500, 500, "Ghế ngoài trời");
        Add("LoNuongBBQ_800x600", "FURN", "stove", 800, 600, "Lò BBQ");
        // This is kind "rect" with the key "drying". The racks below are kind "drying" with no
        // key, and LabelKeyFor returns their kind, so all three end up with the same label key,
        // "drying".
        Add("SanPhoi_2000x1200", "FURN", "rect", 2000, 1200, "Sân phơi", "drying");
        Add("GianPhoi_2500x800", "FURN", "drying", 2500, 800, "Giàn phơi");
        Add("GianPhoi_3000x1000", "FURN", "drying", 3000, 1000, "Giàn phơi lớn");
        // The gates are long and shallow (3000–5000 by 200–250), kind "gate", with no explicit
        // key.
        Add("CongSat_3000x200", "FURN", "gate", 3000, 200, "Cổng sắt 3m");
        Add("CongSat_4000x200", "FURN", "gate", 4000, 200, "Cổng sắt 4m");
        Add("CongSat_5000x250", "FURN", "gate", 5000, 250, "Cổng sắt 5m");
        // The roof tanks are square (1500 and 2000 on each side), while the solar heater below
        // shares kind "tank" in an oblong 2000 × 1000 footprint with its own key.
        Add("BeNuocMai_1500", "FURN", "tank", 1500, 1500, "Bể nước mái");
        Add("BeNuocMai_2000", "FURN", "tank", 2000, 2000, "Bể nước mái lớn");
        Add("MayNuocNongNLMT_2000x1000", "FURN", "tank", 2000, 1000, "NLMT mái", "solar_heater");
        Add("ChoiNghi_3000x3000", "FURN", "rect", 3000, 3000, "Chòi nghỉ", "gazebo");
        // The umbrella is kind "circle" with a 2500 diameter, so its "umbrella" key is what gives
        // it a label.
        Add("ODu_2500", "FURN", "circle", 2500, 2500, "Ô dù", "umbrella");
        Add("GheNam_HoBoi_2000x700", "FURN", "rect", 2000, 700, "Ghế nằm hồ bơi", "sunbed");
        // The koi pond is kind "pond" with the key "koi_pond". Without the key, LabelKeyFor would
        // return "pond".
        Add("BeKoi_3000x2000", "FURN", "pond", 3000, 2000, "Hồ koi", "koi_pond");
        Add("XichDu_1500x1200", "FURN", "rect", 1500, 1200, "Xích đu", "swing");
        Add("Logia_2000x1200", "FURN", "rect", 2000, 1200, "Lô gia", "loggia");
        Add("LanCan_2000x80", "FURN", "rect", 2000, 80, "Lan can", "railing");

        // --- Xe & người ---
        Add("Oto_Sedan_4500x1800", "FURN", "car", 4500, 1800, "Ô tô sedan");
        Add("Oto_SUV_4800x1900", "FURN", "car", 4800, 1900, "Ô tô SUV");
        Add("Oto_7Cho_5000x1900", "FURN", "car", 5000, 1900, "Xe 7 chỗ");
        Add("XeMay_1800x700", "FURN", "moto", 1800, 700, "Xe máy");
        // The bicycle shares kind "moto" with the motorbike, but its "bicycle" key overrides the
        // "moto" label the motorbike gets.
        Add("XeDap_1700x500", "FURN", "moto", 1700, 500, "Xe đạp", "bicycle");
        // Parking bays put the short side first (2500 × 5000), the reverse of the car blocks.
        Add("ChoDoXe_2500x5000", "FURN", "parking", 2500, 5000, "Chỗ đỗ xe");
        Add("ChoDoXe_May_1200x2200", "FURN", "parking", 1200, 2200, "Chỗ đỗ xe máy");
        // People have the kind "person" and no explicit key, so "person" is their label key.
        Add("Nguoi_600x400", "FURN", "person", 600, 400, "Người");
        Add("Nguoi_Dung_500x350", "FURN", "person", 500, 350, "Người đứng");
        Add("Nguoi_Ngoi_500x500", "FURN", "person", 500, 500, "Người ngồi");

        // --- Cầu thang & khác ---
        Add("CauThang_Thang_1200x3000", "FURN", "stairs", 1200, 3000, "Cầu thang thẳng");
        Add("CauThang_Thang_1000x2800", "FURN", "stairs", 1000, 2800, "Cầu thang hẹp");
        // The U stair is kind "stairs". LabelKeyFor has an explicit "stairs" arm, which gives the
        // same result as its default.
        Add("CauThang_ChieuNghi_2200x2200", "FURN", "stairs", 2200, 2200, "Cầu thang chữ U");
        // Kind "spiral" maps to "spiral_stair" in LabelKeyFor, and this block also sets that key
        // explicitly, so both paths agree.
        Add("CauThang_Xoan_1800", "FURN", "spiral", 1800, 1800, "Cầu thang xoắn", "spiral_stair");
        // The skylight is a "rect" carrying the "skylight" key. It appears in the structure
        // category.
        Add("GiengTroi_1500x1500", "FURN", "rect", 1500, 1500, "Giếng trời", "skylight");
        // Elevators are square, kind "elevator", and use the kind as their label key.
        Add("ThangMay_1600x1600", "FURN", "elevator", 1600, 1600, "Thang máy");
        Add("ThangMay_1800x1800", "FURN", "elevator", 1800, 1800, "Thang máy lớn");

        // --- Cột ---
        Add("Cot_Tron_300", "FURN", "circle", 300, 300, "Cột tròn Ø300", "column");
        // Round columns are "circle" and square ones are "rect". Both carry the explicit "column"
        // key, since those kinds map to null.
        Add("Cot_Tron_400", "FURN", "circle", 400, 400, "Cột tròn Ø400", "column");
        Add("Cot_Vuong_300", "FURN", "rect", 300, 300, "Cột vuông 300", "column");
        Add("Cot_Vuong_400", "FURN", "rect", 400, 400, "Cột vuông 400", "column");

        // The list is returned in insertion order. Create stores it as Blocks and also passes it
        // to BuildCategories.
        return list;
    }

    /// <summary>
    /// Returns eight categories in a fixed order. Some are written as literal tools. The others are
    /// built by name from blocks, and lookups happen while the categories are built, so a misspelt
    /// name makes Create throw.
    /// </summary>
    private static List<PaletteCategoryDto> BuildCategories(List<SymbolBlockDto> blocks)
    {
        // Runs a linear search over blocks for each name. First throws InvalidOperationException
        // when no block has that name, and that aborts Create. If two blocks shared a name, the
        // one added earlier would be used.
        PaletteToolDto ToPalette(string name)
        {
            // The lambda parameter b shadows nothing outside it; it is compared by exact,
            // case-sensitive string equality.
            var b = blocks.First(b => b.Name == name);
            var tool = BlockToPalette(b);
            return tool;
        }

        // Keeps the order of the arguments, not the order of BuildBlocks. The sanitary category,
        // for example, lists WC_Smart_700x750 before the squat toilets. ToList runs every lookup
        // at once, so failures surface during Create.
        List<PaletteToolDto> Many(params string[] names) => names.Select(ToPalette).ToList();

        // Picks a block's label key. A non-blank explicit LabelKey wins; otherwise the key comes
        // from Kind. Example: WC_600x800 has no key and kind "toilet", giving "toilet", while
        // Cot_Tron_300 has kind "circle" and the key "column", giving "column".
        static string? LabelKeyFor(SymbolBlockDto b)
        {
            // Empty or whitespace-only keys count as absent and fall through to the kind mapping.
            if (!string.IsNullOrWhiteSpace(b.LabelKey))
                return b.LabelKey;
            // The generic shape kinds ("rect", "circle", "ellipse", "dxf") give null. "spiral"
            // gives "spiral_stair", and every other kind is returned unchanged as the key.
            return b.Kind switch
            {
                "rect" or "circle" or "ellipse" or "dxf" => null,
                "spiral" => "spiral_stair",
                "stairs" => "stairs",
                _ => b.Kind,
            };
        }

        // Built from the block alone. The caption falls back to Name when Caption is null and is
        // then truncated. The tag is "INSERT|" plus the block name, so the tool refers to its
        // block only by name, and every block tool gets the same "IconInsert" icon. Example:
        // Cot_Tron_300 becomes the caption "Cột tròn Ø300", the tag "INSERT|Cot_Tron_300" and the
        // label "column".
        static PaletteToolDto BlockToPalette(SymbolBlockDto b) => new()
        {
            Caption = TruncCaption(b.Caption ?? b.Name),
            Tag = $"INSERT|{b.Name}",
            Icon = "IconInsert",
            LabelKey = LabelKeyFor(b),
        };

        // Counts UTF-16 chars. A string of 22 or fewer comes back unchanged, and a 30-char string
        // becomes its first 22 chars, with no ellipsis added.
        static string TruncCaption(string s) => s.Length <= 22 ? s : s[..22];

        // Categories appear in the order written. Structure lists three fixed tools and then
        // spreads in the block tools from Many, so the fixed tools come first. The drafting tools
        // are written out with their own label keys.
        return
        [
            new PaletteCategoryDto
            {
                // The architectural tools are written out by hand. WALL tags carry a thickness in
                // millimetres, DOOR and WINDOW tags carry style names from Create's lists, and
                // OPENING and SPACE carry no argument. None of these tools sets a LabelKey.
                Id = "architectural",
                Title = "Kiến trúc",
                LabelKey = "cat_architectural",
                Tools =
                [
                    new() { Caption = "Tường 100", Tag = "WALL|100", Icon = "IconWall" },
                    new() { Caption = "Tường 120", Tag = "WALL|120", Icon = "IconWall" },
                    new() { Caption = "Tường 150", Tag = "WALL|150", Icon = "IconWall" },
                    new() { Caption = "Tường 180", Tag = "WALL|180", Icon = "IconWall" },
                    new() { Caption = "Tường 200", Tag = "WALL|200", Icon = "IconWall" },
                    new() { Caption = "Tường 250", Tag = "WALL|250", Icon = "IconWall" },
                    new() { Caption = "Tường 300", Tag = "WALL|300", Icon = "IconWall" },
                    new() { Caption = "Tường 400", Tag = "WALL|400", Icon = "IconWall" },
                    new() { Caption = "Cửa 600", Tag = "DOOR|CuaDi_600", Icon = "IconDoor" },
                    new() { Caption = "Cửa 700", Tag = "DOOR|CuaDi_700", Icon = "IconDoor" },
                    new() { Caption = "Cửa 800", Tag = "DOOR|CuaDi_800", Icon = "IconDoor" },
                    new() { Caption = "Cửa 900", Tag = "DOOR|CuaDi_900", Icon = "IconDoor" },
                    new() { Caption = "Cửa 900 R", Tag = "DOOR|CuaDi_900_R", Icon = "IconDoor" },
                    new() { Caption = "Cửa 1000", Tag = "DOOR|CuaDi_1000", Icon = "IconDoor" },
                    new() { Caption = "Cửa 1100", Tag = "DOOR|CuaDi_1100", Icon = "IconDoor" },
                    new() { Caption = "Cửa 1200", Tag = "DOOR|CuaDi_1200", Icon = "IconDoor" },
                    new() { Caption = "Cửa đôi 1400", Tag = "DOOR|CuaDoi_1400", Icon = "IconDoor" },
                    new() { Caption = "Cửa đôi 1600", Tag = "DOOR|CuaDoi_1600", Icon = "IconDoor" },
                    new() { Caption = "Cửa trượt 1800", Tag = "DOOR|CuaTruot_1800", Icon = "IconDoor" },
                    new() { Caption = "Cửa lùa 900", Tag = "DOOR|CuaLua_900", Icon = "IconDoor" },
                    new() { Caption = "Cửa lùa 1200", Tag = "DOOR|CuaLua_1200", Icon = "IconDoor" },
                    new() { Caption = "Cửa lùa 1800", Tag = "DOOR|CuaLua_1800", Icon = "IconDoor" },
                    new() { Caption = "Cửa lùa 2400", Tag = "DOOR|CuaLua_2400", Icon = "IconDoor" },
                    new() { Caption = "Cửa xếp 2400", Tag = "DOOR|CuaXep_2400", Icon = "IconDoor" },
                    new() { Caption = "Cửa xếp 3000", Tag = "DOOR|CuaXep_3000", Icon = "IconDoor" },
                    new() { Caption = "Garage 2400", Tag = "DOOR|CuaGarage_2400", Icon = "IconDoor" },
                    new() { Caption = "Garage 3000", Tag = "DOOR|CuaGarage_3000", Icon = "IconDoor" },
                    new() { Caption = "Cửa cuốn 3000", Tag = "DOOR|CuaCuon_3000", Icon = "IconDoor" },
                    new() { Caption = "Cửa cuốn 4000", Tag = "DOOR|CuaCuon_4000", Icon = "IconDoor" },
                    new() { Caption = "Cửa kính 1200", Tag = "DOOR|CuaKinh_1200", Icon = "IconDoor" },
                    new() { Caption = "Cửa kính 1800", Tag = "DOOR|CuaKinh_1800", Icon = "IconDoor" },
                    new() { Caption = "Cửa sổ 600", Tag = "WINDOW|CuaSo_600", Icon = "IconWindow" },
                    new() { Caption = "Cửa sổ 900", Tag = "WINDOW|CuaSo_900", Icon = "IconWindow" },
                    new() { Caption = "Cửa sổ 1200", Tag = "WINDOW|CuaSo_1200", Icon = "IconWindow" },
                    new() { Caption = "Cửa sổ 1500", Tag = "WINDOW|CuaSo_1500", Icon = "IconWindow" },
                    new() { Caption = "Cửa sổ 1800", Tag = "WINDOW|CuaSo_1800", Icon = "IconWindow" },
                    new() { Caption = "Cửa sổ 2100", Tag = "WINDOW|CuaSo_2100", Icon = "IconWindow" },
                    new() { Caption = "Cửa sổ 2400", Tag = "WINDOW|CuaSo_2400", Icon = "IconWindow" },
                    new() { Caption = "Ban công 3000", Tag = "WINDOW|CuaSo_BanCong_3000", Icon = "IconWindow" },
                    new() { Caption = "Fix 1000", Tag = "WINDOW|CuaSo_Fix_1000", Icon = "IconWindow" },
                    new() { Caption = "Fix 1500", Tag = "WINDOW|CuaSo_Fix_1500", Icon = "IconWindow" },
                    new() { Caption = "Cửa sổ lùa 1200", Tag = "WINDOW|CuaSoLua_1200", Icon = "IconWindow" },
                    new() { Caption = "Cửa sổ lùa 1800", Tag = "WINDOW|CuaSoLua_1800", Icon = "IconWindow" },
                    new() { Caption = "Cửa sổ lùa 2400", Tag = "WINDOW|CuaSoLua_2400", Icon = "IconWindow" },
                    new() { Caption = "Cửa chớp 600", Tag = "WINDOW|CuaSoChop_600", Icon = "IconWindow" },
                    new() { Caption = "Cửa chớp 900", Tag = "WINDOW|CuaSoChop_900", Icon = "IconWindow" },
                    new() { Caption = "Cửa sổ mái", Tag = "WINDOW|CuaSoMai_1000", Icon = "IconWindow" },
                    new() { Caption = "Opening", Tag = "OPENING", Icon = "IconOpening" },
                    new() { Caption = "Space", Tag = "SPACE", Icon = "IconSpace" },
                ],
            },
            new PaletteCategoryDto
            {
                Id = "structure",
                Title = "Kết cấu",
                LabelKey = "cat_structure",
                Tools = [
                    new PaletteToolDto { Caption = "Cột", Tag = "COLUMN", Icon = "IconColumn" },
                    new PaletteToolDto { Caption = "Dầm", Tag = "BEAM", Icon = "IconBeam" },
                    new PaletteToolDto { Caption = "Cầu thang", Tag = "STAIR", Icon = "IconWall" },
                    ..Many("Cot_Tron_300", "Cot_Tron_400", "Cot_Vuong_300", "Cot_Vuong_400", "CauThang_Thang_1200x3000", "CauThang_Thang_1000x2800", "CauThang_ChieuNghi_2200x2200", "CauThang_Xoan_1800", "GiengTroi_1500x1500", "Logia_2000x1200", "LanCan_2000x80", "ThangMay_1600x1600", "ThangMay_1800x1800"),
                ],
            },
            new PaletteCategoryDto
            {
                Id = "sanitary",
                Title = "Vệ sinh",
                LabelKey = "cat_sanitary",
                Tools = Many(
                    "WC_600x800", "WC_400x650", "WC_700x750", "WC_Smart_700x750", "WC_Xom_500x600", "WC_Xom_600x700", "WC_Disabled_900x1400", "Bidet_400x600", "Urinal_400x350", "Urinal_500x400",
                    "Lavabo_600x450", "Lavabo_500x400", "Lavabo_800x500", "Lavabo_Corner_600", "Lavabo_AmBan_600x450", "Lavabo_DatBan_500x400", "Lavabo_Treo_500x400",
                    "BonTam_1700x700", "BonTam_1500x700", "BonTam_1800x800", "BonTam_Corner_1350", "BonTam_Free_1700x800", "BonTam_Massage_1800x900",
                    "SenTam_900x900", "SenTam_800x800", "SenTam_1000x1000", "SenTam_1200x900", "CabinTam_900x900", "CabinTam_1200x900", "VachKinhTam_900x40", "GuongWC_600x40",
                    "ChauRua_800x500", "ChauRua_1200x500", "ChauRuaTay_400x300", "MayGiat_600x600", "MaySay_600x600", "TuChau_600x450", "TuChau_900x500"),
            },
            new PaletteCategoryDto
            {
                Id = "kitchen",
                Title = "Bếp",
                LabelKey = "cat_kitchen",
                Tools = Many(
                    "BepGas_600x600", "BepGas_750x600", "BepDien_600x600", "BepTu_600x600", "BepTu_750x600", "BepTu_900x600", "MayRuaChen_600x600", "TuDong_600x650", "TuRuou_400x400", "GheBar_400x400",
                    "TuLanh_600x650", "TuLanh_Side_900x700", "TuLanh_French_900x750", "LoViSong_500x400", "LoNuong_600x600", "HutMui_600x500", "HutMui_900x500",
                    "ChauRuaBep_800x500", "ChauRuaBep_Doi_1000x500", "BanDao_1800x900", "BanDao_2400x1000", "QuayBar_2000x600",
                    "TuBepDuoi_600x600", "TuBepDuoi_800x600", "TuBepDuoi_1000x600", "TuBepTren_600x350", "TuBepTren_800x350", "TuBepGoc_900x900"),
            },
            new PaletteCategoryDto
            {
                Id = "furniture",
                Title = "Nội thất",
                LabelKey = "cat_furniture",
                Tools = Many(
                    "Giuong_900x2000", "Giuong_1200x2000", "Giuong_1400x2000", "Giuong_1600x2000", "Giuong_1800x2000", "Giuong_2000x2000", "GiuongTang_900x2000", "Tab_450x400", "Tab_500x450",
                    "Ban_1200x600", "Ban_1400x800", "Ban_1600x900", "Ban_1800x900", "Ban_2000x1000", "Ban_800x800", "Ban_Tron_1200", "Ban_Tron_1500", "BanOval_1800x1000", "BanCaPhe_800x800", "BanCaPhe_1200x600",
                    "Ghe_450x450", "Ghe_An_500x500", "Ghe_VanPhong_600x600", "Ghe_Lounge_700x700",
                    "Sofa_1800x800", "Sofa_1200x800", "Sofa_2200x900", "Sofa_Goc_2200x2200", "Sofa_U_2800x2800", "Sofa_Don_900x800", "GiuongSofa_2000x900",
                    "BanLamViec_1200x600", "BanLamViec_1400x700", "BanLamViec_1600x800", "BanLamViec_Goc_1400",
                    "Tu_600x500", "Tu_900x600", "Tu_1200x600", "Tu_1500x600", "Tu_1800x600", "Tu_2400x600", "KeSach_800x300", "KeSach_1200x350", "KeTivi_1200x400", "KeTivi_1800x450", "Tivi_1200x80", "Tivi_1400x80", "Tivi_1600x90", "BanTrangDiem_1000x450",
                    "GheDai_1500x500", "Nem_Floor_1800x2000", "BanTho_1200x600", "BanTho_1500x700", "BanTho_1800x800", "TuGiay_800x350", "TuGiay_1200x400", "CuiEmBe_800x1400", "QuayLeTan_2400x700", "VachNgan_2000x100", "BanBia_2540x1270", "Piano_1500x500", "MayTap_1200x800", "ThungRac_400x400", "Don_600x600"),
            },
            new PaletteCategoryDto
            {
                Id = "outdoor",
                Title = "Ngoài trời",
                LabelKey = "cat_outdoor",
                Tools = Many(
                    "Cay_600", "Cay_900", "Cay_1200", "Cay_1800", "ChauCay_400", "ChauCay_600", "HangRao_Segment_1000", "BeBoi_8000x4000", "BeBoi_Nho_5000x3000", "BanNgoaiTroi_1200x700", "GheNgoaiTroi_500", "LoNuongBBQ_800x600", "SanPhoi_2000x1200", "GianPhoi_2500x800", "GianPhoi_3000x1000", "CongSat_3000x200", "CongSat_4000x200", "CongSat_5000x250", "BeNuocMai_1500", "BeNuocMai_2000", "MayNuocNongNLMT_2000x1000", "ChoiNghi_3000x3000", "ODu_2500", "GheNam_HoBoi_2000x700", "BeKoi_3000x2000", "XichDu_1500x1200"),
            },
            new PaletteCategoryDto
            {
                Id = "transport",
                Title = "Xe / Người",
                LabelKey = "cat_transport",
                Tools = Many(
                    "Oto_Sedan_4500x1800", "Oto_SUV_4800x1900", "Oto_7Cho_5000x1900", "XeMay_1800x700", "XeDap_1700x500", "ChoDoXe_2500x5000", "ChoDoXe_May_1200x2200", "Nguoi_600x400", "Nguoi_Dung_500x350", "Nguoi_Ngoi_500x500"),
            },
            new PaletteCategoryDto
            {
                Id = "drafting",
                Title = "Vẽ",
                LabelKey = "cat_drafting",
                Tools =
                [
                    new PaletteToolDto { Caption = "Line", Tag = "LINE", Icon = "IconLine", LabelKey = "line" },
                    new PaletteToolDto { Caption = "Circle", Tag = "CIRCLE", Icon = "IconCircle", LabelKey = "circle" },
                    new PaletteToolDto { Caption = "Dim Linear", Tag = "DIMLINEAR", Icon = "IconDim", LabelKey = "dimlinear" },
                ],
            },
        ];
    }
}
