using GalbeLix.Core.Entities;
using System;
using System.Collections.Generic;
using System.Linq;

namespace GalbeLix.Aec.Catalog;

/// <summary>
/// Các hàm dựng ký hiệu điện – điện nhẹ – PCCC cho thư viện ký hiệu.
/// </summary>
public static partial class SymbolBlockFactory
{
    /// <summary>Cầu dao tự động/cầu chì theo BlockKind "DONG_<loại>_<số cực>".</summary>
    private static List<Entity> BuildDongCat(string kind, double w, double d)
    {
        var parts = kind.Split('_');
        // A kind with no second segment falls back to "mcb". An unrecognised type still draws the
        // default X contact but gets no label, because the label switch returns null for it.
        string loai = parts.Length > 1 ? parts[1] : "mcb";
        // The pole count is clamped to 1..4; a missing or non-numeric third segment gives 0 and
        // draws no pole ticks. For example, "DONG_mcb_7" draws 4 ticks and "DONG_mcb_x" draws
        // none.
        int cuc = parts.Length > 2 && int.TryParse(parts[2], out var c) ? Math.Clamp(c, 1, 4) : 0;
        // step is the smaller of width and depth, so the contact mark keeps its proportions when
        // the symbol is stretched in one direction.
        double r = w / 2, hh = d / 2, step = Math.Min(w, d);

        // "relay" and "spd" return before the shared contact geometry is built, so the pole count
        // and the label table below never apply to them.
        if (loai == "relay") return BuildCuonDay(w, d, "RL");
        if (loai == "spd") return BuildChongSetLanTruyen(w, d);

        double y0 = -hh * 0.35;
        double x0 = -r * 0.05, x1 = r * 0.5;
        var e = new List<Entity>
        {
            Line(V(-r, y0), V(x0, y0)),
            Line(V(x0, y0), V(x1 - w * 0.02, y0 + d * 0.30)),
            Line(V(x1, y0), V(r, y0)),
        };
        double s = step * 0.13;
        switch (loai)
        {
            case "isol": // cách ly — được bỏ chân cách
                e.Add(Line(V(x1, y0 - s), V(x1, y0 + s)));
                break;
            case "contactor": // tiếp điểm AC (nửa vòng + thanh kẹp)
                e.Add(Cung(x1 + s, y0, s, 90, 270));
                break;
            default:
                e.Add(Line(V(x1 - s, y0 - s), V(x1 + s, y0 + s)));
                e.Add(Line(V(x1 - s, y0 + s), V(x1 + s, y0 - s)));
                break;
        }
        // Only "rccb" gets the sensing ring and linkage, and they are drawn on top of the default
        // X contact that it also receives.
        if (loai == "rccb")
        {
            e.Add(Tron(r * 0.78, y0, s * 1.1));
            e.Add(Line(V(r * 0.78, y0 + s * 1.1), V(r * 0.78, y0 + d * 0.22)));
            e.Add(Line(V(r * 0.78, y0 + d * 0.22), V(x1 * 0.6, y0 + d * 0.22)));
        }
        for (int i = 0; i < cuc; i++)
        {
            // A single pole is centred at -0.55r, because the spacing formula divides by (cuc -
            // 1), which would be zero. With 2 to 4 poles the ticks spread evenly from -0.85r to
            // -0.20r. With cuc = 3 the step is 0.325r, giving ticks at -0.85r, -0.525r and -0.20r.
            double cx = cuc == 1 ? -r * 0.55 : -r * 0.85 + i * (r * 0.65 / (cuc - 1));
            e.Add(Line(V(cx - s * 0.5, y0 - s), V(cx + s * 0.5, y0 + s)));
        }
        string? chu = loai switch { "mcb" => "MCB", "mccb" => "MCCB", "acb" => "ACB", "rccb" => "RCCB", "contactor" => "K", _ => null };
        // The label sits in the upper band of the symbol, above the contact line at y0 = -0.35hh.
        if (chu != null) e.AddRange(Chu(chu, 0, hh * 0.68, w * 0.9, hh * 0.6));
        return e;
    }

    /// <summary>Relay/isolator dạng hộp chữ nhật có con trỏ ngang + ô chữ.</summary>
    private static List<Entity> BuildCuonDay(double w, double d, string chu)
    {
        double r = w / 2, hh = d / 2;
        double top = -hh * 0.8, bottom = hh * 0.2;
        var e = HopChuNhat(-r * 0.35, top, r * 0.35, bottom);
        e.Add(Line(V(-r, (top + bottom) / 2), V(-r * 0.35, (top + bottom) / 2)));
        e.Add(Line(V(r * 0.35, (top + bottom) / 2), V(r, (top + bottom) / 2)));
        e.Add(Line(V(-r * 0.35, top), V(r * 0.35, bottom)));
        e.AddRange(Chu(chu, 0, hh * 0.62, w * 0.5, hh * 0.6));
        return e;
    }

    /// <summary>SPD: đường chính + 2 nhánh lệch pha bên dưới.</summary>
    private static List<Entity> BuildChongSetLanTruyen(double w, double d)
    {
        double r = w / 2, hh = d / 2;
        var e = HopChuNhat(-r * 0.3, -hh * 0.1, r * 0.3, hh * 0.75);
        e.Add(Line(V(0, hh), V(0, hh * 0.75)));
        e.Add(Mo(new[] { V(-r * 0.3, -hh * 0.05), V(-r * 0.1, -hh * 0.05), V(r * 0.1, hh * 0.70), V(r * 0.3, hh * 0.70) }));
        e.Add(Line(V(0, -hh * 0.1), V(0, -hh * 0.45)));
        e.Add(Line(V(-r * 0.4, -hh * 0.45), V(r * 0.4, -hh * 0.45)));
        e.Add(Line(V(-r * 0.26, -hh * 0.72), V(r * 0.26, -hh * 0.72)));
        e.Add(Line(V(-r * 0.12, -hh), V(r * 0.12, -hh)));
        return e;
    }

    /// <summary>Thiết bị ống/cơ khí có chữ: vòng tròn + ống + ô chữ.</summary>
    private static List<Entity> BuildTronCoChu(double w, double d, string chu)
    {
        double r = Math.Max(w, d) / 2;
        var e = new List<Entity> { Tron(0, 0, r) };
        // A label longer than 2 characters gets a reduced text height of 0.6r instead of r, so it
        // stays inside the circle.
        e.AddRange(Chu(chu, 0, 0, r * 1.3, r * (chu.Length > 2 ? 0.6 : 1.0)));
        return e;
    }

    /// <summary>Cảm biến quang: ống tròn + 2 mũi thu quang chéo lên trên.</summary>
    private static List<Entity> BuildCamBienQuang(double w, double d)
    {
        double s = Math.Min(w, d), rOuter = s * 0.33;
        var c = V(w * 0.15, -d * 0.15);
        var e = new List<Entity> { Tron(c.X, c.Y, rOuter) };
        double ts = s * 0.10;
        e.AddRange(MuiTen(V(-w * 0.5, d * 0.25), V(c.X - rOuter * 0.8, c.Y + rOuter * 0.45), ts));
        e.AddRange(MuiTen(V(-w * 0.3, d * 0.50), V(c.X - rOuter * 0.45, c.Y + rOuter * 0.8), ts));
        return e;
    }

    /// <summary>Đầu báo tia: hai hộp ở hai đầu + đường nét đứt nối giữa.</summary>
    private static List<Entity> BuildDauBaoTia(double w, double d)
    {
        double r = w / 2, hh = d / 2;
        // The end box width is capped at a quarter of the width, so a deep, narrow beam symbol
        // keeps a visible gap between its boxes.
        double pad = Math.Min(d, w * 0.25);
        var e = HopChuNhat(-r, -hh, -r + pad, hh);
        e.AddRange(HopChuNhat(r - pad, -hh, r, hh));
        // The span between the two end boxes is cut into 9 segments. Even segments 0, 2, 4, 6 and
        // 8 are drawn, so the dashes start and end flush against both boxes.
        double x0 = -r + pad, xSeg = (r - pad - x0) / 9;
        for (int i = 0; i < 5; i++) e.Add(Line(V(x0 + 2 * i * xSeg, 0), V(x0 + (2 * i + 1) * xSeg, 0)));
        return e;
    }

    /// <summary>Chuông: vòng cung + vành ngoài/vòng tròn, trong có 1 chấm.</summary>
    private static List<Entity> BuildChuong(double w, double d, bool vongNgoai)
    {
        double s = Math.Min(w, d);
        var e = vongNgoai ? new List<Entity> { Tron(0, 0, Math.Max(w, d) / 2) } : BuildRect(w, d);
        double rB = s * 0.28, yCenter = -s * 0.12;
        e.Add(Cung(0, yCenter, rB, 0, 180));
        e.Add(Line(V(-rB * 1.25, yCenter), V(rB * 1.25, yCenter)));
        e.Add(Tron(0, yCenter - s * 0.08, s * 0.05));
        return e;
    }

    /// <summary>Đèn báo chớp: vòng tròn + tia chớp gấp khúc bên trong.</summary>
    private static List<Entity> BuildDenChop(double w, double d)
    {
        double r = Math.Max(w, d) / 2;
        return new List<Entity>
        {
            Tron(0, 0, r),
            Mo(new[] { V(r * 0.2, r * 0.7), V(-r * 0.3, 0), V(r * 0.25, r * 0.05), V(-r * 0.2, -r * 0.7) }),
        };
    }

    /// <summary>Loa: hộp+hình nón (kiểu 0), có thêm vòng tròn (kiểu 1) hoặc vạch tường gạch chéo (kiểu 2).</summary>
    private static List<Entity> BuildLoa(double w, double d, int kieu)
    {
        double s = Math.Min(w, d);
        // Style 0 draws the speaker at 0.5 of the short side. Styles 1 and 2 shrink it to 0.36 so
        // that it fits inside the outer circle or leaves room for the wall mark.
        double k = kieu == 0 ? 0.5 : 0.36;
        var e = new List<Entity>();
        // Style 2 shifts the speaker left by 0.12s so that the wall line and its hatch fit to the
        // left of the box.
        double nx0 = kieu == 2 ? -s * 0.12 : 0;
        e.AddRange(HopChuNhat(nx0 - s * k * 0.6, -s * k * 0.3, nx0 - s * k * 0.15, s * k * 0.3));
        e.Add(ClosedPoly(new[] { V(nx0 - s * k * 0.15, -s * k * 0.3), V(nx0 + s * k * 0.6, -s * k * 0.9), V(nx0 + s * k * 0.6, s * k * 0.9), V(nx0 - s * k * 0.15, s * k * 0.30) }));
        if (kieu == 1) e.Add(Tron(0, 0, Math.Max(w, d) / 2));
        if (kieu == 2)
        {
            double ab = nx0 - s * k * 0.6 - s * 0.06;
            e.Add(Line(V(ab, -d / 2), V(ab, d / 2)));
            // The four hatch ticks sit at the centres of four equal bands across the full depth.
            // For d = 4 they fall at -1.5, -0.5, 0.5 and 1.5.
            for (int i = 0; i < 4; i++) { var zy = -d / 2 + d * (i + 0.5) / 4; e.Add(Line(V(ab, zy), V(ab - s * 0.08, zy - s * 0.08))); }
        }
        return e;
    }

    /// <summary>Intercom / bộ đàm nội bộ: hộp + dăm thanh cách + ống cầm bên phải.</summary>
    private static List<Entity> BuildIntercom(double w, double d)
    {
        double rx = w / 2, hh = d / 2;
        var e = BuildRect(w, d);
        for (int i = 0; i < 3; i++) { double yy = hh * 0.55 - i * hh * 0.3; e.Add(Line(V(-rx * 0.6, yy), V(rx * 0.2, yy))); }
        e.Add(Tron(rx * 0.55, hh * 0.25, Math.Min(w, d) * 0.12));
        e.AddRange(HopChuNhat(-rx * 0.4, -hh * 0.8, rx * 0.4, -hh * 0.35));
        return e;
    }

    /// <summary>Camera hộp: thân + ống kính + chân đế; PTZ có thêm cung xoay có mũi tên.</summary>
    private static List<Entity> BuildCameraHop(double w, double d, bool ptz)
    {
        double r = w / 2, hh = d / 2;
        // PTZ raises the body bottom to 0.10hh so that there is room for the rotation arc
        // underneath. The fixed camera puts it at -0.2hh. The lens trapezoid is always centred on
        // the body's own mid-height yc.
        double ya = ptz ? hh * 0.10 : -hh * 0.2, yd = hh;
        double yc = (ya + yd) / 2, H = yd - ya;
        var e = HopChuNhat(-r, ya, r * 0.25, yd);
        e.Add(ClosedPoly(new[] { V(r * 0.25, yc - H * 0.2), V(r, yc - H * 0.45), V(r, yc + H * 0.45), V(r * 0.25, yc + H * 0.2) }));
        e.Add(Line(V(-r * 0.4, ya), V(-r * 0.4, ya - hh * 0.25)));
        e.Add(Line(V(-r * 0.7, ya - hh * 0.25), V(-r * 0.1, ya - hh * 0.25)));
        if (ptz)
        {
            // The arc radius uses the smaller half-size, so on a flat box it still fits below the
            // mount. For example, w = 4 and d = 2 give rt = 0.45.
            double rt = Math.Min(r, hh) * 0.45;
            var tram = V(r * 0.2, -hh + rt * 1.1);
            var cArc = Cung(tram.X, tram.Y, rt, 200, 340);
            e.Add(cArc);
            // Skip(1) drops the first entity from MuiTen and keeps the rest to mark the arc's
            // rotation. The arc's Mid and End points set the direction at the arc end.
            e.AddRange(MuiTen(cArc.Mid, cArc.End, rt * 0.4).Skip(1)); // tạo cánh lắc (chỉ đầu mũi tên)
        }
        return e;
    }

    /// <summary>Tiếp đất bảo vệ: vòng tròn + ký hiệu nối đất IEC.</summary>
    private static List<Entity> BuildTiepDatBaoVe(double w, double d)
    {
        double r = Math.Max(w, d) / 2;
        var e = new List<Entity> { Tron(0, 0, r) };
        // The earth mark is sized at 1.2r, which is the circle's own diameter scaled by 0.6, so it
        // sits inside the ring.
        e.AddRange(BuildIecEarth(r * 1.2, r * 1.2));
        return e;
    }

    /// <summary>Cọc tiếp đất kín: vòng tròn + thanh đứng + sóc ngang (kiểu IEC).</summary>
    private static List<Entity> BuildCocTiepDat(double w, double d)
    {
        double r = Math.Min(w, d) / 2;
        return new List<Entity>
        {
            Tron(0, r * 0.8, r * 0.2),
            Line(V(0, r * 0.6), V(0, -r * 0.2)),
            Line(V(-r * 0.8, -r * 0.2), V(r * 0.8, -r * 0.2)),
            Line(V(-r * 0.55, -r * 0.5), V(r * 0.55, -r * 0.5)),
            Line(V(-r * 0.3, -r * 0.8), V(r * 0.3, -r * 0.8)),
        };
    }

    /// <summary>Hộp tiếp đất = hộp chữ nhật + ký hiệu nối đất lồng bên trong.</summary>
    private static List<Entity> BuildHopTiepDat(double w, double d)
    {
        var e = BuildRect(w, d);
        e.AddRange(BuildIecEarth(Math.Min(w, d) * 0.75, Math.Min(w, d) * 0.75));
        return e;
    }

    /// <summary>Kim thu sét: trục đứng có mũi + đế + tia sét gấp khúc.</summary>
    private static List<Entity> BuildKimThuSet(double w, double d)
    {
        double r = w / 2, hh = d / 2;
        return new List<Entity>
        {
            Line(V(0, -hh * 0.7), V(0, hh)),
            Mo(new[] { V(-r * 0.3, hh * 0.55), V(0, hh), V(r * 0.3, hh * 0.55) }),
            Line(V(-r * 0.6, -hh * 0.7), V(r * 0.6, -hh * 0.7)),
            Line(V(-r * 0.6, -hh * 0.7), V(-r * 0.35, -hh)),
            Line(V(r * 0.6, -hh * 0.7), V(r * 0.35, -hh)),
            Mo(new[] { V(-r * 0.35, hh * 0.15), V(-r * 0.15, -hh * 0.05), V(-r * 0.3, -hh * 0.10), V(-r * 0.10, -hh * 0.35) }),
        };
    }

    /// <summary>Downlight LED: 3 vòng tròn đồng tâm.</summary>
    private static List<Entity> BuildDownlight(double w, double d)
    {
        double r = Math.Max(w, d) / 2;
        return new List<Entity> { Tron(0, 0, r), Tron(0, 0, r * 0.6), Tron(0, 0, r * 0.12) };
    }

    /// <summary>Đèn chùm: tâm + 6 tia + 6 chấm LED vây quanh.</summary>
    private static List<Entity> BuildDenChum(double w, double d)
    {
        double r = Math.Max(w, d) / 2;
        var e = new List<Entity> { Tron(0, 0, r * 0.18) };
        for (int i = 0; i < 6; i++)
        {
            // There are six spokes at 60-degree steps. Each runs from the hub edge at 0.18r to
            // 0.6r, and its LED dot is centred further out at 0.78r.
            double a = i * Math.PI / 3;
            var p = V(r * 0.78 * Math.Cos(a), r * 0.78 * Math.Sin(a));
            e.Add(Line(V(r * 0.18 * Math.Cos(a), r * 0.18 * Math.Sin(a)), V(r * 0.6 * Math.Cos(a), r * 0.6 * Math.Sin(a))));
            e.Add(Tron(p.X, p.Y, r * 0.18));
        }
        return e;
    }

    /// <summary>Đèn pha: hộp chiếu + đèn dạng hình nón (kiểu IEC spot).</summary>
    private static List<Entity> BuildDenPha(double w, double d)
    {
        double r = w / 2, hh = d / 2;
        var e = HopChuNhat(-r, -hh * 0.35, -r * 0.55, hh * 0.35);
        e.Add(ClosedPoly(new[] { V(-r * 0.55, -hh * 0.35), V(-r * 0.1, -hh * 0.8), V(-r * 0.1, hh * 0.8), V(-r * 0.55, hh * 0.35) }));
        for (int i = -1; i <= 1; i++) e.Add(Line(V(r * 0.05, i * hh * 0.5), V(r, i * hh)));
        return e;
    }

    /// <summary>Đèn báo: ký hiệu đèn X + dây ngang hai bên.</summary>
    private static List<Entity> BuildDenBao(double w, double d)
    {
        double rh = Math.Min(w, d) * 0.3;
        var e = DenX(0, 0, rh);
        e.Add(Line(V(-w / 2, 0), V(-rh, 0)));
        e.Add(Line(V(rh, 0), V(w / 2, 0)));
        return e;
    }

    /// <summary>Đèn tuýp: hộp thẳng + hai vạch đầu + đường giữa.</summary>
    private static List<Entity> BuildDenTuyp(double w, double d)
    {
        double hw = w / 2, hh = d / 2;
        var e = BuildRect(w, d);
        // The end-cap inset is at most a tenth of the half-width, so short tubes keep their centre
        // line. The d * 1.5 cap only binds when the depth is very small.
        double cap = Math.Min(hw * 0.1, d * 1.5);
        e.Add(Line(V(-hw + cap, 0), V(hw - cap, 0)));
        e.Add(Line(V(-hw + cap, -hh), V(-hw + cap, hh)));
        e.Add(Line(V(hw - cap, -hh), V(hw - cap, hh)));
        return e;
    }

    /// <summary>Đèn tường: ký hiệu đèn phía trên + vạch tường dưới + chân nối.</summary>
    private static List<Entity> BuildDenTuong(double w, double d)
    {
        double hh = d / 2;
        // The lamp radius is limited by both half-width and 0.36d. Its centre is set rh below the
        // top edge, so the lamp always touches the top of the box.
        double rh = Math.Min(w / 2, d * 0.36);
        double yTop = hh - rh;
        var e = DenX(0, yTop, rh);
        e.Add(Line(V(-w / 2, -hh), V(w / 2, -hh)));
        // The stem runs from the wall line up to the bottom of the lamp, at yTop - rh.
        e.Add(Line(V(0, -hh), V(0, yTop - rh)));
        return e;
    }

    /// <summary>Đèn khẩn cấp: cụm đèn chiếu + khối pin dưới.</summary>
    private static List<Entity> BuildDenKhanCap(double w, double d)
    {
        double s = Math.Min(w, d), rh = s * 0.30;
        double yBox = -d / 2 + s * 0.28;
        var e = DenX(0, d / 2 - rh, rh);
        e.AddRange(HopChuNhat(-s * 0.35, -d / 2, s * 0.35, yBox));
        // The connector starts at the lamp's lower edge, two radii below the top, and ends at the
        // battery box top, yBox.
        e.Add(Line(V(0, d / 2 - 2 * rh), V(0, yBox)));
        return e;
    }

    /// <summary>Đèn thoát hiểm IEC: biểu tượng đèn + chữ "E" (EXIT) ở góc dưới phải.</summary>
    private static List<Entity> BuildDenThoatHiemIec(double w, double d)
    {
        double s = Math.Min(w, d);
        var e = DenX(-s * 0.14, s * 0.14, s * 0.34);
        e.AddRange(Chu("E", s * 0.32, -s * 0.3, s * 0.30, s * 0.36));
        return e;
    }

    /// <summary>Bảng EXIT (exit sign): hộp + chữ "EXIT" phóng to.</summary>
    private static List<Entity> BuildBienExit(double w, double d)
    {
        var e = BuildRect(w, d);
        e.AddRange(Chu("EXIT", 0, 0, w * 0.85, d * 0.6));
        return e;
    }

    /// <summary>Lối thoát hiểm theo mũi tên chạy (luồng di chuyển khẩn cấp).</summary>
    private static List<Entity> BuildLoiThoatHiem(double w, double d)
    {
        double hw = w / 2, hh = d / 2;
        var e = BuildRect(w, d);
        e.AddRange(HopChuNhat(hw * 0.45, -hh * 0.75, hw * 0.85, hh * 0.75));
        e.AddRange(MuiTen(V(-hw * 0.8, 0), V(hw * 0.35, 0), Math.Min(w, d) * 0.25));
        return e;
    }

    /// <summary>Đèn sân vườn: hộp + ký hiệu đèn X bên trong.</summary>
    private static List<Entity> BuildDenSanVuon(double w, double d)
    {
        var e = BuildRect(w, d);
        e.AddRange(DenX(0, 0, Math.Min(w, d) * 0.30));
        return e;
    }

    /// <summary>Máng/cụm đèn LED thanh: hộp + n điểm LED.</summary>
    private static List<Entity> BuildLedDay(double w, double d)
    {
        double rx = w / 2;
        var e = BuildRect(w, d);
        // The LED count aims for one dot per 2.5d of length and is clamped to 3..40. For example,
        // w = 10 and d = 1 give 4 dots. A zero depth makes the ratio infinite, which the clamp
        // turns into 40.
        int n = (int)Math.Clamp(Math.Round(w / (d * 2.5)), 3, 40);
        for (int i = 0; i < n; i++) e.Add(Tron(-rx + w * (i + 0.5) / n, 0, d * 0.25));
        return e;
    }

    /// <summary>Quạt thông gió: hộp + đĩa quạt (cánh).</summary>
    private static List<Entity> BuildQuatHut(double w, double d)
    {
        var e = BuildRect(w, d);
        e.Add(Tron(0, 0, Math.Min(w, d) * 0.42));
        e.AddRange(BuildFan(w * 0.75, d * 0.75));
        return e;
    }

    /// <summary>Điều hòa âm trần: hộp ngoài + hộp trong + 4 đường chéo nối góc.</summary>
    private static List<Entity> BuildDieuHoaAmTran(double w, double d)
    {
        double hw = w / 2, hh = d / 2;
        var e = BuildRect(w, d);
        e.AddRange(HopChuNhat(-hw * 0.45, -hh * 0.45, hw * 0.45, hh * 0.45));
        e.Add(Line(V(-hw * 0.45, -hh * 0.45), V(-hw, -hh)));
        e.Add(Line(V(hw * 0.45, -hh * 0.45), V(hw, -hh)));
        e.Add(Line(V(hw * 0.45, hh * 0.45), V(hw, hh)));
        e.Add(Line(V(-hw * 0.45, hh * 0.45), V(-hw, hh)));
        return e;
    }

    /// <summary>Cục nóng điều hòa: hộp + quạt tròn + 4 thanh lưới tản nhiệt.</summary>
    private static List<Entity> BuildCucNong(double w, double d)
    {
        double hw = w / 2, hh = d / 2;
        var e = BuildRect(w, d);
        // The fan radius is limited by the height and by 0.4 of the half-width. This leaves the
        // right half free for the grille bars at 0.25hw to 0.79hw.
        double rCan = Math.Min(hh * 0.8, hw * 0.4);
        e.Add(Tron(-hw * 0.35, 0, rCan));
        e.Add(Tron(-hw * 0.35, 0, rCan * 0.25));
        // Bar spacing is 0.18hw, so the fourth bar sits at 0.79hw, inside the right edge.
        for (int i = 0; i < 4; i++) { double x = hw * 0.25 + i * hw * 0.18; e.Add(Line(V(x, -hh * 0.75), V(x, hh * 0.75))); }
        return e;
    }

    /// <summary>Tủ có chữ: hộp + ô đầu có vạch chéo + ô chữ.</summary>
    private static List<Entity> BuildTuCoChu(double w, double d, string chu)
    {
        double hw = w / 2, hh = d / 2;
        // The hatched head pane is capped by the depth and by 30% of the width. The label is then
        // centred in the remaining span to the right.
        double pane = Math.Min(d, w * 0.3);
        double x1 = -hw + pane;
        var e = BuildRect(w, d);
        e.Add(Line(V(x1, -hh), V(x1, hh)));
        e.Add(Line(V(-hw, -hh), V(x1, hh)));
        e.AddRange(Chu(chu, (x1 + hw) / 2, 0, (hw - x1) * 0.85, d * 0.55));
        return e;
    }

    /// <summary>Bơm cấp nước có chữ (B bơm nước/B bơm thải): vòng + cánh + ống + ô chữ.</summary>
    private static List<Entity> BuildBomCoChu(double w, double d, string chu, bool chim)
    {
        double r = w / 2, hh = d / 2;
        // The impeller radius is 0.8 of the smaller of the half-depth and a quarter of the width.
        // cx0 keeps the circle 0.15 radius inside the left edge.
        double rCan = Math.Min(hh, r * 0.5) * 0.8;
        double cx0 = -r + rCan * 1.15;
        var e = BuildRect(w, d);
        e.Add(Tron(cx0, 0, rCan));
        // The triangle points sit on the circle at 120, 0 and 240 degrees, because 0.866
        // approximates sin 60°.
        e.Add(Mo(new[] { V(cx0 - rCan * 0.5, rCan * 0.866), V(cx0 + rCan, 0), V(cx0 - rCan * 0.5, -rCan * 0.866) }));
        if (chim) e.Add(Mo(new[] { // bơm chìm — đường sóng mặt nước
            V(-r, hh * 0.85), V(-r * 0.6, hh * 0.93), V(-r * 0.2, hh * 0.85), V(r * 0.2, hh * 0.93), V(r * 0.6, hh * 0.85), V(r, hh * 0.93) }));
        // The label box starts 0.15 radius right of the impeller and is centred in what remains up
        // to the right edge.
        double xLabelL = cx0 + rCan * 1.15;
        e.AddRange(Chu(chu, (xLabelL + r) / 2, 0, (r - xLabelL) * 0.85, d * 0.5));
        return e;
    }

    /// <summary>Hai vòng tròn đồng tâm có chữ bên trong.</summary>
    private static List<Entity> BuildOngDung(double w, double d, string chu)
    {
        double r = Math.Max(w, d) / 2;
        var e = new List<Entity> { Tron(0, 0, r), Tron(0, 0, r * 0.82) };
        // A label of more than one character drops to 0.6r in height. A single character uses
        // 0.9r.
        e.AddRange(Chu(chu, 0, 0, r * 1.1, r * (chu.Length > 1 ? 0.6 : 0.9)));
        return e;
    }
}
