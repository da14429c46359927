/*
 * Models an air terminal as an axis-aligned rectangular neck centred on Position, sized by WidthMm
 * and HeightMm and carrying an airflow. Neck area and velocity are derived on demand through
 * DuctSizing. The terminal belongs to a duct run only through DuctRunId, and AecDuctRun finds its
 * terminals by that id, so changing DuctRunId re-links the terminal. Plan drawing, hit testing and
 * grips all use the same rectangle, with each side clamped to at least 1 mm.
 */
using System.Text.Json.Serialization;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

public sealed class AecAirTerminal : Entity
{
    public const double DefaultAirflowM3H = 250, DefaultNeckMm = 300;
    public Vec2 Position { get; set; }
    public AirTerminalKind Kind { get; set; }
    public double AirflowM3H { get; set; } = DefaultAirflowM3H;
    public double WidthMm { get; set; } = DefaultNeckMm;
    public double HeightMm { get; set; } = DefaultNeckMm;
    /// <summary>Id của AecDuctRun đang nối (Guid.Empty = mồ côi).</summary>
    public Guid DuctRunId { get; set; }
    public string Tag { get; set; } = "";
    public string StyleName { get; set; } = "Miệng gió";

    /// <summary>
    /// These derived values are recomputed on every read and kept out of JSON, so only the stored
    /// size and airflow are serialised.
    /// </summary>
    [JsonIgnore] public double NeckAreaM2 => DuctSizing.RectAreaM2(WidthMm, HeightMm);
    [JsonIgnore] public double NeckVelocityMs => DuctSizing.VelocityMs(AirflowM3H, NeckAreaM2);
    /// <summary>
    /// The 1e-9 margin keeps a velocity of exactly 2.5 from being flagged because of floating-point
    /// rounding.
    /// </summary>
    [JsonIgnore] public bool NeckTooFast => NeckVelocityMs > 2.5 + 1e-9;

    public static string DefaultStyleName(AirTerminalKind kind) => kind == AirTerminalKind.Supply ? "Miệng gió cấp" : "Miệng gió hồi";
    /// <summary>Tiền tố nhãn tự sinh.</summary>
    public static string TagPrefix(AirTerminalKind kind) => kind == AirTerminalKind.Supply ? "SA" : "RA";
    [JsonIgnore] public bool IsOrphan => DuctRunId == Guid.Empty;
    [JsonIgnore] public string KindLabel => Kind == AirTerminalKind.Supply ? "miệng gió cấp" : "miệng gió hồi";
    [JsonIgnore] public string SizeLabel => $"{WidthMm:0}×{HeightMm:0}";
    /// <summary>
    /// The anchor sits half the neck height plus 200 above the centre in Y; for HeightMm = 300 that
    /// is Position + (0, 350).
    /// </summary>
    [JsonIgnore] public Vec2 LabelAnchor => Position + new Vec2(0, Math.Max(1, HeightMm) * 0.5 + 200);

    /// <summary>
    /// Yields the four rectangle edges, then one arrow per side: a shaft between the centre and
    /// that side's midpoint, and two head strokes.
    /// </summary>
    public IEnumerable<(Vec2 A, Vec2 B)> GetPlanSegments()
    {
        double hw = Math.Max(1, WidthMm) / 2, hh = Math.Max(1, HeightMm) / 2;
        Vec2 c = Position;
        Vec2 p1 = new(c.X - hw, c.Y - hh), p2 = new(c.X + hw, c.Y - hh), p3 = new(c.X + hw, c.Y + hh), p4 = new(c.X - hw, c.Y + hh);
        yield return (p1, p2);
        yield return (p2, p3);
        yield return (p3, p4);
        yield return (p4, p1);
        // miệng cấp: mũi tên hướng từ tâm ra ngoài; miệng hồi: mũi tên hướng từ cạnh vào tâm.
        double r = Math.Min(hw, hh) * 0.35;
        foreach (var bearing in new[] { new Vec2(hw, 0), new Vec2(0, hh), new Vec2(-hw, 0), new Vec2(0, -hh) })
        {
            Vec2 m = c + bearing;
            // Supply puts the arrowhead at the side midpoint, pointing outward; return puts it at
            // the centre, pointing inward.
            Vec2 inner = Kind == AirTerminalKind.Supply ? c : m;
            Vec2 outer = Kind == AirTerminalKind.Supply ? m : c;
            yield return (inner, outer);
            Vec2 u = (outer - inner).Normalized();
            // The head strokes are drawn only when u came out at about unit length.
            if (u.Length < 0.5) continue;
            // Each head stroke runs back from the tip, at ±30° (π/6) off the shaft.
            yield return (outer, outer - u.Rotate(Math.PI / 6) * r);
            yield return (outer, outer - u.Rotate(-Math.PI / 6) * r);
        }
    }

    public override IEnumerable<Vec2> GetSnapPoints() { yield return Position; }

    public override bool HitTest(Vec2 world, double tol)
        => Math.Abs(world.X - Position.X) <= Math.Max(1, WidthMm) / 2 + tol && Math.Abs(world.Y - Position.Y) <= Math.Max(1, HeightMm) / 2 + tol;

    /// <summary>
    /// Only the centre is mapped, so a rotation or scale leaves the width and height unchanged.
    /// </summary>
    public override void Transform(Func<Vec2, Vec2> map) { Position = map(Position); }

    /// <summary>
    /// The clone gets a new Id but keeps DuctRunId, so it stays attached to the same run.
    /// </summary>
    protected override Entity CloneCore() => new AecAirTerminal
    {
        Id = Guid.NewGuid(), LayerId = LayerId, LevelId = LevelId, Position = Position, Kind = Kind,
        AirflowM3H = AirflowM3H, WidthMm = WidthMm, HeightMm = HeightMm, DuctRunId = DuctRunId, Tag = Tag, StyleName = StyleName
    };

    public override void ApplyGeometryFrom(Entity source)
    {
        // A source of another type is ignored entirely, base state included.
        if (source is not AecAirTerminal m) return;
        base.ApplyGeometryFrom(source);
        Position = m.Position; Kind = m.Kind; AirflowM3H = m.AirflowM3H; WidthMm = m.WidthMm; HeightMm = m.HeightMm;
        DuctRunId = m.DuctRunId; Tag = m.Tag; StyleName = m.StyleName;
    }

    public override IReadOnlyList<Grip> GetGrips() => new[] { new Grip(Id, 0, Position, GripKind.Center) };
    /// <summary>
    /// There is only the centre grip, so any index other than 0 does nothing.
    /// </summary>
    public override void MoveGrip(int index, Vec2 newWorld) { if (index == 0) Position = newWorld; }
}
