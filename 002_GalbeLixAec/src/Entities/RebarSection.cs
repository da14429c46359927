using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

/// <summary>Một thanh thép nhìn theo mặt cắt — tâm và đường kính, chưa có chiều.</summary>
/// <param name="Center">Tâm thanh trên mặt cắt, mm.</param>
/// <param name="DiameterMm">Đường kính danh nghĩa D, mm.</param>
public readonly record struct RebarDot(Vec2 Center, double DiameterMm);

/// <summary>Hình vẽ một mặt cắt cốt thép — phần tính, không gắn vào màn hình.</summary>
public sealed class RebarSectionGeometry
{
    /// <summary>Khung bao quanh tiết diện (mép đổ bê tông); các đoạn (từ, đến), mm.</summary>
    public List<(Vec2 From, Vec2 To)> Outline { get; } = new();

    /// <summary>Khung đai — rỗi vào trong mép bê tông một lớp bảo vệ + nửa đường kính đai.</summary>
    public List<(Vec2 From, Vec2 To)> Stirrup { get; } = new();

    /// <summary>Tâm mọi thanh dọc xếp theo mẫu — một <see cref="RebarDot"/> mỗi thanh.</summary>
    public List<RebarDot> Bars { get; } = new();
}

/// <summary>
/// Tiết diện ngang cột/dầm với cốt thép dọc và cốt đai — nơi duy nhất đặt ra câu "bó thép có lọt không".
/// </summary>
/// <remarks>
/// <para>
/// Không có bản vẽ mặt cắt thì số đếm thanh dọc chỉ là một dòng chữ: 12 thanh D16 hay 6 thanh D25
/// đều "đủ số", và chính sai lầm tiết diện mới là cái sụp ở tầng hai — không phải số đếm.
/// </para>
/// </remarks>
public static class RebarSection
{
    /// <summary>Khoảng hở giữa mép hai thanh liền kề — đá dăm không lọt vào giữa hai thanh thì rỗ.</summary>
    public const double MinClearMm = 25;

    /// <param name="shape">Tiết diện cấu kiện đang chứa thép; <see cref="RebarHost.MemberShape"/>.</param>
    /// <param name="bars">Mọi danh mục thép chui vào cấu kiện đó.</param>
    /// <param name="stirrup">Đai của cùng cấu kiện, null nếu bản vẽ không gắn đai nào.</param>
    /// <param name="origin">Tâm tiết diện trên mặt phẳng; mặc định gốc toạ độ.</param>
    public static RebarSectionGeometry Build(
        RebarHost.MemberShape shape,
        IReadOnlyList<AecRebar> bars,
        AecStirrup stirrup,
        Vec2 origin = default)
    {
        var geom = new RebarSectionGeometry();
        double hx = shape.WidthMm / 2, hy = shape.DepthMm / 2;
        // A zero or negative width or depth gives an empty geometry with no outline, stirrup or
        // bars.
        if (hx <= 0 || hy <= 0) return geom;

        geom.Outline.AddRange(KhungChuNhat(origin, hx, hy));

        // Lớp bảo vệ tính đến mép đai, nên tim đai còn lùi thêm nửa đường kính đai nữa.
        double dai = stirrup?.DiameterMm ?? 0;
        if (stirrup != null)
        {
            double voi = stirrup.CoverMm + dai / 2;
            // The stirrup frame is left out when cover plus half its diameter uses up the
            // half-size, but bars are still placed.
            if (hx - voi > 0 && hy - voi > 0)
                geom.Stirrup.AddRange(KhungChuNhat(origin, hx - voi, hy - voi));
        }

        foreach (var t in bars ?? Array.Empty<AecRebar>())
        {
            // Null entries, a count of zero or less, and a diameter of zero or less are skipped.
            if (t == null || t.Count <= 0 || t.DiameterMm <= 0) continue;

            // Tim thanh nằm trên "mặt phẳng thép" cách mép bê tông một lớp bảo vệ + kẹp đai +
            // nửa đường kính, chứ không phải trên thẳng mép bê tông — nếu không sẽ lọt ra ngoài.
            double voi = t.CoverMm + dai + t.DiameterMm / 2;
            // These are the half-sizes of the rectangle of bar centres. Example: width 300, cover
            // 25, stirrup 8, D20 gives 150 − (25 + 8 + 10) = 107.
            double bx = hx - voi, by = hy - voi;
            // A set that does not fit is dropped from the drawing without notice; RebarAudit
            // reports it as DoesNotFit using the same offset.
            if (bx < 0 || by < 0) continue;

            foreach (var tam in ViTriThanh(t.Placement, t.Count, origin, bx, by))
                geom.Bars.Add(new RebarDot(tam, t.DiameterMm));
        }

        return geom;
    }

    private static IEnumerable<(Vec2 From, Vec2 To)> KhungChuNhat(Vec2 tam, double hx, double hy)
    {
        var sw = tam + new Vec2(-hx, -hy);
        var se = tam + new Vec2(hx, -hy);
        var ne = tam + new Vec2(hx, hy);
        var nw = tam + new Vec2(-hx, hy);
        yield return (sw, se);
        yield return (se, ne);
        yield return (ne, nw);
        yield return (nw, sw);
    }

    /// <summary>
    /// Vị trí tâm từng thanh. <see cref="RebarPlacement.Bottom"/> và <see cref="RebarPlacement.Top"/>
    /// rải đều trên một cạnh; các kiểu còn lại đặt thanh ở 4 góc rồi rải đều dọc chu vi.
    /// </summary>
    private static IEnumerable<Vec2> ViTriThanh(RebarPlacement kieu, int soThanh, Vec2 tam, double hx, double hy)
    {
        switch (kieu)
        {
            case RebarPlacement.Bottom:
                return RaiTrenCanh(tam + new Vec2(-hx, -hy), tam + new Vec2(hx, -hy), soThanh);

            case RebarPlacement.Top:
                return RaiTrenCanh(tam + new Vec2(-hx, hy), tam + new Vec2(hx, hy), soThanh);

            default:
                return RaiQuanhChuVi(tam, hx, hy, soThanh);
        }
    }

    private static IEnumerable<Vec2> RaiTrenCanh(Vec2 a, Vec2 b, int n)
    {
        if (n <= 0) yield break;
        // A single bar goes at the midpoint, which also avoids dividing by n-1 = 0.
        if (n == 1) { yield return new Vec2((a.X + b.X) / 2, (a.Y + b.Y) / 2); yield break; }
        for (int i = 0; i < n; i++)
        {
            // The end points are included. Example: 3 bars with hx = 107 sit at x = −107, 0 and
            // 107.
            double t = (double)i / (n - 1);
            yield return new Vec2(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
        }
    }

    private static IEnumerable<Vec2> RaiQuanhChuVi(Vec2 tam, double hx, double hy, int n)
    {
        var goc = new[]
        {
            tam + new Vec2(-hx, -hy), tam + new Vec2(hx, -hy),
            tam + new Vec2(hx, hy),  tam + new Vec2(-hx, hy),
        };

        // Four or fewer bars fill corners in the order SW, SE, NE, NW. So 2 bars sit on the bottom
        // corners and 3 leave NW empty.
        if (n <= 4) { for (int i = 0; i < n; i++) yield return goc[i]; yield break; }
        foreach (var g in goc) yield return g;

        var canh = new[] { 2 * hx, 2 * hy, 2 * hx, 2 * hy };
        double tong = canh.Sum();
        int bo = n - 4;

        var chia = new int[4];
        var phanDu = new (double du, int canh)[4];
        // tong is zero only when hx and hy are both zero, which Build allows because it rejects
        // only negative offsets; every extra bar then goes to side 0, and they all land on the
        // same point.
        if (tong <= 0) { chia[0] = bo; }
        else
        {
            int da = 0;
            for (int i = 0; i < 4; i++)
            {
                // Largest-remainder split in proportion to side length. Example: 5 extra bars on a
                // 200×100 rectangle give quotas 1.67, 0.83, 1.67, 0.83, floored to 1, 0, 1, 0; the
                // 3 left over go to sides 1, 3 and 0, giving 2, 1, 1, 1.
                double y = bo * canh[i] / tong;
                chia[i] = (int)Math.Floor(y);
                phanDu[i] = (y - chia[i], i);
                da += chia[i];
            }

            // Cạnh có phần dư lớn nhất được ưu tiên nhận nốt thanh còn dư — dàn đều theo tỉ lệ chu vi.
            foreach (var (_, canhIndex) in phanDu.OrderByDescending(x => x.du).ThenBy(x => x.canh))
            {
                if (da >= bo) break;
                chia[canhIndex]++;
                da++;
            }
        }

        for (int i = 0; i < 4; i++)
        {
            if (chia[i] <= 0) continue;
            // Side i runs from corner i to corner i+1 (SW→SE→NE→NW), and side 3 wraps back to SW.
            var a = goc[i]; var b = goc[(i + 1) % 4];
            for (int k = 1; k <= chia[i]; k++)
            {
                // k/(count+1) leaves out both end corners, which are already emitted. Example: 2
                // bars on a side sit at 1/3 and 2/3 of it.
                double t = (double)k / (chia[i] + 1);
                yield return new Vec2(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
            }
        }
    }
}
