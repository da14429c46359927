/*
 * Registers a built-in set of MEP symbol blocks (electrical, plumbing, HVAC and fire protection)
 * in an ArchitectureCatalog and exposes them as palette insert tools. BuildBlocks fills one list
 * through a local helper that derives each block's search tags from its layer. MergeInto adds that
 * whole list to the catalog's blocks, then filters it by layer into four palette groups. The
 * plumbing, HVAC and fire groups are appended as new categories, while electrical tools are
 * appended to a category with id "electrical" that must already be in the catalog. Nothing checks
 * for earlier entries, so a second call adds every block, tool and category again.
 */
using System.Collections.Generic;
using System.Linq;

namespace GalbeLix.Aec.Catalog;

/// <summary>Ký hiệu MEP — Điện, Cấp thoát nước, HVAC, PCCC.</summary>
public static class BuiltInMepCatalog
{
    /// <summary>
    /// Mutates the passed catalog in place. Blocks are appended before any palette work, so they
    /// reach cat.Blocks even when no electrical category exists to receive their tools.
    /// </summary>
    public static void MergeInto(ArchitectureCatalog cat)
    {
        // The list is built once and used both for cat.Blocks and for the palette filter, so every
        // palette tool names a block that was added in this same call.
        var blocks = BuildBlocks();
        cat.Blocks.AddRange(blocks);

        // This fixed order decides the order in which the plumbing, HVAC and fire categories are
        // appended after the catalog's existing categories.
        foreach (var cat_id in new[] { "electrical", "plumbing", "hvac", "fire" })
        {
            // The layer string is the only link between a category and its blocks. It must equal,
            // with the same case, the layer passed to Ex in BuildBlocks, because the filter below
            // compares with ==.
            var layer = cat_id switch
            {
                "electrical" => "ELEC",
                "plumbing" => "PLUMB",
                "hvac" => "HVAC",
                "fire" => "FIRE",
                _ => "ELEC"
            };
            // Display title for the category. The electrical title is never shown, because that
            // group merges into an existing category, which keeps its own title.
            var title = cat_id switch
            {
                "electrical" => "Điện",
                "plumbing" => "Cấp thoát nước",
                "hvac" => "Cơ khí / HVAC",
                "fire" => "PCCC",
                _ => cat_id
            };
            // Label key stored on the new category. Like the title, it is discarded for
            // electrical.
            var lk = cat_id switch
            {
                "electrical" => "cat_electrical",
                "plumbing" => "cat_plumbing",
                "hvac" => "cat_hvac",
                "fire" => "cat_fire",
                _ => "cat_architecture"
            };
            // Tools keep the order of the block list, because Where and Select preserve sequence.
            // Each caption is Caption, or Name when Caption is null, cut by Short. Each tag is
            // "INSERT|" plus the block name, for example "INSERT|MCB_1P". A tool's label key is
            // the block's own LabelKey when that is not blank. Otherwise it falls back to the
            // block's Kind, except that the generic shape kinds rect, circle, ellipse and dxf give
            // null.
            var dto_cat = new PaletteCategoryDto
            {
                Id = cat_id,
                Title = title,
                LabelKey = lk,
                Tools = blocks.Where(b => b.Layer == layer)
                    .Select(b => new PaletteToolDto
                    {
                        Caption = Short(b.Caption ?? b.Name),
                        Tag = $"INSERT|{b.Name}",
                        Icon = "IconInsert",
                        LabelKey = string.IsNullOrWhiteSpace(b.LabelKey)
                            ? (b.Kind == "rect" || b.Kind == "circle" || b.Kind == "ellipse" || b.Kind == "dxf" ? null : b.Kind)
                            : b.LabelKey
                    })
                    .ToList()
            };
            // Electrical tools are not given a category of their own. They are appended after
            // whatever tools the existing electrical category already has.
            if (cat_id == "electrical")
            {
                // Only the first category with id "electrical" receives the tools. If none exists,
                // the 50 electrical tools are not placed in any category, though their blocks stay
                // in cat.Blocks.
                var elec = cat.Categories.FirstOrDefault(c => c.Id == "electrical");
                if (elec != null)
                    elec.Tools.AddRange(dto_cat.Tools);
            }
            else
                cat.Categories.Add(dto_cat);
        }
    }

    /// <summary>
    /// Keeps captions to at most 22 characters, counted as C# string chars. A 30-character caption
    /// keeps only its first 22 characters; one of 22 or fewer is returned unchanged.
    /// </summary>
    private static string Short(string s) =>
        s.Length <= 22 ? s : s[..22];

    /// <summary>
    /// Returns a new list on each call, with blocks in the exact order of the Ex calls below. That
    /// order becomes the tool order within each palette category.
    /// </summary>
    private static List<SymbolBlockDto> BuildBlocks()
    {
        // Captured by the local function Ex, which appends to it; the list is returned once all
        // calls have run.
        var list = new List<SymbolBlockDto>();

        // w and d are stored as WidthMm and DepthMm. labelKey is stored as given, and extraTags
        // only extends the search tags. Every call below passes a label key.
        void Ex(string name, string layer, string kind, double w, double d, string caption, string? labelKey = null, string? extraTags = null)
        {
            // Every block gets the base tags for its layer, so a search for a layer word such as
            // "plumbing" or "pccc" matches every symbol on that layer. An unknown layer falls back
            // to just "mep".
            var baseTags = layer switch
            {
                "ELEC" => "dien electrical mep aptomat tu dien",
                "PLUMB" => "nuoc cap thoat plumbing mep ong van",
                "HVAC" => "co khi hvac dieu hoa thong gio mep mechanical",
                "FIRE" => "pccc chua chay fire mep",
                _ => "mep"
            };
            // SearchTags joins the base tags and the extra tags with a single space. For example,
            // the USB outlet call produces "dien electrical mep aptomat tu dien o cam usb". ACB_3P
            // passes no extra tags, so it gets only the electrical base tags.
            list.Add(new SymbolBlockDto
            {
                Name = name,
                Layer = layer,
                Kind = kind,
                WidthMm = w,
                DepthMm = d,
                Caption = caption,
                LabelKey = labelKey,
                SearchTags = string.IsNullOrWhiteSpace(extraTags) ? baseTags : baseTags + " " + extraTags
            });
        }

        // ═══ ĐIỆN — 50 ═══
        Ex("CongTac_2Way_80", "ELEC", "sw_2way", 80, 80, "Công tắc 2 chiều", "two_way_switch");
        // Entries here all use layer "ELEC", so MergeInto routes them to the existing electrical
        // category.
        Ex("CongTac_Dimmer_80", "ELEC", "sw_dimmer", 80, 80, "Công tắc dimmer", "dimmer", "dimmer cong tac");
        Ex("OCam_ChongNuoc_110", "ELEC", "socket_ip", 110, 110, "Ổ cắm chống nước", "waterproof_outlet", "o cam chong nuoc");
        Ex("OCam_USB_100", "ELEC", "socket_usb", 100, 80, "Ổ cắm USB", "usb_outlet", "o cam usb");
        Ex("DenDownlight_90", "ELEC", "lamp_down", 90, 90, "Downlight Ø90", "downlight");
        // Shares its kind and its "downlight" label key with the Ø90 entry above. The two tools
        // differ only in name, size and caption.
        Ex("DenDownlight_110", "ELEC", "lamp_down", 110, 110, "Downlight Ø110", "downlight");
        Ex("DenTuyp_1200", "ELEC", "lamp_tube", 1200, 60, "Đèn tuýp 1.2m", "tube_light", "den tuyp neon");
        Ex("QuatHut_200", "ELEC", "fan_exhaust", 200, 200, "Quạt hút Ø200", "exhaust_fan");
        Ex("QuatHut_300", "ELEC", "fan_exhaust", 300, 300, "Quạt hút Ø300", "exhaust_fan");
        // The four MCB entries (1P, 2P, 3P, 4P) share the "mcb" label key but have distinct kinds
        // and widths.
        Ex("MCB_1P", "ELEC", "cb_mcb_1", 80, 80, "MCB 1P", "mcb", "aptomat 1p");
        Ex("MCB_2P", "ELEC", "cb_mcb_2", 100, 80, "MCB 2P", "mcb", "aptomat 2p");
        Ex("MCCB_3P", "ELEC", "cb_mccb_3", 160, 100, "MCCB 3P", "mccb", "aptomat 3p");
        Ex("ACB_3P", "ELEC", "cb_acb_3", 220, 140, "ACB", "acb");
        Ex("TuMSB_1600x500", "ELEC", "pnl_msb", 1600, 500, "Tủ MSB", "msb", "tu dien tu tong");
        Ex("TuDB_800x400", "ELEC", "pnl_db", 800, 400, "Tủ DB", "db_panel", "tu dien phan phoi");
        Ex("TuATS_1000x400", "ELEC", "pnl_ats", 1000, 400, "Tủ ATS", "ats", "tu chuyen nguon");
        Ex("TuMCC_1400x500", "ELEC", "pnl_mcc", 1400, 500, "Tủ MCC", "mcc_panel", "tu dong co");
        Ex("TuPLC_800x400", "ELEC", "pnl_plc", 800, 400, "Tủ PLC", "plc_panel", "tu dieu khien");
        Ex("TuTuBu_1000x400", "ELEC", "pnl_cap", 1000, 400, "Tủ tụ bù", "capacitor_bank", "tu bu");
        Ex("MBA_3Pha_1200", "ELEC", "transformer", 1200, 800, "Máy biến áp 3 pha", "transformer", "bien ap mba");
        Ex("Busway_1000x150", "ELEC", "busway_sym", 1000, 150, "Thanh cái busway", "busway", "thanh cai");
        Ex("OngConduit_20", "ELEC", "conduit", 40, 40, "Ống conduit", "conduit", "ong dien");
        Ex("HopNhanh_100", "ELEC", "jbox", 100, 100, "Hộp nhánh", "junction_box", "hop chia");
        Ex("KimThuSet_200", "ELEC", "lightning_rod_sym", 200, 200, "Kim thu sét", "lightning_rod", "chong set");
        Ex("HopKiemTraTiepDat_200", "ELEC", "earth_pit_sym", 200, 150, "Hộp kiểm tra tiếp địa", "earth_pit", "tiep dat");
        Ex("CocTiepDat_150", "ELEC", "earth_rod_sym", 150, 150, "Cọc tiếp địa", "earth_rod", "tiep dat coc");
        Ex("DongCo_3Pha_400", "ELEC", "motor_3ph", 400, 400, "Động cơ 3 pha", "motor", "dong co");
        Ex("Relay_80", "ELEC", "cb_relay", 80, 60, "Relay", "relay");
        Ex("NutNhan_60", "ELEC", "push_btn", 60, 60, "Nút nhấn", "push_button");
        Ex("DenBao_60", "ELEC", "lamp_indicator", 60, 60, "Đèn báo", "indicator_light");
        Ex("ThangCap_300x80", "ELEC", "tray_ladder", 300, 80, "Thang cáp", "cable_tray", "thang cap");
        Ex("MangCap_200x60", "ELEC", "tray_trunk", 200, 60, "Máng cáp", "cable_tray", "mang cap");
        // Placed after the relay and cable tray entries, so in the palette this tool appears after
        // them rather than beside MCB 1P and 2P.
        Ex("MCB_3P", "ELEC", "cb_mcb_3", 140, 80, "MCB 3P", "mcb", "aptomat 3p");
        Ex("MCB_4P", "ELEC", "cb_mcb_4", 160, 80, "MCB 4P", "mcb", "aptomat 4p");
        Ex("RCCB_2P", "ELEC", "cb_rccb_2", 120, 80, "RCCB 2P", "rccb", "elcb rcbo");
        Ex("Isolator_3P", "ELEC", "cb_isol_3", 160, 100, "Isolator 3P", "isolator", "dao cach ly");
        Ex("Contactor_80", "ELEC", "cb_contactor", 80, 80, "Contactor", "contactor", "khoi dong tu");
        Ex("OCam_3Pha_120", "ELEC", "socket_3ph", 120, 120, "Ổ cắm 3 pha", "three_phase_outlet", "o cam 3 pha");
        Ex("HopAmSan_200", "ELEC", "floorbox", 200, 200, "Hộp âm sàn", "floor_box", "hop am san");
        Ex("Inverter_800x400", "ELEC", "pnl_inv", 800, 400, "Inverter", "inverter", "bien tan");
        Ex("TamPinMT_2000x1000", "ELEC", "pv_panel", 2000, 1000, "Tấm pin mặt trời", "solar_panel", "pin mat troi solar");
        Ex("TruSacXe_400x400", "ELEC", "pnl_ev", 400, 400, "Trụ sạc xe điện", "ev_charger", "sac xe ev");
        Ex("CamBienChuyenDong_100", "ELEC", "det_motion", 100, 100, "Cảm biến chuyển động", "occupancy_sensor", "cam bien");
        Ex("DenPha_400", "ELEC", "lamp_flood", 400, 250, "Đèn pha", "floodlight", "den pha");
        Ex("DenChum_600", "ELEC", "lamp_chandelier", 600, 600, "Đèn chùm", "chandelier", "den chum");
        Ex("DauDocThe_80", "ELEC", "card_reader_sym", 80, 80, "Đầu đọc thẻ", "card_reader", "access control");
        Ex("Intercom_100", "ELEC", "intercom_sym", 100, 80, "Intercom", "intercom", "chuong noi");
        Ex("CameraPTZ_150", "ELEC", "cam_ptz", 150, 150, "Camera PTZ", "cctv", "camera ptz");
        Ex("TuMang_800x600", "ELEC", "pnl_rack", 800, 600, "Tủ rack mạng", "network_rack", "tu mang rack");
        Ex("LoaTran_200", "ELEC", "spk_ceiling", 200, 200, "Loa trần", "ceiling_speaker", "loa tran");

        // ═══ CẤP THOÁT NƯỚC — 29 ═══
        Ex("Co90_32", "PLUMB", "elbow", 120, 120, "Co 90° D32", "elbow", "co ong");
        // Plumbing blocks use layer "PLUMB" and become the new "plumbing" category.
        Ex("Co90_50", "PLUMB", "elbow", 160, 160, "Co 90° D50", "elbow", "co ong");
        Ex("Co90_90", "PLUMB", "elbow", 220, 220, "Co 90° D90", "elbow", "co ong");
        Ex("Te_32", "PLUMB", "tee", 140, 140, "Tê D32", "tee", "te ong");
        Ex("Te_50", "PLUMB", "tee", 180, 180, "Tê D50", "tee", "te ong");
        Ex("Giam_50x32", "PLUMB", "v_reducer", 140, 80, "Giảm D50×32", "reducer", "con giam");
        Ex("KhopNoi_40", "PLUMB", "v_coupling", 80, 80, "Khớp nối D40", "coupling", "khop noi");
        Ex("VanCua_50", "PLUMB", "v_gate", 160, 80, "Van cửa D50", "gate_valve", "van cua");
        Ex("VanBuom_80", "PLUMB", "v_butterfly", 200, 80, "Van bướm D80", "butterfly_valve", "van buom");
        Ex("VanXa_40", "PLUMB", "v_drain", 80, 80, "Van xả D40", "drain_valve", "van xa");
        Ex("LocY_40", "PLUMB", "v_ystrainer", 120, 80, "Lọc Y D40", "y_strainer", "loc y");
        Ex("HoDongHoNuoc_600", "PLUMB", "meter_pit_sym", 600, 600, "Hố đồng hồ nước", "meter_pit", "dong ho nuoc");
        Ex("BeDieuAp_800", "PLUMB", "tank_exp", 800, 600, "Bể điều áp", "expansion_tank", "be dieu ap");
        Ex("HopKyThuat_800x600", "PLUMB", "pit_tech", 800, 600, "Hố kỹ thuật", "manhole", "ho ky thuat");
        Ex("PheuThu_100", "PLUMB", "drain", 100, 100, "Phễu thu", "drain", "pheu thu");
        Ex("OngCapNong_40", "PLUMB", "pipe_hot", 40, 40, "Ống cấp nóng", "hot_water_pipe", "ong cap nong");
        Ex("OngCapLanh_40", "PLUMB", "pipe_cold", 40, 40, "Ống cấp lạnh", "cold_water_pipe", "ong cap lanh");
        Ex("OngThoat_90", "PLUMB", "pipe_drain", 90, 90, "Ống thoát D90", "drain_pipe", "ong thoat");
        Ex("VanBi_25", "PLUMB", "v_ball", 80, 80, "Van bi D25", "ball_valve", "van bi");
        Ex("Van1Chieu_32", "PLUMB", "v_check", 100, 80, "Van 1 chiều D32", "check_valve", "van mot chieu");
        Ex("VanGiamAp_40", "PLUMB", "v_prv", 120, 80, "Van giảm áp D40", "prv", "van giam ap");
        Ex("VanHonHop_32", "PLUMB", "v_mix", 100, 80, "Van hỗn hợp D32", "mixing_valve", "van hon hop");
        Ex("MatBich_80", "PLUMB", "v_flange", 120, 120, "Mặt bích D80", "flange", "bich flange");
        Ex("BinhNongLanh_400", "PLUMB", "heater_sym", 400, 400, "Bình nóng lạnh", "water_heater", "binh nong lanh");
        Ex("Boiler_800x600", "PLUMB", "boiler_sym", 800, 600, "Boiler", "boiler", "noi hoi");
        Ex("DongHoNuoc_200", "PLUMB", "meter_water", 200, 200, "Đồng hồ nước", "water_meter", "dong ho nuoc");
        Ex("BeMo_1200x800", "PLUMB", "tank_grease", 1200, 800, "Bể mỡ", "grease_trap", "be mo");
        Ex("LocRO_400x300", "PLUMB", "filter_ro", 400, 300, "Lọc RO", "ro_filter", "loc nuoc ro");
        // Reuses the "drain" kind and label key of the 100 mm floor drain, so both tools carry the
        // same label key.
        Ex("PheuThuSan_150", "PLUMB", "drain", 150, 150, "Phễu thu sàn", "drain", "thoat san");

        // ═══ HVAC — 24 ═══
        Ex("AHU_2000x1200", "HVAC", "ac", 2000, 1200, "AHU", "ahu", "xu ly khong khi");
        // HVAC blocks use layer "HVAC". Several use generic kinds such as "ac", "rect" and
        // "circle", and their explicit label keys are what give their tools specific label keys.
        Ex("FCU_900x250", "HVAC", "ac", 900, 250, "FCU", "fcu", "fan coil");
        // Kind "rect" would produce a null tool label key if no label key were passed; the
        // explicit "vav" is used instead.
        Ex("VAV_400x200", "HVAC", "rect", 400, 200, "VAV box", "vav");
        Ex("CuaGio_Cung_400", "HVAC", "diffuser", 400, 400, "Cửa gió cấp", "diffuser", "cua gio cap");
        Ex("CuaGio_Hoi_400x200", "HVAC", "diffuser", 400, 200, "Cửa gió hồi", "grille", "cua gio hoi");
        Ex("OngGio_400x200", "HVAC", "rect", 400, 200, "Ống gió", "duct", "ong gio");
        // Kind "circle" is another fallback-excluded shape, so the "duct" label key passed here is
        // what the tool receives.
        Ex("OngGioTron_300", "HVAC", "circle", 300, 300, "Ống gió tròn", "duct", "ong gio tron");
        Ex("Damper_400x200", "HVAC", "rect", 400, 200, "Damper", "damper", "van gio");
        // Uses the same "exhaust_fan" label key as the electrical exhaust fans. It still appears
        // under HVAC, because grouping is by layer, not by label key.
        Ex("QuatHutTran_400", "HVAC", "fan", 400, 400, "Quạt hút trần", "exhaust_fan", "quat hut");
        Ex("QuatThongGio_600", "HVAC", "fan", 600, 600, "Quạt thông gió", "ventilation_fan", "quat thong gio");
        Ex("Chiller_2000x1200", "HVAC", "panel", 2000, 1200, "Chiller", "chiller", "may lanh nuoc");
        Ex("ThapGiaiNhiet_2000", "HVAC", "tank", 2000, 2000, "Tháp giải nhiệt", "cooling_tower", "thap giai nhiet");
        Ex("VRV_Nong_1200x400", "HVAC", "ac", 1200, 400, "Cục nóng VRV", "vrv", "cuc nong");
        Ex("Silencer_800x300", "HVAC", "rect", 800, 300, "Hộp tiêu âm", "silencer", "tieu am");
        Ex("BoLocGio_600x400", "HVAC", "rect", 600, 400, "Bộ lọc gió", "air_filter", "loc gio");
        Ex("PAHU_1800x1000", "HVAC", "ac", 1800, 1000, "PAHU", "ahu", "pahu");
        Ex("BomNhiet_1200x800", "HVAC", "ac", 1200, 800, "Bơm nhiệt", "heat_pump", "heat pump bom nhiet");
        Ex("Radiator_800x200", "HVAC", "rect", 800, 200, "Radiator", "radiator", "tan nhiet");
        Ex("DamperPCCC_400x200", "HVAC", "rect", 400, 200, "Fire damper", "fire_damper", "van lua");
        Ex("Thermostat_80", "HVAC", "switch", 80, 80, "Thermostat", "thermostat", "nhiet ke");
        Ex("MayTaoAm_400x300", "HVAC", "rect", 400, 300, "Máy tạo ẩm", "humidifier", "tao am");
        Ex("OngGioMem_300", "HVAC", "circle", 300, 300, "Ống gió mềm", "flex_duct", "ong mem");
        Ex("CuaGioKhe_800x100", "HVAC", "diffuser", 800, 100, "Cửa gió khe", "linear_diffuser", "cua gio khe");
        // Shares the "conduit" kind with the electrical conduit, but its "HVAC" layer places it in
        // the HVAC category with HVAC search tags.
        Ex("OngNuocLanhHVAC_50", "HVAC", "conduit", 50, 50, "Ống nước lạnh CHW", "cold_water_pipe", "ong chilled");

        // ═══ PCCC — 17 ═══
        Ex("Sprinkler_15", "FIRE", "sprinkler", 150, 150, "Sprinkler Ø15", "sprinkler", "dau phun");
        // Fire blocks use layer "FIRE" and become the new "fire" category.
        Ex("Sprinkler_20", "FIRE", "sprinkler", 200, 200, "Sprinkler Ø20", "sprinkler", "dau phun");
        Ex("TuCuuHoa_800x300", "FIRE", "pnl_fhc", 800, 300, "Tủ cứu hỏa", "fire_cabinet", "tu chua chay");
        Ex("VoichuaChay_400", "FIRE", "hose_sym", 400, 400, "Vòi chữa cháy", "fire_hose", "voi chua chay");
        Ex("TruCuuHoa_300", "FIRE", "hydrant", 300, 300, "Trụ cứu hỏa", "hydrant", "tru pccc");
        Ex("MayBomPCCC_1200x800", "FIRE", "pump_fire", 1200, 800, "Máy bơm PCCC", "fire_pump", "bom pccc");
        Ex("DauBaoNhiet_150", "FIRE", "det_heat", 150, 150, "Đầu báo nhiệt", "heat_detector", "bao chay");
        Ex("ChuongBaoChay_150", "FIRE", "bell_fire", 150, 150, "Chuông báo cháy", "alarm_bell", "bao chay");
        Ex("NutBamChay_100", "FIRE", "mcp_sym", 100, 100, "Nút bấm cháy MCP", "mcp", "nut bam chay");
        Ex("BinhChuaChay_200x150", "FIRE", "ext_gen", 200, 150, "Bình chữa cháy", "extinguisher", "binh bot");
        Ex("HopLayNuoc_400", "FIRE", "fire_inlet_sym", 400, 400, "Hộp lấy nước", "fire_inlet", "hop lay nuoc");
        Ex("VanBaoChay_80", "FIRE", "v_fire", 120, 80, "Van PCCC D80", "fire_valve", "van pccc");
        Ex("DauBaoKhoi_150", "FIRE", "det_smoke", 150, 150, "Đầu báo khói", "smoke_detector", "bao khoi smoke");
        Ex("TuBaoChay_800x400", "FIRE", "pnl_facp", 800, 400, "Tủ báo cháy", "fire_alarm_panel", "facp tu bao chay");
        Ex("DenChop_150", "FIRE", "strobe_sym", 150, 150, "Đèn chớp", "strobe", "den chop strobe");
        Ex("CongTacDongChay_80", "FIRE", "flow_sw", 80, 80, "Công tắc dòng chảy", "flow_switch", "flow switch");
        Ex("BinhCO2_200x150", "FIRE", "ext_co2", 200, 150, "Bình CO₂", "co2_extinguisher", "binh co2");
        // Returns 120 blocks: 50 electrical, 29 plumbing, 24 HVAC and 17 fire, in call order.
        return list;
    }
}
