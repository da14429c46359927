/*
 * Builds the 2D entities for a set of catalog symbol blocks. Each builder takes a width w and a
 * depth d and lays its figure out around the origin. Each one returns a List<Entity> of polylines,
 * circles, lines and text. Some builders reuse another builder's list and append to it: the
 * emergency lamp builds on the IEC lamp, and the bus builds on BuildCar. The Txt, ClosedPoly and
 * Line helpers keep entity construction short. Four ordinal-keyed dictionaries map fixed catalog
 * keys to short label strings, and a private enum lists valve kinds by fixed number.
 */
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Catalog;

/// <summary>Geometry 2D cho các khối ký hiệu trong library: ký hiệu chi tiết (đường ngắt, bóng chi tiết,
/// dấu tâm), ký hiệu điện kiểu IEC (tiếp địa, đèn, đèn huỳnh quang, cầu chì, cầu dao cách ly, chuông,
/// nút nhấn, đèn sự cố), ký hiệu tiếp cận (xe lăn, dốc), xe (bus, tải) và ghế khán phòng; kèm các bảng
/// nhãn viết tắt cố định cho tủ điện, bơm, đầu báo/mô-tơ và ống MEP/ELV/FP.</summary>
public static partial class SymbolBlockFactory
{
    // ===== Builder (private) =====
    private static List<Entity> BuildBreakLine(double w, double d)
    {
        // hmid never drops below 8, so a shallow d still gives a visible zigzag: d=40 gives 18,
        // while d=10 gives max(8, 4.5)=8.
        var hw = w / 2; var hmid = System.Math.Max(8, d * 0.45);
        // The open path runs straight from -hw to -hmid, rises to (-0.3·hmid, hmid), drops to
        // (0.3·hmid, -hmid), returns to the axis at hmid, then runs straight to hw.
        return new List<Entity> { new CadPolyline { Vertices = new List<Vec2> { new Vec2(-hw,0), new Vec2(-hmid,0), new Vec2(-hmid*0.3,hmid), new Vec2(hmid*0.3,-hmid), new Vec2(hmid,0), new Vec2(hw,0) }, IsClosed = false } };
    }
    private static List<Entity> BuildDetailBubble(double w, double d)
    {
        // Using the smaller side keeps the circle inside the w×d box; w=60 and d=40 give r=20.
        var r = System.Math.Min(w,d) / 2;
        // The horizontal line splits the bubble, with "1" in the upper half and "A" in the lower.
        // Both texts are 0.4r high, and Txt raises that to at least 1.5.
        return new List<Entity> { new CadCircle { Center=Vec2.Zero, Radius=r }, Line(new Vec2(-r,0), new Vec2(r,0)), Txt("1", new Vec2(-r*0.18, r*0.12), r*0.4), Txt("A", new Vec2(-r*0.18, -r*0.5), r*0.4) };
    }
    private static List<Entity> BuildCenterMark(double w, double d)
    {
        // g is a quarter of the radius, so each end tick is 2g, half the radius, long.
        var r = System.Math.Min(w,d) / 2; var g = r * 0.25;
        return new List<Entity> { Line(new Vec2(-r,0),new Vec2(r,0)), Line(new Vec2(0,-r),new Vec2(0,r)), Line(new Vec2(-r,g),new Vec2(-r,-g)), Line(new Vec2(r,g),new Vec2(r,-g)), Line(new Vec2(-g,r),new Vec2(g,r)), Line(new Vec2(-g,-r),new Vec2(g,-r)) };
    }
    private static List<Entity> BuildIecEarth(double w, double d)
    {
        var r = System.Math.Min(w,d) / 2;
        // A vertical lead runs from the top down to the centre. Below it are three bars of
        // shrinking width, 2r, 1.4r and 0.8r, at y = 0, -0.35r and -0.7r.
        return new List<Entity> { Line(new Vec2(0,r), new Vec2(0,0)), Line(new Vec2(-r,0), new Vec2(r,0)), Line(new Vec2(-r*0.7,-r*0.35), new Vec2(r*0.7,-r*0.35)), Line(new Vec2(-r*0.4,-r*0.7), new Vec2(r*0.4,-r*0.7)) };
    }
    private static List<Entity> BuildIecLamp(double w, double d)
    {
        var r = System.Math.Min(w,d) / 2;
        // The cross ends at ±0.7r on both axes, which is about 0.99r from the centre, so it stays
        // just inside the circle.
        return new List<Entity> { new CadCircle { Center=Vec2.Zero, Radius=r }, Line(new Vec2(-r*0.7,-r*0.7), new Vec2(r*0.7,r*0.7)), Line(new Vec2(-r*0.7,r*0.7), new Vec2(r*0.7,-r*0.7)) };
    }
    private static List<Entity> BuildIecFluo(double w, double d)
    {
        var hw = w/2; var hd = d/2;
        // Each circle's centre is inset by hd from a short end and has radius 0.55·hd, so it sits
        // within the rectangle when w ≥ d.
        return new List<Entity> { ClosedPoly(new Vec2(-hw,-hd), new Vec2(hw,-hd), new Vec2(hw,hd), new Vec2(-hw,hd)),
            new CadCircle { Center = new Vec2(-hw + hd,0), Radius = hd*0.55 },
            new CadCircle { Center = new Vec2(hw - hd,0), Radius = hd*0.55 } };
    }
    private static List<Entity> BuildIecFuse(double w, double d)
    {
        var hw = w/2; var hd = d/2;
        // The diagonal runs from the bottom-left corner to the top-right corner of the box.
        return new List<Entity> { ClosedPoly(new Vec2(-hw,-hd), new Vec2(hw,-hd), new Vec2(hw,hd), new Vec2(-hw,hd)), Line(new Vec2(-hw,-hd), new Vec2(hw,hd)) };
    }
    private static List<Entity> BuildIecIsolator(double w, double d)
    {
        var hw = w/2; var hd = d/2;
        // Two contact circles sit at x = ±0.45·hw, and the slanted line between them rises from
        // 0.15·hd to 0.85·hd.
        return new List<Entity> { new CadCircle { Center=new Vec2(-hw*0.45,0), Radius=hd*0.35 },
            new CadCircle { Center=new Vec2(hw*0.45,0), Radius=hd*0.35 },
            Line(new Vec2(-hw*0.2,hd*0.15), new Vec2(hw*0.2,hd*0.85)) };
    }
    private static List<Entity> BuildIecBell(double w, double d)
    {
        var r = System.Math.Min(w,d) / 2;
        var pts = new List<Vec2>();
        // Thirteen points at angles 0 to π trace the upper semicircle counter-clockwise from (r,0)
        // to (-r,0).
        for (int i = 0; i <= 12; i++)
        {
            double a = System.Math.PI * i / 12;
            pts.Add(new Vec2(r * System.Math.Cos(a), r * System.Math.Sin(a)));
        }
        // (-r,0) is appended after the arc's own last point. The closed polyline then returns to
        // (r,0), giving the flat base.
        pts.Add(new Vec2(-r,0));
        // The short line hangs below the base, from -0.15r to -0.55r.
        return new List<Entity> { new CadPolyline { Vertices = pts, IsClosed=true }, Line(new Vec2(0,-r*0.15), new Vec2(0,-r*0.55)) };
    }
    private static List<Entity> BuildIecPush(double w, double d)
    {
        var r = System.Math.Min(w,d) / 2;
        // The inner circle is concentric with the outer one and has 0.45 times its radius.
        return new List<Entity> { new CadCircle { Center=Vec2.Zero, Radius=r }, new CadCircle { Center=Vec2.Zero, Radius=r*0.45 } };
    }
    private static List<Entity> BuildIecEmerg(double w, double d)
    {
        var l = BuildIecLamp(w,d);
        // With s = min(w,d), the "E" is 0.28·s high and its start point is offset by (-0.12·s,
        // -0.18·s) from the centre.
        l.Add(Txt("E", new Vec2(-System.Math.Min(w,d)*0.12, -System.Math.Min(w,d)*0.18), System.Math.Min(w,d)*0.28));
        return l;
    }
    private static List<Entity> BuildWheelchair(double w, double d)
    {
        // The large circle's radius is 0.28 of the smaller side, and the small circle above uses
        // 0.35 of that.
        var r = System.Math.Min(w,d) * 0.28;
        // Positions are fractions of w and d separately, so the figure stretches when the box is
        // not square.
        return new List<Entity> { new CadCircle { Center=new Vec2(-w*0.12,-d*0.18), Radius=r },
            new CadCircle { Center=new Vec2(-w*0.12, d*0.32), Radius=r*0.35 },
            Line(new Vec2(-w*0.12, d*0.12), new Vec2(-w*0.12,-d*0.02)),
            Line(new Vec2(-w*0.12, d*0.05), new Vec2(w*0.28, d*0.05)),
            Line(new Vec2(w*0.28, d*0.05), new Vec2(w*0.38,-d*0.15)),
            ClosedPoly(new Vec2(-w*0.05,d*0.02), new Vec2(w*0.22,d*0.02), new Vec2(w*0.22,-d*0.08), new Vec2(-w*0.05,-d*0.08)) };
    }
    private static List<Entity> BuildAccessRamp(double w, double d)
    {
        var hw = w/2; var hd = d/2;
        // A diagonal from corner to corner marks the slope, and the "1:12" label height is 0.12 of
        // the smaller side.
        return new List<Entity> { ClosedPoly(new Vec2(-hw,-hd), new Vec2(hw,-hd), new Vec2(hw,hd), new Vec2(-hw,hd)),
            Line(new Vec2(-hw,-hd), new Vec2(hw,hd)),
            Txt("1:12", new Vec2(-hw*0.25,0), System.Math.Min(w,d)*0.12) };
    }
    private static List<Entity> BuildBus(double w, double d)
    {
        // BuildCar's entities come first, and three vertical lines are added at x = -hw/2, 0 and
        // hw/2, each spanning ±0.35·hz.
        var mem = BuildCar(w,d);
        var hw=w/2; var hz=d/2;
        mem.Add(Line(new Vec2(-hw*0.5, hz*0.35), new Vec2(-hw*0.5, -hz*0.35)));
        mem.Add(Line(new Vec2(0, hz*0.35), new Vec2(0, -hz*0.35)));
        mem.Add(Line(new Vec2(hw*0.5, hz*0.35), new Vec2(hw*0.5, -hz*0.35)));
        return mem;
    }
    private static List<Entity> BuildTruck(double w, double d)
    {
        var hw=w/2; var hd=d/2;
        // For w=100, cab=28, so the first box spans x -50 to -22 and reaches only 0.85·hd, and the
        // second fills -22 to 50 at full height.
        var cab = w*0.28;
        // The three circles are centred on the bottom edge y = -hd with radius 0.28·hd, so half of
        // each hangs below the boxes.
        return new List<Entity> {
            ClosedPoly(new Vec2(-hw, -hd), new Vec2(-hw+cab, -hd), new Vec2(-hw+cab, hd*0.85), new Vec2(-hw, hd*0.85)),
            ClosedPoly(new Vec2(-hw+cab, -hd), new Vec2(hw, -hd), new Vec2(hw, hd), new Vec2(-hw+cab, hd)),
            new CadCircle { Center=new Vec2(-hw+cab*0.45,-hd), Radius=hd*0.28 },
            new CadCircle { Center=new Vec2(hw*0.55,-hd), Radius=hd*0.28 },
            new CadCircle { Center=new Vec2(hw*0.25,-hd), Radius=hd*0.28 } };
    }
    private static List<Entity> BuildTheaterSeat(double w, double d)
    {
        var hw=w/2; var hd=d/2;
        // The upper rectangle covers y from -0.2·hd to hd. The narrower one (±0.85·hw) fills below
        // it, and two stubs extend 0.25·hw outward from the sides at 0.15·hd.
        return new List<Entity> { ClosedPoly(new Vec2(-hw, -hd*0.2), new Vec2(hw, -hd*0.2), new Vec2(hw, hd), new Vec2(-hw, hd)),
            ClosedPoly(new Vec2(-hw*0.85, -hd), new Vec2(hw*0.85, -hd), new Vec2(hw*0.85, -hd*0.2), new Vec2(-hw*0.85, -hd*0.2)),
            Line(new Vec2(-hw, hd*0.15), new Vec2(-hw - hw*0.25, hd*0.15)),
            Line(new Vec2(hw, hd*0.15), new Vec2(hw + hw*0.25, hd*0.15)) };
    }

    // ===== Helper =====
    private static CadText Txt(string s, Vec2 p, double h) => new CadText { Content = s, Position = p, Height = System.Math.Max(1.5, h) };
    /// <summary>
    /// The vertices are copied into a new list, and IsClosed joins the last point back to the
    /// first, so the start corner is not repeated.
    /// </summary>
    private static CadPolyline ClosedPoly(params Vec2[] pts) => new CadPolyline { Vertices = pts.ToList(), IsClosed = true };
    private static CadLine Line(Vec2 a, Vec2 b) => new CadLine { Start = a, End = b };

    // ---- Ngôn viết tắt ngành MEP/ELV/FP/KIT (string dạng tên -> nhãn cố định) ----
    private static readonly Dictionary<string,string> ChuTu = new(System.StringComparer.Ordinal)
    {
        ["pnl_msb"]="MSB", ["pnl_db"]="DB", ["pnl_ats"]="ATS", ["pnl_mcc"]="MCC", ["pnl_plc"]="PLC", ["pnl_cap"]="CAP",
        ["pnl_inv"]="INV", ["pnl_ev"]="EV", ["pnl_rack"]="RACK", ["pnl_mdf"]="MDF", ["pnl_idf"]="IDF", ["pnl_nvr"]="NVR",
        ["pnl_poe"]="POE", ["pnl_ups"]="UPS", ["pnl_gen"]="GEN", ["pnl_facp"]="FACP", ["pnl_fhc"]="FHC", ["pnl_pa"]="PA",
    };
    /// <summary>
    /// As with the panel table, lookups use the ordinal comparer and are case-sensitive, so keys
    /// must match exactly.
    /// </summary>
    private static readonly Dictionary<string,string> ChuBom = new(System.StringComparer.Ordinal)
    {
        ["pump_booster"]="BP", ["pump_sump"]="SP", ["pump_sewage"]="SWP", ["pump_fire"]="FP", ["pump_jockey"]="JP", ["pump_diesel"]="DP",
    };
    /// <summary>
    /// Keys here share this one table even though they carry different prefixes.
    /// </summary>
    private static readonly Dictionary<string,string> ChuTron = new(System.StringComparer.Ordinal)
    {
        ["det_smoke"]="S", ["det_heat"]="H", ["det_fire"]="F", ["det_gas"]="GAS", ["det_motion"]="PIR", ["mot_m"]="M", ["mot_g"]="G", ["cleanout_sym"]="CO",
    };
    /// <summary>
    /// Like the other tables, this one is static and readonly and is filled once when the class is
    /// initialized.
    /// </summary>
    private static readonly Dictionary<string,string> ChuOng = new(System.StringComparer.Ordinal)
    {
        ["pipe_cold"]="L", ["pipe_hot"]="N", ["pipe_drain"]="T", ["riser_wet"]="WR", ["riser_dry"]="DR",
    };

    /// <summary>
    /// Members carry explicit values 0 to 7, so each number stays fixed if members are reordered.
    /// </summary>
    private enum VanKieu
    {
        Cua = 0,
        Khoa = 1,
        Bi = 2,
        GiamAp = 3,
        Xa = 4,
        Phao = 5,
        DienTu = 6,
        Pccc = 7,
    }
}
