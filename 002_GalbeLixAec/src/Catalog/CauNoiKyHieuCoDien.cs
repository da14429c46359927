/*
 * Works out which discipline and utility kind a drawing block belongs to, using only catalog data.
 * NhanDien trims the block name and finds the catalog block ignoring case. BoMonCua then picks the
 * discipline from the palette categories that hold the block, using the block's layer only to
 * break a tie or fill a gap. The block's Kind string is then looked up in case-insensitive static
 * tables for that discipline. The result carries either a device kind with its phase count, or a
 * reason code saying why no kind was given.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Aec.Entities;

namespace GalbeLix.Aec.Catalog;

/// <summary>
/// Kết quả nhận diện: xếp khối ký hiệu trong mô hình vào
/// (bộ môn, loại tiện ích) có trên hình. Thuần suy luận — KHÔNG gọi bridge, KHÔNG dựng
/// ElectricalDevice/PlumbingFixture.
/// </summary>
public sealed record NhanDienKyHieu(
    BoMonKyHieu BoMon,
    ElectricalDeviceKind? LoaiDien,
    PlumbingFixtureKind? LoaiNuoc,
    LyDoKhongChuyen LyDo,
    string? TenThuVien,
    int SoPha = 1);

/// <summary>
/// Suy luận khối ký hiệu: tra từ tên khối (block.Name, catalog nguồn)
/// về (bộ môn, loại tiện ích). Bộ môn lấy theo ô bảng màu chứa khối; Layer
/// của khối chỉ dùng khi ô bảng màu không đủ để quyết định.
/// </summary>
public static class CauNoiKyHieuCoDien
{
    /// <summary>Khối ngoài thư viện → Khac / Khong.</summary>
    public static NhanDienKyHieu NhanDien(ArchitectureCatalog thuVien, string tenKhoi)
    {
        // Default result, used for blank names, for blocks not in the catalog and for any
        // discipline other than Dien or Nuoc.
        var khong = new NhanDienKyHieu(BoMonKyHieu.Khac, null, null, LyDoKhongChuyen.Khong, null, 1);
        if (string.IsNullOrWhiteSpace(tenKhoi))
            return khong;

        // Trimming lets " socket " match "socket". On duplicate names, FirstOrDefault takes the
        // first catalog block.
        var ten = tenKhoi.Trim();
        var dto = thuVien.Blocks.FirstOrDefault(
            b => string.Equals(b.Name, ten, StringComparison.OrdinalIgnoreCase));
        if (dto == null)
            return khong;   // khối copy/block ẩn danh trong DWG — Khac, Khong

        var boMon = BoMonCua(thuVien, dto);
        // A null Kind becomes "", which matches no table key or prefix and so ends in ChuaRoLoai.
        // A blank Caption gives a null library name.
        var kind = (dto.Kind ?? "").Trim();
        var tenThuVien = string.IsNullOrWhiteSpace(dto.Caption) ? null : dto.Caption.Trim();

        switch (boMon)
        {
            case BoMonKyHieu.Dien:
                // Order matters: device table, then low-voltage set, then infrastructure set or
                // prefix. For example, "pnl_main" misses the first two and matches prefix "pnl_",
                // giving HaTang. Exact lookup keeps "outlet" a device while "outlet_data" stays
                // low-voltage.
                if (LoaiDien.TryGetValue(kind, out var dm))
                    return new NhanDienKyHieu(boMon, dm.Loai, null, LyDoKhongChuyen.Khong, tenThuVien, dm.SoPha);
                if (DienNhe.Contains(kind))
                    return new NhanDienKyHieu(boMon, null, null, LyDoKhongChuyen.DienNhe, tenThuVien);
                if (HaTangDien.Contains(kind)
                    || TienToHaTangDien.Any(t => kind.StartsWith(t, StringComparison.OrdinalIgnoreCase)))
                    return new NhanDienKyHieu(boMon, null, null, LyDoKhongChuyen.HaTang, tenThuVien);
                return new NhanDienKyHieu(boMon, null, null, LyDoKhongChuyen.ChuaRoLoai, tenThuVien);

            case BoMonKyHieu.Nuoc:
                // Plumbing has no low-voltage step, and the phase count keeps the record default
                // of 1. For example, "tank_100" matches prefix "tank" and gives HaTang. "meter" is
                // in both infrastructure sets, so the discipline decides which branch sees it.
                if (LoaiNuoc.TryGetValue(kind, out var tn))
                    return new NhanDienKyHieu(boMon, null, tn, LyDoKhongChuyen.Khong, tenThuVien);
                if (HaTangNuoc.Contains(kind)
                    || TienToHaTangNuoc.Any(t => kind.StartsWith(t, StringComparison.OrdinalIgnoreCase)))
                    return new NhanDienKyHieu(boMon, null, null, LyDoKhongChuyen.HaTang, tenThuVien);
                return new NhanDienKyHieu(boMon, null, null, LyDoKhongChuyen.ChuaRoLoai, tenThuVien);

            default:
                return khong;
        }
    }

    /// Bộ môn của KHỐI: bộ môn của ô bảng màu chứa nó; chỉ dùng layer khi khối
    /// không thuộc ô nào, hoặc thuộc nhiều ô có bộ môn khác nhau — và khi đó layer phải khớp một trong số đó.
    private static BoMonKyHieu BoMonCua(ArchitectureCatalog thuVien, SymbolBlockDto dto)
    {
        // Palette tools refer to a block by the tag "INSERT|" plus its name, compared ignoring
        // case.
        var tag = "INSERT|" + dto.Name;
        // Each category that contains the block adds one discipline mapped from its id. Distinct
        // collapses repeats, so the count is the number of different disciplines, not the number
        // of categories.
        var otTheoO = thuVien.Categories
            .Where(c => c.Tools.Any(t => string.Equals(t.Tag, tag, StringComparison.OrdinalIgnoreCase)))
            .Select(c => BoMonThuVien.Cua(c.Id) switch
            {
                "bm_dien" => BoMonKyHieu.Dien,
                "bm_cap_thoat_nuoc" => BoMonKyHieu.Nuoc,
                _ => BoMonKyHieu.Khac,
            })
            .Distinct()
            .ToList();
        // The layer is trimmed and upper-cased. Only ELEC, PLUMB and SANITARY are recognised, so
        // "plumb" maps to Nuoc.
        var boMonTheoLayer = (dto.Layer ?? "").Trim().ToUpperInvariant() switch
        {
            "ELEC" => BoMonKyHieu.Dien,
            "PLUMB" or "SANITARY" => BoMonKyHieu.Nuoc,
            _ => BoMonKyHieu.Khac,
        };

        // A block that is in no category is decided by its layer alone.
        if (otTheoO.Count == 0)
            return boMonTheoLayer;
        // Khac categories are ignored whenever a concrete discipline is present. If only Khac
        // remains, the result is Khac and the layer is not consulted.
        var khacKhong = otTheoO.Where(b => b != BoMonKyHieu.Khac).ToList();
        if (khacKhong.Count == 0)
            return BoMonKyHieu.Khac;
        if (khacKhong.Count == 1)
            return khacKhong[0];
        // Conflict case: for a block in both a Dien and a Nuoc category, layer ELEC picks Dien. A
        // layer matching neither gives Khac.
        return khacKhong.Contains(boMonTheoLayer) ? boMonTheoLayer : BoMonKyHieu.Khac;
    }

    // --- bảng tra (khối thuviencoban.dwg) ---

    private static readonly Dictionary<string, (ElectricalDeviceKind Loai, int SoPha)> LoaiDien
        = new(StringComparer.OrdinalIgnoreCase)
        {
            ["socket"] = (ElectricalDeviceKind.Outlet, 1),
            ["socket_2"] = (ElectricalDeviceKind.Outlet, 1),
            ["socket_3"] = (ElectricalDeviceKind.Outlet, 1),
            ["socket_floor"] = (ElectricalDeviceKind.Outlet, 1),
            ["socket_ip"] = (ElectricalDeviceKind.Outlet, 1),
            ["socket_usb"] = (ElectricalDeviceKind.Outlet, 1),
            ["socket_3ph"] = (ElectricalDeviceKind.Outlet, 3),
            ["outlet"] = (ElectricalDeviceKind.Outlet, 1),
            ["sw_1"] = (ElectricalDeviceKind.Switch, 1),
            ["sw_2"] = (ElectricalDeviceKind.Switch, 1),
            ["sw_3"] = (ElectricalDeviceKind.Switch, 1),
            ["sw_2way"] = (ElectricalDeviceKind.Switch, 1),
            ["sw_dimmer"] = (ElectricalDeviceKind.Switch, 1),
            ["switch"] = (ElectricalDeviceKind.Switch, 1),
            ["light"] = (ElectricalDeviceKind.Light, 1),
            ["lamp_wall"] = (ElectricalDeviceKind.Light, 1),
            ["lamp_strip"] = (ElectricalDeviceKind.Light, 1),
            ["lamp_garden"] = (ElectricalDeviceKind.Light, 1),
            ["lamp_down"] = (ElectricalDeviceKind.Light, 1),
            ["lamp_tube"] = (ElectricalDeviceKind.Light, 1),
            ["lamp_flood"] = (ElectricalDeviceKind.Light, 1),
            ["lamp_chandelier"] = (ElectricalDeviceKind.Light, 1),
            ["fan"] = (ElectricalDeviceKind.Fan, 1),
            ["fan_exhaust"] = (ElectricalDeviceKind.Fan, 1),
            ["ac"] = (ElectricalDeviceKind.AirConditioner, 1),
            ["ac_cassette"] = (ElectricalDeviceKind.AirConditioner, 1),
        };

    /// <summary>
    /// Electrical kinds treated as infrastructure; a match yields reason HaTang and no device kind.
    /// </summary>
    private static readonly HashSet<string> HaTangDien = new(StringComparer.OrdinalIgnoreCase)
    {
        "panel", "meter", "meter_kwh", "transformer", "busway_sym", "conduit", "jbox", "floorbox",
        "lightning_rod_sym", "earth_pit_sym", "earth_rod_sym", "tray_ladder", "tray_trunk",
        "push_btn", "lamp_indicator",
    };

    /// <summary>
    /// Low-voltage kinds. They are checked before the infrastructure set and give reason DienNhe.
    /// </summary>
    private static readonly HashSet<string> DienNhe = new(StringComparer.OrdinalIgnoreCase)
    {
        "outlet_data", "outlet_tv", "outlet_phone", "cam_box", "cam_ptz", "cam_dome",
        "cam_bullet", "cctv", "spk", "spk_ceiling", "det_fire", "det_smoke", "det_heat",
        "det_motion", "detector", "bell_door", "iec_bell", "card_reader_sym", "intercom_sym",
        "iec_earth",
    };

    // 'washer' → WashingMachine (máy giặt).
    // "drain" ↔ thoát sàn; "drain_grate" ↔ rãnh thoát → FloorDrain.
    private static readonly Dictionary<string, PlumbingFixtureKind> LoaiNuoc
        = new(StringComparer.OrdinalIgnoreCase)
        {
            ["lavatory"] = PlumbingFixtureKind.Lavatory,
            ["sink"] = PlumbingFixtureKind.Lavatory,
            ["lavabo"] = PlumbingFixtureKind.Lavatory,
            ["toilet"] = PlumbingFixtureKind.WaterCloset,
            ["wc"] = PlumbingFixtureKind.WaterCloset,
            ["squat"] = PlumbingFixtureKind.WaterCloset,
            ["urinal"] = PlumbingFixtureKind.Urinal,
            ["drain"] = PlumbingFixtureKind.FloorDrain,
            ["drain_grate"] = PlumbingFixtureKind.FloorDrain,
            ["washer"] = PlumbingFixtureKind.WashingMachine,
            ["bathtub"] = PlumbingFixtureKind.Other,
            ["bath"] = PlumbingFixtureKind.Other,
            ["shower"] = PlumbingFixtureKind.Other,
            ["bidet"] = PlumbingFixtureKind.Other,
        };

    /// <summary>
    /// Plumbing kinds treated as infrastructure, including non-fixture items such as "cabinet" and
    /// "dryer"; a match gives HaTang.
    /// </summary>
    private static readonly HashSet<string> HaTangNuoc = new(StringComparer.OrdinalIgnoreCase)
    {
        "elbow", "tee", "valve", "meter", "meter_water", "meter_pit_sym", "pit_tech", "manhole",
        "well_sym", "sewer_sym", "heater_sym", "boiler_sym", "filter_ro", "filter_unit",
        "fountain", "rect", "cabinet", "dryer", "appliance",
    };

    /// <summary>
    /// Matched at the start of the Kind, ignoring case, for example "cb_main" gives HaTang.
    /// </summary>
    private static readonly string[] TienToHaTangDien = { "pnl_", "cb_" };
    /// <summary>
    /// "tank", "pond" and "pump" have no trailing underscore, so any Kind that merely begins with
    /// those letters, such as "pumps", also counts as infrastructure.
    /// </summary>
    private static readonly string[] TienToHaTangNuoc = { "v_", "tank", "pipe_", "pond", "pump" };
}
