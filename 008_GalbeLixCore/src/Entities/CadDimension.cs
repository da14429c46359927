/*
 * Models one dimension entity whose kind (linear, aligned, radius, diameter, angular, ordinate or
 * arc length) is chosen by boolean flags, and derives everything drawable from a few stored
 * points: measured value, dimension line, extension lines, arrowheads, jogs, arc leaders, angular
 * arcs, hit tests and bounds. IsLinear is true only when no kind flag is set, and most geometry
 * methods check it first. For linear dimensions the chain is Start/End/DimLinePoint →
 * SignedDimLineOffset → DimLineEndpoints, and extension, arrowhead and jog segments are all built
 * on those endpoints. Sizes come from the style returned by DimStyleLibrary.KieuCua unless the
 * entity's own positive TextHeightMm or ArrowSizeMm overrides them. Nothing derived is cached, so
 * every method recomputes from the current point fields that MoveGrip, KeoTheoKhung, Transform and
 * ApplyGeometryFrom write.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

public sealed class CadDimension : Entity
{
    public string StyleName { get; set; } = "";
    /// <summary>
    /// Both this initial value and the StyleOverrides setter pass through TraTheoTen.Chuan, so the
    /// stored dictionary is always the result of that call.
    /// </summary>
    private Dictionary<string, string> _styleOverrides = TraTheoTen.Chuan(null);
    /// <summary>Khoảng cách đường gióng mặc định giữa các mức (mm, mặc định 500).</summary>
    public const double BaselineStepMm = 500.0;

    /// <summary>Ký hiệu hồ trên chữ số chiều dài khi <see cref="IsArcLength"/>.</summary>
    public const string ArcSymbol = "⌒";

    /// <summary>
    /// For linear kinds Start and End are the measured points; angular kinds use Start as the
    /// vertex, with End and DimLinePoint as points on the two arms; arc-length kinds use Start,
    /// ArcMid and End as three points on the arc.
    /// </summary>
    public Vec2 Start { get; set; }
    public Vec2 End { get; set; }
    /// <summary>
    /// For linear kinds only the perpendicular offset of this point from Start→End matters; its
    /// position along the axis does not affect DimLineEndpoints.
    /// </summary>
    public Vec2 DimLinePoint { get; set; }
    /// <summary>
    /// When true, ExtensionOrigins ignores ExtOriginStart/ExtOriginEnd, and CreateBaseline,
    /// CreateContinue and KeoTheoKhung skip projecting moved ends onto the original axis.
    /// </summary>
    public bool Aligned { get; set; }

    /// <summary>Điểm gốc đường gióng ở đầu Start khi khác điểm đo.</summary>
    public Vec2? ExtOriginStart { get; set; }
    /// <summary>
    /// Honoured only when it lies on the perpendicular through End within ExtensionOrigins'
    /// tolerance; otherwise End itself is the extension origin.
    /// </summary>
    public Vec2? ExtOriginEnd { get; set; }

    /// <summary>ID đối tượng chủ mà đầu <see cref="Start"/> đang kết hợp. Null = điểm gốc tự do.</summary>
    public Guid? AssocHostId { get; set; }

    /// <summary>Phân đoạn của đối tượng chủ mà điểm gốc đang nằm trên đó.</summary>
    public int AssocHostSegment { get; set; }

    /// <summary>Vị trí cuối cùng của đối tượng chủ ở đầu đang nắm điểm Start.</summary>
    public Vec2? AssocLast1 { get; set; }

    /// <summary>Vị trí cuối cùng của đối tượng chủ ở đầu đang nắm điểm End.</summary>
    public Vec2? AssocLast2 { get; set; }
    public bool IsRadius { get; set; }
    public bool IsDiameter { get; set; }
    public bool IsAngular { get; set; }
    /// <summary>
    /// Selects the complementary angle: Measurement returns 360 minus the small angle, and
    /// AngularSweepRad takes the long way round.
    /// </summary>
    public bool IsReflex { get; set; }
    /// <summary>
    /// Ordinate kinds measure a signed coordinate difference between Start and OrdinateDatum, on X
    /// when IsOrdinateX is set and on Y otherwise.
    /// </summary>
    public bool IsOrdinate { get; set; }
    public bool IsOrdinateX { get; set; }
    public Vec2 OrdinateDatum { get; set; }
    public bool IsArcLength { get; set; }

    /// <summary>Điểm giữa của hồ — cùng Start và End xác định hồ.</summary>
    public Vec2 ArcMid { get; set; }

    /// <summary>Kích thước độ dài hồ có đường dẫn từ phía ngoài hồ.</summary>
    public bool HasArcLeader { get; set; }

    public bool IsArcPartial { get; set; }

    /// <summary>Điểm đặt chữ / bán kính cung của kích thước góc.</summary>
    public Vec2 TextPoint { get; set; }

    /// <summary>Đường dẫn của kích thước độ dài hồ: từ bán kính của điểm đường kích thước đến giữa cung.</summary>
    public (Vec2,Vec2)? ArcLeaderLine()
    {
        // % keeps the sign of its operand, so negative remainders are shifted up into [0, 2π).
        double WrapTwoPi(double theta) { theta %= Math.PI * 2; return theta < 0 ? theta + Math.PI * 2 : theta; }
        // No leader unless this is an arc-length dimension with HasArcLeader set and the three arc
        // points define a real circle.
        if (!IsArcLength || !HasArcLeader) return null;
        if (!TryArcCircle(Start, ArcMid, End, out Vec2 centre, out double r) || r < 1e-9) return null;
        double chLeader = Vec2.Distance(centre, DimLinePoint);
        // The leader only exists when DimLinePoint lies outside the arc's circle; a point on or
        // inside it yields no leader.
        if (chLeader <= r + 1e-9) return null;
        double th0 = Math.Atan2(Start.Y - centre.Y, Start.X - centre.X);
        // Angles are taken relative to Start, so th2 >= thMid means the arc runs counterclockwise
        // from Start through ArcMid to End.
        double thMid = WrapTwoPi(Math.Atan2(ArcMid.Y - centre.Y, ArcMid.X - centre.X) - th0), th2 = WrapTwoPi(Math.Atan2(End.Y - centre.Y, End.X - centre.X) - th0);
        // gg is the direction of the arc's midpoint: half the sweep from Start, turned
        // counterclockwise or clockwise to match the arc. Example: Start (1,0), ArcMid (0,1), End
        // (-1,0) give centre (0,0), r 1, sweep π, gg π/2; with DimLinePoint 3 from the centre the
        // leader runs (0,3)→(0,1).
        double goc = ComputeArcSweepRad(centre, Start, ArcMid, End), gg = th0 + (th2 >= thMid ? goc/2 : -goc/2);
        Vec2 huong = new Vec2(Math.Cos(gg), Math.Sin(gg));
        // The first point sits at DimLinePoint's radius and the second on the arc;
        // ArcLeaderArrowheadSegments places the arrow at the second.
        return (centre + huong*chLeader, centre + huong*r);
    }

    /// <summary>Mũi tên ở đầu đường dẫn hồ, cỡ <see cref="ArrowSizeMm"/> hoặc cỡ của kiểu kích thước.</summary>
    public IReadOnlyList<(Vec2,Vec2)> ArcLeaderArrowheadSegments(DimStyleLibrary dimStyles)
    {
        // Reuses ArcLeaderLine, so every case that yields no leader also yields no arrowhead.
        if (ArcLeaderLine() is not { } leader) return Array.Empty<(Vec2,Vec2)>();
        var (mutep, diem) = leader;
        Vec2 quayVeCung = (diem - mutep).Normalized();
        // A zero-length leader has no usable direction.
        if (quayVeCung.Length < 1e-9) return Array.Empty<(Vec2,Vec2)>();
        var kieu = DimStyleLibrary.KieuCua(dimStyles, this);
        // The entity's ArrowSizeMm wins when positive; architectural ticks prefer the style's
        // TickSizeMm when positive; the chosen size then passes through kieu.Scaled, the same rule
        // ArrowheadSegments uses.
        double dai = ArrowSizeMm > 0 ? ArrowSizeMm : kieu.ArrowSizeMm,
            cbao = kieu.ArrowheadKind == DimArrowheadKind.ArchitecturalTick
            ? kieu.Scaled(kieu.TickSizeMm > 0 ? kieu.TickSizeMm : dai) : kieu.Scaled(dai);
        return DimArrowheadGeometry.Build(kieu.ArrowheadKind, diem, quayVeCung, cbao, kieu.TickAngleDeg).ToList();
    }

    public string? TextOverride { get; set; }
    /// <summary>Wall the dimension string is attached to (follows wall edits).</summary>
    public Guid? HostWallId { get; set; }
    /// <summary>Form (punch/opening) the dimension string is attached to (follows edits).</summary>
    public Guid? AssociatedEntityId { get; set; }
    public double TextHeightMm { get; set; }
    public double ArrowSizeMm { get; set; }
    public bool DimBreakEnabled { get; set; }

    private List<DimBreakSpan> _dimBreaks = new();
    public List<DimBreakSpan> DimBreaks
    {
        get => _dimBreaks;
        // Assigning null stores a fresh empty list, so readers can iterate DimBreaks without a
        // null check.
        set => _dimBreaks = value ?? new List<DimBreakSpan>();
    }

    public Vec2? TextPosition { get; set; }

    /// <summary>
    /// A value above 1e-9 turns on the linear jog (HasJog) and sets the zigzag height;
    /// RadiusLeaderSegments falls back to DefaultJogOffsetMm when it is not positive.
    /// </summary>
    public double JogOffsetMm { get; set; }
    public Vec2? JogCenter { get; set; }
    public Vec2? JogLocation { get; set; }

    /// <summary>
    /// With a JogCenter distinct from End, draws a zigzag leader from JogCenter to End (four
    /// segments) and then End→DimLinePoint; otherwise a single Start→End segment precedes
    /// End→DimLinePoint. Example: centre (0,0), End (1000,0), no offset or text height: shift 375,
    /// jog centred at 500 with breaks at 312.5 and 687.5.
    /// </summary>
    public IReadOnlyList<(Vec2 A, Vec2 B)> RadiusLeaderSegments()
    {
        var segments = new List<(Vec2, Vec2)>(5);
        if (JogCenter is { } c && Vec2.Distance(c, End) > 1e-9)
        {
            var axis = End - c;
            double radius = axis.Length;
            var along = axis * (1.0 / radius);
            var side = along.Perp().Normalized();
            double shift = JogOffsetMm > 1e-9 ? JogOffsetMm : DefaultJogOffsetMm(null, TextHeightMm);
            var desired = JogLocation ?? (c + End) * 0.5;
            // The zigzag bulges toward the side where the requested jog location lies.
            if (Vec2.Dot(desired - c, side) < 0.0) side = -side;
            double half = shift * 0.5;
            // Keeps both breaks inside the leader; when the leader is shorter than the shift both
            // bounds collapse to its midpoint. Example: radius 200, half 187.5 gives bounds
            // min(187.5,100)=100 and max(12.5,100)=100, so t is 100.
            double t = Math.Clamp(Vec2.Dot(desired - c, along), Math.Min(half, radius * 0.5), Math.Max(radius - half, radius * 0.5));
            var mid = c + along * t;
            var before = mid - along * half;
            var after = mid + along * half;
            var diagonal = mid + side * shift;
            segments.Add((c, before));
            segments.Add((before, diagonal));
            segments.Add((diagonal, after));
            segments.Add((after, End));
        }
        else segments.Add((Start, End));
        segments.Add((End, DimLinePoint));
        return segments;
    }

    public bool InspectEnabled { get; set; }
    public string InspectLabel { get; set; } = "";

    public Dictionary<string, string> StyleOverrides
    {
        get => _styleOverrides;
        set => _styleOverrides = TraTheoTen.Chuan(value);
    }
    public bool HasStyleOverrides => StyleOverrides.Count > 0;

    /// <summary>
    /// Without a library the entity height or the fallback is returned unscaled; with one, the
    /// entity or style height is passed through kieu.Scaled, and the fallback is used unscaled only
    /// when both are non-positive.
    /// </summary>
    public double EffectiveTextHeightMm(DimStyleLibrary? dimStyles, double fallbackMm = 250.0)
    {
        if (dimStyles is null) return TextHeightMm > 0 ? TextHeightMm : fallbackMm;
        var kieu = DimStyleLibrary.KieuCua(dimStyles, this);
        double value = TextHeightMm > 0 ? TextHeightMm : kieu.TextHeightMm;
        return value > 0 ? kieu.Scaled(value) : fallbackMm;
    }

    /// <summary>
    /// Returns the entity or style size as stored, without the kieu.Scaled step that
    /// ArrowheadSegments applies.
    /// </summary>
    public double EffectiveArrowSizeMm(DimStyleLibrary? dimStyles, double fallbackMm = 100.0)
    {
        if (ArrowSizeMm > 0) return ArrowSizeMm;
        if (dimStyles is null) return fallbackMm;
        double value = DimStyleLibrary.KieuCua(dimStyles, this).ArrowSizeMm;
        return value > 0 ? value : fallbackMm;
    }

    public bool IsLinear => !IsRadius && !IsDiameter && !IsAngular && !IsOrdinate && !IsArcLength;

    /// <summary>Có nét gấp khúc (zigzag) trên đường kích thước.</summary>
    public bool HasJog => IsLinear && JogOffsetMm > 1e-9;

    /// <summary>Jog shift follows the current text size: <c>text height × 1.5</c>.</summary>
    public static double DefaultJogOffsetMm(DimStyleLibrary? dimStyles, double entityTextHeightMm = 0)
    {
        // Entity height first, then the library's effective height with 250 as its fallback.
        // Example: text height 200 gives a 300 jog shift.
        double h = entityTextHeightMm > 0 ? entityTextHeightMm : dimStyles?.GetEffectiveTextHeightMm(250.0) ?? 250.0;
        return 1.5 * h;
    }

    /// <summary>
    /// Angular text sits at TextPoint, linear text at TextPosition or the dimension-line midpoint,
    /// and all other kinds at DimLinePoint.
    /// </summary>
    public Vec2 EffectiveTextPosition()
    {
        if (IsAngular) return TextPoint;
        if (IsOrdinate) return DimLinePoint;
        if (IsLinear)
        {
            if (TextPosition is { } tp) return tp;
            var (a, b) = DimLineEndpoints();
            return (a + b) * 0.5;
        }
        return DimLinePoint;
    }

    public string OrdinateDisplayText()
    {
        return DimInspectGeometry.OrdinateText(this, null);
    }

    /// <summary>Displays text, including arc symbol.</summary>
    public string ArcLengthDisplayText(int dimArcsym = 0)
    {
        return DimInspectGeometry.ArcLengthText(this, null, dimArcsym);
    }

    /// <summary>Endpoints lie on the circle through the three definition points; both project to <see cref="DimLinePoint"/> radius.</summary>
    public (Vec2 P0, Vec2 PMid, Vec2 P1)? ArcDimensionArcPoints()
    {
        // Projects the three definition points radially onto a circle through DimLinePoint, so the
        // drawn arc is concentric with the measured arc.
        if (!TryArcCircle(Start, ArcMid, End, out Vec2 center, out double r) || r < 1e-9)
            return null;
        double dimRadius = Vec2.Distance(center, DimLinePoint);
        // The local function reads dimRadius when called, so the reassignment below takes effect
        // before any projection.
        Vec2 Project(Vec2 p)
        {
            Vec2 dir = (p - center).Normalized();
            return dir.Length < 1e-9 ? p : center + dir * dimRadius;
        }
        // A DimLinePoint at the centre would give radius zero; the measured arc's own radius is
        // used instead.
        if (dimRadius < 1e-9)
            dimRadius = r;
        return (Project(Start), Project(ArcMid), Project(End));
    }

    /// <param name="preferId">ID của kích thước cần tìm — null thì lấy kích thước thẳng cuối cùng theo thứ tự danh sách.</param>
    public static CadDimension? FindLastLinear(IEnumerable<Entity> entities, Guid? preferId = null)
    {
        // With preferId set, only that ID is searched: a non-matching ID returns null even when
        // other linear dimensions exist.
        var all = entities.OfType<CadDimension>().Where(d => d.IsLinear).ToList();
        if (preferId is { } id)
            return all.FirstOrDefault(d => d.Id == id);
        return all.LastOrDefault();
    }

    /// <summary>
    /// Returns the unit normal of Start→End that points toward DimLinePoint, or (0,1) when Start
    /// and End coincide; a DimLinePoint exactly on the axis keeps Perp's own direction.
    /// </summary>
    public Vec2 DimLineOffsetDirection()
    {
        Vec2 axis = (End - Start).Normalized();
        if (axis.Length < 1e-9) return new Vec2(0, 1);
        Vec2 perp = axis.Perp().Normalized();
        Vec2 measureMid = (Start + End) * 0.5;
        if (Vec2.Dot(DimLinePoint - measureMid, perp) < 0) perp = -perp;
        return perp;
    }

    /// <summary>
    /// The copy keeps Start and moves the dimension line stepMm × stepIndex further out on the same
    /// side. Example: with the default 500 and stepIndex 2 the line shifts 1000. Kind flags are not
    /// copied, so the result is a linear dimension.
    /// </summary>
    public CadDimension CreateBaseline(Vec2 newEnd, int stepIndex, double stepMm = BaselineStepMm)
    {
        Vec2 offset = DimLineOffsetDirection() * (stepMm * stepIndex);
        Vec2 measuredEnd = newEnd;
        Vec2? extensionOrigin = null;
        Vec2 chain = End - Start;
        if (IsLinear && !Aligned && chain.Length > 1e-9)
        {
            Vec2 along = chain.Normalized();
            // For non-aligned linear dimensions newEnd is projected onto the original axis; an
            // off-axis pick becomes the end's extension origin.
            measuredEnd = Start + along * Vec2.Dot(newEnd - Start, along);
            if (Vec2.Distance(measuredEnd, newEnd) > 1e-9) extensionOrigin = newEnd;
        }
        return new CadDimension
        {
            Start = Start, End = measuredEnd, ExtOriginStart = ExtOriginStart, ExtOriginEnd = extensionOrigin,
            DimLinePoint = DimLinePoint + offset, Aligned = Aligned,
            LayerId = LayerId, LevelId = LevelId,
            TextHeightMm = TextHeightMm, ArrowSizeMm = ArrowSizeMm, StyleName = StyleName,
            StyleOverrides = new Dictionary<string, string>(StyleOverrides, StringComparer.OrdinalIgnoreCase),
        };
    }

    /// <summary>
    /// Chains a new dimension from End to newEnd, keeping the same signed offset of the dimension
    /// line. Example: Start (0,0), End (1000,0), DimLinePoint (500,300), newEnd (1800,50) give End
    /// (1800,0), extension origin (1800,50) and DimLinePoint (1400,300).
    /// </summary>
    public CadDimension CreateContinue(Vec2 newEnd)
    {
        // The offset is measured and reapplied with the same Perp convention, so its sign carries
        // the side over to the new span.
        double offset = ComputeSignedDimOffset(Start, End, DimLinePoint);
        Vec2 measuredEnd = newEnd;
        Vec2? extensionOrigin = null;
        Vec2 newDimPoint;
        Vec2 chain = End - Start;
        if (IsLinear && !Aligned && chain.Length > 1e-9)
        {
            Vec2 along = chain.Normalized(); measuredEnd = End + along * Vec2.Dot(newEnd - End, along);
            if (Vec2.Distance(measuredEnd, newEnd) > 1e-9) extensionOrigin = newEnd;
            newDimPoint = (End + measuredEnd) * 0.5 + along.Perp().Normalized() * offset;
        }
        else
        {
            Vec2 newAxis = (newEnd - End).Normalized();
            Vec2 chordMid = (End + newEnd) * 0.5;
            // When newEnd equals End there is no axis, and the new dimension line point falls on
            // the chord midpoint.
            Vec2 perp = newAxis.Length < 1e-9 ? Vec2.Zero : newAxis.Perp().Normalized();
            newDimPoint = chordMid + perp * offset;
        }
        return new CadDimension
        {
            Start = End, End = measuredEnd, ExtOriginStart = ExtOriginEnd, ExtOriginEnd = extensionOrigin,
            DimLinePoint = newDimPoint, Aligned = Aligned,
            LayerId = LayerId, LevelId = LevelId,
            TextHeightMm = TextHeightMm, ArrowSizeMm = ArrowSizeMm, StyleName = StyleName,
            StyleOverrides = new Dictionary<string, string>(StyleOverrides, StringComparer.OrdinalIgnoreCase),
        };
    }

    public static double ComputeSignedDimOffset(Vec2 start, Vec2 end, Vec2 dimLinePoint)
    {
        Vec2 axis = (end - start).Normalized();
        if (axis.Length < 1e-9) return 0;
        Vec2 measureMid = (start + end) * 0.5;
        Vec2 perp = axis.Perp().Normalized();
        return Vec2.Dot(dimLinePoint - measureMid, perp);
    }

    /// <summary>
    /// The sign is relative to DimLineOffsetDirection, so a positive value lands on the side where
    /// DimLinePoint already is, unlike ComputeSignedDimOffset whose sign follows Perp.
    /// </summary>
    public Vec2 DimLinePointAtOffset(double signedOffsetMm)
    {
        Vec2 measureMid = (Start + End) * 0.5;
        Vec2 perp = DimLineOffsetDirection();
        return measureMid + perp * signedOffsetMm;
    }

    public double SignedDimLineOffset() => ComputeSignedDimOffset(Start, End, DimLinePoint);

    /// <summary>
    /// Both measured points are shifted by the signed offset, so the line runs parallel to
    /// Start→End. Example: Start (0,0), End (1000,0), DimLinePoint (300,400) give (0,400) and
    /// (1000,400).
    /// </summary>
    public (Vec2 DLineA, Vec2 DLineB) DimLineEndpoints()
    {
        Vec2 axis = (End - Start).Normalized();
        if (axis.Length < 1e-9) return (DimLinePoint, DimLinePoint);
        Vec2 perp = axis.Perp().Normalized();
        double offset = SignedDimLineOffset();
        return (Start + perp * offset, End + perp * offset);
    }

    /// <summary>
    /// Each extension line starts gap away from its origin and runs extend past the dimension line;
    /// when the style places text over one extension line and no manual TextPosition is set, that
    /// line is lengthened by two text gaps plus the estimated label width.
    /// </summary>
    public IReadOnlyList<(Vec2 A, Vec2 B)> ExtensionLineSegments(DimStyleLibrary? dimStyles)
    {
        if (!IsLinear) return Array.Empty<(Vec2, Vec2)>();
        var kieu = DimStyleLibrary.KieuCua(dimStyles, this);
        double gap = Math.Max(0, kieu.ScaledExtLineOffsetMm());
        double extend = Math.Max(0, kieu.ScaledExtLineExtendMm());
        var dim = DimLineEndpoints();
        var origin = ExtensionOrigins();
        var segments = new List<(Vec2, Vec2)>(2);
        double firstExtend = extend;
        int mode = 0; var p = kieu.TextHorizontalPlacement;
        if (TextPosition is null && (p == DimTextHorizontalPlacement.OverFirstExtLine || p == DimTextHorizontalPlacement.OverSecondExtLine))
        {
            double textHeight = EffectiveTextHeightMm(dimStyles), labelWide = DimInspectGeometry.BeRongChuUoc(DimInspectGeometry.LabelText(this, dimStyles, 0), textHeight);
            double textGap = kieu.ScaledTextGapMm(); firstExtend = Math.Max(extend, extend + 2 * textGap + labelWide);
            // mode 1 or 2 marks which of the two lines (matched by index below) takes the longer
            // extension; 0 matches neither.
            mode = p == DimTextHorizontalPlacement.OverFirstExtLine ? 1 : 2;
        }
        int index = 0;
        foreach ((Vec2 point, Vec2 end) in new[] { (origin.Item1, dim.DLineA), (origin.Item2, dim.DLineB) })
        {
            index++;
            double extension = index == mode ? firstExtend : extend;
            Vec2 delta = end - point;
            double length = delta.Length;
            // A zero-length line has no direction to apply the gap to, so it is kept as a
            // degenerate segment.
            if (length < 1e-9) { segments.Add((point, end)); continue; }
            Vec2 unit = delta * (1.0 / length);
            // Dropped when the gap reaches past the dimension line plus the normal extension.
            // Example: length 100, gap 50, extend 30 keeps a segment from 50 to 130 along the
            // line.
            if (gap >= length + extend) continue;
            segments.Add((point + unit * gap, end + unit * extension));
        }
        return segments;
    }

    /// <summary>Điểm gốc hai đường gióng: điểm gốc riêng nếu nằm đúng trên đường vuông góc qua điểm đo, nếu không thì chính điểm đo.</summary>
    public (Vec2 Origin1, Vec2 Origin2) ExtensionOrigins()
    {
        if (!IsLinear || Aligned) return (Start, End);
        Vec2 chain = End - Start;
        double chainLength = chain.Length;
        if (chainLength < 1e-9) return (Start, End);
        Vec2 along = chain * (1.0 / chainLength);
        // Tolerance grows with the span: a 10000 mm span allows 0.01 of along-axis deviation.
        double tol = 1e-6 * Math.Max(1, chainLength);
        Vec2 Pick(Vec2? origin, Vec2 fallback)
        {
            if (origin is not { } value || Math.Abs(Vec2.Dot(value - fallback, along)) > tol || !double.IsFinite(value.X) || !double.IsFinite(value.Y)) return fallback;
            return value;
        }
        return (Pick(ExtOriginStart, Start), Pick(ExtOriginEnd, End));
    }

    /// <summary>
    /// Arrowheads point outward at both ends of the dimension line (the first end faces
    /// −orientation), sized by the same rule as the arc leader arrow.
    /// </summary>
    public IReadOnlyList<(Vec2 A, Vec2 B)> ArrowheadSegments(DimStyleLibrary? dimStyles)
    {
        if (!IsLinear) return Array.Empty<(Vec2, Vec2)>();
        var (dimA, dimB) = DimLineEndpoints();
        Vec2 delta = dimB - dimA;
        if (delta.Length < 1e-9) return Array.Empty<(Vec2, Vec2)>();
        var kieu = DimStyleLibrary.KieuCua(dimStyles, this);
        double size = ArrowSizeMm > 0 ? ArrowSizeMm : kieu.ArrowSizeMm;
        double scaled = kieu.ArrowheadKind == DimArrowheadKind.ArchitecturalTick
            ? kieu.Scaled(kieu.TickSizeMm > 0 ? kieu.TickSizeMm : size)
            : kieu.Scaled(size);
        var orientation = delta.Normalized();
        var segments = new List<(Vec2, Vec2)>(4);
        segments.AddRange(DimArrowheadGeometry.Build(kieu.ArrowheadKind, dimA, -orientation, scaled, kieu.TickAngleDeg));
        segments.AddRange(DimArrowheadGeometry.Build(kieu.ArrowheadKind, dimB, orientation, scaled, kieu.TickAngleDeg));
        return segments;
    }

    /// <summary>
    /// Projects the effective text position onto the dimension line, clamped to its ends. Example:
    /// line (0,0)→(1000,0) and text at (1200,50) give t 1.2, clamped to (1000,0).
    /// </summary>
    public Vec2 JogCenterOnDimLine()
    {
        var (a, b) = DimLineEndpoints();
        var axis = b - a; double den = Vec2.Dot(axis, axis);
        if (den < 1e-18) return DimLinePoint;
        return a + axis * Math.Clamp(Vec2.Dot(EffectiveTextPosition() - a, axis) / den, 0, 1);
    }

    /// <summary>
    /// The zigzag is centred at the projected text position with its peak on the text's side; outer
    /// segments shorter than 1e-6 are omitted, as when the jog sits at an end.
    /// </summary>
    public IReadOnlyList<(Vec2 A, Vec2 B)> GetJogSegments()
    {
        if (!HasJog) return Array.Empty<(Vec2, Vec2)>();
        var (a, b) = DimLineEndpoints(); Vec2 axis = (b-a).Normalized();
        if (axis.Length < 1e-9) return Array.Empty<(Vec2, Vec2)>();
        Vec2 side = axis.Perp().Normalized(), center = JogCenterOnDimLine();
        if (Vec2.Dot(EffectiveTextPosition() - center, side) < 0) side = -side;
        double half = JogOffsetMm*0.5;
        Vec2 peak = center + side*JogOffsetMm, leftBreak = center - axis*half, rightBreak = center + axis*half;
        var result = new List<(Vec2,Vec2)>();
        if (Vec2.Distance(a, leftBreak) > 1e-6) result.Add((a, leftBreak));
        result.Add((leftBreak, peak)); result.Add((peak, rightBreak));
        if (Vec2.Distance(rightBreak, b) > 1e-6) result.Add((rightBreak, b));
        return result;
    }

    /// <summary>mm for linear/radius/diameter/arc; degrees for angular.</summary>
    public double Measurement
    {
        get
        {
            if (IsAngular)
            {
                double deg = ComputeAngularDegrees(Start, End, DimLinePoint);
                return IsReflex ? 360.0 - deg : deg;
            }
            if (IsArcLength)
                return ComputeArcLength(Start, ArcMid, End);
            if (IsOrdinate)
                return IsOrdinateX ? Start.X - OrdinateDatum.X : Start.Y - OrdinateDatum.Y;
            return Vec2.Distance(Start, End);
        }
    }

    /// <summary>Arc length = r x sweep — from three definition points <see cref="Start"/>, <see cref="ArcMid"/>, <see cref="End"/>.</summary>
    public static double ComputeArcLength(Vec2 start, Vec2 mid, Vec2 end)
    {
        if (!TryArcCircle(start, mid, end, out Vec2 center, out double r))
            return Vec2.Distance(start, mid) + Vec2.Distance(mid, end);
        return r * ComputeArcSweepRad(center, start, mid, end);
    }

    /// <summary>
    /// Circumcentre formula; d is zero for collinear points. Example: (1,0), (0,1), (-1,0) give d
    /// 4, centre (0,0), radius 1.
    /// </summary>
    public static bool TryArcCircle(Vec2 a, Vec2 b, Vec2 c, out Vec2 center, out double radius)
    {
        center = default;
        radius = 0;
        double d = 2 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
        if (Math.Abs(d) < 1e-9) return false;
        double a2 = a.X * a.X + a.Y * a.Y;
        double b2 = b.X * b.X + b.Y * b.Y;
        double c2 = c.X * c.X + c.Y * c.Y;
        center = new Vec2(
            (a2 * (b.Y - c.Y) + b2 * (c.Y - a.Y) + c2 * (a.Y - b.Y)) / d,
            (a2 * (c.X - b.X) + b2 * (a.X - c.X) + c2 * (b.X - a.X)) / d);
        radius = Vec2.Distance(center, a);
        return radius > 1e-9;
    }

    /// <summary>Sweep from <paramref name="start"/> through <paramref name="mid"/> to <paramref name="end"/> (0…2π).</summary>
    public static double ComputeArcSweepRad(Vec2 center, Vec2 start, Vec2 mid, Vec2 end)
    {
        double th0 = Math.Atan2(start.Y - center.Y, start.X - center.X);
        double thMid = Math.Atan2(mid.Y - center.Y, mid.X - center.X);
        double th2 = Math.Atan2(end.Y - center.Y, end.X - center.X);
        double relMid = NormalizeTwoPi(thMid - th0);
        double relEnd = NormalizeTwoPi(th2 - th0);
        return relEnd >= relMid ? relEnd : (2 * Math.PI - relEnd);
    }

    private static double NormalizeTwoPi(double rad)
    {
        double x = rad % (2 * Math.PI);
        return x < 0 ? x + 2 * Math.PI : x;
    }

    /// <summary>Angle at vertex between ray1 and ray2, in degrees (0...180).</summary>
    public static double ComputeAngularDegrees(Vec2 vertex, Vec2 ray1, Vec2 ray2)
    {
        Vec2 a = (ray1 - vertex).Normalized();
        Vec2 b = (ray2 - vertex).Normalized();
        if (a.Length < 1e-9 || b.Length < 1e-9) return 0;
        double cos = Vec2.Dot(a, b);
        cos = Math.Clamp(cos, -1, 1);
        return Math.Acos(cos) * (180.0 / Math.PI);
    }

    /// <summary>Signed sweep in radians around <see cref="Start"/> from the ray to <see cref="End"/> to the ray to <see cref="DimLinePoint"/>; the complementary side when <see cref="IsReflex"/>.</summary>
    public double AngularSweepRad()
    {
        double small = GocQuetNho(Start, End, DimLinePoint);
        if (!IsReflex) return small;
        return small > 0 ? small - 2 * Math.PI : small + 2 * Math.PI;
    }

    /// <summary>Signed angle swept from ray1 to ray2 around vertex, in range (-π, π].</summary>
    private static double GocQuetNho(Vec2 vertex, Vec2 ray1, Vec2 ray2)
    {
        double th1 = Math.Atan2(ray1.Y - vertex.Y, ray1.X - vertex.X);
        double th2 = Math.Atan2(ray2.Y - vertex.Y, ray2.X - vertex.X);
        double sweep = th2 - th1;
        while (sweep <= -Math.PI) sweep += 2 * Math.PI;
        while (sweep > Math.PI) sweep -= 2 * Math.PI;
        return sweep;
    }

    /// <summary>
    /// True when diemDat lies outside the small angle between ray1 and ray2, measured from ray1 in
    /// the sweep's direction. Example: rays at 0 and π/2, a point at π gives 3.14 &gt; 1.57 and
    /// returns true; a point at π/4 returns false. A point on the vertex or a zero sweep returns
    /// false.
    /// </summary>
    public static bool NamPhiaBu(Vec2 vertex, Vec2 ray1, Vec2 ray2, Vec2 diemDat)
    {
        Vec2 v = diemDat - vertex;
        if (v.Length < 1e-9) return false;
        double sweep = GocQuetNho(vertex, ray1, ray2);
        if (Math.Abs(sweep) < 1e-12) return false;
        double th1 = Math.Atan2(ray1.Y - vertex.Y, ray1.X - vertex.X);
        double th = Math.Atan2(v.Y, v.X);
        double lechRay = sweep >= 0 ? NormalizeTwoPi(th - th1) : NormalizeTwoPi(th1 - th);
        return lechRay > Math.Abs(sweep) + 1e-9;
    }

    /// <summary>Arc radius for the angular dimension: distance to <see cref="TextPoint"/>, else half the shorter arm, else 100.</summary>
    public double AngularArcRadius()
    {
        double r = Vec2.Distance(Start, TextPoint);
        if (r < 1e-9)
        {
            double minArm = Math.Min(Vec2.Distance(Start, End), Vec2.Distance(Start, DimLinePoint));
            r = minArm * 0.5;
        }
        return r < 1e-9 ? 100.0 : r;
    }

    /// <summary>
    /// Returns segments + 1 points starting on the End arm and turning by AngularSweepRad, so
    /// reflex dimensions follow the long side; segments below 1 are treated as 1.
    /// </summary>
    public List<Vec2> AngularArcPoints(int segments)
    {
        var pts = new List<Vec2>();
        if (!IsAngular) return pts;
        Vec2 v1 = End - Start;
        Vec2 v2 = DimLinePoint - Start;
        if (v1.Length < 1e-9 || v2.Length < 1e-9) return pts;

        double r = AngularArcRadius();
        double startAngle = Math.Atan2(v1.Y, v1.X);
        double sweep = AngularSweepRad();

        segments = Math.Max(1, segments);
        for (int i = 0; i <= segments; i++)
        {
            double t = (double)i / segments;
            double angle = startAngle + sweep * t;
            var p = new Vec2(Math.Cos(angle), Math.Sin(angle));
            pts.Add(Start + p * r);
        }
        return pts;
    }

    /// <summary>
    /// Extends the base box with 65 sampled arc points, since an angular arc can bulge beyond its
    /// definition points.
    /// </summary>
    public override bool TryGetBounds(out Vec2 min, out Vec2 max)
    {
        if (!base.TryGetBounds(out min, out max)) return false;
        if (!IsAngular) return true;

        foreach (Vec2 pt in AngularArcPoints(64))
        {
            if (pt.X < min.X) min = new Vec2(pt.X, min.Y);
            if (pt.Y < min.Y) min = new Vec2(min.X, pt.Y);
            if (pt.X > max.X) max = new Vec2(pt.X, max.Y);
            if (pt.Y > max.Y) max = new Vec2(max.X, pt.Y);
        }
        return true;
    }

    /// <summary>
    /// Yields three points, plus a fourth for arc-length, angular and linear kinds; MoveGrip uses
    /// the same kind order for grip index 3.
    /// </summary>
    public override IEnumerable<Vec2> GetSnapPoints()
    {
        yield return Start;
        yield return End;
        yield return DimLinePoint;
        if (IsArcLength)
            yield return ArcMid;
        else if (IsAngular)
            yield return TextPoint;
        else if (IsLinear)
            yield return EffectiveTextPosition();
    }

    /// <summary>
    /// Stores the text position; when the style's TextMoveMode is MoveWithDimLineAfterSave,
    /// DimLinePoint is also shifted along the normal so its offset matches the text's. Example:
    /// text offset 600 and line offset 400 move DimLinePoint by 200. Null clears TextPosition and
    /// stops.
    /// </summary>
    public void DatViTriChu(Vec2? moi, DimStyleLibrary? dimStyles)
    {
        TextPosition = moi;
        if (moi is not { } m || !IsLinear) return;
        if (DimStyleLibrary.KieuCua(dimStyles, this).TextMoveMode != DimTextMoveMode.MoveWithDimLineAfterSave) return;
        Vec2 axis = (End - Start).Normalized();
        if (axis.Length < 1e-9) return;
        Vec2 perp = axis.Perp().Normalized();
        double offText = Vec2.Dot(m - Start, perp);
        double offDim = Vec2.Dot(DimLinePoint - Start, perp);
        DimLinePoint += perp * (offText - offDim);
    }

    public override void MoveGrip(int index, Vec2 newWorld)
    {
        switch (index)
        {
            case 0: Start = newWorld; return;
            case 1: End = newWorld; return;
            case 2: DimLinePoint = newWorld; return;
            case 3:
                if (IsArcLength)
                {
                    ArcMid = newWorld;
                    return;
                }
                if (IsAngular)
                {
                    TextPoint = newWorld;
                    return;
                }
                if (IsLinear)
                {
                    TextPosition = newWorld;
                    return;
                }
                // Grip 3 on radius, diameter or ordinate kinds falls through to the base
                // implementation.
                break;
        }
        base.MoveGrip(index, newWorld);
    }

    public override bool HitTest(Vec2 world, double tol)
    {
        if (IsArcLength)
        {
            return CadLine.PointToSegmentDistance(world, Start, ArcMid) <= tol
                || CadLine.PointToSegmentDistance(world, ArcMid, End) <= tol
                || CadLine.PointToSegmentDistance(world, ArcMid, DimLinePoint) <= tol
                || Vec2.Distance(world, DimLinePoint) <= tol;
        }
        if (IsRadius)
        {
            return CadLine.PointToSegmentDistance(world, Start, End) <= tol
                || CadLine.PointToSegmentDistance(world, End, DimLinePoint) <= tol;
        }
        if (IsDiameter)
            return CadLine.PointToSegmentDistance(world, Start, End) <= tol;
        if (IsAngular)
            return HitTestAngular(world, tol);
        if (IsOrdinate)
        {
            return CadLine.PointToSegmentDistance(world, Start, End) <= tol
                || CadLine.PointToSegmentDistance(world, End, DimLinePoint) <= tol
                || Vec2.Distance(world, DimLinePoint) <= tol;
        }
        // Linear kinds also accept hits on the Start–DimLinePoint–End triangle edges, the drawn
        // lines and the text box.
        return CadLine.PointToSegmentDistance(world, Start, DimLinePoint) <= tol
            || CadLine.PointToSegmentDistance(world, DimLinePoint, End) <= tol
            || CadLine.PointToSegmentDistance(world, Start, End) <= tol
            || Vec2.Distance(world, EffectiveTextPosition()) <= tol
            || DoanVeKichThuocThang().Any(s => CadLine.PointToSegmentDistance(world, s.A, s.B) <= tol)
            || TrungNetNhinThay(world, tol);
    }

    /// <summary>Các nét của kích thước thẳng: đường kích thước (hoặc các nét gấp khúc) và hai đường gióng.</summary>
    private IEnumerable<(Vec2 A, Vec2 B)> DoanVeKichThuocThang()
    {
        // With a jog, the jog segments replace the straight dimension line; the two extension
        // lines follow in either case.
        if (!IsLinear) yield break;
        var (dimA, dimB) = DimLineEndpoints();
        if (HasJog)
        {
            foreach (var seg in GetJogSegments()) yield return seg;
        }
        else yield return (dimA, dimB);
        var (o1, o2) = ExtensionOrigins();
        yield return (o1, dimA);
        yield return (o2, dimB);
    }

    /// <summary>Window selection also counts the dimension line and extension lines.</summary>
    public override bool IntersectsRect(Vec2 min, Vec2 max) =>
        base.IntersectsRect(min, max) || DoanVeKichThuocThang().Any(s => RectSelection.SegmentIntersectsRect(s.A, s.B, min, max));

    /// <summary>Hit on the visible lines of a linear dimension or inside its text box.</summary>
    private bool TrungNetNhinThay(Vec2 world, double tol)
    {
        var (dimA, dimB) = DimLineEndpoints();
        var (o1, o2) = ExtensionOrigins();
        if (CadLine.PointToSegmentDistance(world, o1, dimA) <= tol
            || CadLine.PointToSegmentDistance(world, o2, dimB) <= tol
            || CadLine.PointToSegmentDistance(world, dimA, dimB) <= tol)
            return true;

        // The box is built with no style library and the entity height or 250, so it can differ
        // from a box drawn with a style.
        double textH = TextHeightMm > 0 ? TextHeightMm : 250.0;
        var hop = DimInspectGeometry.HopChuThang(this, null, textH,
            DimInspectGeometry.LabelText(this, null, 0));
        if (DiemTrongTuGiac(world, hop)) return true;
        return Enumerable.Range(0, 4)
            .Any(i => CadLine.PointToSegmentDistance(world, hop[i], hop[(i + 1) % 4]) <= tol);
    }

    /// <summary>
    /// Counts hits inside a convex polygon of either winding: inside when no cross product has the
    /// opposite sign, so points on an edge count as inside.
    /// </summary>
    private static bool DiemTrongTuGiac(Vec2 p, Vec2[] q)
    {
        int duong = 0, am = 0;
        for (int i = 0; i < q.Length; i++)
        {
            double z = Vec2.Cross(q[(i + 1) % q.Length] - q[i], p - q[i]);
            if (z > 0) duong++;
            else if (z < 0) am++;
        }
        return duong == 0 || am == 0;
    }

    /// <summary>Extension lines from each arm end out to the angle arc when the arm is shorter than the arc radius.</summary>
    public IEnumerable<(Vec2 A, Vec2 B)> AngularExtensionSegments()
    {
        double r = AngularArcRadius();
        foreach (Vec2 arm in new[] { End, DimLinePoint })
        {
            Vec2 v = arm - Start;
            double len = v.Length;
            if (len < 1e-9 || len >= r) continue;
            yield return (arm, Start + v * (r / len));
        }
    }

    private bool HitTestAngular(Vec2 world, double tol)
    {
        if (Vec2.Distance(world, TextPoint) <= tol) return true;

        foreach (var (a, b) in AngularExtensionSegments())
        {
            if (CadLine.PointToSegmentDistance(world, a, b) <= tol)
                return true;
        }

        return TrungCungGoc(world, tol);
    }

    private bool TrungCungGoc(Vec2 world, double tol)
    {
        // The arc is sampled more coarsely here than in TryGetBounds.
        var pts = AngularArcPoints(32);
        for (int i = 0; i + 1 < pts.Count; i++)
        {
            if (CadLine.PointToSegmentDistance(world, pts[i], pts[i + 1]) <= tol)
                return true;
        }

        return false;
    }

    // Kéo theo khung: điểm nằm trong khung được dời thêm delta; trả về số điểm đã dời.
    public int KeoTheoKhung(Func<Vec2, bool> trongKhung, Vec2 delta)
    {
        var snaps = GetSnapPoints().ToList();
        if (snaps.Count > 0 && snaps.All(trongKhung))
        {
            Transform(p => p + delta);
            return 1;
        }

        var axis = (End - Start).Normalized();
        bool startIn = trongKhung(Start), endIn = trongKhung(End);
        int count = 0;
        // Old ends are kept for OriginPair, which compares them with the ends after the move and
        // projection.
        var oldEnd = End; var oldStart = Start;
        bool alignedRefs = IsLinear && Aligned;
        // For aligned linear dimensions the second dimension-line end is the reference point; if
        // only measured ends move, DimLinePoint is pinned to it so the line keeps its old
        // position.
        Vec2 dimMid = alignedRefs ? DimLineEndpoints().DLineB : DimLinePoint;
        if (startIn) { Start += delta; count++; }
        if (endIn) { End += delta; count++; }
        if (trongKhung(dimMid)) { DimLinePoint = dimMid + delta; count++; }
        else if (alignedRefs && (startIn || endIn)) DimLinePoint = dimMid;
        if (IsArcLength && trongKhung(ArcMid)) { ArcMid += delta; count++; }
        if (IsAngular && trongKhung(TextPoint)) { TextPoint += delta; count++; }
        if (IsLinear && TextPosition is { } tp && trongKhung(tp))
        { TextPosition = tp + delta; count++; }

        // Only one end moved: project it back onto the measuring axis.
        if (IsLinear && !Aligned && axis.Length > 1e-9 && startIn != endIn)
        {
            if (endIn)
                End = Start + axis * Vec2.Dot(End - Start, axis);
            else
                Start = End - axis * Vec2.Dot(End - Start, axis);
        }

        // Cập nhật điểm gốc đường gióng theo đầu đo đã dời.
        if (IsLinear && !Aligned && axis.Length > 1e-9)
        {
            // For a single moved end the origin keeps its offset from the end plus the across-axis
            // part of delta, so it moves by the full delta. Example: delta (100,50) moves an
            // origin at End + (0,−200) by exactly (100,50).
            Vec2? OriginPair(Vec2? goc, bool doi, Vec2 dauCu, Vec2 dauMoi)
            {
                if (goc is not { } g) return null;
                if (!doi)
                    return Math.Abs(Vec2.Dot(dauMoi - dauCu, axis)) < 1e-9 ? g : null;
                Vec2 lech = g - dauCu;
                Vec2 f = delta - axis * Vec2.Dot(delta, axis);
                return dauMoi + lech + f;
            }
            ExtOriginStart = OriginPair(ExtOriginStart, startIn, oldStart, Start);
            ExtOriginEnd = OriginPair(ExtOriginEnd, endIn, oldEnd, End);
        }
        return count;
    }

    public override void Transform(Func<Vec2, Vec2> map)
    {
        // A mirror of a straight (180°) angle swaps the measured side: flip the reflex flag.
        if (IsAngular)
        {
            // Measured before any point is mapped, because the test needs the original arms.
            double sweep0 = GocQuetNho(Start, End, DimLinePoint);
            if (Math.Abs(Math.Abs(sweep0) - Math.PI) < 1e-9
                && DaoChieuQuay(map))
                IsReflex = !IsReflex;
        }

        Start = map(Start);
        End = map(End);
        DimLinePoint = map(DimLinePoint);
        if (ExtOriginStart is { } eo1) ExtOriginStart = map(eo1);
        if (ExtOriginEnd is { } eo2) ExtOriginEnd = map(eo2);
        if (JogCenter is { } oldC) JogCenter = map(oldC);
        if (JogLocation is { } oldL) JogLocation = map(oldL);
        if (IsArcLength)
            ArcMid = map(ArcMid);
        if (IsAngular)
            TextPoint = map(TextPoint);
        if (IsLinear && TextPosition is { } tp)
            TextPosition = map(tp);
    }

    // True when the mapping reverses orientation (negative determinant, e.g. a mirror).
    private static bool DaoChieuQuay(Func<Vec2, Vec2> map)
    {
        Vec2 a = new(0, 0), b = new(1, 0), c = new(0, 1);
        double goc = Vec2.Cross(b - a, c - a);
        Vec2 mt = map(a);
        double dich = Vec2.Cross(map(b) - mt, map(c) - mt);
        return goc * dich < 0;
    }

    /// <summary>
    /// The clone gets a new Id; DimBreaks and StyleOverrides are copied into new collections, so
    /// edits to either entity's lists do not reach the other.
    /// </summary>
    protected override Entity CloneCore() => new CadDimension
    {
        Id = Guid.NewGuid(), LayerId = LayerId, LevelId = LevelId,
        Start = Start, End = End, ExtOriginStart = ExtOriginStart, ExtOriginEnd = ExtOriginEnd,
        JogCenter = JogCenter, JogLocation = JogLocation,
        AssocHostId = AssocHostId, AssocHostSegment = AssocHostSegment,
        AssocLast1 = AssocLast1, AssocLast2 = AssocLast2,
        DimLinePoint = DimLinePoint, Aligned = Aligned,
        IsRadius = IsRadius, IsDiameter = IsDiameter, IsAngular = IsAngular, IsReflex = IsReflex,
        IsOrdinate = IsOrdinate, IsOrdinateX = IsOrdinateX, OrdinateDatum = OrdinateDatum,
        IsArcLength = IsArcLength, ArcMid = ArcMid,
        HasArcLeader = HasArcLeader, IsArcPartial = IsArcPartial,
        TextPoint = TextPoint, TextPosition = TextPosition, TextOverride = TextOverride, StyleName = StyleName,
        HostWallId = HostWallId, AssociatedEntityId = AssociatedEntityId,
        TextHeightMm = TextHeightMm, ArrowSizeMm = ArrowSizeMm,
        DimBreakEnabled = DimBreakEnabled,
        DimBreaks = DimBreaks.ToList(),
        JogOffsetMm = JogOffsetMm,
        InspectEnabled = InspectEnabled, InspectLabel = InspectLabel,
        StyleOverrides = new Dictionary<string, string>(StyleOverrides, StringComparer.OrdinalIgnoreCase)
    };

    public override void ApplyGeometryFrom(Entity source)
    {
        // A source of another type is ignored entirely, before the base copy runs.
        if (source is not CadDimension d) return;
        base.ApplyGeometryFrom(source);
        Start = d.Start; End = d.End;
        ExtOriginStart = d.ExtOriginStart; ExtOriginEnd = d.ExtOriginEnd;
        JogCenter = d.JogCenter; JogLocation = d.JogLocation;
        AssocHostId = d.AssocHostId; AssocHostSegment = d.AssocHostSegment;
        AssocLast1 = d.AssocLast1; AssocLast2 = d.AssocLast2;
        DimLinePoint = d.DimLinePoint; Aligned = d.Aligned;
        IsRadius = d.IsRadius; IsDiameter = d.IsDiameter; IsAngular = d.IsAngular; IsReflex = d.IsReflex;
        IsOrdinate = d.IsOrdinate; IsOrdinateX = d.IsOrdinateX; OrdinateDatum = d.OrdinateDatum;
        IsArcLength = d.IsArcLength; ArcMid = d.ArcMid;
        HasArcLeader = d.HasArcLeader; IsArcPartial = d.IsArcPartial;
        TextPoint = d.TextPoint; TextPosition = d.TextPosition; TextOverride = d.TextOverride; StyleName = d.StyleName;
        HostWallId = d.HostWallId; AssociatedEntityId = d.AssociatedEntityId;
        TextHeightMm = d.TextHeightMm; ArrowSizeMm = d.ArrowSizeMm;
        DimBreakEnabled = d.DimBreakEnabled;
        DimBreaks = d.DimBreaks.ToList();
        JogOffsetMm = d.JogOffsetMm;
        InspectEnabled = d.InspectEnabled; InspectLabel = d.InspectLabel;
        StyleOverrides = new Dictionary<string, string>(d.StyleOverrides, StringComparer.OrdinalIgnoreCase);
    }
}
