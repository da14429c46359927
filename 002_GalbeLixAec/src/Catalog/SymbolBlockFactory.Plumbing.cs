/*
 * Turns a SymbolBlockDto into a BlockDefinition of thin 2D entities placed around the origin,
 * sized from the dialog's width and depth in millimetres. Build clamps both sizes and normalises
 * the kind string. It offers the kind to BuildCoDien first and, when that yields null, to a switch
 * of alias-to-builder arms, falling back to a plain rectangle. The builders are stateless static
 * functions working in a frame centred on (0,0). Many of them start from BuildRect's fresh list
 * and append detail lines to it.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Catalog;

/// <summary>Tạo khối ký hiệu từ kích thước dialog — đường 2D mỏng theo chuẩn hồ sơ/mẫu cấp thoát nước.</summary>
public static partial class SymbolBlockFactory
{
    public static BlockDefinition Build(SymbolBlockDto spec)
    {
        // Both sizes are clamped to at least 10, so a zero, negative or tiny dialog value still
        // gives a visible symbol. For example, WidthMm 0 becomes 10, while 600 stays 600.
        double w = Math.Max(10, spec.WidthMm);
        double d = Math.Max(10, spec.DepthMm);
        // A null Kind falls back to "rect". Trimming and lower-casing let " Toilet " match
        // "toilet". An empty or unknown string reaches the default arm and becomes a rectangle.
        string kind = (spec.Kind ?? "rect").Trim().ToLowerInvariant();

        // Because of ??, the switch runs only when BuildCoDien returns null, so a kind it handles
        // wins over any same-named arm below. Several arms are aliases for one builder. "circle"
        // uses the larger size as the diameter, so 400×300 gives radius 200 and overflows the
        // depth.
        List<Entity> list =
            BuildCoDien(kind, w, d) ??
            (kind switch
            {
                // Thiết bị vệ sinh / y tế
                "toilet" or "wc" => BuildToilet(w, d),
                "lavabo" or "lavatory" or "sink" => BuildLavatory(w, d),
                "bath" or "bathtub" => BuildBathtub(w, d),
                "shower" => BuildShower(w, d),
                "bidet" => BuildBidet(w, d),
                "urinal" => BuildUrinal(w, d),
                // Nội thất
                "bed" => BuildBed(w, d),
                "table" => BuildRectWithCross(w, d),
                "sofa" => BuildSofa(w, d),
                "chair" => BuildChair(w, d),
                "desk" => BuildDesk(w, d),
                "tu" or "wardrobe" or "cabinet" => BuildWardrobe(w, d),
                // Thiết bị bếp / điện gia dụng
                "fridge" or "refrigerator" => BuildFridge(w, d),
                "cooker" or "stove" or "range" => BuildStove(w, d),
                "washer" or "maygiat" or "dryer" or "appliance" => BuildApplianceSquare(w, d),
                "tv" or "tivi" => BuildTv(w, d),
                "island" or "counter" => BuildCounter(w, d),
                // Cây xanh / người / xe
                "tree" or "plant" => BuildPlant(w, d),
                "tree_deciduous" => BuildTreeDeciduous(w, d),
                "tree_palm" => BuildTreePalm(w, d),
                "tree_conifer" => BuildTreeConifer(w, d),
                "bush" or "shrub" => BuildBush(w, d),
                "hedge" => BuildHedge(w, d),
                "grass" => BuildGrass(w, d),
                "car" or "oto" => BuildCar(w, d),
                "moto" or "xemay" => BuildMoto(w, d),
                // Hạ tầng / kiến trúc
                "stairs" or "cauthang" => BuildStairs(w, d),
                "elevator" or "thangmay" => BuildElevator(w, d),
                "parking" => BuildParking(w, d),
                "person" or "nguoi" => BuildPerson(w, d),
                "fountain" => BuildFountain(w, d),
                "pond" => BuildPond(w, d),
                "drain" => BuildDrain(w, d),
                "manhole" => BuildManhole(w, d),
                "tank" => BuildTank(w, d),
                "pump" => BuildPump(w, d),
                "valve" => BuildValve(w, d),
                "meter" => BuildMeter(w, d),
                "outlet" => BuildOutlet(w, d),
                "switch" => BuildSwitch(w, d),
                "light" => BuildLight(w, d),
                "fan" => BuildFan(w, d),
                "ac" => BuildAc(w, d),
                "panel" => BuildPanel(w, d),
                "detector" => BuildDetector(w, d),
                "altar" => BuildAltar(w, d),
                "squat" or "squat_toilet" => BuildSquat(w, d),
                "gate" => BuildGate(w, d),
                "drying" or "drying_rack" => BuildDrying(w, d),
                "spiral" or "spiral_stair" => BuildSpiral(w, d),
                "transformer" => BuildTransformer(w, d),
                "motor" => BuildMotor(w, d),
                "sprinkler" => BuildSprinkler(w, d),
                "hydrant" => BuildHydrant(w, d),
                "diffuser" => BuildDiffuser(w, d),
                "elbow" => BuildElbow(w, d),
                "tee" => BuildTee(w, d),
                "breaker" => BuildBreaker(w, d),
                "conduit" => BuildConduit(w, d),
                "wifi" => BuildWifi(w, d),
                "camera_dome" => BuildCameraDome(w, d),
                "camera_bullet" => BuildCameraBullet(w, d),
                "ptrap" => BuildPTrap(w, d),
                "wye" => BuildWye(w, d),
                "sprinkler_side" => BuildSprinklerSide(w, d),
                "paperframe" => BuildPaperFrame(w, d, false),
                "papertitle" => BuildPaperFrame(w, d, true),
                "titleblock" => BuildTitleBlock(w, d),
                "northarrow" => BuildNorthArrow(w, d),
                "scalebar" => BuildScaleBar(w, d),
                "sectionmark" => BuildSectionMark(w, d),
                "elevmark" => BuildElevMark(w, d),
                "gridbubble" => BuildGridBubble(w, d),
                "levelmark" => BuildLevelMark(w, d),
                "matchline" => BuildMatchLine(w, d),
                "breakline" => BuildBreakLine(w, d),
                "detailbubble" => BuildDetailBubble(w, d),
                "centermark" => BuildCenterMark(w, d),
                "iec_earth" => BuildIecEarth(w, d),
                "iec_lamp" => BuildIecLamp(w, d),
                "iec_fluo" => BuildIecFluo(w, d),
                "iec_fuse" => BuildIecFuse(w, d),
                "iec_isolator" => BuildIecIsolator(w, d),
                "iec_bell" => BuildIecBell(w, d),
                "iec_push" => BuildIecPush(w, d),
                "iec_emerg" => BuildIecEmerg(w, d),
                // Người / xe
                "wheelchair" => BuildWheelchair(w, d),
                "ramp_access" => BuildAccessRamp(w, d),
                "bus" => BuildBus(w, d),
                "truck" => BuildTruck(w, d),
                "theater_seat" => BuildTheaterSeat(w, d),
                // Mẫu vật liệu
                "pat_brick" => BuildPatBrick(w, d),
                "pat_tile" => BuildPatTile(w, d),
                "pat_herringbone" => BuildPatHerringbone(w, d),
                "pat_diamond" => BuildPatDiamond(w, d),
                "pat_checker" => BuildPatChecker(w, d),
                "pat_wood" => BuildPatWood(w, d),
                "pat_gravel" => BuildPatGravel(w, d),
                "pat_paving" => BuildPatPaving(w, d),
                "circle" => BuildCircle(Math.Max(w, d) / 2),
                "ellipse" => BuildEllipse(w, d),
                _ => BuildRect(w, d)
            });

        // The spec's Name passes through unchanged, and the list is whatever the chosen builder
        // returned.
        return new BlockDefinition { Name = spec.Name, Entities = list };
    }

    /// <summary>
    /// A lead line runs from the left edge to -0.5·wh, then a closed four-point outline, then a
    /// tail line to the right edge. The outline narrows from ±0.8·dh on its left side to ±0.35·dh
    /// at x = 0.4·wh. With w=200 and d=100, the left side spans y -40..40 at x=-50, and the right
    /// side spans -17.5..17.5 at x=40.
    /// </summary>
    private static List<Entity> BuildConGiam(double w, double d)
    {
        double wh = w / 2, dh = d / 2;
        return
        [
            Line(V(-wh, 0), V(-wh * 0.5, 0)),
            ClosedPoly(V(-wh * 0.5, -dh * 0.8), V(wh * 0.4, -dh * 0.35), V(wh * 0.4, dh * 0.35), V(-wh * 0.5, dh * 0.8)),
            Line(V(wh * 0.4, 0), V(wh, 0))
        ];
    }

    private static List<Entity> BuildVoiTuoi(double w, double d)
    {
        double wh = w / 2, dh = d / 2;
        // r is 45% of the smaller half-size. With w=200 and d=100, wh=100, dh=50, r=22.5 and
        // bx=10. The horizontal run ends at x=10, and the vertical drop at x=32.5 starts at
        // y=-22.5 and reaches the bottom edge.
        double r = Math.Min(wh, dh) * 0.45;
        double bx = wh * 0.1;
        return
        [
            Line(V(-wh, 0), V(bx, 0)),
            Cung(bx, -r, r, 0, 90),
            Line(V(bx + r, -r), V(bx + r, -dh)),
            Line(V(bx, 0), V(bx, dh * 0.75)),
            Line(V(bx - wh * 0.35, dh * 0.75), V(bx + wh * 0.35, dh * 0.75))
        ];
    }

    private static List<Entity> BuildCo45(double w, double d)
    {
        double wh = w / 2, dh = d / 2;
        // dn is the band thickness, 30% of the smaller size. cy puts the horizontal run's
        // centreline dn/2 above the bottom edge, so the run's lower edge lies on -dh.
        double dn = Math.Min(w, d) * 0.3;
        double cy = -dh + dn / 2;
        Vec2 c = V(-wh * 0.15, cy);
        // arm is the length of the 45° leg. It is limited by the room left to the right of and
        // above the bend point, minus a margin of 0.4·dn, so the end cap stays inside the box.
        // With w=d=100: dn=30, cy=-35, c=(-7.5,-35), arm=min(57.5,85)-12=45.5 and end=(38,10.5).
        double arm = Math.Min(wh - c.X, dh - cy) - dn * 0.4;
        Vec2 end = V(c.X + arm, cy + arm);
        double half = dn / 2;
        // tan(22.5°) ≈ 0.414 shifts the two bend vertices by half·inv along x. This makes the
        // straight edges meet the diagonal edges on the bisector of the 45° turn. The outer
        // (lower) corner moves right and the inner (upper) corner moves left.
        double inv = Math.Tan(Math.PI * 22.5 / 180);
        // perp is the unit vector at right angles to the (1,1) leg direction. Stepping ±half along
        // it from end gives the two corners of the squared-off end cap.
        Vec2 perp = V(-Math.Sqrt(0.5), Math.Sqrt(0.5));
        return
        [
            ClosedPoly(
                V(-wh, cy - half),
                V(c.X + half * inv, cy - half),
                V(end.X - perp.X * half, end.Y - perp.Y * half),
                V(end.X + perp.X * half, end.Y + perp.Y * half),
                V(c.X - half * inv, cy + half),
                V(-wh, cy + half))
        ];
    }

    private static List<Entity> BuildBayS(double w, double d)
    {
        double dh = d / 2;
        // step fits four steps of run plus margin into the width, and about four into the depth.
        // With w=220 and d=210, step=min(50,50)=50, giving vertical runs at x=-100, 0 and 100. The
        // y1 and y2 levels sit 15% of dh below and above the centre.
        double step = Math.Min(w / 4.4, d / 4.2);
        double y1 = -dh * 0.15;
        double y2 = dh * 0.15;
        return
        [
            Line(V(-2 * step, dh), V(-2 * step, y1)),
            Cung(-step, y1, step, 180, 360),
            Line(V(0, y1), V(0, y2)),
            Cung(step, y2, step, 0, 180),
            Line(V(2 * step, y2), V(2 * step, -dh)),
            Line(V(-2 * step - step * 0.4, dh), V(-2 * step + step * 0.4, dh))
        ];
    }

    private static List<Entity> BuildOThoatSan(double w, double d)
    {
        double wh = w / 2, dh = d / 2;
        List<Entity> list = BuildRect(w, d);
        // The inset box sits at 80% of the outline. The loop then draws three lines across the
        // inset at y = -0.4·dh, 0 and +0.4·dh.
        list.AddRange(HopChuNhat(-wh * 0.8, -dh * 0.8, wh * 0.8, dh * 0.8));
        for (int i = -1; i <= 1; i++)
            list.Add(Line(V(-wh * 0.8, i * dh * 0.4), V(wh * 0.8, i * dh * 0.4)));
        return list;
    }

    private static List<Entity> BuildPheuMua(double w, double d)
    {
        List<Entity> list = BuildRect(w, d);
        // r is 35% of the smaller size. The two following lines form a cross of length 2r through
        // the origin.
        double r = Math.Min(w, d) * 0.35;
        list.Add(Tron(0, 0, r));
        list.Add(Line(V(-r, 0), V(r, 0)));
        list.Add(Line(V(0, -r), V(0, r)));
        return list;
    }

    private static List<Entity> BuildCongThoat(double w, double d)
    {
        // The radius comes from the larger size, so a 300×200 input gives r=150 and reaches beyond
        // ±100 in y. The arrow spans 60% of r on each side of the centre.
        double r = Math.Max(w, d) / 2;
        var list = new List<Entity> { Tron(0, 0, r), Tron(0, 0, r * 0.8) };
        list.AddRange(MuiTen(V(-r * 0.6, 0), V(r * 0.6, 0), r * 0.25));
        return list;
    }

    private static List<Entity> BuildGieng(double w, double d)
    {
        double r = Math.Max(w, d) / 2;
        var list = new List<Entity> { Tron(0, 0, r), Tron(0, 0, r * 0.7) };
        for (int i = 0; i < 8; i++)
        {
            // Eight ticks are spaced 45° apart and offset by 22.5°, so they sit at 22.5°, 67.5°,
            // …, 337.5° and never on the axes. Each tick runs from 0.7·r to r.
            double a = i * Math.PI / 4 + Math.PI / 8;
            list.Add(Line(V(r * 0.7 * Math.Cos(a), r * 0.7 * Math.Sin(a)), V(r * Math.Cos(a), r * Math.Sin(a))));
        }
        return list;
    }

    private static List<Entity> BuildHoKyThuat(double w, double d)
    {
        double wh = w / 2, dh = d / 2;
        List<Entity> list = BuildRect(w, d);
        // The second box is inset to 88%. Two short lines at 0.6·dh run from ±0.2·wh to ±0.5·wh,
        // leaving a gap across the middle.
        list.AddRange(HopChuNhat(-wh * 0.88, -dh * 0.88, wh * 0.88, dh * 0.88));
        list.Add(Line(V(-wh * 0.5, dh * 0.6), V(-wh * 0.2, dh * 0.6)));
        list.Add(Line(V(wh * 0.2, dh * 0.6), V(wh * 0.5, dh * 0.6)));
        return list;
    }

    private static List<Entity> BuildBeNgam(double w, double d, string? chu)
    {
        double wh = w / 2, dh = d / 2;
        List<Entity> list = BuildRect(w, d);
        double mucNgam = dh * 0.4;
        List<Vec2> pts = new();
        // n=8 gives nine vertices evenly spaced across the full width at 0.4·dh, with odd-indexed
        // vertices raised by 6% of d. With w=400 and d=200, x steps by 50 and y alternates between
        // 40 and 52.
        int n = 8;
        for (int i = 0; i <= n; i++)
            pts.Add(V(-wh + w * i / n, mucNgam + (i % 2 == 0 ? 0 : d * 0.06)));
        list.Add(new CadPolyline { Vertices = pts, IsClosed = false });
        // Null or empty text adds nothing. Otherwise the text goes below centre at y = -0.3·dh,
        // sized from 40% of the width and 45% of the depth.
        if (!string.IsNullOrEmpty(chu))
            list.AddRange(Chu(chu, 0, -dh * 0.3, w * 0.4, d * 0.45));
        return list;
    }

    private static List<Entity> BuildBonInox(double w, double d)
    {
        // The radius is from the larger size. The second circle's centre is 0.424·r from the
        // origin, and its radius is 0.25·r, so it lies inside the first.
        double r = Math.Max(w, d) / 2;
        return [Tron(0, 0, r), Tron(r * 0.3, r * 0.3, r * 0.25)];
    }

    private static List<Entity> BuildThapNuoc(double w, double d)
    {
        double wh = w / 2, dh = d / 2;
        List<Entity> list = BuildRect(w, d);
        list.Add(Line(V(-wh, -dh), V(wh, dh)));
        list.Add(Line(V(-wh, dh), V(wh, -dh)));
        list.Add(Tron(0, 0, Math.Min(w, d) * 0.3));
        return list;
    }

    /// <summary>
    /// Dividers at x=0 and x=0.5·wh split the box into compartments of widths w/2, w/4 and w/4.
    /// </summary>
    private static List<Entity> BuildBeTuHoai(double w, double d)
    {
        double wh = w / 2, dh = d / 2;
        List<Entity> list = BuildRect(w, d);
        list.Add(Line(V(0, -dh), V(0, dh)));
        list.Add(Line(V(wh * 0.5, -dh), V(wh * 0.5, dh)));
        return list;
    }

    private static List<Entity> BuildBeTachMo(double w, double d)
    {
        double wh = w / 2, dh = d / 2;
        List<Entity> list = BuildRect(w, d);
        // One divider at 0.2·wh spans the full height. The other, at -0.4·wh, drops from the top
        // edge only to -0.4·dh.
        list.Add(Line(V(wh * 0.2, -dh), V(wh * 0.2, dh)));
        list.Add(Line(V(-wh * 0.4, dh), V(-wh * 0.4, -dh * 0.4)));
        return list;
    }

    private static List<Entity> BuildBinhNongLanh(double w, double d)
    {
        double wh = w / 2, dh = d / 2;
        // waterY sits 18% of d above the bottom edge. The box fills from there to the top, and the
        // two legs below run down to -dh. With d=100, waterY=-32, and the zig-zag alternates
        // between y=-3 and 21 around the box's centre at 9.
        double waterY = -dh + d * 0.18;
        List<Entity> list = HopChuNhat(-wh, waterY, wh, dh);
        List<Vec2> pts = new();
        int n = 6;
        for (int i = 0; i <= n; i++)
            pts.Add(V(-wh * 0.6 + wh * 1.2 * i / n, (waterY + dh) / 2 + (i % 2 == 0 ? -1 : 1) * d * 0.12));
        list.Add(new CadPolyline { Vertices = pts, IsClosed = false });
        list.Add(Line(V(-wh * 0.4, waterY), V(-wh * 0.4, -dh)));
        list.Add(Line(V(wh * 0.4, waterY), V(wh * 0.4, -dh)));
        return list;
    }

    private static List<Entity> BuildNoiHoi(double w, double d)
    {
        double dh = d / 2;
        // Here r is the full smaller size, not half, so the x offsets of 0.18·r and 0.06·r are
        // relative to the whole width. The outer outline spans from 0.7·dh down to -0.65·dh.
        double r = Math.Min(w, d);
        List<Entity> list = BuildRect(w, d);
        list.Add(
            ClosedPoly(
                V(0, dh * 0.7), V(r * 0.18, 0), V(r * 0.12, -dh * 0.5), V(0, -dh * 0.65), V(-r * 0.12, -dh * 0.5), V(-r * 0.18, 0)));
        list.Add(Mo(V(0, dh * 0.2), V(r * 0.06, -dh * 0.2), V(0, -dh * 0.45), V(-r * 0.06, -dh * 0.2), V(0, dh * 0.2)));
        return list;
    }

    private static List<Entity> BuildBeDieuAp(double w, double d)
    {
        double dh = d / 2;
        // rOut is 80% of the smaller of the half-width and 30% of d. yMid leaves 12% of d below
        // the lower curve for the stem. With w=200 and d=100: rOut=24, yTop=26 and yMid=-14. The
        // stem then runs from -38 to -50, and the middle bar sits at y=6.
        double rOut = Math.Min(w / 2, d * 0.30) * 0.8;
        double yTop = dh - rOut;
        double yMid = -dh + rOut + d * 0.12;
        return
        [
            Cung(0, yTop, rOut, 0, 180),
            Cung(0, yMid, rOut, 180, 360),
            Line(V(-rOut, yMid), V(-rOut, yTop)),
            Line(V(rOut, yMid), V(rOut, yTop)),
            Line(V(-rOut, (yTop + yMid) / 2), V(rOut, (yTop + yMid) / 2)),
            Line(V(0, yMid - rOut), V(0, -dh))
        ];
    }

    private static List<Entity> BuildLamMemNuoc(double w, double d)
    {
        double wh = w / 2, dh = d / 2;
        // The left box spans the full height from -wh to -0.1·wh. The right box reaches only to
        // 0.3·dh. The connector leaves the left box at 0.6·dh, runs right to 0.5·wh, then drops to
        // the right box's top.
        List<Entity> list = HopChuNhat(-wh, -dh, -wh * 0.1, dh);
        list.AddRange(HopChuNhat(wh * 0.1, -dh, wh, dh * 0.3));
        list.Add(Line(V(-wh * 0.1, dh * 0.6), V(wh * 0.5, dh * 0.6)));
        list.Add(Line(V(wh * 0.5, dh * 0.6), V(wh * 0.5, dh * 0.3)));
        return list;
    }

    private static List<Entity> BuildBinhChongVa(double w, double d)
    {
        double dh = d / 2;
        // rOut is 85% of the smaller of the half-width and a quarter of d. yV sits 35% of d above
        // the bottom edge and closes the body. A stem then drops to the bottom, where a base line
        // spans the full width.
        double rOut = Math.Min(w / 2, d * 0.25) * 0.85;
        double yTop = dh - rOut;
        double yV = -dh + d * 0.35;
        return
        [
            Cung(0, yTop, rOut, 0, 180),
            Line(V(-rOut, yV), V(-rOut, yTop)),
            Line(V(rOut, yV), V(rOut, yTop)),
            Line(V(-rOut, yV), V(rOut, yV)),
            Line(V(0, yV), V(0, -dh)),
            Line(V(-w / 2, -dh), V(w / 2, -dh))
        ];
    }

    private static List<Entity> BuildMayLocNuoc(double w, double d)
    {
        double wh = w / 2, dh = d / 2;
        List<Entity> list = BuildRect(w, d);
        for (int k = -1; k <= 1; k++)
        {
            // The three boxes are centred at x = -0.55·wh, 0 and 0.55·wh. Each is 0.3·wh wide and
            // spans 75% of dh each way from the centre, leaving gaps of 0.25·wh between them.
            double cx = k * wh * 0.55;
            list.AddRange(HopChuNhat(cx - wh * 0.15, -dh * 0.75, cx + wh * 0.15, dh * 0.75));
        }
        return list;
    }

    private static List<Entity> BuildHoPhanChieu(double w, double d)
    {
        double wh = w / 2, dh = d / 2;
        List<Entity> list = BuildRect(w, d);
        list.AddRange(HopChuNhat(-wh * 0.9, -dh * 0.85, wh * 0.9, dh * 0.85));
        for (int i = -1; i <= 1; i++)
        {
            double x = i * wh * 0.45;
            // The three three-point strokes step diagonally, with x at -0.45·wh, 0 and 0.45·wh and
            // base y at -0.25·dh, 0 and 0.25·dh. Each stroke's middle point is raised by 0.08·dh.
            list.Add(Mo(V(x - wh * 0.12, i * dh * 0.25), V(x, i * dh * 0.25 + dh * 0.08), V(x + wh * 0.12, i * dh * 0.25)));
        }
        return list;
    }

    private static List<Entity> BuildRect(double w, double d)
    {
        double wh = w / 2, dh = d / 2;
        // The four corners are listed counter-clockwise from the bottom-left in a y-up frame. The
        // collection expression builds a new list each call, so callers can append to it.
        return [ClosedPoly(new Vec2(-wh, -dh), new Vec2(wh, -dh), new Vec2(wh, dh), new Vec2(-wh, dh))];
    }

    private static List<Entity> BuildRectWithCross(double w, double d)
    {
        List<Entity> list = BuildRect(w, d);
        double wh = w / 2, dh = d / 2;
        // Both diagonals are added corner to corner over the outline, which is the shape the
        // "table" arm uses.
        list.Add(Line(new Vec2(-wh, -dh), new Vec2(wh, dh)));
        list.Add(Line(new Vec2(-wh, dh), new Vec2(wh, -dh)));
        return list;
    }

    /// <summary>
    /// A single CadCircle centred at Vec2.Zero, with the radius taken as given and no clamping.
    /// </summary>
    private static List<Entity> BuildCircle(double radius) =>
        new() { new CadCircle { Center = Vec2.Zero, Radius = radius } };
}
