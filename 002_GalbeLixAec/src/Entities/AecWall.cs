using System.Collections.Generic;
using System.Text.Json.Serialization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

/// <summary>Wall — centerline with a thickness.</summary>
public sealed class AecWall : Entity, IHasCenterline
{
    /// <summary>
    /// Start and End are the centerline endpoints; a zero-length wall makes Direction and Normal
    /// depend on how Normalized treats a zero vector.
    /// </summary>
    public Vec2 Start { get; set; }
    public Vec2 End { get; set; }
    public double Thickness { get; set; } = 200;

    /// <summary>Name of the wall style this wall is bound to.</summary>
    public string StyleName { get; set; } = "Standard";

    /// <summary>Height of the wall. <c>0</c> = inherits from the level's standard storey height; specifying an absolute height lets a single wall stand out (e.g. an enclosure wall).</summary>
    public double HeightMm { get; set; }

    /// <summary>Effective height: specified → absolute; unspecified → <paramref name="defaultHeightMm"/>.</summary>
    public double EffectiveHeightMm(double defaultHeightMm)
        => HeightMm > 0 ? HeightMm : defaultHeightMm;

    /// <summary>Resolve the effective height against the standing level <paramref name="level"/>: specified → absolute; unspecified → the storey height of that level per <see cref="GalbeLix.Core.Document.LevelHeights.StoreyHeightMm"/>.</summary>
    public double EffectiveHeightMm(GalbeLix.Core.Document.Level level, double drawingDefaultMm)
        => HeightMm > 0 ? HeightMm : GalbeLix.Core.Document.LevelHeights.StoreyHeightMm(level, drawingDefaultMm);

    /// <summary>Whether the outline sides are swapped (outer/inner).</summary>
    public bool Reversed { get; set; }

    /// <summary>The effective thickness to place: when the bound <see cref="WallStyle"/> is specified and has layers, the total thickness of that specification (custom <see cref="Thickness"/> is ignored); otherwise the local value <see cref="Thickness"/> as-is.</summary>
    public double EffectiveThicknessMm(GalbeLix.Aec.Styles.WallStyle? style)
        => style is { HasLayers: true } ? style.ThicknessMm : Thickness;

    /// <summary>Resolve the effective thickness against a wall-specification library: looks up <see cref="StyleName"/> → the specification's total thickness if layered; not found/empty layers → falls back to the local value <see cref="Thickness"/>.</summary>
    public double EffectiveThicknessMm(GalbeLix.Aec.Styles.StyleLibrary styles)
        => EffectiveThicknessMm(styles.FindWall(StyleName));

    /// <summary>Unit direction along the wall axis = <c>(End − Start).Normalized()</c>.</summary>
    public Vec2 Direction => (End - Start).Normalized();

    /// <summary>Unit normal (perpendicular to the axis) = <c>Direction.Perp()</c>.</summary>
    public Vec2 Normal => Direction.Perp();

    /// <summary>Centerline length (= <c>|End − Start|</c>).</summary>
    [JsonIgnore]
    public double CenterlineLengthMm => (End - Start).Length;

    /// <summary>
    /// Explicit implementation so the interface exposes the entity's own Id without a second public
    /// member.
    /// </summary>
    System.Guid IHasCenterline.Id => Id;

    /// <summary>Gross face area (<c>length × height</c>), <b>unsigned</b>.</summary>
    public double GrossFaceAreaMm2(double heightMm) => CenterlineLengthMm * Math.Max(0.0, heightMm);

    /// <summary>Total opening area on the centerline face (sum of the rectangle overlap in the plane between the opening interval and the wall's length-height span).</summary>
    public double OpeningAreaMm2(double heightMm, System.Collections.Generic.IEnumerable<AecHostedOpening>? openings)
    {
        // A null opening list counts as no openings, so net area equals gross area.
        if (openings == null) return 0.0;
        double len = CenterlineLengthMm, h = Math.Max(0.0, heightMm);
        // A zero-length wall or zero height has no face to cut, so every opening contributes
        // nothing.
        if (len <= 0 || h <= 0) return 0.0;
        double total = 0.0;
        foreach (var o in openings)
        {
            // Only openings hosted by this wall count; passing every opening in the drawing is
            // fine.
            if (o.HostWallId != Id) continue;
            if (o.Width <= 0 || o.HeightMm <= 0) continue;
            // Opening spans Parameter·len ± Width/2 along the axis, e.g. Parameter 0.5, len 4000,
            // Width 900 gives 1550..2450.
            double x1 = o.Parameter * len - o.Width / 2.0, x2 = o.Parameter * len + o.Width / 2.0;
            // Clipped to 0..len so an opening hanging past a wall end only counts the part on the
            // wall.
            double xLen = Math.Min(x2, len) - Math.Max(x1, 0);
            if (xLen <= 0) continue;
            // Vertical span is clipped to 0..h; a sill of 2000 with height 1200 on a 2700 wall
            // counts 700.
            double yH = Math.Min(o.SillMm + o.HeightMm, h) - Math.Max(o.SillMm, 0);
            if (yH <= 0) continue;
            total += xLen * yH;
        }
        return total;
    }

    /// <summary>Net face area = gross face area − opening area; <b>unsigned and floored at 0</b>.</summary>
    public double NetFaceAreaMm2(double heightMm, System.Collections.Generic.IEnumerable<AecHostedOpening>? openings)
        => Math.Max(0.0, GrossFaceAreaMm2(heightMm) - OpeningAreaMm2(heightMm, openings));

    /// <summary>Wall body volume (m³) = net face area (mm²) × thickness ÷ 10⁹; <b>unsigned</b> (<c>Thickness</c> floored at 0 first).</summary>
    public double BodyVolumeM3(double heightMm, System.Collections.Generic.IEnumerable<AecHostedOpening>? openings)
        => NetFaceAreaMm2(heightMm, openings) * Math.Max(0.0, Thickness) / 1e9;

    /// <summary>
    /// Corners go outerStart, outerEnd, innerEnd, innerStart; each face sits Thickness/2 off the
    /// centerline, and Reversed swaps which side is outer.
    /// </summary>
    public (Vec2 p1, Vec2 p2, Vec2 p3, Vec2 p4) GetOutline()
    {
        // Uses the local Thickness, not the style-resolved thickness, so a layered style does not
        // change the drawn outline here.
        var dir = Normal * (Thickness / 2);
        if (Reversed) dir = -dir;
        var p1 = Start + dir; var p2 = End + dir;
        var p3 = End - dir; var p4 = Start - dir;
        return (p1, p2, p3, p4);
    }

    /// <summary>Endcap lines of the wall: the segment joining the two faces at each end.</summary>
    /// <param name="includeStart">Whether to include the start endpoint.</param>
    /// <param name="includeEnd">Whether to include the end endpoint.</param>
    /// <returns>The start cap runs from the inner face to the outer face; the end cap runs from the outer face to the inner face. Excluded ends are left out.</returns>
    public IReadOnlyList<(Vec2 Start, Vec2 End)> GetEndcapLines(bool includeStart = true, bool includeEnd = true)
    {
        // Deconstruction order must match GetOutline's corner order or the caps join the wrong
        // corners.
        var (outerStart, outerEnd, innerEnd, innerStart) = GetOutline();
        var result = new List<(Vec2, Vec2)>(2);
        if (includeStart) result.Add((innerStart, outerStart));
        if (includeEnd) result.Add((outerEnd, innerEnd));
        return result;
    }

    /// <summary>
    /// Order is Start, End, midpoint, then both outer corners and both inner corners.
    /// </summary>
    public override IEnumerable<Vec2> GetSnapPoints()
    {
        yield return Start;
        yield return End;
        yield return new Vec2((Start.X + End.X) / 2, (Start.Y + End.Y) / 2);
        var (p1, p2, p3, p4) = GetOutline();
        yield return p1; yield return p2; yield return p4; yield return p3;
    }

    /// <summary>
    /// Emits only the two long faces; the end caps are not added as snap segments.
    /// </summary>
    public override void GhiNetBatDiem(List<NetBatDiem> ra)
    {
        var (p1, p2, p3, p4) = GetOutline();          // (outerStart, outerEnd, innerEnd, innerStart)
        ra.Add(NetBatDiem.Doan(p1, p2));
        ra.Add(NetBatDiem.Doan(p4, p3));
    }

    /// <summary>
    /// Exactly the midpoint (within 1e-9) reports Midpoint; any other point is treated as an
    /// Endpoint snap.
    /// </summary>
    public override OsnapMode? KieuDiemBat(Vec2 diem)
    {
        var mid = new Vec2((Start.X + End.X) / 2, (Start.Y + End.Y) / 2);
        return Vec2.Distance(diem, mid) < 1e-9 ? OsnapMode.Midpoint : OsnapMode.Endpoint;
    }

    /// <summary>
    /// Inside the wall body (half thickness plus tolerance from the axis) counts as a hit, not just
    /// the drawn lines.
    /// </summary>
    public override bool HitTest(Vec2 world, double tol)
    {
        // Hit on the centerline band, or on either of the two faces
        if (CadLine.PointToSegmentDistance(world, Start, End) <= Thickness / 2 + tol) return true;
        var (p1, p2, p3, p4) = GetOutline();
        return CadLine.PointToSegmentDistance(world, p1, p2) <= tol || CadLine.PointToSegmentDistance(world, p4, p3) <= tol;
    }

    /// <summary>
    /// Only the endpoints are mapped; Thickness is not scaled with the map.
    /// </summary>
    public override void Transform(System.Func<Vec2, Vec2> map) { Start = map(Start); End = map(End); }

    /// <summary>
    /// The clone gets a fresh Id so it never collides with the source entity.
    /// </summary>
    protected override Entity CloneCore()
        => new AecWall { Id = System.Guid.NewGuid(), LayerId = LayerId, LevelId = LevelId, Start = Start, End = End, Thickness = Thickness, HeightMm = HeightMm, StyleName = StyleName, Reversed = Reversed };

    public override void ApplyGeometryFrom(Entity source)
    {
        // A source of another entity type is ignored entirely, including the base properties.
        if (source is not AecWall src) return;
        base.ApplyGeometryFrom(source);
        Start = src.Start; End = src.End; Thickness = src.Thickness; HeightMm = src.HeightMm; StyleName = src.StyleName; Reversed = src.Reversed;
    }

    /// <summary>
    /// Grip indices are fixed: 0 Start, 1 End, 2 midpoint move; MoveGrip relies on the same
    /// numbering.
    /// </summary>
    public override IReadOnlyList<Grip> GetGrips()
    {
        var mid = new Vec2((Start.X + End.X) / 2, (Start.Y + End.Y) / 2);
        // Layout co dinh theo Id: 0=Start · 1=End · 2=MidMove
        return new[]
        {
            new Grip(Id, 0, Start, GripKind.Vertex),
            new Grip(Id, 1, End, GripKind.Vertex),
            new Grip(Id, 2, mid, GripKind.MidMove),
        };
    }

    public override void MoveGrip(int index, Vec2 newWorld)
    {
        switch (index)
        {
            case 0: Start = newWorld; break;
            case 1: End = newWorld; break;
            // Shifts both ends by the same delta so length and direction stay unchanged.
            case 2:
                // Doi midpoint truot tuong — giu midpoint nam tren newWorld.
                var midOld = new Vec2((Start.X + End.X) / 2, (Start.Y + End.Y) / 2);
                // Other indices fall through the switch and leave the wall untouched.
                var delta = newWorld - midOld;
                Start += delta; End += delta;
                break;
        }
    }

    /// <summary>Parameter t for a point <paramref name="world"/> projected onto the centerline (clamped 0.05..0.95). For hosting openings.</summary>
    public double ParameterAt(Vec2 world)
    {
        var d = End - Start;
        double lenSq = d.X * d.X + d.Y * d.Y;
        // A degenerate wall returns 0 instead of dividing by a near-zero length.
        if (lenSq < 1e-12) return 0;
        // Clamped to 0.05..0.95 so a hosted opening never lands right on a wall end.
        return System.Math.Clamp(Vec2.Dot(world - Start, d) / lenSq, 0.05, 0.95);
    }

    /// <summary>Point on the centerline corresponding to the parameter t.</summary>
    public Vec2 PointAt(double t) => Start + (End - Start) * t;
}
