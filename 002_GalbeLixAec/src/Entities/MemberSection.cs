using System;
using System.Collections.Generic;
using System.Globalization;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

/// <summary>
/// TIẾT DIỆN MẶT BẰNG NGANG của một cấu kiện (cột, dầm, giằng): chữ nhật, tròn hoặc thép hình
/// (I, H, C, L, hộp). DTO IMMUTABLE dùng chung cho:<br/>
/// (a) HÌNH NGOÀI TIẾT DIỆN THẬT để vẽ/hit-test trên plan: <see cref="PlanLoops"/>, <see cref="PlanSegments"/>,
/// <see cref="ContainsPoint"/>;<br/>
/// (b) DIỆN TÍCH MẶT CẮT: <see cref="AreaMm2"/>;<br/>
/// (c) NHÃN QUY CÁCH: <see cref="Label"/>.<br/>
/// <br/>
/// Tọa độ cục bộ quanh tâm cấu kiện; đa giác tiết diện xoay cùng góc xoay của cấu kiện.
/// </summary>
public readonly record struct MemberSection(
    MemberSectionShape Shape,
    double WidthMm,
    double DepthMm,
    double FlangeThicknessMm,
    double WebThicknessMm)
{
    /// <summary>Số đoạn cạnh khi đa giác hóa tiết diện tròn.</summary>
    public const int SoDoanTron = 64;

    /// <summary>Cạnh plan nhỏ nhất hợp lệ.</summary>
    public const double MinSizeMm = 1;

    /// <summary>
    /// Dựng tiết diện mặt bằng ngang. Kích thước âm được kẹp về 0.<br/>
    /// <br/>
    /// <b>Tròn</b>: bề sâu bỏ qua, <c>WidthMm = DepthMm = đường kính</c>.
    /// <b>Không phải thép hình</b>: chữ nhật (bề rộng×bề sâu).
    /// <b>Thép hình</b> (<see cref="MemberSectionShapeExtensions.LaThepHinh"/>): đã cho cả độ dày cánh
    /// và bụng dương ⇒ dùng thẳng; ngược lại lấy cỡ danh nghĩa <see cref="MemberSectionCatalog.DanhNghia"/>
    /// cho phần còn thiếu (kể cả bề rộng nếu không dương).
    /// </summary>
    public static MemberSection Create(
        MemberSectionShape shape,
        double widthMm,
        double depthMm,
        double flangeThicknessMm = 0,
        double webThicknessMm = 0)
    {
        double bw = Math.Max(0, widthMm), bd = Math.Max(0, depthMm);
        // Width is the diameter, so Tron(d) relies only on its first argument.
        if (shape == MemberSectionShape.Tron)
            return new MemberSection(MemberSectionShape.Tron, bw, bw, 0, 0); // tròn: bd BỎ QUA
        // Every other non-steel shape collapses to a rectangle, and the thicknesses are dropped.
        if (!shape.LaThepHinh())
            return new MemberSection(MemberSectionShape.Rectangular, bw, bd, 0, 0);
        // Both thicknesses must be positive to skip the catalog. If only one is given, the other
        // still comes from it.
        if (flangeThicknessMm > 0 && webThicknessMm > 0)
            return new MemberSection(shape, bw, bd, flangeThicknessMm, webThicknessMm);
        // The catalog only fills whatever is not positive. A thickness that was given, or a
        // positive width, is kept.
        MemberSection catalog = MemberSectionCatalog.DanhNghia(shape, bd, bw > 0 ? bw : (double?)null);
        return new MemberSection(shape, bw > 0 ? bw : catalog.WidthMm, bd,
            flangeThicknessMm > 0 ? flangeThicknessMm : catalog.FlangeThicknessMm,
            webThicknessMm > 0 ? webThicknessMm : catalog.WebThicknessMm);
    }

    /// <summary>Tiết diện chữ nhật — đường tắt <see cref="Create"/>.</summary>
    public static MemberSection ChuNhat(double widthMm, double depthMm) =>
        Create(MemberSectionShape.Rectangular, widthMm, depthMm);

    /// <summary>Tiết diện tròn (đường kính).</summary>
    public static MemberSection Tron(double duongKinhMm) =>
        Create(MemberSectionShape.Tron, duongKinhMm, duongKinhMm);

    /// <summary>Nửa bề rộng / nửa bề sâu của HỘP BAO.</summary>
    public (double Nua, double NuaDai) NuaHopBao =>
        (WidthMm / 2.0, DepthMm / 2.0);

    /// <summary>
    /// DIỆN TÍCH MẶT CẮT ngang (mm²):<br/>
    /// · TRÒN: π·d²/4; CHỮ NHẬT: b·d;<br/>
    /// · THÉP C/I/H: 2·width·t + max(0; depth-2t)·w;<br/>
    /// · THÉP L: width·w + max(0; depth-w)·w;<br/>
    /// · THÉP HỘP: width·depth - max(0; width-2w)·max(0; depth-2w).<br/>
    /// (t = độ dày cánh, w = độ dày bụng, đã kẹp.)
    /// </summary>
    public double AreaMm2
    {
        get
        {
            // These are the clamped sizes, so the formulas never subtract past zero. For example,
            // I300×150 with t = 10 and w = 6 gives 2·150·10 + 280·6 = 4680 mm². Box 100×100 with w
            // = 5 gives 10000 − 90·90 = 1900 mm².
            double w = Math.Max(0, WidthMm), h = Math.Max(0, DepthMm);
            double t = KepCanh(), wd = KepBung();
            return Shape switch
            {
                MemberSectionShape.Tron => System.Math.PI * w * w / 4.0,
                MemberSectionShape.ThepI or MemberSectionShape.ThepH or MemberSectionShape.ThepC =>
                    2 * w * t + Math.Max(0, h - 2 * t) * wd,
                MemberSectionShape.ThepL => w * wd + Math.Max(0, h - wd) * wd,
                MemberSectionShape.ThepHop => w * h - Math.Max(0, w - 2 * wd) * Math.Max(0, h - 2 * wd),
                _ => w * h,
            };
        }
    }

    /// <summary>
    /// Nhãn quy cách tiết diện (ví dụ "300×200", "D200", "I300×150", "L50×50×5").
    /// </summary>
    public string Label
    {
        get
        {
            // Steel shapes put depth first, while the box puts width first.
            string w = So(WidthMm), d = So(DepthMm);
            return Shape switch
            {
                MemberSectionShape.Tron => "D" + w,
                MemberSectionShape.ThepI => "I" + d + "×" + w,
                MemberSectionShape.ThepH => "H" + d + "×" + w,
                MemberSectionShape.ThepC => "C" + d + "×" + w,
                MemberSectionShape.ThepL => "L" + d + "×" + w + "×" + So(KepBung()),
                MemberSectionShape.ThepHop => "HỘP" + w + "×" + d + "×" + So(KepBung()),
                _ => w + "×" + d,
            };
        }
    }

    /// <summary>
    /// Các vòng đa giác của tiết diện trên mặt bằng: vòng đầu là biên ngoài, các vòng sau là lỗ;
    /// đã xoay theo <paramref name="gocXoayDo"/> (độ) rồi dời tới <paramref name="tam"/>:<br/>
    /// · TRÒN: đa giác <see cref="SoDoanTron"/> cạnh;<br/>
    /// · THÉP I/H: ngoài 12 đỉnh;<br/>
    /// · THÉP C: ngoài 8 đỉnh;<br/>
    /// · THÉP L: ngoài 6 đỉnh;<br/>
    /// · THÉP HỘP: ngoài 4 đỉnh + lỗ 4 đỉnh (nếu còn lỗ).
    /// </summary>
    public IReadOnlyList<IReadOnlyList<Vec2>> PlanLoops(Vec2 tam, double gocXoayDo = 0)
    {
        // Each point is rotated about the local origin before it is shifted to tam. Reversing the
        // order would swing the section about the plan origin.
        double uongXoay = gocXoayDo * System.Math.PI / 180.0;
        var viec = VongCucBo();
        var kq = new List<IReadOnlyList<Vec2>>(viec.Count);
        foreach (List<Vec2> dang in viec)
        {
            var binhDanTlg = new List<Vec2>(dang.Count);
            foreach (Vec2 g in dang)
                binhDanTlg.Add(tam + g.Rotate(uongXoay));
            kq.Add(binhDanTlg);
        }
        return kq;
    }

    /// <summary>Cạnh (P1,P2) của MỌI cạnh các vòng plan (vòng khép kín).</summary>
    public IEnumerable<(Vec2 P1, Vec2 P2)> PlanSegments(Vec2 tam, double gocXoayDo = 0)
    {
        foreach (IReadOnlyList<Vec2> dang in PlanLoops(tam, gocXoayDo))
            if (dang.Count >= 2)
                for (int i = 0; i < dang.Count; i++)
                    yield return (dang[i], dang[(i + 1) % dang.Count]);
    }

    /// <summary>
    /// Test điểm rơi bên trong tiết diện thật (trong vòng ngoài, ngoài mọi lỗ).
    /// </summary>
    public bool ContainsPoint(Vec2 tam, double gocXoayDo, Vec2 p)
    {
        var pv = PlanLoops(tam, gocXoayDo);
        // A degenerate outer loop contains nothing.
        if (pv.Count == 0 || pv[0].Count < 3) return false;
        if (!AecSlab.PointInPolygon(p, pv[0])) return false;
        // A point inside any hole of 3 or more vertices is outside the material.
        for (int lỗ = 1; lỗ < pv.Count; lỗ++)
            if (pv[lỗ].Count >= 3 && AecSlab.PointInPolygon(p, pv[lỗ])) return false;
        return true;
    }

    // ── NỘI BỘ ──

    /// <summary>Độ dày cánh đã kẹp trong [0; bề sâu/2].</summary>
    private double KepCanh() => Math.Clamp(FlangeThicknessMm, 0, System.Math.Max(0, DepthMm) / 2);

    /// <summary>Độ dày bụng đã kẹp theo loại tiết diện.</summary>
    private double KepBung() => Shape switch
    {
        MemberSectionShape.ThepI => Math.Clamp(WebThicknessMm, 0, Math.Max(0, WidthMm)),
        MemberSectionShape.ThepH => Math.Clamp(WebThicknessMm, 0, Math.Max(0, WidthMm)),
        MemberSectionShape.ThepC => Math.Clamp(WebThicknessMm, 0, Math.Max(0, WidthMm)),
        MemberSectionShape.ThepL => Math.Clamp(WebThicknessMm, 0, Math.Max(0, Math.Min(WidthMm, DepthMm))),
        MemberSectionShape.ThepHop => Math.Clamp(WebThicknessMm, 0, Math.Max(0, Math.Min(WidthMm, DepthMm)) / 2),
        _ => Math.Clamp(WebThicknessMm, 0, Math.Max(0, WidthMm)),
    };

    private List<List<Vec2>> VongCucBo()
    {
        double w = System.Math.Max(0, WidthMm), dep = System.Math.Max(0, DepthMm);
        double hw = w / 2, hd = dep / 2;
        switch (Shape)
        {
            case MemberSectionShape.Tron:
            {
                // The polygon's vertices lie on the circle, so its area is about 0.16% below the
                // π·d²/4 that AreaMm2 reports.
                double R = hw;
                var tron = new List<Vec2>(SoDoanTron);
                for (int doan = 0; doan < SoDoanTron; doan++)
                {
                    // The first vertex is on the +x axis, and the vertices then run
                    // counter-clockwise.
                    double goc = 2 * Math.PI * doan / SoDoanTron;
                    tron.Add(new Vec2(R * Math.Cos(goc), R * Math.Sin(goc)));
                }
                return [tron];
            }
            case MemberSectionShape.ThepI or MemberSectionShape.ThepH:
            {
                // The web is centred on x = 0, so each side takes half its thickness. The clamp to
                // width keeps it inside the flanges.
                double canh = KepCanh(), ngan = KepBung() / 2;
                return
                [
                    // NGOÀI 12 đỉnh (bụng dày 2·ngan).
                    new List<Vec2>(12)
                    {
                        new(-hw, -hd), new(hw, -hd), new(hw, -hd + canh), new(ngan, -hd + canh),
                        new(ngan, hd - canh), new(hw, hd - canh), new(hw, hd), new(-hw, hd),
                        new(-hw, hd - canh), new(-ngan, hd - canh), new(-ngan, -hd + canh), new(-hw, -hd + canh),
                    },
                ];
            }
            case MemberSectionShape.ThepC:
            {
                // The web sits flush with the left edge at full thickness, and the flanges open
                // towards +x.
                double canh = KepCanh(), ngan = KepBung();
                return
                [
                    new List<Vec2>(8)
                    {
                        new(-hw, -hd), new(hw, -hd), new(hw, -hd + canh), new(-hw + ngan, -hd + canh),
                        new(-hw + ngan, hd - canh), new(hw, hd - canh), new(hw, hd), new(-hw, hd),
                    },
                ];
            }
            case MemberSectionShape.ThepL:
            {
                // Both legs share the one thickness, one along the bottom edge and one along the
                // left edge. Clamping to the shorter side keeps the inner corner inside the box.
                double ngan = KepBung();
                return
                [
                    new List<Vec2>(6)
                    {
                        new(-hw, -hd), new(hw, -hd), new(hw, -hd + ngan), new(-hw + ngan, -hd + ngan),
                        new(-hw + ngan, hd), new(-hw, hd),
                    },
                ];
            }
            case MemberSectionShape.ThepHop:
            {
                double o = KepBung();
                var ngoai = new List<Vec2>
                {
                    new(-hw, -hd), new(hw, -hd), new(hw, hd), new(-hw, hd),
                };
                // The wall is clamped to half the smaller side, so tw and td are never negative.
                // For example, 100×60 with a 30 wall gives td = 0, which yields a solid rectangle
                // with no hole.
                double tw = hw - o, td = hd - o; // lỗ trong; không có lỗ nếu ≤0
                if (tw <= 0 || td <= 0) return [ngoai];
                // The hole runs in the opposite winding to the outer loop, and ContainsPoint
                // treats every loop after the first as a hole.
                var lo = new List<Vec2>
                {
                    new(-tw, -td), new(-tw, td), new(tw, td), new(tw, -td),
                };
                return [ngoai, lo];
            }
            // This branch covers the rectangle and any shape not listed above.
            default:
                return
                [
                    new List<Vec2>(4) { new(-hw, -hd), new(hw, -hd), new(hw, hd), new(-hw, hd) },
                ];
        }
    }

    /// <summary>
    /// The invariant culture keeps the decimal point as "." whatever the user's locale. Up to 3
    /// decimals are kept, with trailing zeros dropped, so 200 becomes "200" and 12.5 becomes
    /// "12.5".
    /// </summary>
    private static string So(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}
