/*
 * Adds a fixed set of symbol blocks (paper frames, title blocks, annotation marks, electrical,
 * fire, access, vehicle, parking and seating shapes) to an architecture catalog. BuildBlocks makes
 * a fresh list on each call, and MergeInto keeps only the blocks whose names are not already in
 * the catalog, ignoring case. MergeInto appends those blocks to cat.Blocks, creates an
 * "iso_sheets" palette category from the new SHEET blocks, and adds the other new blocks as tools
 * to existing categories chosen by layer. Every tool is made by BlockToTool. A second call on the
 * same catalog finds every name present and returns before touching any category.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalbeLix.Aec.Catalog;

/// <summary>Thêm khuôn ISO / IEC / ANSI chuẩn quốc tế (sheet, tiêu đề, chiếu sáng, phòng cháy), xe &amp; chỗ đỗ,
/// nội thất rạp — dữ liệu thuần.</summary>
public static class BuiltInIsoStandardsCatalog
{
    /// <summary>
    /// Changes the catalog in place: blocks are appended to cat.Blocks and tools to cat.Categories,
    /// so cat and both lists must be non-null.
    /// </summary>
    public static void MergeInto(ArchitectureCatalog cat)
    {
        // The set starts with the catalog's current names, and existing.Add both tests and records
        // a name. So a built block is dropped if its name is already present in any casing, and if
        // BuildBlocks repeats a name, only the first copy is kept.
        var existing = new HashSet<string>(cat.Blocks.Select(b => b.Name), StringComparer.OrdinalIgnoreCase);
        var blocks = BuildBlocks().Where(b => existing.Add(b.Name)).ToList();
        // Returning here means no empty "iso_sheets" category is added when every block already
        // exists.
        if (blocks.Count == 0) return;

        cat.Blocks.AddRange(blocks);
        // This category is added whenever at least one block is new, even if none of the new
        // blocks is on the SHEET layer; its Tools list is then empty.
        cat.Categories.Add(new PaletteCategoryDto
        {
            Id = "iso_sheets",
            Title = "Sheets / title blocks",
            LabelKey = "cat_iso_sheets",
            Tools = blocks.Where(b => b.Layer == "SHEET").Select(BlockToTool).ToList(),
        });
        // Each pair links an existing category id to the layer whose new blocks feed it; for
        // example, new FIRE blocks become tools in the "fire" category.
        foreach (var (catId, layer) in new[] { ("drafting", "ANNO"), ("electrical", "ELEC"), ("fire", "FIRE"), ("transport", "TRANS"), ("sanitary", "SANITARY"), ("furniture", "FURN") })
        {
            var cat2 = cat.Categories.FirstOrDefault(c => c.Id == catId);
            // If no category has this id (compared with ordinal, case-sensitive ==), the
            // null-conditional skips the layer. Those blocks stay in cat.Blocks but get no palette
            // tool.
            cat2?.Tools.AddRange(blocks.Where(b => b.Layer == layer).Select(BlockToTool));
        }
    }

    /// <summary>
    /// Keeps at most the first 22 UTF-16 characters. "ISO 7200 title 180×110" is exactly 22 long
    /// and stays whole.
    /// </summary>
    private static string Short(string s) => s.Length <= 22 ? s : s[..22];

    /// <summary>
    /// The order of the Add calls below sets the order in which blocks are appended and tools are
    /// listed.
    /// </summary>
    private static List<SymbolBlockDto> BuildBlocks()
    {
        var list = new List<SymbolBlockDto>();

        // Local helper that writes into the captured list. w becomes WidthMm and d becomes
        // DepthMm, both in millimetres; for sheet frames they match the size in the name.
        void Add(string name, string layer, string kind, double w, double d, string caption, string labelKey, string tags)
        {
            list.Add(new SymbolBlockDto
            {
                Name = name, Layer = layer, Kind = kind,
                WidthMm = w, DepthMm = d, Caption = caption, LabelKey = labelKey, SearchTags = tags,
            });
        }

        // ISO 216 cơ bản (portrait)
        Add("ISO_A0_841x1189", "SHEET", "paperframe", 841, 1189, "ISO A0 portrait", "iso_a0", "iso 216 a0 sheet title khung a0");
        // Landscape variants swap width and depth and share the portrait entry's LabelKey.
        Add("ISO_A0L_1189x841", "SHEET", "paperframe", 1189, 841, "ISO A0 landscape", "iso_a0", "iso 216 a0 landscape");
        Add("ISO_A1_594x841", "SHEET", "paperframe", 594, 841, "ISO A1 portrait", "iso_a1", "iso 216 a1 sheet");
        Add("ISO_A1L_841x594", "SHEET", "paperframe", 841, 594, "ISO A1 landscape", "iso_a1", "iso 216 a1 landscape");
        Add("ISO_A2_420x594", "SHEET", "paperframe", 420, 594, "ISO A2 portrait", "iso_a2", "iso 216 a2 sheet");
        Add("ISO_A2L_594x420", "SHEET", "paperframe", 594, 420, "ISO A2 landscape", "iso_a2", "iso 216 a2 landscape");
        Add("ISO_A3_297x420", "SHEET", "paperframe", 297, 420, "ISO A3 portrait", "iso_a3", "iso 216 a3 sheet");
        Add("ISO_A3L_420x297", "SHEET", "paperframe", 420, 297, "ISO A3 landscape", "iso_a3", "iso 216 a3 landscape");
        Add("ISO_A4_210x297", "SHEET", "paperframe", 210, 297, "ISO A4 portrait", "iso_a4", "iso 216 a4 sheet");
        Add("ISO_A4L_297x210", "SHEET", "paperframe", 297, 210, "ISO A4 landscape", "iso_a4", "iso 216 a4 landscape");
        Add("ISO_A5_148x210", "SHEET", "paperframe", 148, 210, "ISO A5 portrait", "iso_a5", "iso 216 a5 sheet");
        // ISO 7200 title block + ISO 216 A3 frame
        Add("ISO_A3_Title_297x420", "SHEET", "papertitle", 297, 420, "ISO A3 + title", "iso_sheet_title", "iso 7200 a3 title block khung ten");
        Add("ISO_A4_Title_210x297", "SHEET", "papertitle", 210, 297, "ISO A4 + title", "iso_sheet_title", "iso 7200 a4 title block khung ten");
        // ISO 7200 title block (landscape) rect
        Add("ISO7200_Title_180x56", "SHEET", "titleblock", 180, 56, "ISO 7200 title 180×56", "iso_titleblock", "iso 7200 title block khung ten cartouche");
        Add("ISO7200_Title_180x110", "SHEET", "titleblock", 180, 110, "ISO 7200 title 180×110", "iso_titleblock", "iso 7200 title block large");
        // ANSI paper (mm)
        Add("ANSI_A_216x279", "SHEET", "paperframe", 216, 279, "ANSI A 8.5×11", "ansi_a", "ansi asme y14.1 letter");
        Add("ANSI_B_279x432", "SHEET", "paperframe", 279, 432, "ANSI B 11×17", "ansi_b", "ansi tabloid");
        Add("ANSI_C_432x559", "SHEET", "paperframe", 432, 559, "ANSI C 17×22", "ansi_c", "ansi c");
        Add("ANSI_D_559x864", "SHEET", "paperframe", 559, 864, "ANSI D 22×34", "ansi_d", "ansi d");
        Add("ANSI_E_864x1118", "SHEET", "paperframe", 864, 1118, "ANSI E 34×44", "ansi_e", "ansi e");
        Add("ARCH_C_457x610", "SHEET", "paperframe", 457, 610, "ARCH C 18×24", "arch_c", "arch c sheet");
        Add("ARCH_D_610x914", "SHEET", "paperframe", 610, 914, "ARCH D 24×36", "arch_d", "arch d sheet");
        Add("ARCH_E_762x1067", "SHEET", "paperframe", 762, 1067, "ARCH E 30×42", "arch_e", "arch e sheet");
        // Annotation
        Add("ISO_NorthArrow", "ANNO", "northarrow", 40, 40, "North arrow", "iso_north", "iso 128 north arrow chi bac");
        Add("ISO_ScaleBar_5m", "ANNO", "scalebar", 50, 8, "Scale bar 5 m", "iso_scalebar", "iso scale bar ty le");
        Add("ISO_ScaleBar_10m", "ANNO", "scalebar", 100, 8, "Scale bar 10 m", "iso_scalebar", "iso scale bar 10m");
        Add("ISO_ScaleBar_20m", "ANNO", "scalebar", 200, 10, "Scale bar 20 m", "iso_scalebar", "iso scale bar 20m");
        Add("ISO_SectionMark", "ANNO", "sectionmark", 18, 18, "Section mark", "iso_section", "iso 128 section cat mat");
        Add("ISO_ElevationMark", "ANNO", "elevmark", 16, 16, "Elevation mark", "iso_elevmark", "iso elevation mat dung");
        Add("ISO_GridBubble", "ANNO", "gridbubble", 12, 12, "Grid bubble", "iso_grid", "iso grid truc");
        Add("ISO_LevelMark", "ANNO", "levelmark", 30, 18, "Level mark", "iso_level", "iso level cao trinh");
        Add("ISO_MatchLine", "ANNO", "matchline", 80, 12, "Match line", "iso_match", "iso match line");
        Add("ISO_BreakLine", "ANNO", "breakline", 60, 16, "Break line", "iso_break", "iso break line cat dut");
        Add("ISO_DetailBubble", "ANNO", "detailbubble", 16, 16, "Detail bubble", "iso_detail", "iso detail callout");
        Add("ISO_CenterMark", "ANNO", "centermark", 12, 12, "Center mark", "iso_center", "iso center mark");
        // Kinds can be shared: the spot height reuses "levelmark" at a smaller 24×14 size.
        Add("ISO_SpotHeight", "ANNO", "levelmark", 24, 14, "Spot height", "iso_spot", "iso spot height cot cao");
        // IEC 60617 — General
        Add("IEC_Earth", "ELEC", "earth_pe", 20, 20, "IEC protective earth", "iec_earth", "iec 60617 earth pe ground");
        Add("IEC_Lamp", "ELEC", "iec_lamp", 16, 16, "IEC lamp", "iec_lamp", "iec lamp luminaire den");
        Add("IEC_Fluorescent", "ELEC", "iec_fluo", 40, 12, "IEC fluorescent", "iec_fluo", "iec fluorescent neon");
        Add("IEC_Fuse", "ELEC", "iec_fuse", 20, 10, "IEC fuse", "iec_fuse", "iec fuse cau chi");
        Add("IEC_Isolator", "ELEC", "iec_isolator", 24, 16, "IEC isolator", "iec_isolator", "iec isolator disconnect");
        Add("IEC_Bell", "ELEC", "iec_bell", 16, 16, "IEC bell", "iec_bell", "iec bell chuong");
        Add("IEC_PushButton", "ELEC", "iec_push", 16, 16, "IEC push-button", "iec_push", "iec push button nut nhan");
        Add("IEC_EmergLight", "ELEC", "lamp_emerg_iec", 18, 18, "IEC emergency light", "iec_emerg", "iec emergency luminaire den thoat hiem");
        Add("IEC_Socket", "ELEC", "socket_pe", 16, 16, "IEC socket", "iec_socket", "iec socket schuko o cam");
        Add("IEC_Generator", "ELEC", "mot_g", 30, 30, "IEC generator", "iec_generator", "iec generator may phat");
        Add("IEC_MotorM", "ELEC", "mot_m", 24, 24, "IEC motor M", "iec_motor", "iec motor dong co");
        Add("IEC_Junction", "ELEC", "jdot", 10, 10, "IEC junction", "iec_junction", "iec junction hop noi");
        // ISO — safety / fire
        Add("ISO_Extinguisher", "FIRE", "ext_gen", 20, 20, "Fire extinguisher", "iso_extinguisher", "iso 6790 extinguisher binh chua chay");
        Add("ISO_MCP", "FIRE", "mcp_sym", 16, 16, "Manual call point", "iso_mcp", "iso mcp call point nut bao chay");
        // Reuses the grid-bubble kind at 30×30 instead of having a kind of its own.
        Add("ISO_AssemblyPoint", "FIRE", "gridbubble", 30, 30, "Assembly point", "iso_assembly", "iso assembly diem tap ket");
        Add("ISO_FireExit", "FIRE", "sign_fire_exit", 24, 16, "Fire exit", "iso_fire_exit", "iso fire exit thoat hiem");
        // ISO / access — symbols
        Add("ISO_Wheelchair", "SANITARY", "wheelchair", 900, 1200, "Wheelchair", "iso_wheelchair", "iso wheelchair khuyet tat accessible");
        Add("ISO_AccessWC", "SANITARY", "toilet", 1700, 2200, "Accessible WC", "iso_access_wc", "iso accessible wc nha ve sinh khuyet tat");
        Add("ISO_AccessParking_3600x5000", "TRANS", "parking", 3600, 5000, "Accessible parking", "iso_access_parking", "iso accessible parking cho do xe khuyet tat");
        // At the 1:12 slope in the caption, the 3000 mm length rises 250 mm.
        Add("ISO_Ramp_1500x3000", "TRANS", "ramp_access", 1500, 3000, "Accessible ramp 1:12", "iso_ramp", "iso ramp 1:12 doc cho xe lan");
        Add("ISO_Bus_12000x2500", "TRANS", "bus", 12000, 2500, "Bus 12 m", "iso_bus", "iso bus xe buyt");
        Add("ISO_Truck_8000x2500", "TRANS", "truck", 8000, 2500, "Truck 8 m", "iso_truck", "iso truck xe tai");
        Add("ISO_Van_5200x1900", "TRANS", "car", 5200, 1900, "Van", "iso_van", "iso van xe tai nho");
        Add("ISO_Trailer_13600x2550", "TRANS", "truck", 13600, 2550, "Semi-trailer 13.6 m", "iso_trailer", "iso trailer container");
        Add("ISO_ParkCompact_2300x4500", "TRANS", "parking", 2300, 4500, "Compact parking", "iso_park_compact", "iso compact parking");
        Add("ISO_ParkParallel_2200x6000", "TRANS", "parking", 2200, 6000, "Parallel parking", "iso_park_parallel", "iso parallel parking");
        // FURN blocks go to the "furniture" category. The airport seat row reuses the theater_seat
        // kind at 1500×600.
        Add("ISO_TheaterSeat_500x550", "FURN", "theater_seat", 500, 550, "Theater seat", "iso_theater", "iso theater auditorium ghe rap");
        Add("ISO_WaitingBench_1800x500", "FURN", "sofa", 1800, 500, "Waiting bench", "iso_waiting", "iso waiting bench ghe cho");
        Add("ISO_AirportSeat_1500x600", "FURN", "theater_seat", 1500, 600, "Airport seat row", "iso_airport_seat", "iso airport seating");
        Add("ISO_LectureTable_1800x500", "FURN", "desk", 1800, 500, "Lecture table", "iso_lecture", "iso lecture ban giang");
        return list;
    }

    /// <summary>
    /// Turns a block into a palette tool whose Tag is "INSERT|" plus the block name, for example
    /// "INSERT|ISO_A0_841x1189". When Caption is null, the name is shortened instead;
    /// "ISO_AccessParking_3600x5000" would show as "ISO_AccessParking_3600".
    /// </summary>
    internal static PaletteToolDto BlockToTool(SymbolBlockDto b) => new()
    {
        Caption = Short(b.Caption ?? b.Name),
        Tag = "INSERT|" + b.Name,
        Icon = "IconInsert",
        LabelKey = b.LabelKey,
    };
}
