/*
 * Models a rectangular structural axis grid: one set of numbered axes spaced along a rotated X
 * direction and one set of lettered axes spaced along its perpendicular, all placed from an origin
 * and two spacing lists. The offsets derived from those lists drive every geometric query
 * (intersections, axis runs with end bubbles, snap points, hit testing, bounds and grips).
 * Transform, grip dragging and geometry copying all write back into Origin, AngleRad and the
 * spacing lists, so those fields are the whole shape and everything else is recomputed on each
 * read.
 */
using System.Globalization;
using System.Text.Json.Serialization;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;
public readonly record struct AxisGridRun(
    Vec2 Start,
    Vec2 End,
    Vec2 BubbleStart,
    Vec2 BubbleEnd,
    string Label);

public sealed class AecAxisGrid : Entity
{
    
    /// <summary>
    /// 22 letters; LetterAt counts in this alphabet, so its length is the base.
    /// </summary>
    public const string LabelAlphabet = "ABCDEFGHKLMNPRSTUVWXYZ";

    
    /// <summary>
    /// Lower bound that grip dragging enforces on every spacing it changes.
    /// </summary>
    public const double MinSpacingMm = 1.0;

    
    public Vec2 Origin { get; set; }

    
    public double AngleRad { get; set; }

    
    public List<double> SpacingsX { get; set; } = new();

    
    public List<double> SpacingsY { get; set; } = new();

    
    public int StartNumber { get; set; } = 1;

    
    public int StartLetterIndex { get; set; }

    
    public double BubbleDiameterMm { get; set; } = 800.0;


    public double ExtensionMm { get; set; } = 1000.0;

    
    [JsonIgnore] public double BubbleRadiusMm => Math.Max(BubbleDiameterMm, 0) / 2.0;

    
    [JsonIgnore] public Vec2 DirX => new(Math.Cos(AngleRad), Math.Sin(AngleRad));

    
    [JsonIgnore] public Vec2 DirY => DirX.Perp();

    
    /// <summary>
    /// N spacings give N + 1 axes, so an empty list still yields one axis.
    /// </summary>
    [JsonIgnore] public int CountX => SpacingsX.Count + 1;

    [JsonIgnore] public int CountY => SpacingsY.Count + 1;

   
    [JsonIgnore] public double TotalX => SpacingsX.Sum();

    
    [JsonIgnore] public double TotalY => SpacingsY.Sum();

   
    [JsonIgnore] public IReadOnlyList<double> OffsetsX => Cumulative(SpacingsX);

    
    [JsonIgnore] public IReadOnlyList<double> OffsetsY => Cumulative(SpacingsY);

    /// <summary>
    /// Running sums starting at 0, one per axis: spacings [6000, 4500] give [0, 6000, 10500], and
    /// an empty list gives [0].
    /// </summary>
    private static double[] Cumulative(List<double> spacings)
    {
        var result = new double[spacings.Count + 1];
        double sum = 0;
        for (int i = 0; i < spacings.Count; i++)
        {
            sum += spacings[i];
            result[i + 1] = sum;
        }
        return result;
    }

    
    public string NumberLabel(int index)
        => (StartNumber + index).ToString(CultureInfo.InvariantCulture);

   
    public string LetterLabel(int index) => LetterAt(StartLetterIndex + index);

    
    /// <summary>
    /// Bijective base-22 counting: 0 gives "A", 21 gives "Z", 22 gives "AA" (x = 23, then 22 % 22
    /// picks 'A', then x = 1 picks another 'A'). Negative indices are clamped to "A".
    /// </summary>
    public static string LetterAt(int index)
    {
        if (index < 0) index = 0;
        int n = LabelAlphabet.Length;
        string label = "";
        int x = index + 1;
        while (x > 0)
        {
            x--;
            label = LabelAlphabet[x % n] + label;
            x /= n;
        }
        return label;
    }

   
    public Vec2 Intersection(int ix, int iy)
    {
        // The reported parameter is ix whenever ix is out of range, otherwise iy.
        if (!TryIntersection(ix, iy, out var p))
            throw new ArgumentOutOfRangeException(
                ix < 0 || ix >= CountX ? nameof(ix) : nameof(iy),
                $"Lưới có {CountX} trục số × {CountY} trục chữ, không có giao trục ({ix}, {iy}).");
        return p;
    }

    
    public bool TryIntersection(int ix, int iy, out Vec2 point)
    {
        point = default;
        if (ix < 0 || ix >= CountX || iy < 0 || iy >= CountY) return false;
        point = Origin + DirX * OffsetsX[ix] + DirY * OffsetsY[iy];
        return true;
    }

    
    public IEnumerable<Vec2> Intersections()
    {
        var ox = OffsetsX;
        var oy = OffsetsY;
        foreach (double ax in ox)
            foreach (double ay in oy)
                yield return Origin + DirX * ax + DirY * ay;
    }

   
    /// <summary>
    /// Each numbered axis runs along DirY from ExtensionMm below the first lettered axis to
    /// ExtensionMm beyond the last. Its bubble centres sit one radius further out, so the circle
    /// touches the line end.
    /// </summary>
    public IEnumerable<AxisGridRun> NumberedRuns()
    {
        var ox = OffsetsX;
        double span = TotalY; // dọc từ trục đáy (y = 0) lên trên
        double r = BubbleRadiusMm;
        for (int i = 0; i < ox.Count; i++)
        {
            Vec2 foot = Origin + DirX * ox[i];
            Vec2 start = foot - DirY * ExtensionMm;
            Vec2 end = foot + DirY * (span + ExtensionMm);
            yield return new AxisGridRun(start, end,
                start - DirY * r, end + DirY * r, NumberLabel(i));
        }
    }

    
    public IEnumerable<AxisGridRun> LetteredRuns()
    {
        var oy = OffsetsY;
        double span = TotalX;
        double r = BubbleRadiusMm;
        for (int i = 0; i < oy.Count; i++)
        {
            Vec2 foot = Origin + DirY * oy[i];
            Vec2 start = foot - DirX * ExtensionMm;
            Vec2 end = foot + DirX * (span + ExtensionMm);
            yield return new AxisGridRun(start, end,
                start - DirX * r, end + DirX * r, LetterLabel(i));
        }
    }

    public IEnumerable<AxisGridRun> Runs()
        => NumberedRuns().Concat(LetteredRuns());

    /// <summary>
    /// Yields every intersection first, then four points per run.
    /// </summary>
    public override IEnumerable<Vec2> GetSnapPoints()
    {
        foreach (var p in Intersections()) yield return p;
        foreach (var run in Runs())
        {
            yield return run.Start;
            yield return run.End;
            yield return run.BubbleStart;
            yield return run.BubbleEnd;
        }
    }

    public override bool HitTest(Vec2 world, double tol)
    {
        double r = BubbleRadiusMm;
        foreach (var run in Runs())
        {
            // A point counts as a hit within tol of the line, or inside either bubble circle
            // widened by tol.
            if (CadLine.PointToSegmentDistance(world, run.Start, run.End) <= tol) return true;
            if (Vec2.Distance(world, run.BubbleStart) <= r + tol) return true;
            if (Vec2.Distance(world, run.BubbleEnd) <= r + tol) return true;
        }
        return false;
    }

   
    /// <summary>
    /// Derives the new frame by mapping the origin and two points 1000 mm along each axis
    /// direction. A map that collapses either direction leaves the grid untouched.
    /// </summary>
    public override void Transform(Func<Vec2, Vec2> map)
    {
        var dx = DirX;
        var dy = DirY;

        Vec2 origin = map(Origin);
        Vec2 dxTip = map(Origin + dx * 1000.0) - origin;
        Vec2 dyTip = map(Origin + dy * 1000.0) - origin;
        if (dxTip.Length < 1e-9 || dyTip.Length < 1e-9) return;

        double sx = dxTip.Length / 1000.0;
        double sy = dyTip.Length / 1000.0;
        // Scales within 1e-9 of one are snapped to exactly one so repeated rigid moves do not
        // rescale spacings by rounding drift.
        if (Math.Abs(sx - 1.0) < 1e-9) sx = 1.0;
        if (Math.Abs(sy - 1.0) < 1e-9) sy = 1.0;

        AngleRad = Math.Atan2(dxTip.Y, dxTip.X);
        if (sx != 1.0) for (int i = 0; i < SpacingsX.Count; i++) SpacingsX[i] *= sx;
        if (sy != 1.0) for (int i = 0; i < SpacingsY.Count; i++) SpacingsY[i] *= sy;

        if (sx != 1.0 || sy != 1.0)
        {
            // Bubble size and extension have one value for both directions, so they take the mean
            // of the two scales.
            double s = (sx + sy) / 2.0;
            BubbleDiameterMm *= s;
            ExtensionMm *= s;
        }

        // A negative cross product means the map mirrors the grid. The perpendicular of the new
        // angle then points away from the mapped Y side, so the lettered spacings are reversed and
        // the origin moves TotalY back along that perpendicular. This must follow the angle and
        // scale updates, because ndy and TotalY use their new values.
        if (Vec2.Cross(dxTip, dyTip) < 0)
        {
            SpacingsY.Reverse();
            var ndy = new Vec2(Math.Cos(AngleRad), Math.Sin(AngleRad)).Perp();
            origin -= ndy * TotalY;
        }
        Origin = origin;
    }

    /// <summary>
    /// Gives the clone a fresh Id and copies of both spacing lists, so editing one grid never
    /// changes the other's spacings.
    /// </summary>
    protected override Entity CloneCore() => new AecAxisGrid
    {
        Id = Guid.NewGuid(),
        LayerId = LayerId,
        LevelId = LevelId,
        Origin = Origin,
        AngleRad = AngleRad,
        SpacingsX = Enumerable.ToList<double>(SpacingsX),
        SpacingsY = Enumerable.ToList<double>(SpacingsY),
        StartNumber = StartNumber,
        StartLetterIndex = StartLetterIndex,
        BubbleDiameterMm = BubbleDiameterMm,
        ExtensionMm = ExtensionMm
    };

    public override void ApplyGeometryFrom(Entity source)
    {
        // Sources of any other entity type are ignored, including their base geometry.
        if (source is not AecAxisGrid g) return;
        base.ApplyGeometryFrom(source);
        Origin = g.Origin;
        AngleRad = g.AngleRad;
        SpacingsX = Enumerable.ToList<double>(g.SpacingsX);
        SpacingsY = Enumerable.ToList<double>(g.SpacingsY);
        StartNumber = g.StartNumber;
        StartLetterIndex = g.StartLetterIndex;
        BubbleDiameterMm = g.BubbleDiameterMm;
        ExtensionMm = g.ExtensionMm;
    }


    /// <summary>
    /// Grip 0 moves the whole grid. Grips 1..CountX sit at the far end of each numbered axis, and
    /// the following CountY grips at the far end of each lettered axis. MoveGrip relies on this
    /// index order.
    /// </summary>
    public override IReadOnlyList<Grip> GetGrips()
    {
        var grips = new List<Grip>(1 + CountX + CountY)
        {
            new(Id, 0, Origin, GripKind.Move)
        };
        var ox = OffsetsX;
        var oy = OffsetsY;
        for (int i = 0; i < ox.Count; i++)
            grips.Add(new Grip(Id, 1 + i, Origin + DirX * ox[i] + DirY * (TotalY + ExtensionMm),
                GripKind.Generic));
        for (int i = 0; i < oy.Count; i++)
            grips.Add(new Grip(Id, 1 + ox.Count + i, Origin + DirY * oy[i] + DirX * (TotalX + ExtensionMm),
                GripKind.Generic));
        return grips;
    }

    public override void MoveGrip(int index, Vec2 newWorld)
    {
        if (index == 0) { Origin = newWorld; return; }

        int nx = CountX;
        if (index <= nx) // Grip nằm ở đầu trục số
        {
            int i = index - 1;
            var anchor = Origin + DirX * OffsetsX[i];
            // Only the drag's component along the axis-spacing direction counts, so sideways
            // motion is discarded.
            KeoTruc(SpacingsX, i, Vec2.Dot(newWorld - anchor, DirX), DirX);
            return;
        }

        int iy = index - nx - 1;
        if (iy < 0 || iy >= CountY) return;
        var anchorY = Origin + DirY * OffsetsY[iy];
        KeoTruc(SpacingsY, iy, Vec2.Dot(newWorld - anchorY, DirY), DirY);
    }

    /// <param name="delta">Dịch của grip theo `huong` (mm, có dấu).</param>
    private void KeoTruc(List<double> buoc, int index, double delta, Vec2 huong)
    {
        // Moves axis index by delta while keeping the other axes in place: the spacing before it
        // grows and the spacing after it shrinks. A list with no spacings has a single axis, so
        // the origin moves instead.
        if (buoc.Count == 0) { Origin += huong * delta; return; }

        if (index == 0)
        {
            // Dragging the first axis moves the origin and takes the same amount from the first
            // spacing, capped so that spacing stays at least MinSpacingMm. Dragging outward has no
            // cap and widens it.
            delta = Math.Min(delta, buoc[0] - MinSpacingMm);
            Origin += huong * delta;
            buoc[0] -= delta;
            return;
        }

        // Span giữ lại (bên trái) — không được nghèo quá.
        double truc = buoc[index - 1];
        // Both clamps keep the neighbouring spacings at MinSpacingMm or more. For spacings [6000,
        // 4500], dragging axis 1 by +5000 is capped at 4499, giving [10499, 1]. The last axis has
        // no right spacing, so only the left spacing changes.
        delta = Math.Max(delta, MinSpacingMm - truc);
        // Span bên phải không lùi về được.
        if (index < buoc.Count)
            delta = Math.Min(delta, buoc[index] - MinSpacingMm);

        buoc[index - 1] = truc + delta;
        if (index < buoc.Count)
            buoc[index] -= delta;
    }

    public override bool TryGetBounds(out Vec2 min, out Vec2 max)
    {
        if (!base.TryGetBounds(out min, out max)) return false;

        // Pads the base bounds by the bubble radius on every side.
        double r = BubbleRadiusMm;
        min = new Vec2(min.X - r, min.Y - r);
        max = new Vec2(max.X + r, max.Y + r);
        return true;
    }
}
