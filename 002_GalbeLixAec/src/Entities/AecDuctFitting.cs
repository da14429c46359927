/*
 * Models a duct fitting that is an elbow, a tee or, for any other kind, a reducer. Each fitting is
 * set out from a Position, an inlet angle and a turn angle. The derived points TangentInPoint,
 * TangentOutPoint and BranchPoint come from those angles, together with EffectiveRadiusMm for
 * elbows or LengthMm for tees and reducers, and they drive plan drawing, snapping and hit-testing.
 * Three run ids record which duct runs attach upstream, downstream and on the branch, with
 * Guid.Empty meaning unattached. Transform works out fresh angles by mapping probe points, so
 * rotations and mirrors update the orientation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using Entity = GalbeLix.Core.Entities.Entity;

namespace GalbeLix.Aec.Entities;

/// <summary>Phụ kiện của hệ gió — cút, chạc ba, côn.</summary>
public sealed class AecDuctFitting : Entity
{
    public DuctFittingKind Kind { get; set; }
    public Vec2 Position { get; set; }

    /// <summary>Hướng vào (radian) — tuyến gió vào khớp theo hướng này.</summary>
    public double InletAngleRad { get; set; }

    /// <summary>Góc quay (radian, dương = ngược chiều kim đồng hồ).</summary>
    public double TurnAngleRad { get; set; } = Math.PI / 2.0;

    public double InletSizeMm { get; set; } = 400;
    public double OutletSizeMm { get; set; } = 400;

    /// <summary>Bán kính đường tim; nếu bằng 0 thì lấy 1.5 × cạnh vào.</summary>
    public double CenterlineRadiusMm { get; set; }

    /// <summary>Chiều dài của côn và nhánh chạc ba. Cút bỏ qua trường này.</summary>
    public double LengthMm { get; set; } = 400;

    /// <summary>
    /// Guid.Empty marks a free port; IsFullyConnected and IsBranchConnected test against it.
    /// </summary>
    public Guid UpstreamRunId { get; set; }
    public Guid DownstreamRunId { get; set; }
    public Guid BranchRunId { get; set; }
    public string Tag { get; set; } = "";
    public string StyleName { get; set; } = "Phụ kiện gió";

    public const double DefaultSizeMm = 400;
    public const double DefaultLengthMm = 400;
    /// <summary>
    /// This is the threshold that TaperTooSteep compares against.
    /// </summary>
    public const double RecommendedTaperHalfAngleDeg = 15.0;

    /// <summary>
    /// Bán kính đường tim (mm); mặc định 1.5 × cạnh vào khi chưa đặt.
    /// </summary>
    [JsonIgnore]
    public double EffectiveRadiusMm => CenterlineRadiusMm > 1e-9
        ? CenterlineRadiusMm
        : 1.5 * Math.Max(1.0, InletSizeMm);

    /// <summary>
    /// Not normalized: an inlet angle of 0 with the default turn of π/2 gives an outlet angle of
    /// π/2.
    /// </summary>
    [JsonIgnore]
    public double OutletAngleRad => InletAngleRad + TurnAngleRad;

    [JsonIgnore]
    public Vec2 InletDirection => new(Math.Cos(InletAngleRad), Math.Sin(InletAngleRad));

    [JsonIgnore]
    public Vec2 OutletDirection => new(Math.Cos(OutletAngleRad), Math.Sin(OutletAngleRad));

    /// <summary>
    /// The branch port is not required for a fitting to count as fully connected.
    /// </summary>
    [JsonIgnore]
    public bool IsFullyConnected => UpstreamRunId != Guid.Empty && DownstreamRunId != Guid.Empty;

    [JsonIgnore]
    public bool IsBranchConnected => BranchRunId != Guid.Empty;

    /// <summary>
    /// Any kind other than Elbow or Tee maps to the reducer label.
    /// </summary>
    [JsonIgnore]
    public string KindLabel => Kind switch
    {
        DuctFittingKind.Elbow => "cút",
        DuctFittingKind.Tee => "chạc ba",
        _ => "côn"
    };

    [JsonIgnore]
    public double TaperHalfAngleDeg
    {
        get
        {
            // Length is floored at 1e-6 to avoid dividing by zero; 400→300 mm over 400 mm gives
            // atan(50/400) ≈ 7.1°.
            double length = Math.Max(1e-6, LengthMm);
            return Math.Atan(Math.Abs(InletSizeMm - OutletSizeMm) / 2.0 / length) * 180.0 / Math.PI;
        }
    }

    /// <summary>
    /// Only reducers can be flagged; 600→300 mm over 400 mm gives atan(150/400) ≈ 20.6°, which
    /// exceeds 15°.
    /// </summary>
    [JsonIgnore]
    public bool TaperTooSteep => Kind == DuctFittingKind.Reducer
                                 && TaperHalfAngleDeg > RecommendedTaperHalfAngleDeg + 1e-9;

    /// <summary>Bán kính nửa phụ kiện dùng cho hit-test.</summary>
    private double NuaDau
    {
        get
        {
            // Hit radius is the larger of half the wider section and the fitting's reach. For a
            // default elbow the reach is radius 600 × tan(45°) = 600, against a half-section of
            // 200, so 600 is used.
            double canh = Math.Max(InletSizeMm, OutletSizeMm) / 2.0;
            double theoChieu = Kind == DuctFittingKind.Elbow
                ? EffectiveRadiusMm * TangentRatio
                : LengthMm / 2.0;
            return Math.Max(canh, theoChieu);
        }
    }

    /// <summary>
    /// Khoảng cách từ tim đến điểm vào/ra của cút theo góc quay thực tế.
    /// Dùng <c>Math.Tan(|θ|/2)</c>.
    /// </summary>
    private double TangentRatio
    {
        get
        {
            // A zero turn gives 0, which collapses both elbow tangent points onto Position; turns
            // near 180° are clamped just below π so the tangent stays finite. The sign of the turn
            // is ignored.
            double absAngle = Math.Abs(TurnAngleRad);
            const double MaxTangentAngle = Math.PI - 1e-6;
            if (absAngle < 1e-9) return 0;
            if (absAngle > MaxTangentAngle) absAngle = MaxTangentAngle;
            return Math.Tan(absAngle / 2.0);
        }
    }

    /// <summary>
    /// An elbow steps back along the inlet direction by the tangent distance, a tee steps back by
    /// half of LengthMm, and a reducer's inlet end is Position itself.
    /// </summary>
    [JsonIgnore]
    public Vec2 TangentInPoint => Kind switch
    {
        DuctFittingKind.Elbow => Position - InletDirection * (EffectiveRadiusMm * TangentRatio),
        DuctFittingKind.Tee => Position - InletDirection * (Math.Max(1.0, LengthMm) / 2.0),
        _ => Position
    };

    /// <summary>
    /// For a tee the out point continues straight along the inlet direction rather than the outlet
    /// direction; for a reducer it lies a full LengthMm ahead along the inlet direction.
    /// </summary>
    [JsonIgnore]
    public Vec2 TangentOutPoint => Kind switch
    {
        DuctFittingKind.Elbow => Position + OutletDirection * (EffectiveRadiusMm * TangentRatio),
        DuctFittingKind.Tee => Position + InletDirection * (Math.Max(1.0, LengthMm) / 2.0),
        _ => Position + InletDirection * Math.Max(1.0, LengthMm)
    };

    /// <summary>
    /// The branch end lies LengthMm along the outlet direction; only tees snap to it or draw it.
    /// </summary>
    [JsonIgnore]
    public Vec2 BranchPoint => Position + OutletDirection * Math.Max(1.0, LengthMm);

    /// <summary>
    /// Các cung tròn của cút: đường tim, biên trong và biên ngoài.
    /// </summary>
    public IEnumerable<(Vec2 Center, double RadiusMm, double StartAngle, double Sweep)> GetPlanArcs()
    {
        // Only elbows have arcs, and a zero turn yields none.
        if (Kind != DuctFittingKind.Elbow) yield break;
        double sweep = TurnAngleRad;
        if (Math.Abs(sweep) < 1e-9) yield break;
        double center = EffectiveRadiusMm;
        Vec2 inTangent = TangentInPoint;
        double side = Math.Sign(sweep);
        // The arc centre is offset EffectiveRadiusMm from the inlet tangent point, perpendicular
        // to the inlet direction, on the side chosen by the sign of the turn; the start angle
        // points from that centre back to the tangent point.
        Vec2 wallCenter = inTangent + InletDirection.Perp() * (center * side);
        Vec2 toStart = inTangent - wallCenter;
        double start = Math.Atan2(toStart.Y, toStart.X);
        yield return (wallCenter, center, start, sweep);

        // The inner wall is dropped when the radius does not exceed half the inlet size; for
        // example, a radius of 150 with a 400 mm section gives −50. Both walls use the inlet size
        // even when the outlet size differs.
        double inner = center - Math.Max(1.0, InletSizeMm) / 2.0;
        if (inner > 1e-6) yield return (wallCenter, inner, start, sweep);
        yield return (wallCenter, center + Math.Max(1.0, InletSizeMm) / 2.0, start, sweep);
    }

    public IEnumerable<(Vec2 A, Vec2 B)> GetPlanSegments()
    {
        switch (Kind)
        {
            case DuctFittingKind.Elbow:
                // The elbow's curved sides come from GetPlanArcs; these segments are only the two
                // end cross-sections.
                foreach (var s in SectionEdge(TangentInPoint, InletDirection, InletSizeMm)) yield return s;
                foreach (var s in SectionEdge(TangentOutPoint, OutletDirection, OutletSizeMm)) yield return s;
                break;
            case DuctFittingKind.Tee:
                Vec2 u = InletDirection;
                Vec2 v = OutletDirection;
                Vec2 left = TangentInPoint;
                Vec2 right = TangentOutPoint;
                Vec2 branchEnd = BranchPoint;
                // Main centreline and branch centreline first, then walls offset by half the inlet
                // size along the main and by half the outlet size along the branch.
                yield return (left, right);
                yield return (Position, branchEnd);
                Vec2 nd = u.Perp() * (Math.Max(1.0, InletSizeMm) / 2.0);
                yield return (left + nd, right + nd);
                yield return (left - nd, right - nd);
                Vec2 nn = v.Perp() * (Math.Max(1.0, OutletSizeMm) / 2.0);
                yield return (Position + nn, branchEnd + nn);
                yield return (Position - nn, branchEnd - nn);
                break;
            default:
                // The reducer is laid out along the inlet direction only, so TurnAngleRad has no
                // effect on its drawing.
                Vec2 through = InletDirection;
                Vec2 small = Position;
                Vec2 large = TangentOutPoint;
                Vec2 ws = through.Perp() * (Math.Max(1.0, InletSizeMm) / 2.0);
                Vec2 wl = through.Perp() * (Math.Max(1.0, OutletSizeMm) / 2.0);
                yield return (small - ws, small + ws);
                yield return (large - wl, large + wl);
                yield return (small + ws, large + wl);
                yield return (small - ws, large - wl);
                yield return (small, large);
                break;
        }
    }

    /// <summary>
    /// Yields a single cross-section line centred on tam, perpendicular to huong, with a width of
    /// coMm floored at 1.
    /// </summary>
    private static IEnumerable<(Vec2, Vec2)> SectionEdge(Vec2 tam, Vec2 huong, double coMm)
    {
        Vec2 d = huong.Perp() * (Math.Max(1.0, coMm) / 2.0);
        yield return (tam - d, tam + d);
    }

    public override IEnumerable<Vec2> GetSnapPoints()
    {
        yield return Position;
        yield return TangentInPoint;
        yield return TangentOutPoint;
        if (Kind == DuctFittingKind.Tee) yield return BranchPoint;
    }

    /// <summary>
    /// Circle test around Position using the NuaDau radius plus tol.
    /// </summary>
    public override bool HitTest(Vec2 world, double tol)
        => Vec2.Distance(world, Position) <= NuaDau + tol;

    public override void Transform(Func<Vec2, Vec2> map)
    {
        Vec2 origin = Position;
        // Probe points 1000 units out along the inlet and outlet are mapped, and the new angles
        // are read from their mapped offsets, so rotations and mirrors reorient the fitting.
        // Sizes, radius and length are not scaled.
        Vec2 inlet = origin + InletDirection * 1000.0;
        Vec2 outlet = origin + OutletDirection * 1000.0;
        Vec2 mappedOrigin = map(origin);
        Vec2 mappedInlet = map(inlet) - mappedOrigin;
        Vec2 mappedOutlet = map(outlet) - mappedOrigin;
        Position = mappedOrigin;
        // If the map collapses the inlet probe, the old angles are kept but Position has already
        // moved.
        if (mappedInlet.Length <= 1e-9) return;
        double inletAngle = Math.Atan2(mappedInlet.Y, mappedInlet.X);
        if (mappedOutlet.Length > 1e-9)
            TurnAngleRad = NormalizeAngle(Math.Atan2(mappedOutlet.Y, mappedOutlet.X) - inletAngle);
        InletAngleRad = inletAngle;
    }

    private static double NormalizeAngle(double rad)
    {
        // C# % keeps the sign of the dividend, so the two corrections bring the result into (−π,
        // π]; for example, 3π/2 becomes −π/2 and −3π/2 becomes π/2.
        double a = rad % (Math.PI * 2.0);
        if (a > Math.PI) a -= Math.PI * 2.0;
        if (a <= -Math.PI) a += Math.PI * 2.0;
        return a;
    }

    /// <summary>
    /// Unlike the Id, the run ids are copied, so the clone claims the same runs as the original.
    /// </summary>
    protected override Entity CloneCore() => new AecDuctFitting
    {
        Id = Guid.NewGuid(),
        LayerId = LayerId,
        LevelId = LevelId,
        Kind = Kind,
        Position = Position,
        InletAngleRad = InletAngleRad,
        TurnAngleRad = TurnAngleRad,
        InletSizeMm = InletSizeMm,
        OutletSizeMm = OutletSizeMm,
        CenterlineRadiusMm = CenterlineRadiusMm,
        LengthMm = LengthMm,
        UpstreamRunId = UpstreamRunId,
        DownstreamRunId = DownstreamRunId,
        BranchRunId = BranchRunId,
        Tag = Tag,
        StyleName = StyleName
    };

    public override void ApplyGeometryFrom(Entity source)
    {
        // A source of any other type is ignored entirely.
        if (source is not AecDuctFitting o) return;
        base.ApplyGeometryFrom(source);
        Kind = o.Kind;
        Position = o.Position;
        InletAngleRad = o.InletAngleRad;
        TurnAngleRad = o.TurnAngleRad;
        InletSizeMm = o.InletSizeMm;
        OutletSizeMm = o.OutletSizeMm;
        CenterlineRadiusMm = o.CenterlineRadiusMm;
        LengthMm = o.LengthMm;
        UpstreamRunId = o.UpstreamRunId;
        DownstreamRunId = o.DownstreamRunId;
        BranchRunId = o.BranchRunId;
        Tag = o.Tag;
        StyleName = o.StyleName;
    }

    public override IReadOnlyList<Grip> GetGrips()
        => new[] { new Grip(Id, 0, Position, GripKind.Center) };

    public override void MoveGrip(int index, Vec2 newWorld)
    {
        if (index == 0) Position = newWorld;
    }
}
