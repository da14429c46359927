using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

/// <summary>
/// Offsets polylines and measures corner extensions; every length is in drawing units and the sign
/// of the distance picks the side.
/// </summary>
public static class TuyenBeRong
{
    public const double MiterLimit = 4.0;

    /// <summary>
    /// Dời tuyến song song một khoảng theo đơn vị dựng, về phía <c>Perp()</c> của chiều đi khi
    /// khoảng cách dương. Các điểm liên tiếp trùng nhau coi là một đỉnh.
    /// </summary>
    public static IReadOnlyList<Vec2> Offset(IReadOnlyList<Vec2> path, double khoangCach)
    {
        var pts = LocDinhTrung(path);
        // Fewer than two distinct points give no direction, so an empty outline is returned.
        if (pts.Count < 2)
        {
            return [];
        }

        int n = pts.Count;
        var dir = new Vec2[n - 1];
        for (int i = 0; i < n - 1; i++)
        {
            dir[i] = (pts[i + 1] - pts[i]).Normalized();
        }

        var outline = new List<Vec2>(n) { pts[0] + dir[0].Perp() * khoangCach };
        for (int i = 1; i < n - 1; i++)
        {
            var prev = dir[i - 1].Perp() * khoangCach;
            var next = dir[i].Perp() * khoangCach;
            double cross = Vec2.Cross(dir[i - 1], dir[i]);
            // Collinear or exactly reversed edges have no single crossing, so the vertex is
            // shifted by the incoming normal only.
            if (Math.Abs(cross) < 1e-9)
            {
                outline.Add(pts[i] + prev);
                continue;
            }

            // Solves where the two offset edges meet: t is the distance along the incoming offset
            // edge from the vertex plus prev to that crossing.
            double t = Vec2.Cross(next - prev, dir[i]) / cross;
            var giao = pts[i] + prev + dir[i - 1] * t;
            double max = Math.Abs(khoangCach) * MiterLimit;
            // A very sharp turn sends the crossing far away; past four times the distance the
            // corner is bevelled at the bisector instead.
            if (Vec2.Distance(giao, pts[i]) > max)
            {
                var chia = (prev + next).Normalized();
                // A near-reversal makes prev and next cancel, so the bisector is degenerate and
                // the incoming offset point is used.
                giao = pts[i] + (chia.Length < 0.5 ? prev : chia * Math.Abs(khoangCach));
            }

            outline.Add(giao);
        }

        outline.Add(pts[n - 1] + dir[n - 2].Perp() * khoangCach);
        return outline;
    }

    /// <summary>Bỏ điểm bị lặp liên tiếp; giữ đỉnh đầu và cuối.</summary>
    public static List<Vec2> LocDinhTrung(IReadOnlyList<Vec2> nguon)
    {
        var pts = new List<Vec2>(nguon.Count);
        foreach (Vec2 p in nguon)
        {
            if (pts.Count == 0 || Vec2.Distance(pts[^1], p) > 1e-9)
            {
                pts.Add(p);
            }
        }

        return pts;
    }

    /// <summary>
    /// Độ nhô của góc tại đỉnh tuyến: nửa rộng nhân <c>tan(θ/2)</c>, với θ là góc giữa hai chiều
    /// vào và ra, giới hạn tối đa 4 lần nửa rộng. Trả 0 khi một chiều suy biến hoặc hai chiều trùng nhau.
    /// </summary>
    public static double VungGoc(Vec2 vao, Vec2 ra, double nuaRong)
    {
        var a = vao.Normalized();
        var b = ra.Normalized();
        if (a.Length < 0.5 || b.Length < 0.5)
        {
            return 0;
        }

        double theta = Math.Acos(Math.Clamp(Vec2.Dot(a, b), -1.0, 1.0));
        if (theta < 1e-9)
        {
            return 0;
        }

        double tk = Math.Tan(theta / 2.0);
        // Near a reversal tan(θ/2) grows without bound; it is capped at 4, so a 90° turn with
        // half-width 100 gives 100.
        return Math.Abs(nuaRong) * Math.Min(double.IsFinite(tk) ? tk : MiterLimit, MiterLimit);
    }
}
