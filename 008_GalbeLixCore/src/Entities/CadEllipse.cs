/*
 * Models a full ellipse or an elliptical arc from a center, a major-axis end point, a minor radius
 * and a parameter range. Sweep folds EndParam minus StartParam into (0, 2π], treating near-zero
 * and near-full turns as a closed ellipse. IsFull and the range test ChuaThamSo build on Sweep.
 * PointAt maps a parameter to a world point along the major and minor unit axes. Bounds, snap
 * points, picking, rectangle tests and Transform are all built from these helpers. Axes shorter
 * than 1e-12 are treated as collapsed, which yields zero radii, the center or a zero parameter.
 */
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

/// <summary>Duong elip natif: tam + truc lon (ban kinh = khoang cach tam-dinh) + ban kinh nho
/// + cung lech (start/sweep).</summary>
public sealed class CadEllipse : Entity
{
    /// <summary>
    /// Tolerance in radians within which a sweep is treated as a full turn.
    /// </summary>
    private const double TolTron = 1e-4;

    public Vec2 Center { get; set; }
    public Vec2 MajorAxisEnd { get; set; }
    public double MinorRadius { get; set; }
    /// <summary>Tham so bat dau cua cung (rad).</summary>
    public double StartParam { get; set; }
    /// <summary>
    /// With the default StartParam of 0, this range gives a closed ellipse.
    /// </summary>
    public double EndParam { get; set; } = Math.PI * 2;

    public double Sweep
    {
        get
        {
            // NaN/+-Inf hoac |w| > 4pi: coi la full.
            var w = EndParam - StartParam;
            // Non-finite spans, or spans larger than two turns, are treated as a full ellipse.
            if (!double.IsFinite(w) || Math.Abs(w) > 4.0 * Math.PI)
                return Math.PI * 2;
            if (Math.Abs(w - Math.PI * 2) < TolTron)
                return Math.PI * 2;
            // Negative spans wrap to positive, so the arc always runs forward from StartParam. For
            // example, Start π and End 0 gives -π, then π after wrapping; a span of 2π+0.5 gives
            // 0.5.
            w %= Math.PI * 2;
            if (w < 0) w += Math.PI * 2;
            return w < TolTron || w > Math.PI * 2 - TolTron ? Math.PI * 2 : w;
        }
    }

    /// <summary>True khi Sweep ~ 2pi (elip kin).</summary>
    public bool IsFull => Math.Abs(Sweep - Math.PI * 2) < 1e-9;

    public override bool TryGetBounds(out Vec2 min, out Vec2 max)
    {
        (min, max) = GetBounds();
        // Always true, because GetBounds returns a box even for a collapsed ellipse.
        return true;
    }

    public double MajorRadius
    {
        get
        {
            var l = Vec2.Distance(Center, MajorAxisEnd);
            // Lengths below 1e-12 are snapped to 0 so that later checks see the axis as collapsed.
            return l < 1e-12 ? 0.0 : l;
        }
    }

    public Vec2 MajorAxisUnit
    {
        get
        {
            var m = MajorRadius;
            // Returns the zero vector when the axis has collapsed, which avoids dividing by zero.
            return m < 1e-12 ? Vec2.Zero : (MajorAxisEnd - Center) * (1.0 / m);
        }
    }

    public Vec2 MinorAxisUnit => MajorAxisUnit.Perp();

    // Bán nhỏ = khoảng cách vuông góc từ điểm kéo tới trục chính.
    public static double ComputeMinorRadius(Vec2 center, Vec2 majorAxisEnd, Vec2 pickPoint)
    {
        var major = Vec2.Distance(center, majorAxisEnd);
        if (major < 1e-12) return 0.0;
        var u = (majorAxisEnd - center) * (1.0 / major);
        // Absolute perpendicular offset from the major axis. For example, center (0,0), end (10,0)
        // and pick (3,4) gives 4.
        return Math.Abs(Vec2.Dot(pickPoint - center, u.Perp()));
    }

    public Vec2 PointAt(double radians)
    {
        var u = MajorAxisUnit;
        var v = MinorAxisUnit;
        var a = MajorRadius;
        var b = MinorRadius;
        // At t=0 this gives MajorAxisEnd; at t=π/2 it gives the minor vertex Center+v*b.
        return Center + u * (a * Math.Cos(radians)) + v * (b * Math.Sin(radians));
    }

    public IEnumerable<Vec2> SamplePoints(int segments)
    {
        // Fewer than 3 segments are raised to 3.
        if (segments < 3) segments = 3;
        if (IsFull)
        {
            // A closed ellipse yields exactly `segments` points, with no repeated start point. An
            // arc yields segments+1 points that include both ends, e.g. 32 or 33.
            for (var i = 0; i < segments; i++)
                yield return PointAt(Math.PI * 2 * i / segments);
            yield break;
        }
        var sw = Sweep;
        for (var i = 0; i <= segments; i++)
            yield return PointAt(StartParam + sw * i / segments);
    }

    public double ParamOf(Vec2 p)
    {
        var a = MajorRadius;
        var b = MinorRadius;
        if (a < 1e-12 || b < 1e-12) return 0.0;
        var d = p - Center;
        // Dividing by the radii gives the ellipse parameter rather than the geometric angle. For
        // example, a=10, b=5 and local point (0,5) gives atan2(1,0)=π/2. The result lies in [0,
        // 2π).
        var t = Math.Atan2(Vec2.Dot(d, MinorAxisUnit) / b, Vec2.Dot(d, MajorAxisUnit) / a);
        return t < 0 ? t + Math.PI * 2 : t;
    }

    /// <summary>Tham số elip từ góc cong (PointAt inverse).</summary>
    public double ParamFromAngle(double angleRad)
    {
        var a = MajorRadius;
        var b = MinorRadius;
        if (a < 1e-12 || b < 1e-12) return angleRad;
        // Solves tanθ = (b sin t)/(a cos t) for t, using angleRad as is with no major-axis
        // rotation removed. For example, a=2, b=1 and θ=π/4 gives atan(2) ≈ 1.107, and PointAt
        // there lies at 45°.
        var t = Math.Atan2(a * Math.Sin(angleRad), b * Math.Cos(angleRad));
        return t < 0 ? t + Math.PI * 2 : t;
    }

    public bool ChuaThamSo(double t, double tolRad = 1e-9)
    {
        if (IsFull) return true;
        // Measures t's offset from StartParam, folded into [-tolRad, 2π-tolRad), and accepts it
        // when it is at most Sweep+tolRad. For example, Start π/2, Sweep π and t=2 gives 0.43,
        // which is inside; t=0.1 folds to 4.81, which is outside.
        var d = t - StartParam;
        if (!double.IsFinite(d)) return false;   // NaN/Inf -> false
        d %= Math.PI * 2;
        if (d < -tolRad) d += Math.PI * 2;
        // Offsets just short of a full turn become slightly negative, so a t just before
        // StartParam still counts within tolerance.
        if (d >= Math.PI * 2 - tolRad) d -= Math.PI * 2;
        return d <= Sweep + tolRad;
    }

    // Chuẩn hóa tham số về [0,2π); giá trị sát 2π (dưới 1e-6 rad) về 0.
    public static double ChuanHoaThamSo(double t)
    {
        if (!double.IsFinite(t)) return 0.0;   // NaN/Inf -> 0
        t %= Math.PI * 2;
        if (t < 0) t += Math.PI * 2;
        // For example, -π/2 gives 3π/2.
        return Math.PI * 2 - t < 1e-6 ? 0.0 : t;
    }

    public Vec2 StartPoint => PointAt(StartParam);
    /// <summary>
    /// For a closed ellipse the end point coincides with the start point.
    /// </summary>
    public Vec2 EndPoint => PointAt(IsFull ? StartParam : StartParam + Sweep);

    public (Vec2 Min, Vec2 Max) GetBounds()
    {
        var a = MajorRadius;
        var b = MinorRadius;
        // Both radii collapsed, so the box is the center point.
        if (a < 1e-12 && b < 1e-12)
            return (Center, Center);
        if (!IsFull)
        {
            // Bien cung = diem dau/cuoi + cac diem cuc tri nam trong cung.
            var mn = new Vec2(double.MaxValue, double.MaxValue);
            var mx = new Vec2(double.MinValue, double.MinValue);
            void Gom(Vec2 r)
            {
                mn = new Vec2(Math.Min(mn.X, r.X), Math.Min(mn.Y, r.Y));
                mx = new Vec2(Math.Max(mx.X, r.X), Math.Max(mx.Y, r.Y));
            }
            Gom(StartPoint);
            Gom(EndPoint);
            var u = MajorAxisUnit;
            var v = MinorAxisUnit;
            // x(t) has zero slope where tan t = (b·v.X)/(a·u.X), at this angle and at this angle
            // plus π; iy does the same for y. Only the extremes that fall inside the arc are
            // added.
            var ix = Math.Atan2(b * v.X, a * u.X);
            var iy = Math.Atan2(b * v.Y, a * u.Y);
            foreach (var baseAng in new[] { ix, iy })
            foreach (var shift in new[] { baseAng, baseAng + Math.PI })
            {
                var t = shift < 0 ? shift + Math.PI * 2 : shift;
                if (!ChuaThamSo(t)) continue;
                Gom(PointAt(t));
            }
            return (mn, mx);
        }

        var ox = MajorAxisUnit.X;
        var oy = MajorAxisUnit.Y;
        // Half extents of the rotated ellipse. For an axis-aligned major axis (ox=1, oy=0), hx=a
        // and hy=b; after a 90° rotation they swap.
        var hx = Math.Sqrt(a * a * ox * ox + b * b * oy * oy);
        var hy = Math.Sqrt(a * a * oy * oy + b * b * ox * ox);
        return (Center - new Vec2(hx, hy), Center + new Vec2(hx, hy));
    }

    public Vec2 DiemGiuaCung()
    {
        // A closed ellipse reports its center as the midpoint.
        if (IsFull) return Center;
        var uA = MajorAxisUnit;
        var uB = MinorAxisUnit;
        var aa = MajorRadius;
        var bb = MinorRadius;
        // Passes the tangent (the derivative of PointAt) over [StartParam, StartParam+Sweep], with
        // 32, to DoDaiDuongCong.ThamSoGiua, then maps the returned parameter back through PointAt.
        var tGiua = DoDaiDuongCong.ThamSoGiua(t => uA * (-aa * Math.Sin(t)) + uB * (bb * Math.Cos(t)),
            StartParam, StartParam + Sweep, 32);
        return PointAt(tGiua);
    }

    public override IEnumerable<Vec2> GetSnapPoints()
    {
        // The center is always the first snap point, for both arcs and closed ellipses.
        yield return Center;
        if (!IsFull)
        {
            yield return StartPoint;
            yield return EndPoint;
            yield return DiemGiuaCung();
            // Dinh truc nam trong cung.
            var baseAngles = new[] { 0.0, Math.PI / 2, Math.PI, Math.PI * 1.5 };
            foreach (var a in baseAngles)
                if (ChuaThamSo(a)) yield return PointAt(a);
            yield break;
        }

        yield return MajorAxisEnd;
        // The opposite major vertex, found by reflecting MajorAxisEnd through the center.
        yield return Center - (MajorAxisEnd - Center);
        var minor = MinorAxisUnit;
        yield return Center + minor * MinorRadius;
        yield return Center - minor * MinorRadius;
    }

    public override bool HitTest(Vec2 world, double tol)
    {
        var a = MajorRadius;
        var b = MinorRadius;
        if (a < 1e-12 || b < 1e-12)
            return Vec2.Distance(world, Center) <= tol;

        var local = world - Center;
        var u = MajorAxisUnit;
        var v = MinorAxisUnit;
        var px = Vec2.Dot(local, u);
        var py = Vec2.Dot(local, v);
        var nx = px / a;
        var ny = py / b;
        var f = Math.Sqrt(nx * nx + ny * ny);
        // f is 1 on the curve, and the offset is estimated as |f-1|·min(a,b). For example, a=10,
        // b=5 and local point (12,0) gives f=1.2 and an estimate of 1.0.
        var distChamp = Math.Abs(f - 1.0) * Math.Min(a, b);
        if (distChamp > tol)
            return false;

        // tol divided by the larger radius turns the distance tolerance into a parameter
        // tolerance.
        if (!IsFull && !ChuaThamSo(ParamOf(world), tol / Math.Max(a, b)))
            return false;

        return true;
    }

    public override bool IntersectsRect(Vec2 min, Vec2 max)
    {
        var (bMin, bMax) = GetBounds();
        // A quick reject when the bounding boxes do not overlap.
        if (bMax.X < min.X || bMin.X > max.X || bMax.Y < min.Y || bMin.Y > max.Y)
            return false;
        // Tam ben trong rect = giao.
        if (IsFull && Drafting.RectSelection.PointInRect(Center, min, max))
            return true;
        var pts = SamplePoints(32).ToList();
        // A closed ellipse has 32 points and 32 edges, and the modulo closes the last edge back to
        // the first point. An arc has 33 points and 32 edges, so its index never wraps.
        var segments = IsFull ? 32 : pts.Count - 1;
        for (var i = 0; i < segments; i++)
        {
            var a = pts[i];
            var b = pts[(i + 1) % pts.Count];
            if (Drafting.RectSelection.SegmentIntersectsRect(a, b, min, max))
                return true;
        }

        return false;
    }

    public override bool ContainedInRect(Vec2 min, Vec2 max)
    {
        // Only the sampled points are tested, so the curve between samples is not checked.
        foreach (var p in SamplePoints(32))
        {
            if (p.X < min.X || p.X > max.X || p.Y < min.Y || p.Y > max.Y)
                return false;
        }

        return true;
    }

    /// <summary>Ban kinh nho tinh lai tu diem dinh truc nho sau map.
    /// Voi cung lech: cap nhat StartParam/EndParam theo diem dau/cuoi sau map,
    /// dao chieu neu diem giua nam ngoai cung.</summary>
    public override void Transform(Func<Vec2, Vec2> map)
    {
        // The minor vertex and the old arc points are captured before Center and MajorAxisEnd
        // change, because PointAt depends on them.
        var minorWorld = Center + MinorAxisUnit * MinorRadius;
        var arc = !IsFull;
        // Tham so cung CU (capture truoc khi doi Center/Major/Minor).
        var oldStart = StartPoint;
        var oldEnd = EndPoint;
        var oldMid = PointAt(StartParam + Sweep / 2.0);

        Center = map(Center);
        MajorAxisEnd = map(MajorAxisEnd);
        // For example, a uniform ×2 scale about the origin with end (10,0) and b=5 maps the minor
        // vertex (0,5) to (0,10), giving b=10.
        MinorRadius = ComputeMinorRadius(Center, MajorAxisEnd, map(minorWorld));

        if (!arc)
            return;

        var newStart = ParamOf(map(oldStart));
        var newEnd = ParamOf(map(oldEnd));
        var newMidParam = ParamOf(map(oldMid));
        StartParam = newStart;
        EndParam = newEnd;
        // Sweep always runs forward, so a map that reverses orientation, such as a mirror, would
        // select the complementary arc. For example, mirroring the arc 0..π/2 across the X axis
        // gives Start 0 and End 3π/2, while the mid parameter 7π/4 lies outside that range, so the
        // ends swap and Sweep becomes π/2 again.
        if (!ChuaThamSo(newMidParam, 1e-6))
        {
            StartParam = newEnd;
            EndParam = newStart;
        }
    }

    /// <summary>
    /// The copy gets a fresh Id and keeps the layer, level and every geometric value.
    /// </summary>
    protected override Entity CloneCore() => new CadEllipse
    {
        Id = Guid.NewGuid(),
        LayerId = LayerId,
        LevelId = LevelId,
        Center = Center,
        MajorAxisEnd = MajorAxisEnd,
        MinorRadius = MinorRadius,
        StartParam = StartParam,
        EndParam = EndParam,
    };

    /// <summary>Sao geometry tu entity khac (gom ca tham so cung).</summary>
    public override void ApplyGeometryFrom(Entity source)
    {
        base.ApplyGeometryFrom(source);
        // Ellipse fields are copied only when the source is also a CadEllipse.
        if (source is CadEllipse e)
        {
            Center = e.Center;
            MajorAxisEnd = e.MajorAxisEnd;
            MinorRadius = e.MinorRadius;
            StartParam = e.StartParam;
            EndParam = e.EndParam;
        }
    }
}
