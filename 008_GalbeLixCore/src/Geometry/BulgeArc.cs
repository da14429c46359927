namespace GalbeLix.Core.Geometry;

/// <summary>
/// Đoạn cong của polyline theo bulge = tan(góc ôm / 4): dương là cung ngược kim từ đầu tới cuối,
/// âm là thuận kim, 0 (hoặc không hữu hạn) là đoạn thẳng.
/// </summary>
public static class BulgeArc
{
    private const double Nho = 1e-9;

    public static bool IsStraight(double bulge) => !double.IsFinite(bulge) || Math.Abs(bulge) < Nho;

    /// <summary>Bulge của cung có góc ôm (rad, có dấu theo chiều quay).</summary>
    public static double FromIncludedAngle(double includedAngle) => Math.Tan(includedAngle / 4.0);

    /// <summary>Tâm, bán kính, góc đầu (rad) và góc quét có dấu của đoạn cong; false với đoạn thẳng hoặc hai đầu trùng.</summary>
    public static bool TryResolve(Vec2 a, Vec2 b, double bulge, out Vec2 center, out double radius,
        out double startAngle, out double sweep)
    {
        center = default;
        radius = startAngle = sweep = 0;
        var day = b - a;
        double c = day.Length;
        if (IsStraight(bulge) || c < Nho) return false;
        sweep = 4.0 * Math.Atan(bulge);
        // Khoảng từ trung điểm dây tới tâm: (c/2)·(1 − b²)/(2b), về phía trái của a→b khi bulge dương.
        double h = c * (1 - bulge * bulge) / (4.0 * bulge);
        center = (a + b) / 2 + day.Perp().Normalized() * h;
        radius = Vec2.Distance(center, a);
        startAngle = (a - center).Angle;
        return true;
    }

    /// <summary>Điểm giữa cung (đoạn thẳng: trung điểm dây).</summary>
    public static Vec2 MidPoint(Vec2 a, Vec2 b, double bulge)
    {
        var giua = (a + b) / 2;
        if (IsStraight(bulge)) return giua;
        var day = b - a;
        // Độ võng = bulge · c/2, về phía phải của a→b khi bulge dương.
        return giua - day.Perp().Normalized() * (bulge * day.Length / 2.0);
    }

    /// <summary><paramref name="soDoan"/> điểm dọc cung, không gồm điểm đầu, gồm điểm cuối (đoạn thẳng: chỉ điểm cuối).</summary>
    public static List<Vec2> Sample(Vec2 a, Vec2 b, double bulge, int soDoan = 8)
    {
        if (soDoan < 1) soDoan = 1;
        if (!TryResolve(a, b, bulge, out var c, out var r, out var a0, out var quet))
            return new List<Vec2> { b };
        var pts = new List<Vec2>(soDoan);
        for (int i = 1; i < soDoan; i++)
        {
            double t = a0 + quet * i / soDoan;
            pts.Add(c + new Vec2(Math.Cos(t), Math.Sin(t)) * r);
        }
        pts.Add(b);
        return pts;
    }

    /// <summary>Nới khung bao theo đoạn: hai đầu và các điểm phần tư nằm trên cung.</summary>
    public static void ExpandBounds(Vec2 a, Vec2 b, double bulge, ref Vec2 min, ref Vec2 max)
    {
        void Gom(Vec2 p, ref Vec2 lo, ref Vec2 hi)
        {
            lo = new Vec2(Math.Min(lo.X, p.X), Math.Min(lo.Y, p.Y));
            hi = new Vec2(Math.Max(hi.X, p.X), Math.Max(hi.Y, p.Y));
        }
        Gom(a, ref min, ref max);
        Gom(b, ref min, ref max);
        if (!TryResolve(a, b, bulge, out var c, out var r, out var a0, out var quet)) return;
        for (int k = -4; k <= 4; k++)
        {
            // Góc phần tư k·π/2 nằm trong quét (tính từ a0 theo chiều của quet) thì thuộc cung.
            double goc = k * Math.PI / 2;
            double d = (goc - a0) * Math.Sign(quet);
            d %= 2 * Math.PI;
            if (d < 0) d += 2 * Math.PI;
            if (d <= Math.Abs(quet)) Gom(c + new Vec2(Math.Cos(goc), Math.Sin(goc)) * r, ref min, ref max);
        }
    }
}
