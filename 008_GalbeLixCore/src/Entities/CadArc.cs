using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

/// <summary>
/// Cung tròn ba điểm: đầu, một điểm trên cung (thường là điểm giữa) và cuối. Tâm, bán kính và góc quét
/// suy ra từ ba điểm, nên mọi phép biến đổi (kể cả đối xứng) chỉ cần ánh xạ ba điểm.
/// </summary>
public sealed class CadArc : Entity
{
    public Vec2 Start { get; set; }
    public Vec2 Mid { get; set; }
    public Vec2 End { get; set; }

    /// <summary>Đường tròn qua ba điểm; false khi ba điểm thẳng hàng hoặc trùng nhau.</summary>
    public bool TryGetCircle(out Vec2 center, out double radius)
    {
        center = default;
        radius = 0;
        var ab = Mid - Start;
        var ac = End - Start;
        double d = 2 * ab.Cross(ac);
        double scale = Math.Max(ab.Length, ac.Length);
        // Thẳng hàng (diện tích tam giác ~ 0 so với cỡ) ⇒ không có đường tròn.
        if (scale < 1e-12 || Math.Abs(d) < 1e-12 * scale * scale) return false;
        double ab2 = ab.Dot(ab), ac2 = ac.Dot(ac);
        var off = new Vec2(ac.Y * ab2 - ab.Y * ac2, ab.X * ac2 - ac.X * ab2) / d;
        center = Start + off;
        radius = off.Length;
        return double.IsFinite(radius);
    }

    /// <summary>Tâm, bán kính, góc đầu (rad) và góc quét có dấu (dương = ngược kim, đi qua <see cref="Mid"/>).</summary>
    public bool TryGetSweep(out Vec2 center, out double radius, out double startAngle, out double sweep)
    {
        startAngle = sweep = 0;
        if (!TryGetCircle(out center, out radius)) return false;
        startAngle = (Start - center).Angle;
        double ccwEnd = ChuanHoa((End - center).Angle - startAngle);
        double ccwMid = ChuanHoa((Mid - center).Angle - startAngle);
        // Điểm giữa nằm trên nhánh ngược kim ⇒ quét dương; không thì đi thuận kim.
        sweep = ccwMid <= ccwEnd ? ccwEnd : ccwEnd - 2 * Math.PI;
        return true;
    }

    private static double ChuanHoa(double a)
    {
        a %= 2 * Math.PI;
        return a < 0 ? a + 2 * Math.PI : a;
    }

    /// <summary>Tiếp tuyến (đơn vị) tại điểm cuối, theo chiều đi của cung.</summary>
    public bool TryEndTangent(out Vec2 dir)
    {
        dir = default;
        if (!TryGetSweep(out var c, out _, out _, out var sweep)) return false;
        var radial = (End - c).Normalized();
        dir = sweep >= 0 ? radial.Perp() : -radial.Perp();
        return dir.Length > 1e-9;
    }

    /// <summary><paramref name="segments"/> đoạn (segments + 1 điểm) từ đầu tới cuối; ba điểm thẳng hàng ⇒ đoạn đầu–cuối.</summary>
    public List<Vec2> SamplePoints(int segments)
    {
        if (segments < 1) segments = 1;
        if (!TryGetSweep(out var c, out var r, out var a0, out var sweep))
            return new List<Vec2> { Start, End };
        var pts = new List<Vec2>(segments + 1);
        for (int i = 0; i <= segments; i++)
        {
            double a = a0 + sweep * i / segments;
            pts.Add(i == 0 ? Start : i == segments ? End : c + new Vec2(Math.Cos(a), Math.Sin(a)) * r);
        }
        return pts;
    }

    /// <summary>Số đoạn để dây cung lệch khỏi cung không quá <paramref name="saiSo"/>, trong 1..<paramref name="toiDa"/>.</summary>
    public int SoDoanChoSaiSo(double saiSo, int toiDa)
    {
        if (toiDa < 1) toiDa = 1;
        if (!TryGetSweep(out _, out var r, out _, out var sweep)) return 1;
        if (!(saiSo > 0) || saiSo >= r) return Math.Min(toiDa, 2);
        // Dây của góc θ lệch r(1 − cos(θ/2)); θ lớn nhất cho sai số: 2·acos(1 − saiSo/r).
        double buoc = 2 * Math.Acos(1 - saiSo / r);
        double n = Math.Ceiling(Math.Abs(sweep) / buoc);
        return (int)Math.Clamp(double.IsFinite(n) ? n : toiDa, 1, toiDa);
    }

    /// <summary>Điểm (theo góc quanh tâm) nằm trong góc quét, nới <paramref name="tolRad"/> ở hai đầu.</summary>
    private static bool TrenCung(Vec2 p, Vec2 c, double a0, double sweep, double tolRad)
    {
        double goc = (p - c).Angle;
        double d = sweep >= 0 ? ChuanHoa(goc - a0) : ChuanHoa(a0 - goc);
        return d <= Math.Abs(sweep) + tolRad || d >= 2 * Math.PI - tolRad;
    }

    public override IEnumerable<Vec2> GetSnapPoints()
    {
        yield return Start;
        yield return End;
        yield return Mid;
        if (TryGetCircle(out var c, out _)) yield return c;
    }

    public override bool HitTest(Vec2 world, double tol)
    {
        if (!TryGetSweep(out var c, out var r, out var a0, out var sweep))
            return CadLine.PointToSegmentDistance(world, Start, End) <= tol;
        if (Math.Abs(Vec2.Distance(world, c) - r) > tol) return false;
        return TrenCung(world, c, a0, sweep, r > 1e-12 ? tol / r : 0);
    }

    public override bool TryGetBounds(out Vec2 min, out Vec2 max)
    {
        min = new Vec2(Math.Min(Start.X, End.X), Math.Min(Start.Y, End.Y));
        max = new Vec2(Math.Max(Start.X, End.X), Math.Max(Start.Y, End.Y));
        if (!TryGetSweep(out var c, out var r, out var a0, out var sweep))
            return true;
        // Các điểm phần tư nằm trong cung nới khung bao.
        for (int k = 0; k < 4; k++)
        {
            var q = c + new Vec2(Math.Cos(k * Math.PI / 2), Math.Sin(k * Math.PI / 2)) * r;
            if (!TrenCung(q, c, a0, sweep, 1e-12)) continue;
            min = new Vec2(Math.Min(min.X, q.X), Math.Min(min.Y, q.Y));
            max = new Vec2(Math.Max(max.X, q.X), Math.Max(max.Y, q.Y));
        }
        return true;
    }

    public override bool IntersectsRect(Vec2 min, Vec2 max)
    {
        var pts = SamplePoints(32);
        for (int i = 0; i + 1 < pts.Count; i++)
            if (RectSelection.SegmentIntersectsRect(pts[i], pts[i + 1], min, max)) return true;
        return false;
    }

    public override bool ContainedInRect(Vec2 min, Vec2 max)
        => TryGetBounds(out var a, out var b)
           && a.X >= min.X && b.X <= max.X && a.Y >= min.Y && b.Y <= max.Y;

    /// <summary>Ánh xạ ba điểm; phép đối xứng tự đảo chiều quét vì điểm giữa đi theo.</summary>
    public override void Transform(Func<Vec2, Vec2> map)
    {
        Start = map(Start);
        Mid = map(Mid);
        End = map(End);
    }

    public override IReadOnlyList<Grip> GetGrips() => new[]
    {
        new Grip(Id, 0, Start, GripKind.Endpoint),
        new Grip(Id, 1, End, GripKind.Endpoint),
        new Grip(Id, 2, Mid, GripKind.Midpoint),
    };

    public override void MoveGrip(int index, Vec2 newWorld)
    {
        switch (index)
        {
            case 0: Start = newWorld; break;
            case 1: End = newWorld; break;
            case 2: Mid = newWorld; break;
        }
    }

    protected override Entity CloneCore() => new CadArc { Start = Start, Mid = Mid, End = End };

    public override void ApplyGeometryFrom(Entity source)
    {
        base.ApplyGeometryFrom(source);
        if (source is CadArc a)
        {
            Start = a.Start; Mid = a.Mid; End = a.End;
        }
    }
}
