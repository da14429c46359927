using System.Text.Json.Serialization;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

/// <summary>
/// Vật thể dốc (ramp). Cảnh báo khi độ dốc vượt 15%. Có cao độ đầu và chênh cao để chuyển tiếp giữa các tầng.
/// Hình chiếu bằng hiển thị: dải dốc + mũi tên + nhãn % dốc.
/// </summary>
public sealed class AecRamp : Entity
{
    public const double DefaultWidthMm = 3000;
    public const double DefaultRiseMm = -1500;
    public const double MinWidthMm = 1;

    /// <summary>Ngưỡng độ dốc cảnh báo (15%). ExceedsCarSlopeWarn cảnh báo khi vượt.</summary>
    public const double CarSlopeWarnRatio = 0.15;

    public Vec2 Start { get; set; }
    public Vec2 End { get; set; }
    public double WidthMm { get; set; } = 3000;
    /// <summary>RiseMm có dấu: âm = đi xuống từ Start sang End, dương = đi lên.</summary>
    public double RiseMm { get; set; } = -1500;
    public double StartElevationMm { get; set; }
    public string StyleName { get; set; } = "Ram dốc";

    // ------- Dẫn xuất -------

    [JsonIgnore] public double RunLengthMm => Vec2.Distance(Start, End);

    /// <summary>Độ dốc tuyệt đối (tỉ số, không dấu): |rise| / run. 0,15 = 15%.</summary>
    [JsonIgnore] public double SlopeRatio => RunLengthMm < 1e-9 ? 0 : Math.Abs(RiseMm) / RunLengthMm;

    [JsonIgnore] public double SlopePercent => SlopeRatio * 100.0;

    [JsonIgnore] public double EndElevationMm => StartElevationMm + RiseMm;

    [JsonIgnore] public string SlopeLabel => $"i={SlopePercent:0.#}%";

    /// <summary>
    /// Cảnh báo nếu độ dốc vượt 15%. Không chặn lưu — chỉ cảnh báo.
    /// </summary>
    [JsonIgnore] public bool ExceedsCarSlopeWarn => SlopeRatio > CarSlopeWarnRatio + 1e-9;

    [JsonIgnore] public double PlanAreaMm2 => RunLengthMm * Math.Max(0, WidthMm);

    /// <summary>Diện tích bề mặt nghiêng thật = √(run² + rise²) × width.</summary>
    [JsonIgnore]
    public double SurfaceAreaMm2 => Math.Sqrt(RunLengthMm * RunLengthMm + RiseMm * RiseMm) * Math.Max(0, WidthMm);

    [JsonIgnore] public Vec2 Midpoint => new((Start.X + End.X) / 2, (Start.Y + End.Y) / 2);

    /// <summary>Vector đơn vị theo hướng dốc.</summary>
    private Vec2 Direction
    {
        get
        {
            var d = End - Start;
            // A fixed +X direction stands in for a degenerate ramp so callers never normalise a
            // zero vector.
            if (d.Length < 1e-9) return new Vec2(1, 0);
            return d.Normalized();
        }
    }

    /// <summary>4 góc polygon vuông góc hướng dốc — outline vẽ plan.</summary>
    public List<Vec2> GetOutline()
    {
        // A zero-length ramp has no outline, and the snap points then fall back to the start, end
        // and midpoint only.
        if (RunLengthMm < 1e-9) return new();
        var dir = Direction;
        var perp = dir.Perp() * (Math.Max(0, WidthMm) / 2);
        return new List<Vec2>(4)
        {
            Start + perp,
            End + perp,
            End - perp,
            Start - perp,
        };
    }

    public IEnumerable<(Vec2 A, Vec2 B)> GetOutlineSegments()
    {
        var pts = GetOutline();
        // Outline edges close back to the first corner through the modulo.
        if (pts.Count < 2) yield break;
        for (int i = 0; i < pts.Count; i++)
            yield return (pts[i], pts[(i + 1) % pts.Count]);
    }

    /// <summary>
    /// Đường "mũi tên" trên mặt bằng: đoạn giữa dải song song trục dốc, đầu mũi tên luôn ở phía End.
    /// </summary>
    public IEnumerable<(Vec2 A, Vec2 B)> GetArrowLines()
    {
        double L = RunLengthMm;
        if (L < 1e-9) yield break;
        var dir = Direction;
        var perp = dir.Perp();

        // Đường giữa, đi từ Start đến End.
        var mid0 = Start + dir * (L * CarSlopeWarnRatio);
        var mid1 = End - dir * (L * CarSlopeWarnRatio);
        yield return (mid0, mid1);

        // Mũi tên tại phía End.
        var tip = mid1;
        // The arrowhead scales with the ramp width, with a 1 mm floor so zero width still draws a
        // visible head.
        double arrowLen = Math.Max(1.0, Math.Max(0, WidthMm) * 0.15);
        yield return (tip, tip - dir * arrowLen + perp * arrowLen);
        yield return (tip, tip - dir * arrowLen - perp * arrowLen);
    }

    public override IEnumerable<Vec2> GetSnapPoints()
    {
        yield return Start;
        yield return End;
        yield return Midpoint;
        foreach (var p in GetOutline()) yield return p;
    }

    public override bool HitTest(Vec2 world, double tol)
    {
        double halfW = Math.Max(0, WidthMm) / 2;
        // The hit area is the whole width strip plus tolerance, measured around the centre line.
        return CadLine.PointToSegmentDistance(world, Start, End) <= halfW + tol;
    }

    public override void Transform(Func<Vec2, Vec2> map)
    {
        Start = map(Start);
        End = map(End);
    }

    protected override Entity CloneCore() => new AecRamp
    {
        Id = Guid.NewGuid(),
        LayerId = LayerId,
        LevelId = LevelId,
        Start = Start,
        End = End,
        WidthMm = WidthMm,
        RiseMm = RiseMm,
        StartElevationMm = StartElevationMm,
        StyleName = StyleName,
    };

    public override void ApplyGeometryFrom(Entity source)
    {
        if (source is not AecRamp o) return;
        base.ApplyGeometryFrom(source);
        Start = o.Start;
        End = o.End;
        WidthMm = o.WidthMm;
        RiseMm = o.RiseMm;
        StartElevationMm = o.StartElevationMm;
        StyleName = o.StyleName;
    }

    public override IReadOnlyList<Grip> GetGrips() => new[]
    {
        new Grip(Id, 0, Start),
        new Grip(Id, 1, End),
        new Grip(Id, 2, Midpoint, GripKind.Midpoint),
    };

    public override void MoveGrip(int index, Vec2 newWorld)
    {
        switch (index)
        {
            case 0: Start = newWorld; break;
            case 1: End = newWorld; break;
            case 2:
                var delta = newWorld - Midpoint;
                // Dragging the midpoint grip moves both ends by the same offset, so length and
                // direction stay unchanged.
                Transform(p => p + delta);
                break;
        }
    }
}
