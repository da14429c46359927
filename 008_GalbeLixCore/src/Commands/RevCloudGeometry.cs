/*
 * Turns a polyline path into the offset points of a revision cloud. BuildCloudVertices takes a
 * nominal step from ResolveArcLength. SamplePath then walks the path, placing samples that
 * alternate between the nominal and maximum step, and each sample is pushed sideways by its step
 * times a bulge factor. On closed paths the push points away from the average of the path
 * vertices, or toward it when reversed; on open paths the side alternates from sample to sample.
 * All members are static and share no state.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>Pure helpers for REVCLOUD polygon sampling (AutoCAD-style bulges).</summary>
public static class RevCloudGeometry
{
    /// <summary>
    /// Upper clamp for the derived arc length, and the fallback when the path has no length.
    /// </summary>
    public const double DefaultArcLength = 50;

    /// <summary>
    /// Each sample's offset is step × factor: e.g. step 20 gives 9 with this factor and 12 with the
    /// calligraphy factor.
    /// </summary>
    public const double BulgeFactor = 0.45;

    public const double CalligraphyBulgeFactor = 0.6;

    /// <summary>Four corners of a rectangle REVCLOUD outline.</summary>
    public static List<Vec2> RectPath(Vec2 a, Vec2 b)
    {
        var minX = Math.Min(a.X, b.X);
        var maxX = Math.Max(a.X, b.X);
        var minY = Math.Min(a.Y, b.Y);
        var maxY = Math.Max(a.Y, b.Y);
        // Corners start at the minimum corner and go through (maxX, minY), counterclockwise with Y
        // up, whichever corners a and b were.
        return new List<Vec2>
        {
            new Vec2(minX, minY),
            new Vec2(maxX, minY),
            new Vec2(maxX, maxY),
            new Vec2(minX, maxY),
        };
    }

    public static double ComputePerimeter(IReadOnlyList<Vec2> path, bool closed)
    {
        if (path.Count < 2)
            return 0;

        double sum = 0;
        // A closed path adds the wrap edge from the last point back to the first.
        var last = closed ? path.Count : path.Count - 1;
        for (var i = 0; i < last; i++)
            sum += Vec2.Distance(path[i], path[(i + 1) % path.Count]);

        return sum;
    }

    /// <summary>Nominal arc length in model units; default = perimeter/12 clamped to [10, 50].</summary>
    public static double ResolveArcLength(IReadOnlyList<Vec2> path, bool closed, double? arcLength = null)
    {
        // A positive explicit length wins; null, zero and negative values fall through to the
        // derived default.
        if (arcLength is > 0)
            return arcLength.Value;

        var perimeter = ComputePerimeter(path, closed);
        if (perimeter <= 0)
            return DefaultArcLength;

        // E.g. perimeter 240 gives 20, perimeter 60 gives 5 raised to 10, and perimeter 1200 gives
        // 100 lowered to 50.
        return Math.Clamp(perimeter / 12.0, 10.0, DefaultArcLength);
    }

    /// <summary>Bulged cloud ring vertices.</summary>
    public static List<Vec2> BuildCloudVertices(
        IReadOnlyList<Vec2> path,
        bool closed,
        double? arcLength = null,
        double? arcLengthMax = null,
        bool calligraphy = false,
        bool daoChieu = false)
    {
        if (path.Count < 2)
            return path.ToList();

        var stepNom = ResolveArcLength(path, closed, arcLength);
        // The maximum step is never below the nominal one; without a positive maximum both steps
        // are equal.
        var stepMax = arcLengthMax is > 0 ? Math.Max(arcLengthMax.Value, stepNom) : stepNom;

        var samples = SamplePath(path, closed, stepNom, stepMax);
        // Used when sampling yields fewer than two points, e.g. an open path shorter than one
        // step: one sample at each segment start, with the raw segment vector as tangent.
        if (samples.Count < 2)
        {
            samples = new List<(Vec2 Point, Vec2 Tangent, double Step)>();
            for (var i = 0; i < path.Count; i++)
            {
                var b = path[(i + 1) % path.Count];
                if (!closed && i == path.Count - 1)
                    break;
                var tan = b - path[i];
                samples.Add((path[i], tan, stepNom));
            }
        }

        var factor = calligraphy ? CalligraphyBulgeFactor : BulgeFactor;
        // The plain average of the path vertices, used only to decide which side is outside on a
        // closed path.
        var centroid = closed ? ComputeCentroid(path) : Vec2.Zero;
        var vertices = new List<Vec2>(samples.Count);

        for (var i = 0; i < samples.Count; i++)
        {
            var (point, tan, step) = samples[i];
            var tangent = ResolveTangent(samples, i, tan);
            var perp = tangent.Perp().Normalized();
            if (perp.Equals(Vec2.Zero))
                perp = new Vec2(0, 1);

            if (closed)
            {
                // The offset is turned to point away from the centroid; daoChieu then turns every
                // bump inward instead.
                if (Vec2.Dot(perp, point - centroid) < 0)
                    perp = -perp;
                if (daoChieu)
                    perp = -perp;
            }
            else if (((i % 2) != 0) ^ daoChieu)
            {
                // AutoCAD arc-not-closed: even arc outward, odd inward / opposition toggles.
                perp = -perp;
            }

            vertices.Add(point + perp * (step * factor));
        }

        return vertices;
    }

    private static Vec2 ResolveTangent(
        IReadOnlyList<(Vec2 Point, Vec2 Tangent, double Step)> samples,
        int index,
        Vec2 tan)
    {
        // A zero tangent, possible from a degenerate fallback segment, is replaced by the
        // direction to the next sample, then from the previous one, then the X axis.
        if (tan.Length > 1e-9)
            return tan.Normalized();

        if (index + 1 < samples.Count)
        {
            var span = samples[index + 1].Point - samples[index].Point;
            if (span.Length > 1e-9)
                return span.Normalized();
        }

        if (index > 0)
        {
            var span = samples[index].Point - samples[index - 1].Point;
            if (span.Length > 1e-9)
                return span.Normalized();
        }

        return new Vec2(1, 0);
    }

    private static Vec2 ComputeCentroid(IReadOnlyList<Vec2> path)
    {
        double sx = 0, sy = 0;
        foreach (var p in path)
        {
            sx += p.X;
            sy += p.Y;
        }

        return new Vec2(sx / path.Count, sy / path.Count);
    }

    private static List<(Vec2 Point, Vec2 Tangent, double Step)> SamplePath(
        IReadOnlyList<Vec2> path,
        bool closed,
        double stepMin,
        double stepMax)
    {
        var samples = new List<(Vec2, Vec2, double)>();
        var n = path.Count;
        var segCount = closed ? n : n - 1;

        // carry is how far past a segment's end the next sample would land, and it becomes the
        // first offset on the next segment so spacing continues around corners. E.g. len 100 with
        // steps of 30 samples at 0, 30, 60 and 90, then t = 120 leaves carry 20.
        double carry = 0;
        // Counts samples over the whole path, so the min/max steps keep alternating across segment
        // boundaries.
        var pick = 0;

        for (var s = 0; s < segCount; s++)
        {
            var a = path[s];
            var b = path[(s + 1) % n];
            var delta = b - a;
            var len = delta.Length;
            // Zero-length segments are skipped without touching carry.
            if (len < 1e-9)
                continue;

            var tangent = delta * (1.0 / len);
            var t = carry;
            // The 1e-9 slack keeps a sample landing exactly on a segment end despite rounding; the
            // wrap segment of a closed path stops short of the start point, which is already sampled.
            var limit = closed && s == segCount - 1 ? len - 1e-9 : len + 1e-9;
            while (t <= limit)
            {
                var step = (pick++ % 2 == 0) ? stepMin : stepMax;
                samples.Add((a + tangent * t, tangent, step));
                t += step;
            }

            carry = t - len;
        }

        return samples;
    }
}
