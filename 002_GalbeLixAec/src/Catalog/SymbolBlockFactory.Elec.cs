/*
 * Turns a symbol kind key into the geometry of that symbol, as a new list of entities drawn around
 * the origin in a frame of width w and depth d, and returns null for keys it does not handle. Keys
 * are tried in a fixed order: the "cb_" prefix first, then four lookup tables, then the literal
 * switch. The builders share the small helpers below for points, open polylines, circles,
 * three-point arcs, boxes, arrows and fitted labels, and several builders call another builder and
 * then recompute its internal coordinates to add marks, so those formulas must change together. No
 * state is kept between calls.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Catalog;

public static partial class SymbolBlockFactory
{
    /// <summary>
    /// The order of checks decides which builder wins: a key that starts with "cb_" never reaches
    /// the tables, and a key present in more than one table goes to the first table that holds it
    /// (ChuTu, then ChuBom, ChuTron, ChuOng). Only keys that miss every table reach the switch, and
    /// anything unmatched there yields null.
    /// </summary>
    static List<Entity>? BuildCoDien(string kind, double w, double d)
    {
        if (kind.StartsWith("cb_", StringComparison.Ordinal)) return BuildDongCat(kind, w, d);
        if (ChuTu.TryGetValue(kind, out var a)) return BuildTuCoChu(w, d, a);
        // Only the exact key "pump_sump" sets the last flag; every other key found in ChuBom
        // passes false.
        if (ChuBom.TryGetValue(kind, out var b)) return BuildBomCoChu(w, d, b, kind == "pump_sump");
        if (ChuTron.TryGetValue(kind, out var c)) return BuildTronCoChu(w, d, c);
        if (ChuOng.TryGetValue(kind, out var e)) return BuildOngDung(w, d, e);
        return kind switch
        {
            "socket" => BuildOCam(w, d, null),
            "socket_2" => BuildOCam(w, d, "2"),
            "socket_3" => BuildOCam(w, d, "3"),
            "socket_ip" => BuildOCam(w, d, "IP"),
            "socket_usb" => BuildOCam(w, d, "USB"),
            "socket_floor" => BuildOCamAmSan(w, d),
            "socket_3ph" => BuildOCam3Pha(w, d),
            "socket_pe" => BuildOCamTiepDat(w, d),
            "outlet_data" => BuildODienNhe(w, d, "TO"),
            "outlet_tv" => BuildODienNhe(w, d, "TV"),
            "outlet_phone" => BuildODienNhe(w, d, "TP"),
            "tv_split" => BuildHopChiaTv(w, d),
            "sw_1" => BuildCongTac(w, d, 1),
            "sw_2" => BuildCongTac(w, d, 2),
            "sw_3" => BuildCongTac(w, d, 3),
            "sw_2way" => BuildCongTac2Chieu(w, d),
            "sw_dimmer" => BuildCongTacDimmer(w, d),
            "push_btn" => BuildNutNhan(w, d),
            "card_reader_sym" => BuildDauDocThe(w, d),
            "maglock_sym" => BuildKhoaTu(w, d),
            "exit_btn" => BuildNutExit(w, d),
            "keypad_sym" => BuildBanPhim(w, d),
            "mcp_sym" => BuildNutBaoChay(w, d),
            "fire_tel" => BuildVuongCoChu(w, d, "FT"),
            "flow_sw" => BuildCongTacDongChay(w, d),
            "det_photo" => BuildCamBienQuang(w, d),
            "det_beam" => BuildDauBaoTia(w, d),
            "bell_fire" => BuildChuong(w, d, true),
            "bell_door" => BuildChuong(w, d, false),
            "strobe_sym" => BuildDenChop(w, d),
            "spk" => BuildLoa(w, d, 0),
            "spk_ceiling" => BuildLoa(w, d, 1),
            "spk_wall" => BuildLoa(w, d, 2),
            "intercom_sym" => BuildIntercom(w, d),
            "cam_box" => BuildCameraHop(w, d, false),
            "cam_ptz" => BuildCameraHop(w, d, true),
            "earth_pe" => BuildTiepDatBaoVe(w, d),
            "earth_rod_sym" => BuildCocTiepDat(w, d),
            "earth_pit_sym" => BuildHopTiepDat(w, d),
            "lightning_rod_sym" => BuildKimThuSet(w, d),
            "lamp_down" => BuildDownlight(w, d),
            "lamp_chandelier" => BuildDenChum(w, d),
            "lamp_flood" => BuildDenPha(w, d),
            "lamp_indicator" => BuildDenBao(w, d),
            "lamp_tube" => BuildDenTuyp(w, d),
            "lamp_wall" => BuildDenTuong(w, d),
            "lamp_emergency" => BuildDenKhanCap(w, d),
            "lamp_emerg_iec" => BuildDenThoatHiemIec(w, d),
            "sign_exit" => BuildBienExit(w, d),
            "sign_fire_exit" => BuildLoiThoatHiem(w, d),
            "lamp_garden" => BuildDenSanVuon(w, d),
            "lamp_strip" => BuildLedDay(w, d),
            "fan_exhaust" => BuildQuatHut(w, d),
            "ac_cassette" => BuildDieuHoaAmTran(w, d),
            "ac_outdoor" => BuildCucNong(w, d),
            "motor_3ph" => BuildDongCo3Pha(w, d),
            "meter_kwh" => BuildVuongCoChu(w, d, "KWH"),
            "meter_water" => BuildDongHoNuoc(w, d),
            "meter_pressure" => BuildDongHoAp(w, d),
            "meter_pit_sym" => BuildHoDongHo(w, d),
            "busway_sym" => BuildBusway(w, d),
            "tray_ladder" => BuildThangCap(w, d),
            "tray_trunk" => BuildMangCap(w, d),
            "jbox" => BuildVuongCoChu(w, d, "JB"),
            "jdot" => BuildChamNoi(w, d),
            "floorbox" => BuildHopAmSan(w, d),
            "pv_panel" => BuildPinMatTroi(w, d),
            "fiber_box" => BuildVuongCoChu(w, d, "FO"),
            "drencher_sym" => BuildDrencher(w, d),
            "hose_sym" => BuildVoiChuaChay(w, d),
            "hose_reel_sym" => BuildCuonVoi(w, d),
            "ext_gen" => BuildBinhChuaChay(w, d, null),
            "ext_foam" => BuildBinhChuaChay(w, d, "B"),
            "ext_co2" => BuildBinhChuaChay(w, d, "CO2"),
            "fire_blanket_sym" => BuildChanChongChay(w, d),
            "fm200_sym" => BuildBinhKhi(w, d),
            "tank_fire" => BuildBeNgam(w, d, "F"),
            "fire_inlet_sym" => BuildHongTiepNuoc(w, d),
            "v_gate" => BuildVan(w, d, VanKieu.Cua),
            "v_stop" => BuildVan(w, d, VanKieu.Khoa),
            "v_butterfly" => BuildVanBuom(w, d),
            "v_ball" => BuildVan(w, d, VanKieu.Bi),
            "v_check" => BuildVanMotChieu(w, d, 1),
            "v_backflow" => BuildVanMotChieu(w, d, 2),
            "v_prv" => BuildVan(w, d, VanKieu.GiamAp),
            "v_mix" => BuildVanTron(w, d),
            "v_drain" => BuildVan(w, d, VanKieu.Xa),
            "v_airvent" => BuildVanXaKhi(w, d),
            "v_float" => BuildVan(w, d, VanKieu.Phao),
            "v_solenoid" => BuildVan(w, d, VanKieu.DienTu),
            "v_foot" => BuildVanChan(w, d),
            "v_alarm" => BuildVanBaoDong(w, d),
            "v_landing" => BuildVanGoc(w, d),
            "v_fire" => BuildVan(w, d, VanKieu.Pccc),
            "v_ystrainer" => BuildLocY(w, d),
            "v_union" => BuildNoiOng(w, d, 3),
            "v_coupling" => BuildNoiOng(w, d, 2),
            "v_flange" => BuildMatBich(w, d),
            "v_reducer" => BuildConGiam(w, d),
            "v_tap" => BuildVoiTuoi(w, d),
            "elbow45" => BuildCo45(w, d),
            "strap" => BuildBayS(w, d),
            "drain_grate" => BuildOThoatSan(w, d),
            "drain_roof" => BuildPheuMua(w, d),
            "sewer_sym" => BuildCongThoat(w, d),
            "well_sym" => BuildGieng(w, d),
            "pit_tech" => BuildHoKyThuat(w, d),
            "tank_under" => BuildBeNgam(w, d, null),
            "tank_inox" => BuildBonInox(w, d),
            "tank_tower" => BuildThapNuoc(w, d),
            "tank_septic" => BuildBeTuHoai(w, d),
            "tank_grease" => BuildBeTachMo(w, d),
            "heater_sym" => BuildBinhNongLanh(w, d),
            "boiler_sym" => BuildNoiHoi(w, d),
            "tank_exp" => BuildBeDieuAp(w, d),
            "softener_sym" => BuildLamMemNuoc(w, d),
            "arrestor_sym" => BuildBinhChongVa(w, d),
            "filter_unit" => BuildMayLocNuoc(w, d),
            "filter_ro" => BuildVuongCoChu(w, d, "RO"),
            "pond_reflect" => BuildHoPhanChieu(w, d),
            _ => null,
        };
    }

    // ========== tiện toạ độ ==========
    static Vec2 V(double x, double y) => new(x, y);
    /// <summary>
    /// The point array is copied into a new list, and the polyline is left open, unlike the
    /// ClosedPoly used by HopChuNhat.
    /// </summary>
    static CadPolyline Mo(params Vec2[] p) => new() { Vertices = p.ToList(), IsClosed = false };
    static CadCircle Tron(double x, double y, double r) => new() { Center = V(x, y), Radius = r };
    /// <summary>
    /// Angles are in degrees, measured counterclockwise from +X. The arc is stored as start, mid
    /// and end points, and the mid point sits at the average angle. For example, a0 = 0 and a1 =
    /// 180 put the mid point at 90°, so the arc bulges upward.
    /// </summary>
    static CadArc Cung(double cx, double cy, double r, double a0, double a1)
    {
        Vec2 P(double deg) =>
            V(cx + r * Math.Cos(deg * Math.PI / 180), cy + r * Math.Sin(deg * Math.PI / 180));
        return new CadArc { Start = P(a0), Mid = P((a0 + a1) / 2), End = P(a1) };
    }
    /// <summary>
    /// Returns a one-element list so callers can AddRange it. The corners go (x0,y0), (x1,y0),
    /// (x1,y1), (x0,y1) in order.
    /// </summary>
    static List<Entity> HopChuNhat(double x0, double y0, double x1, double y1) =>
        [ClosedPoly(V(x0, y0), V(x1, y0), V(x1, y1), V(x0, y1))];
    // mũi tên: từ a đến b, mũi ở b
    static List<Entity> MuiTen(Vec2 a, Vec2 b, double dau)
    {
        var dx = b.X - a.X; var dy = b.Y - a.Y;
        var l = Math.Sqrt(dx * dx + dy * dy);
        // A zero-length shaft has no direction, so nothing is drawn instead of dividing by zero.
        if (l < 1e-9) return [];
        var ux = dx / l; var uy = dy / l;
        // Rotates the unit direction by deg and scales it by dau from the tip b, so ±150° give two
        // barbs pointing back along the shaft. With a = (0,0), b = (10,0) and dau = 2, the barbs
        // end near (8.27, 1) and (8.27, -1).
        Vec2 Xoay(double deg)
        {
            var t = deg * Math.PI / 180;
            return V(b.X + dau * (ux * Math.Cos(t) - uy * Math.Sin(t)),
                (b.Y) + dau * (ux * Math.Sin(t) + uy * Math.Cos(t)));
        }
        return [Line(a, b), Mo(Xoay(150), b, Xoay(-150))];
    }
    /// <summary>
    /// Hands the label text, its centre and its fitting box (rong by cao) to
    /// NetChuKyHieu.VeVuaKhung.
    /// </summary>
    static List<Entity> Chu(string chu, double cx, double cy, double rong, double cao)
        => NetChuKyHieu.VeVuaKhung(chu, V(cx, cy), rong, cao);
    static List<Entity> DenX(double cx, double cy, double r)
    {
        // k is r·cos 45°, so both diagonals end exactly on the circle. For r = 10, k ≈ 7.071.
        var k = r * 0.7071;
        return [Tron(cx, cy, r), Line(V(cx - k, cy - k), V(cx + k, cy + k)),
            Line(V(cx - k, cy + k), V(cx + k, cy - k))];
    }

    // ========== ổ điện ==========
    /// <summary>Ổ cắm điện: nửa cung tròn trên đường nền, chân nối xuống mép dưới.</summary>
    static List<Entity> BuildOCam(double w, double d, string? chu, double chan = 0.25)
    {
        // chan is the fraction of d, measured up from the bottom edge, where the base line of the
        // arc sits. With w = d = 10 and chan = 0.25: s = 5, yC = -2.5, and rArc = min(4.5, 7.5) =
        // 4.5, so the arc top reaches 2.0.
        var r = w / 2; var s = d / 2;
        var yC = -s + chan * d;                       // đường tiếp giáp cung
        // The radius is capped both by 90% of the half width and by the room above the base line,
        // so the arc never crosses the top edge.
        var rArc = Math.Min(0.9 * r, s - yC);
        var e = new List<Entity > {
            Line(V(-rArc, yC), V(rArc, yC)),
            Cung(0, yC, rArc, 0, 180),
            Line(V(0, -s), V(0, yC))
        };
        // A null or empty label draws the plain socket. Otherwise the text sits 0.42·rArc above
        // the base line, inside a box of 1.2·rArc by 0.5·rArc.
        if (!string.IsNullOrEmpty(chu))
            e.AddRange(Chu(chu, 0, yC + rArc * 0.42, rArc * 1.2, rArc * 0.5));
        return e;
    }
    static List<Entity> BuildOCamAmSan(double w, double d)
    {
        // The socket is drawn at 70% of the frame inside the BuildRect outline, so both share the
        // origin.
        var e = BuildRect(w, d);
        e.AddRange(BuildOCam(w * 0.7, d * 0.7, null));
        return e;
    }
    static List<Entity> BuildOCam3Pha(double w, double d)
    {
        // The 0.45 here must match the 0.45 used for yC two lines below; otherwise the slashes
        // drift off the stem.
        var e = BuildOCam(w, d, null, 0.45);
        var s = d / 2;
        var yC = -s + 0.45 * d;
        var a = Math.Min(w, d) * 0.12;
        for (var i = 0; i < 3; i++)
        {
            // The slashes sit at 25%, 50% and 75% of the stem, which runs from -s up to yC. For d
            // = 10: yC = -0.5, so the slashes are at -3.875, -2.75 and -1.625. Each slash spans 2a
            // across and a up.
            var yo = -s + (yC + s) * (0.25 + 0.25 * i);
            e.Add(Line(V(-a, yo - a * 0.5), V(a, yo + a * 0.5)));   // vạch nghiêng
        }
        return e;
    }
    static List<Entity> BuildOCamTiepDat(double w, double d)
    {
        // The radius is recomputed exactly as BuildOCam does for chan = 0.25, so the bar lands on
        // the arc top. For w = d = 10, the bar runs from (-2.7, 2) to (2.7, 2).
        var e = BuildOCam(w, d, null, 0.25);
        var r = w / 2; var s = d / 2;
        var yC = -s + 0.25 * d;
        var rArc = Math.Min(0.9 * r, s - yC);
        e.Add(Line(V(-rArc * 0.6, yC + rArc), V(rArc * 0.6, yC + rArc)));
        return e;
    }
    /// <summary>Giắc mạng/TV/thoại: hộp + chân nối dưới + chữ nhãn.</summary>
    static List<Entity> BuildODienNhe(double w, double d, string chu)
    {
        var r = w / 2; var s = d / 2;
        // The stem runs from the bottom edge to 20% of the depth, and the box fills the frame
        // above it, spanning 90% of the half width on each side. The label is centred in that box.
        var yC = -s + 0.2 * d;
        var e = new List<Entity> { Line(V(0, -s), V(0, yC)) };
        e.AddRange(HopChuNhat(-r * 0.9, yC, r * 0.9, s));
        e.AddRange(Chu(chu, 0, (yC + s) / 2, w * 0.75, (s - yC) * 0.6));
        return e;
    }
    static List<Entity> BuildHopChiaTv(double w, double d)
    {
        var r = w / 2; var s = d / 2;
        // The box spans from -0.75r to 0.45r. One lead enters from the left edge at y = 0, and
        // three leads leave to the right edge at y = -0.6s, 0 and 0.6s. The label is centred over
        // the box, which is 1.2r wide, and uses 80% of that width.
        var b = r * 0.45;
        var e = HopChuNhat(-r * 0.75, -s, b, s);
        e.Add(Line(V(-r, 0), V(-r * 0.75, 0)));
        for (var i = -1; i <= 1; i++)
            e.Add(Line(V(b, i * s * 0.6), V(r, i * s * 0.6)));
        e.AddRange(Chu("TV", (-r * 0.75 + b) / 2, 0, (b + r * 0.75) * 0.8, d * 0.5));
        return e;
    }

    // ========== công tắc ==========
    /// <summary>Công tắc: vòng tiếp điểm, đường gạt chéo 45°, soVach vạch cờ vuông góc đường gạt.</summary>
    static List<Entity> BuildCongTac(double w, double d, int soVach)
    {
        var a = Math.Min(w, d);
        // The contact circle sits in the lower-left quarter so the 45° lever fits in the frame.
        // With w = d = 10: r = 1.2, len = 6.2, and the lever tip is 7.4 from (-2.5,-2.5), at about
        // (2.73, 2.73).
        var center = V(-w * 0.25, -d * 0.25);
        var r = a * 0.12;
        var cosA = Math.Cos(45 * Math.PI / 180);
        var sinA = Math.Sin(45 * Math.PI / 180);
        var len = a * 0.62;
        var p1 = V(center.X + (r) * cosA, center.Y + (r) * sinA);
        var p2 = V(center.X + (r + len) * cosA, center.Y + (r + len) * sinA);
        var e = new List<Entity> { Tron(center.X, center.Y, r), Line(p1, p2) };
        var cao = a * 0.2;
        for (var i = 0; i < soVach; i++)
        {
            // Flags step 0.14a back from the tip. For a = 10 and three flags, the distances are
            // 7.4, 6.0 and 4.6. Each flag runs along (sin, -cos), which is perpendicular to the
            // lever. soVach = 0 draws only the circle and the lever.
            var t = r + len - i * a * 0.14;
            var pv = V(center.X + t * cosA, center.Y + t * sinA);
            e.Add(Line(pv, V(pv.X + cao * sinA, pv.Y - cao * cosA)));
        }
        return e;
    }
    static List<Entity> BuildCongTac2Chieu(double w, double d)
    {
        var a = Math.Min(w, d);
        var r = a * 0.12;
        var cosA = Math.Cos(45 * Math.PI / 180);
        var sinA = Math.Sin(45 * Math.PI / 180);
        var len = a * 0.4;
        // The two levers point in opposite directions along the 45° line from a centred circle.
        // Their flags also turn opposite ways, so the symbol is symmetric under a half turn.
        var c1 = V(-(r + len) * cosA, -(r + len) * sinA);
        var c2 = V((r + len) * cosA, (r + len) * sinA);
        var cao = a * 0.18;
        return
        [
            Tron(0, 0, r),
            Line(V((r) * cosA, (r) * sinA), c2),
            Line(V(-(r) * cosA, -(r) * sinA), c1),
            // vạch cờ cụt — 2 cờ đối xứng hai đầu
            Line(c2, V(c2.X + cao * sinA, c2.Y - cao * cosA)),
            Line(c1, V(c1.X - cao * sinA, c1.Y + cao * cosA))
        ];
    }
    static List<Entity> BuildCongTacDimmer(double w, double d)
    {
        var e = BuildCongTac(w, d, 1);
        var a = Math.Min(w, d);
        // The arrow is laid over a one-flag switch, rising from the lower middle of the frame to
        // the right of centre, with head barbs 0.12·min(w,d) long.
        e.AddRange(MuiTen(V(w * 0.05, -d * 0.45), V(w * 0.45, d * 0.05), a * 0.12));
        return e;
    }
    static List<Entity> BuildNutNhan(double w, double d)
    {
        var r = Math.Min(w, d) * 0.32;
        var s = d / 2;
        // For w = d = 10: r = 3.2 and yC = 1.8, so the stem rises from -5 and stops at the circle
        // bottom, -1.4.
        var yC = s - r;   // tiếp xúc mép trên
        return [Tron(0, yC, r), Tron(0, yC, r * 0.45), Line(V(0, -s), V(0, yC - r))];
    }
    static List<Entity> BuildDauDocThe(double w, double d)
    {
        var r = w / 2; var s = d / 2;
        // The box stops at 0.55s. The slot line sits just below its top, and the open polyline
        // rises from that line to the top edge. The label sits in the lower part of the box.
        var e = HopChuNhat(-r * 0.8, -s, r * 0.8, s * 0.55);
        // khe thẻ
        e.Add(Line(V(-r * 0.45, s * 0.4), V(r * 0.45, s * 0.4)));
        e.Add(Mo(V(-r * 0.3, s * 0.4), V(-r * 0.3, s), V(r * 0.3, s), V(r * 0.3, s * 0.4)));
        e.AddRange(Chu("CR", 0, -s * 0.25, w * 0.6, d * 0.4));
        return e;
    }
    static List<Entity> BuildKhoaTu(double w, double d)
    {
        var r = w / 2; var s = d / 2;
        var e = HopChuNhat(-r * 0.9, -s * 0.35, r * 0.9, s);
        // The two boxes are separated by a gap from -0.6s to -0.35s. The label is centred in the
        // upper box.
        e.AddRange(HopChuNhat(-r * 0.9, -s, r * 0.9, -s * 0.6));
        e.AddRange(Chu("EM", 0, s * 0.32, w * 0.7, d * 0.45));
        return e;
    }
    static List<Entity> BuildNutExit(double w, double d)
    {
        var a = Math.Min(w, d);
        var e = BuildRect(w, d);
        e.Add(Tron(0, 0, a * 0.38));
        e.AddRange(Chu("EX", 0, 0, a * 0.55, a * 0.3));
        return e;
    }
    static List<Entity> BuildBanPhim(double w, double d)
    {
        var e = BuildRect(w, d);
        // Keys are 0.18 of the frame on a 0.26 pitch, which leaves a 0.08 gap between keys. The
        // outer key edges reach 0.35 of the frame from the centre, inside the 0.5 half size.
        var kw = w * 0.18; var kd = d * 0.18;
        for (var i = -1; i <= 1; i++)
            for (var j = -1; j <= 1; j++)
            {
                var cx = i * w * 0.26; var cy = j * d * 0.26;
                e.AddRange(HopChuNhat(cx - kw / 2, cy - kd / 2, cx + kw / 2, cy + kd / 2));
            }
        return e;
    }
    static List<Entity> BuildNutBaoChay(double w, double d)
    {
        var a = Math.Min(w, d);
        var e = BuildRect(w, d);
        e.Add(Tron(0, 0, a * 0.27));   // vòng ngoài
        e.Add(Tron(0, 0, a * 0.12));   // đĩa nhấn trung tâm
        return e;
    }
    static List<Entity> BuildCongTacDongChay(double w, double d)
    {
        var r = w / 2; var s = d / 2;
        // The two full-width lines sit at y1 ± 0.15s. The stem starts inside them, at y1 - 0.1s,
        // and ends at the box bottom, -0.05s. For s = 5: the lines are at -3.5 and -2.0, and the
        // stem runs from -3.25 to -0.25.
        var y1 = -s * 0.55;
        var e = new List<Entity>
        {
            Line(V(-r, y1 - s * 0.15), V(r, y1 - s * 0.15)),
            Line(V(-r, y1 + s * 0.15), V(r, y1 + s * 0.15)),
            Line(V(0, y1 - s * 0.1), V(0, -s * 0.05))
        };
        e.AddRange(HopChuNhat(-r * 0.7, -s * 0.05, r * 0.7, s));
        // The label centre at 0.47s is close to the middle of the box, (-0.05s + s)/2 = 0.475s.
        e.AddRange(Chu("FS", 0, s * 0.47, w * 0.55, d * 0.35));
        return e;
    }
    static List<Entity> BuildVuongCoChu(double w, double d, string chu)
    {
        var e = BuildRect(w, d);
        // The label is centred in the BuildRect frame, fitted to 80% of the width and half the
        // depth. Several switch keys use this builder and differ only in text.
        e.AddRange(Chu(chu, 0, 0, w * 0.8, d * 0.5));
        return e;
    }
}
