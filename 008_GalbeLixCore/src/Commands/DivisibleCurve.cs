using System;
using System.Collections.Generic;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Đường cong chuẩn hoá <c>[0,1] → tọa độ thế giới</c>, dùng chung cho mọi lệnh "chia đều
/// theo đường": DIVIDE (đặt điểm/khối đều chiều dài cong) và ARRAYPATH (rải bản sao theo
/// đường). Mỗi loại thực thể hỗ trợ điều này điền một vai trò: tham số, độ dài cong, tiếp
/// tuyến — không lệnh nào biết loại hình học cụ thể của thực thể.
/// </summary>
public sealed class DivisibleCurve
{
    /// <summary>Mẫu hoá hiệu quả chu vi của ellipse hoàn chỉnh khi chia đều.</summary>
    private const int EllipseSamples = 720;

    /// <summary>
    /// Maps a fraction already wrapped or clamped by PointAtFraction to a world point; the
    /// factories assume t arrives in [0,1].
    /// </summary>
    private readonly Func<double, Vec2> _pointAtFraction;

    /// <summary>Độ dài cong tuyệt đối theo đơn vị bản vẽ.</summary>
    public double Length { get; }

    /// <summary>Đường cong giả đóng (chu vi hoàn chỉnh); nếu đóng, <c>t</c> tự bọc quanh [0,1).</summary>
    public bool IsClosed { get; }

    private DivisibleCurve(double length, bool isClosed, Func<double, Vec2> pointAtFraction)
    {
        Length = length;
        IsClosed = isClosed;
        _pointAtFraction = pointAtFraction;
    }

    /// <summary>Điểm tại tham số chuẩn hoá <paramref name="t"/> (bọc/kẹp theo <see cref="IsClosed"/>).</summary>
    public Vec2 PointAtFraction(double t)
    {
        if (IsClosed)
        {
            // C# % keeps the sign of the dividend, so -0.25 % 1 is -0.25; adding 1 gives 0.75, so
            // negative t wraps backwards along a closed curve.
            t %= 1.0;
            if (t < 0) t += 1.0;
        }
        else
        {
            // Open curves never extrapolate: t = 1.3 returns the end point.
            t = Math.Clamp(t, 0.0, 1.0);
        }

        return _pointAtFraction(t);
    }

    /// <summary>Điểm tại khoảng cách tuyệt đối từ điểm đầu, đo theo độ dài cong thực.</summary>
    public Vec2 PointAtDistance(double distance)
        => PointAtFraction(Length > 1e-12 ? distance / Length : 0);

    /// <summary>
    /// Tiếp tuyến bản vẽ (đơn vị, đồng góc nhìn màn hình 2D) tại tham số <paramref name="t"/> —
    /// ước lượng qua sai phân hữu hạn nhỏ quanh <c>t</c> (bọc với đường giả đóng, kẹp ở
    /// 0/1 với đường mở), không cần giải tích khoa học cho từng loại thực thể phức tạp.
    /// </summary>
    public Vec2 TangentAtFraction(double t)
    {
        // A degenerate curve has no direction; a unit X vector keeps callers from dividing by
        // zero.
        if (Length < 1e-9) return new Vec2(1, 0);

        // Step of about half a drawing unit in arc length, capped at a quarter of the curve. For
        // Length 200, h = 0.0025, i.e. 0.5 units either side of t.
        double h = Math.Min(0.5 / Length, 0.25);
        double a, b;
        if (IsClosed)
        {
            // No clamping on closed curves: PointAtFraction wraps a and b, so the difference
            // straddles the seam at t = 0.
            a = t - h;
            b = t + h;
        }
        else
        {
            // At an open end the stencil becomes one-sided instead of reading past the curve.
            a = Math.Max(0, t - h);
            b = Math.Min(1, t + h);
        }

        var d = PointAtFraction(b) - PointAtFraction(a);
        // Coincident samples, for example on a doubled-back polyline, fall back to +X rather than
        // normalizing a zero vector.
        return d.Length > 1e-12 ? d.Normalized() : new Vec2(1, 0);
    }

    /// <summary>Như <see cref="TangentAtFraction"/>, tại khoảng cách <paramref name="distance"/>.</summary>
    public Vec2 TangentAtDistance(double distance)
        => TangentAtFraction(Length > 1e-12 ? distance / Length : 0);

    /// <summary>
    /// Xây đường cong chia được cho <paramref name="entity"/> nếu loại hình học của nó hỗ trợ —
    /// đường thẳng (1 chặng), vòng tròn/cung/ellipse/đường khép/đa tuyến/spline. Kiểu loại thực
    /// thể không hỗ trợ (văn bản, điểm...) trả false.
    /// </summary>
    public static bool TryResolve(Entity entity, out DivisibleCurve? curve)
    {
        switch (entity)
        {
            case CadLine line:
                curve = FromLine(line.Start, line.End);
                return true;
            case CadCircle circle:
                // Zero-radius circles are rejected, because Length 0 would make every division
                // collapse onto the centre.
                if (circle.Radius > 1e-9) { curve = FromCircle(circle.Center, circle.Radius); return true; }
                break;
            case CadArc arc:
                if (TryFromArc(arc, out curve)) return true;
                break;
            case CadPolyline polyline:
                // A polyline with fewer than two vertices has no segment and falls through to
                // false.
                if (polyline.Vertices.Count >= 2 && TryFromPolyline(polyline, out curve)) return true;
                break;
            case CadEllipse ellipse:
                if (ellipse.MajorRadius > 1e-9 && ellipse.MinorRadius > 1e-9)
                {
                    // 720 samples give one chord per half degree of parameter. The chord polyline
                    // is a little shorter than the true perimeter, so Length is an approximation.
                    var samples = ellipse.SamplePoints(EllipseSamples);
                    bool closedEllipse = ellipse.IsFull;
                    curve = FromSamples(new List<Vec2>(samples), closedEllipse);
                    if (curve != null) return true;
                }
                break;
            case CadSpline spline:
                if (spline.ControlPoints.Count >= 2)
                {
                    // Spline length and parameter come from the sampled chord polyline, not from
                    // the spline basis.
                    var samples = spline.SamplePoints(16);
                    curve = FromSamples(samples, spline.IsClosed);
                    if (curve != null) return true;
                }
                break;
        }

        curve = null;
        return false;
    }

    private static DivisibleCurve FromLine(Vec2 start, Vec2 end)
    {
        double length = Vec2.Distance(start, end);
        // For a line, t is already proportional to arc length, so no sampling is needed.
        return new DivisibleCurve(length, isClosed: false, t => start + (end - start) * t);
    }

    private static DivisibleCurve FromCircle(Vec2 center, double radius)
    {
        double length = 2 * Math.PI * radius;
        // Starts at angle 0 (the +X side of the centre) and runs counter-clockwise, so distance 0
        // lies to the right of the centre.
        return new DivisibleCurve(length, isClosed: true,
            t => center + new Vec2(radius * Math.Cos(2 * Math.PI * t), radius * Math.Sin(2 * Math.PI * t)));
    }

    /// <summary>
    /// Cung mở: <c>t</c> đi theo chiều Start→Mid→End. Nếu Mid nằm trên chiều dương từ Start
    /// trước End thì quét dương, ngược lại lấy chiều quay bù (góc − 2π) để nét luôn đi
    /// Start→End qua Mid.
    /// </summary>
    private static bool TryFromArc(CadArc arc, out DivisibleCurve? curve)
    {
        curve = null;
        // The circle is recovered from the three arc points. A collinear or degenerate arc cannot
        // be divided.
        if (!DimRadiusCommand.TryArcCircumcircle(arc, out var center, out double radius) || radius <= 1e-9)
        {
            return false;
        }

        double startAngle = Math.Atan2(arc.Start.Y - center.Y, arc.Start.X - center.X);
        double endAngle = Math.Atan2(arc.End.Y - center.Y, arc.End.X - center.X);
        double midAngle = Math.Atan2(arc.Mid.Y - center.Y, arc.Mid.X - center.X);

        double sweepEnd = NormalizeAngle(endAngle - startAngle);
        double sweepMid = NormalizeAngle(midAngle - startAngle);
        // If Mid lies past End going counter-clockwise, the arc runs clockwise. Example: start 0,
        // end 90°, mid 180° gives sweep 90° − 360° = −270°, which passes through Mid.
        double sweep = sweepMid <= sweepEnd + 1e-9 ? sweepEnd : sweepEnd - 2 * Math.PI;
        // Start and End at the same angle give zero length, which is rejected.
        if (Math.Abs(sweep) < 1e-9) return false;

        // The sweep is signed and the length is not. Example: radius 2 with sweep −3π/2 gives
        // length 3π.
        double length = radius * Math.Abs(sweep);
        curve = new DivisibleCurve(length, isClosed: false,
            t => center + new Vec2(
                radius * Math.Cos(startAngle + sweep * t),
                radius * Math.Sin(startAngle + sweep * t)));
        return true;
    }

    private static double NormalizeAngle(double a)
    {
        // Maps the angle into [0, 2π) so both sweeps are measured counter-clockwise from Start.
        a %= 2 * Math.PI;
        if (a < 0) a += 2 * Math.PI;
        return a;
    }

    /// <summary>
    /// Xây đường cong mở/đóng từ chuỗi điểm có thứ tự (spline/ellipse mẫu hoá) — tham số
    /// hoá thuần theo cung dài của đa tuyến đoạn thẳng nối các điểm.
    /// </summary>
    private static DivisibleCurve? FromSamples(IReadOnlyList<Vec2> pts, bool isClosed)
    {
        if (pts.Count < 2) return null;

        // Closed input adds the segment from the last sample back to the first. The sample list
        // must not already repeat the first point.
        int segCount = isClosed ? pts.Count : pts.Count - 1;
        var segLengths = new double[segCount];
        double total = 0;
        for (int i = 0; i < segCount; i++)
        {
            segLengths[i] = Vec2.Distance(pts[i], pts[(i + 1) % pts.Count]);
            total += segLengths[i];
        }

        // All samples coinciding would make Length 0, so no curve is built.
        if (total < 1e-9) return null;
        return new DivisibleCurve(total, isClosed,
            t => WalkPolyline(pts, segLengths, segCount, total, t));
    }

    private static Vec2 WalkPolyline(IReadOnlyList<Vec2> pts, double[] segLengths, int segCount, double total, double t)
    {
        // Example: total 10, t = 0.35 gives target 3.5. This finds the segment that contains that
        // cumulative length.
        double target = t * total;
        double cum = 0;
        for (int i = 0; i < segCount; i++)
        {
            double segLen = segLengths[i];
            // Forcing the last segment absorbs rounding in which target slightly exceeds the
            // summed lengths.
            if (target <= cum + segLen || i == segCount - 1)
            {
                // Zero-length segments, made by duplicate points, map to their start instead of
                // dividing by zero.
                double local = segLen > 1e-12 ? (target - cum) / segLen : 0;
                local = Math.Clamp(local, 0, 1);
                var a = pts[i];
                var b = pts[(i + 1) % pts.Count];
                return a + (b - a) * local;
            }

            cum += segLen;
        }

        // Reached only when segCount is 0, which FromSamples already excludes.
        return pts[0];
    }

    private static bool TryFromPolyline(CadPolyline pl, out DivisibleCurve? curve)
    {
        curve = null;
        var verts = pl.Vertices;
        // Closed polylines get an extra segment from the last vertex to the first. A closed
        // polyline with 2 vertices traverses the same segment twice.
        int segCount = pl.IsClosed ? verts.Count : verts.Count - 1;
        if (segCount < 1) return false;

        var segLengths = new double[segCount];
        double total = 0;
        for (int i = 0; i < segCount; i++)
        {
            var a = verts[i];
            var b = verts[(i + 1) % verts.Count];
            double len = Vec2.Distance(a, b);
            segLengths[i] = len;
            total += len;
        }

        if (total < 1e-9) return false;
        // The lambda captures the live Vertices collection. Edits made after resolving change the
        // points but not the cached lengths.
        curve = new DivisibleCurve(total, pl.IsClosed, t =>
        {
            double target = t * total;
            double cum = 0;
            for (int i = 0; i < segCount; i++)
            {
                double segLen = segLengths[i];
                if (target <= cum + segLen || i == segCount - 1)
                {
                    double local = segLen > 1e-12 ? (target - cum) / segLen : 0;
                    local = Math.Clamp(local, 0, 1);
                    var a = verts[i];
                    var b = verts[(i + 1) % verts.Count];
                    return a + (b - a) * local;
                }

                cum += segLen;
            }

            return verts[0];
        });
        return true;
    }
}
