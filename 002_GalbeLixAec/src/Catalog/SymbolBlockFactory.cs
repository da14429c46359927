using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Catalog;

/// <summary>
/// Builder block ký hiệu thiết bị AEC: mặt bằng thường (top-down), thu theo kích thước w/d.
/// </summary>
public static partial class SymbolBlockFactory
{
    // ───────── Điện ─────────

    /// <summary>Động cơ 3 pha: vòng tròn "M" / "3~".</summary>
    private static List<Entity> BuildDongCo3Pha(double w, double d)
    {
        // Using the smaller of w and d keeps the circle inside the box whatever the aspect ratio.
        double r = Math.Min(w, d) / 2;
        var v = new List<Entity> { Tron(0, 0, r) };
        v.AddRange(Chu("M", 0, r * 0.22, r, r * 0.6));
        v.AddRange(Chu("3~", 0, -r * 0.45, r, r * 0.35));
        return v;
    }

    /// <summary>Đồng hồ nước (flowmeter): tròn + dòng chảy + chữ "W".</summary>
    private static List<Entity> BuildDongHoNuoc(double w, double d)
    {
        // The circle uses 34% of the smaller side, so the flow lines on each side always have some
        // visible length.
        double hw = w / 2, r = Math.Min(w, d) * 0.34;
        var v = new List<Entity>
        {
            Tron(0, 0, r),
            Line(V(-hw, 0), V(-r, 0)),
            Line(V(r, 0), V(hw, 0)),
        };
        v.AddRange(Chu("W", 0, 0, r * 1.1, r * 0.9));
        return v;
    }

    /// <summary>Đồng hồ áp: vòng tròn sát mép trên + kim chéo + chân đứng + đế ngang.</summary>
    private static List<Entity> BuildDongHoAp(double w, double d)
    {
        // The gauge centre is placed so the circle touches the top edge, leaving the rest of the
        // depth for the stem and base.
        double hy = d / 2, r = Math.Min(w, d) * 0.34, cy = hy - r;
        return new List<Entity>
        {
            Tron(0, cy, r),
            Line(V(0, cy), V(r * 0.6, cy + r * 0.6)),
            Line(V(0, cy - r), V(0, -hy)),
            Line(V(-r * 0.4, -hy), V(r * 0.4, -hy)),
        };
    }

    /// <summary>Hộp đồng hồ điện (mặt bằng): chữ nhật + biểu tượng đồng hồ thu nhỏ bên trong.</summary>
    private static List<Entity> BuildHoDongHo(double w, double d)
    {
        var v = BuildRect(w, d);
        // The meter icon is drawn at 80%×60% of the box, so it stays inside the frame on both
        // axes.
        v.AddRange(BuildDongHoNuoc(w * 0.8, d * 0.6));
        return v;
    }

    /// <summary>Busway (mặt bằng): chữ nhật + 3 thanh ngang.</summary>
    private static List<Entity> BuildBusway(double w, double d)
    {
        double hw = w / 2, hd = d / 2;
        var v = BuildRect(w, d);
        for (int i = -1; i <= 1; i++)
            v.Add(Line(V(-hw * 0.95, i * hd * 0.5), V(hw * 0.95, i * hd * 0.5)));
        return v;
    }

    /// <summary>Thang cáp (mặt bằng, nhìn từ trên): 2 thanh dọc + các thanh ngang nối.</summary>
    /// <remarks>Số khoảng thang n=clamp(round(W/D),2,30), có n+1 thanh ngang.</remarks>
    private static List<Entity> BuildThangCap(double w, double d)
    {
        double hw = w / 2, hd = d / 2;
        var v = new List<Entity>
        {
            Line(V(-hw, -hd), V(hw, -hd)),
            Line(V(-hw, hd), V(hw, hd)),
        };
        // The ladder gets one gap per rung, roughly as many as the width-to-depth ratio, clamped
        // to 2..30 so a square or very long tray still draws sensibly. Example: w=600, d=100 gives
        // n=6 gaps and 7 rungs 100 apart. A zero depth makes w/d infinite or NaN, so it must be
        // positive.
        int n = (int)Math.Clamp(Math.Round(w / d), 2, 30);
        for (int i = 0; i <= n; i++)
        {
            double x = -hw + w * i / n;
            v.Add(Line(V(x, -hd), V(x, hd)));
        }
        return v;
    }

    /// <summary>Máng cáp: khung + khung con thụt vào ở giữa.</summary>
    private static List<Entity> BuildMangCap(double w, double d)
    {
        double hw = w / 2, hd = d / 2;
        var v = BuildRect(w, d);
        double inset = d * 0.25;
        v.AddRange(HopChuNhat(-hw + inset, -hd + inset, hw - inset, hd - inset));
        return v;
    }

    /// <summary>Chấm nối điện: 3 vòng tròn đồng tâm.</summary>
    private static List<Entity> BuildChamNoi(double w, double d)
    {
        double r = Math.Min(w, d) / 2;
        return new List<Entity> { Tron(0, 0, r), Tron(0, 0, r * 0.66), Tron(0, 0, r * 0.33) };
    }

    /// <summary>Hộp ấm sàn: khung + khung trong + nút tròn nhỏ lệch góc.</summary>
    private static List<Entity> BuildHopAmSan(double w, double d)
    {
        double hw = w / 2, hd = d / 2;
        var v = BuildRect(w, d);
        v.AddRange(HopChuNhat(-hw * 0.8, -hd * 0.8, hw * 0.8, hd * 0.8));
        v.Add(Tron(hw * 0.45, hd * 0.45, Math.Min(w, d) * 0.1));
        return v;
    }

    /// <summary>Pin mặt trời (mặt bằng): chữ nhật + lưới 4×2 ô.</summary>
    private static List<Entity> BuildPinMatTroi(double w, double d)
    {
        double hw = w / 2, hd = d / 2;
        var v = BuildRect(w, d);
        // Three inner verticals split the width into four columns, and a single centre line gives
        // the two rows.
        for (int i = 1; i < 4; i++)
            v.Add(Line(V(-hw + w * i / 4.0, -hd), V(-hw + w * i / 4.0, hd)));
        v.Add(Line(V(-hw, 0), V(hw, 0)));
        return v;
    }

    // ───────── Cơ / PCCC ─────────

    /// <summary>Vòi phun nước: nửa vòng + 5 tia phun.</summary>
    private static List<Entity> BuildDrencher(double w, double d)
    {
        double r = Math.Min(w, d) / 2;
        var v = new List<Entity> { Cung(0, r * 0.4, r * 0.35, 0, 180), Line(V(-r * 0.35, r * 0.4), V(r * 0.35, r * 0.4)) };
        // The jets fan from a narrow spread at the dome base to a wider one at the bottom edge,
        // with i from -2 to 2 giving five of them.
        for (int i = -2; i <= 2; i++) v.Add(Line(V(i * r * 0.12, r * 0.4), V(i * r * 0.45, -r)));
        return v;
    }

    /// <summary>Vòi chữa cháy: cuộn + lăng phun ngang.</summary>
    private static List<Entity> BuildVoiChuaChay(double w, double d)
    {
        double hw = w / 2, hd = d / 2;
        return new List<Entity>
        {
            Cung(-hw * 0.35, 0, Math.Min(hw, hd) * 0.6, 90, 270),
            Line(V(-hw * 0.35, Math.Min(hw, hd) * 0.6), V(hw * 0.2, Math.Min(hw, hd) * 0.6)),
            Line(V(-hw * 0.35, -Math.Min(hw, hd) * 0.6), V(hw * 0.2, -Math.Min(hw, hd) * 0.6)),
            ClosedPoly(V(hw * 0.2, Math.Min(hw, hd) * 0.6 - hd * 0.15), V(hw, Math.Min(hw, hd) * 0.6 - hd * 0.05),
                V(hw, Math.Min(hw, hd) * 0.6 + hd * 0.05), V(hw * 0.2, Math.Min(hw, hd) * 0.6 + hd * 0.15)),
        };
    }

    /// <summary>Cuộn vòi: 2 vòng tròn đồng tâm + ống ra + lăng phun.</summary>
    private static List<Entity> BuildCuonVoi(double w, double d)
    {
        // The reel centre is set so its left edge sits just inside the left border, with 5% of r
        // spare.
        double hw = w / 2, r = Math.Min(w, d) * 0.38, cx = -hw + r * 1.05;
        return new List<Entity>
        {
            Tron(cx, 0, r),
            Tron(cx, 0, r * 0.45),
            Line(V(cx, -r), V(hw * 0.7, -r)),
            ClosedPoly(V(hw * 0.7, -r - r * 0.12), V(hw, -r - r * 0.04), V(hw, -r + r * 0.04), V(hw * 0.7, -r + r * 0.12)),
        };
    }

    /// <summary>Bình chữa cháy: thân + nắp + van + ống + chữ chức năng (khi có).</summary>
    private static List<Entity> BuildBinhChuaChay(double w, double d, string chu)
    {
        // hy is where the shell's straight sides end and the dome starts. It leaves room for the
        // dome radius r and a neck of 12% of the depth below the top edge. r is limited by both
        // width and depth so the shell fits inside either.
        double hw = w / 2, hd = d / 2, r = Math.Min(hw * 0.5, d * 0.3), hy = hd - r - d * 0.12;
        var v = new List<Entity>
        {
            Mo(V(-r, hy), V(-r, -hd), V(r, -hd), V(r, hy)),
            Cung(0, hy, r, 0, 180), Line(V(0, hy + r), V(0, hd)),
            Line(V(-r * 0.2, hd), V(hw * 0.6, hd)), Mo(V(0, hd * 0.85), V(r * 1.6, hd * 0.85), V(r * 1.6, -hd * 0.4)),
        };
        // The label is drawn only when text is given, centred between the dome base and the bottom
        // edge.
        if (!string.IsNullOrEmpty(chu)) v.AddRange(Chu(chu, 0, (hy - hd) / 2, r * 1.7, (hy + hd) * 0.6));
        return v;
    }

    /// <summary>Chân chống cháy: thân + 2 chân đế + mặt FB.</summary>
    private static List<Entity> BuildChanChongChay(double w, double d)
    {
        double hw = w / 2, hd = d / 2;
        var v = HopChuNhat(-hw, -hd * 0.5, hw, hd);
        v.Add(Line(V(-hw * 0.4, -hd * 0.5), V(-hw * 0.4, -hd)));
        v.Add(Line(V(hw * 0.4, -hd * 0.5), V(hw * 0.4, -hd)));
        v.AddRange(Chu("FB", 0, hd * 0.25, w * 0.6, d * 0.45));
        return v;
    }

    /// <summary>Bình khí đẩy: thân bo tròn 2 đầu + đầu van + chữ FM.</summary>
    private static List<Entity> BuildBinhKhi(double w, double d)
    {
        // The right end is pulled in by m, which is r plus the 8% of the width taken by the valve
        // head box. This makes the rounded body butt against that box instead of overlapping it.
        double hw = w / 2, hd = d / 2, r = hd * 0.8, m = r + w * 0.08;
        var v = new List<Entity>
        {
            Line(V(-hw + r, -r), V(hw - m, -r)),
            Line(V(-hw + r, r), V(hw - m, r)),
            Cung(-hw + r, 0, r, 90, 270),
            Cung(hw - m, 0, r, -90, 90),
        };
        v.AddRange(HopChuNhat(hw - w * 0.08, -hd * 0.25, hw, hd * 0.25));
        v.AddRange(Chu("FM", -w * 0.04, 0, w * 0.5, r * 1.0));
        return v;
    }

    /// <summary>Họng tiếp nước: thân + 2 nút.</summary>
    private static List<Entity> BuildHongTiepNuoc(double w, double d)
    {
        double hw = w / 2;
        var v = BuildRect(w, d);
        double r = Math.Min(w, d) * 0.18;
        v.Add(Tron(-hw * 0.45, 0, r)); v.Add(Tron(hw * 0.45, 0, r));
        v.Add(Line(V(-hw * 0.45 + r, 0), V(hw * 0.45 - r, 0)));
        return v;
    }

    // ───────── Van ─────────

    /// <summary>Van: thân tam giác 2 bên + đường dẫn + phần tử điều khiển theo kiểu.</summary>
    private static List<Entity> BuildVan(double w, double d, VanKieu kieu)
    {
        double hw = w / 2, hd = d / 2;
        double c = hw * 0.8;
        // The radius is capped by both half-depth and the triangle span so the two body triangles
        // never run past the symbol's depth or meet beyond the centre.
        double r = Math.Min(hd * 0.55, c * 0.6);
        // The relief valve sits its body above centre so the downward arrow has room, while other
        // kinds sit below centre to leave room for their actuator on top.
        double f = kieu == VanKieu.Xa ? hd * 0.25 : -hd * 0.35; // van xả: hơi cao hơn tâm
        var v = new List<Entity>
        {
            ClosedPoly(V(-c, f - r), V(-c, f + r), V(0, f)),
            ClosedPoly(V(c, f - r), V(c, f + r), V(0, f)),
            Line(V(-hw, f), V(-c, f)), Line(V(c, f), V(hw, f)),
        };
        switch (kieu)
        {
            case VanKieu.Cua:
                v.Add(Line(V(0, f - r), V(0, f + r))); break;
            case VanKieu.Khoa:
                v.Add(Line(V(0, f), V(0, hd))); v.Add(Line(V(-c * 0.5, hd), V(c * 0.5, hd))); break;
            case VanKieu.Bi:
                v.Add(Tron(0, f, r * 0.45)); break;
            case VanKieu.GiamAp:
                v.AddRange(MuiTen(V(-c * 0.7, f - r * 1.1), V(c * 0.7, hd), r * 0.5)); break;
            case VanKieu.Xa:
                v.AddRange(MuiTen(V(0, f), V(0, -hd), r * 0.5)); break;
            case VanKieu.Phao:
                v.Add(Line(V(0, f), V(c * 0.6, hd - r * 0.45))); v.Add(Tron(c * 0.6 + r * 0.35, hd - r * 0.45, r * 0.4)); break;
            case VanKieu.DienTu:
                double m = r * 0.7;
                // The stem stops at the bottom of a 2m-tall solenoid box placed flush with the top
                // edge. The "S" is then centred in the box.
                v.Add(Line(V(0, f), V(0, hd - 2 * m)));
                v.AddRange(HopChuNhat(-m, hd - 2 * m, m, hd));
                v.AddRange(Chu("S", 0, hd - m, m * 1.4 * 1, m * 1.4));
                break;
            case VanKieu.Pccc:
                v.Add(Line(V(0, f), V(0, f + r * 1.4)));
                // The letter is centred between the top of the stem, f + 1.4r, and the top edge,
                // with a height a little less than that gap so it stays clear of the stem.
                v.AddRange(Chu("F", 0, (f + r * 1.4 + hd) / 2, c, hd - f - r * 1.5));
                break;
        }
        return v;
    }

    /// <summary>Van bướm: trục ngang + 2 vạch chặn + đĩa tròn + trục đứng.</summary>
    private static List<Entity> BuildVanBuom(double w, double d)
    {
        double hw = w / 2, hd = d / 2;
        double c = hw * 0.5, h = hd * 0.8, r = Math.Min(c * 0.7, h * 0.7);
        return new List<Entity>
        {
            Line(V(-hw, 0), V(-c, 0)),
            Line(V(c, 0), V(hw, 0)),
            Line(V(-c, -h), V(-c, h)),
            Line(V(c, -h), V(c, h)),
            Tron(0, 0, r),
            Line(V(0, -h), V(0, h)),
        };
    }

    /// <summary>Van một chiều: tam giác hướng phải + vạch kiểm.</summary>
    private static List<Entity> BuildVanMotChieu(double w, double d, int soCap)
    {
        double hw = w / 2, hd = d / 2;
        var v = new List<Entity>();
        double r = Math.Min(hd * 0.7, w * 0.25);
        // soCap is the number of check sections laid end to end, and each gets an equal share of
        // the width. Zero divides by zero, so callers must pass at least 1.
        double step = w / soCap;
        for (int k = 0; k < soCap; k++)
        {
            // Each section draws inlet to 25% of its step, the triangle from 25% to 70%, then a
            // bar and an outlet to the step's end. The next section starts exactly where this one
            // ends, so the pipe line is unbroken.
            double x0 = -hw + k * step, x1 = x0 + step * 0.25, x2 = x0 + step * 0.7;
            v.Add(Line(V(x0, 0), V(x1, 0)));
            v.Add(ClosedPoly(V(x1, -r), V(x1, r), V(x2, 0)));
            v.Add(Line(V(x2, -r), V(x2, r)));
            v.Add(Line(V(x2, 0), V(x0 + step, 0)));
        }
        return v;
    }

    /// <summary>Van ba ngả: thân tam giác trái + thân tam giác phải + tam giác dưới.</summary>
    private static List<Entity> BuildVanTron(double w, double d)
    {
        double hw = w / 2, hd = d / 2;
        double c = hw * 0.75, r = Math.Min(hd * 0.45, c * 0.6), yf = hd * 0.3;
        return new List<Entity>
        {
            ClosedPoly(V(-c, yf - r), V(-c, yf + r), V(0, yf)),
            ClosedPoly(V(c, yf - r), V(c, yf + r), V(0, yf)),
            ClosedPoly(V(-r, -hd), V(r, -hd), V(0, yf)),
            Line(V(-hw, yf), V(-c, yf)),
            Line(V(c, yf), V(hw, yf)),
        };
    }

    /// <summary>Van xả khí: ống đầu + 2 tam giác đối đỉnh + mũi thoát.</summary>
    private static List<Entity> BuildVanXaKhi(double w, double d)
    {
        double hw = w / 2, hd = d / 2;
        double r = hw * 0.45, u = hd * 0.3;
        var v = new List<Entity>();
        v.Add(Line(V(0, -hd), V(0, -hd + u * 0.6)));
        v.Add(ClosedPoly(V(-r, -hd + u * 0.6), V(r, -hd + u * 0.6), V(0, -hd + u * 0.6 + u)));
        v.Add(ClosedPoly(V(-r, -hd + u * 0.6 + 2 * u), V(r, -hd + u * 0.6 + 2 * u), V(0, -hd + u * 0.6 + u)));
        v.AddRange(MuiTen(V(0, -hd + u * 0.6 + 2 * u), V(0, hd), r * 0.6));
        return v;
    }

    /// <summary>Van chặn: khối chữ nhật có 2 vạch bên trái + van một chiều dịch phải.</summary>
    private static List<Entity> BuildVanChan(double w, double d)
    {
        double hw = w / 2, hd = d / 2;
        double g = w * 0.3;
        var v = HopChuNhat(-hw, -hd * 0.7, -hw + g, hd * 0.7);
        for (int i = 1; i <= 2; i++) v.Add(Line(V(-hw + g * i / 3, -hd * 0.7), V(-hw + g * i / 3, hd * 0.7)));
        // Van một chiều nội bộ dịch phải qua flat Vec2 transform.
        var sub = BuildVanMotChieu(w - g, d, 1);
        foreach (Entity e in sub)
        {
            // The inner check valve is built in the width w - g, centred on the origin, so its
            // span is -(w-g)/2..(w-g)/2. Shifting by g/2 moves it to -hw+g..hw, starting at the
            // right edge of the block. Example: w=100, g=30 gives an inner span of -35..35,
            // shifted to -20..50.
            e.Transform(p => new Vec2(p.X + g / 2,
                p.Y));
            v.Add(e);
        }
        return v;
    }

    /// <summary>Van báo động (chuông trễ): van một chiều ở nửa dưới + chuông.</summary>
    private static List<Entity> BuildVanBaoDong(double w, double d)
    {
        double hy = d / 2;
        var v = new List<Entity>();
        foreach (Entity e in BuildVanMotChieu(w, d * 0.5, 1))
        {
            // The check valve is built at half the depth, so it spans ±d/4. Moving it down by hy/2
            // = d/4 puts it in the lower half, from -hy to 0, which leaves the upper half for the
            // bell.
            e.Transform(p => new Vec2(p.X, p.Y - hy * 0.5));
            v.Add(e);
        }
        double c = Math.Min(w, d) * 0.22, cy = hy * 0.3;
        v.Add(Cung(0, cy, c, 0, 180));
        v.Add(Line(V(-c * 1.3, cy), V(c * 1.3, cy)));
        v.Add(Line(V(0, cy), V(0, -hy * 0.25)));
        return v;
    }

    /// <summary>Van góc: thân tam giác + tam giác dưới + thân đứng + tay trên.</summary>
    private static List<Entity> BuildVanGoc(double w, double d)
    {
        double hw = w / 2, hd = d / 2;
        double c = Math.Min(hw * 0.7, hd * 0.8);
        double r = c * 0.55;
        double f = hd * 0.15;
        return new List<Entity>
        {
            Line(V(-hw, f), V(-c, f)),
            ClosedPoly(V(-c, f - r), V(-c, f + r), V(0, f)),
            ClosedPoly(V(-r, -hd), V(r, -hd), V(0, f)),
            Line(V(0, f), V(0, hd)),
            Line(V(-c * 0.6, hd), V(c * 0.6, hd)),
        };
    }

    // ───────── Ống / phụ kiện ─────────

    /// <summary>Lọc Y: thân ngang + 2 đường chéo nhánh lọc + thanh nắp chéo.</summary>
    private static List<Entity> BuildLocY(double w, double d)
    {
        double hw = w / 2, hd = d / 2;
        double h = hd * 0.5; // thân ngang
        double p = d * 0.18; // khoảng lệch nửa góc
        // The branch length is limited by width and by the depth below the body, so the diagonals
        // stay inside the symbol.
        double s = Math.Min(hw * 0.8, (h + hd) * 0.9);
        return new List<Entity>
        {
            Line(V(-hw, h), V(hw, h)),
            // 2 nửa góc lồi hướng xuống: đường chéo từ thân xuống lệch trong.
            Mo(V(-p, h), V(s - p, h - s)),
            Mo(V(p, h), V(s + p, h - s)),
            Line(V(s - p * 1.5, h - s - p * 0.5), V(s + p * 1.5, h - s + p * 0.5)),
        };
    }

    /// <summary>Nối ống: đường thẳng + 2 vạch nối dọc, thêm vạch giữa khi có 3 vạch.</summary>
    private static List<Entity> BuildNoiOng(double w, double d, int soVach)
    {
        double hw = w / 2, hd = d / 2;
        double g = w * 0.12;
        var v = new List<Entity>
        {
            Line(V(-hw, 0), V(-g, 0)),
            Line(V(g, 0), V(hw, 0)),
        };
        v.Add(Line(V(-g, -hd * 0.6), V(-g, hd * 0.6)));
        v.Add(Line(V(g, -hd * 0.6), V(g, hd * 0.6)));
        // Only the value 3 adds the centre mark. Any other value draws just the two side marks.
        if (soVach == 3) v.Add(Line(V(0, -hd), V(0, hd)));
        return v;
    }

    /// <summary>Mặt bích: 2 khung đứng + ống dẫn + 2 vạch ngang.</summary>
    private static List<Entity> BuildMatBich(double w, double d)
    {
        double hw = w / 2, hd = d / 2;
        double g = w * 0.07;
        var v = new List<Entity>
        {
            Line(V(-hw, 0), V(-g * 2, 0)),
            Line(V(g * 2, 0), V(hw, 0)),
        };
        // The two flange plates leave a gap of g between them across the centre. The pipe stubs
        // end at the plates' outer faces.
        v.AddRange(HopChuNhat(-g * 2, -hd, -g * 0.5, hd));
        v.AddRange(HopChuNhat(g * 0.5, -hd, g * 2, hd));
        v.Add(Line(V(-g * 3, hd * 0.7), V(g * 3, hd * 0.7)));
        v.Add(Line(V(-g * 3, -hd * 0.7), V(g * 3, -hd * 0.7)));
        return v;
    }
}
