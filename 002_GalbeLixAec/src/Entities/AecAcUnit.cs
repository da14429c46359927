/*
 * Models an air-conditioning unit entity that is placed by its centre Position. Its Kind chooses
 * the labels, the default airflow and the plan symbol that is drawn. Scene queries link it to
 * ducts: Runs picks duct runs whose UnitId equals this Id, Terminals picks air terminals whose
 * DuctRunId is one of those runs, and Tally adds up terminal airflow and compares supply with the
 * unit's own airflow. Wherever width and depth drive geometry they are floored at 1 mm, so the
 * outline, hit box and label anchor never collapse or invert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using Entity = GalbeLix.Core.Entities.Entity;

namespace GalbeLix.Aec.Entities;

/// <summary>Thiết bị điều hoà: dàn lạnh (FCU) và dàn nóng (ODU).</summary>
public sealed class AecAcUnit : Entity
{
    public const double DefaultCoolingCapacityW = 3500;
    public const double DefaultAirflowM3H = 600;

    public Vec2 Position { get; set; }
    public double CoolingCapacityW { get; set; } = DefaultCoolingCapacityW;

    /// <summary>Lưu lượng gió của dàn (m³/h).</summary>
    public double AirflowM3H { get; set; } = DefaultAirflowM3H;
    public AcUnitKind Kind { get; set; }
    public double WidthMm { get; set; } = 900;
    public double DepthMm { get; set; } = 300;
    public string Tag { get; set; } = "";
    public string StyleName { get; set; } = "Dàn điều hoà";

    /// <summary>
    /// Members marked JsonIgnore are not serialized by System.Text.Json; they are recomputed from
    /// the stored properties after loading.
    /// </summary>
    [JsonIgnore]
    public double CoolingCapacityBtuH => CoolingCapacityW * 3.412142;
    [JsonIgnore]
    public string KindLabel => Kind == AcUnitKind.Indoor ? "dàn lạnh" : "dàn nóng";
    [JsonIgnore]
    public string PlanLabel => !string.IsNullOrWhiteSpace(Tag) ? Tag : KindLabel;
    /// <summary>
    /// The anchor sits half the depth plus 250 beyond the centre on +Y; with the default depth 300
    /// that is Position + (0, 400).
    /// </summary>
    [JsonIgnore]
    public Vec2 LabelAnchor => Position + new Vec2(0, Math.Max(1.0, DepthMm) * 0.5 + 250.0);

    public static string TagPrefix(AcUnitKind kind) => kind == AcUnitKind.Indoor ? "FCU" : "ODU";
    public static string DefaultStyleName(AcUnitKind kind) => kind == AcUnitKind.Indoor ? "Dàn lạnh" : "Dàn nóng";
    /// <summary>
    /// Non-indoor kinds default to 0 airflow, and a unit airflow of 0 switches off the oversupply
    /// check in Tally.
    /// </summary>
    public static double DefaultAirflowFor(AcUnitKind kind) => kind == AcUnitKind.Indoor ? DefaultAirflowM3H : 0;

    /// <summary>Các tuyến gió nối vào thiết bị.</summary>
    public IEnumerable<AecDuctRun> Runs(IEnumerable<Entity>? scene)
        => scene?.OfType<AecDuctRun>().Where(r => r.UnitId == Id) ?? Array.Empty<AecDuctRun>();

    /// <summary>Tất cả miệng gió gắn vào các tuyến đang nối vào thiết bị.</summary>
    public IEnumerable<AecAirTerminal> Terminals(IEnumerable<Entity>? scene)
    {
        // The scene is materialized once so that Runs and the terminal scan enumerate the same
        // collection; a null scene becomes an empty list and yields no terminals.
        var sceneList = scene as IReadOnlyCollection<Entity> ?? scene?.ToList() ?? new List<Entity>();
        HashSet<Guid> ids = new(Runs(sceneList).Select(r => r.Id));
        // Terminals on runs that belong to other units are excluded, and an empty run set skips
        // the terminal scan altogether.
        return ids.Count == 0 ? Array.Empty<AecAirTerminal>() : sceneList.OfType<AecAirTerminal>().Where(m => ids.Contains(m.DuctRunId));
    }

    /// <summary>Kết quả tổng hợp cấp/hồi và cảnh báo cấp vượt lưu lượng dàn.</summary>
    public AcUnitTally Tally(IEnumerable<Entity>? scene)
    {
        var sceneList = scene as IReadOnlyCollection<Entity> ?? scene?.ToList() ?? new List<Entity>();
        int runCount = Runs(sceneList).Count();
        double supply = 0.0;
        double returned = 0.0;
        int terminalCount = 0;
        // Supply terminals add to supply and every other terminal kind adds to returned; negative
        // airflow is clamped to 0 rather than subtracted.
        foreach (AecAirTerminal terminal in Terminals(sceneList))
        {
            terminalCount++;
            if (terminal.Kind == AirTerminalKind.Supply)
                supply += Math.Max(0.0, terminal.AirflowM3H);
            else returned += Math.Max(0.0, terminal.AirflowM3H);
        }
        // Oversupply needs a positive unit airflow and a supply above it by more than 1e-9; for
        // example, a 600 m³/h unit feeding 350 + 300 is flagged, but exactly 600 is not.
        bool oversupply = AirflowM3H > 1e-9 && supply > AirflowM3H + 1e-9;
        // runCount > 0 passes whether any duct run references this unit.
        return new AcUnitTally(runCount, terminalCount, supply, returned, AirflowM3H, oversupply, runCount > 0, CoolingCapacityW);
    }

    public IEnumerable<(Vec2 A, Vec2 B)> GetPlanSegments()
    {
        double w = Math.Max(1.0, WidthMm) / 2.0;
        double d = Math.Max(1.0, DepthMm) / 2.0;
        Vec2 c = Position;
        Vec2 p1 = new(c.X - w, c.Y - d);
        Vec2 p2 = new(c.X + w, c.Y - d);
        Vec2 p3 = new(c.X + w, c.Y + d);
        Vec2 p4 = new(c.X - w, c.Y + d);
        // The outline is always axis-aligned, because Transform maps only Position and never
        // rotates the box.
        yield return (p1, p2);
        yield return (p2, p3);
        yield return (p3, p4);
        yield return (p4, p1);

        // Indoor units draw a V whose two legs start near the +Y side and meet at an apex near the
        // −Y side; other kinds draw three horizontal bars at −0.45d, 0 and +0.45d.
        if (Kind == AcUnitKind.Indoor)
        {
            Vec2 apex = new(c.X, c.Y - d * 0.55);
            yield return (new Vec2(c.X - w * 0.45, c.Y + d * 0.35), apex);
            yield return (new Vec2(c.X + w * 0.45, c.Y + d * 0.35), apex);
        }
        else
            for (int i = -1; i <= 1; i++)
            {
                double y = c.Y + i * d * 0.45;
                yield return (new Vec2(c.X - w * 0.7, y), new Vec2(c.X + w * 0.7, y));
            }
    }

    public override IEnumerable<Vec2> GetSnapPoints() { yield return Position; }
    /// <summary>
    /// Axis-aligned box test, with each half-extent grown by tol.
    /// </summary>
    public override bool HitTest(Vec2 world, double tol)
        => Math.Abs(world.X - Position.X) <= Math.Max(1.0, WidthMm) / 2.0 + tol
           && Math.Abs(world.Y - Position.Y) <= Math.Max(1.0, DepthMm) / 2.0 + tol;
    /// <summary>
    /// Only the centre is mapped, so rotation or scaling moves the unit but keeps its size and
    /// orientation.
    /// </summary>
    public override void Transform(Func<Vec2, Vec2> map) => Position = map(Position);

    /// <summary>
    /// The copy gets a new Id, so duct runs whose UnitId points at the original stay attached to
    /// the original.
    /// </summary>
    protected override Entity CloneCore() => new AecAcUnit
    {
        Id = Guid.NewGuid(), LayerId = LayerId, LevelId = LevelId,
        Position = Position, Kind = Kind, CoolingCapacityW = CoolingCapacityW,
        AirflowM3H = AirflowM3H,
        WidthMm = WidthMm, DepthMm = DepthMm, Tag = Tag, StyleName = StyleName
    };

    public override void ApplyGeometryFrom(Entity source)
    {
        // A source of any other type is ignored entirely, including the base geometry.
        if (source is not AecAcUnit o) return;
        base.ApplyGeometryFrom(source);
        Position = o.Position; Kind = o.Kind;
        CoolingCapacityW = o.CoolingCapacityW; AirflowM3H = o.AirflowM3H;
        WidthMm = o.WidthMm;
        DepthMm = o.DepthMm; Tag = o.Tag; StyleName = o.StyleName;
    }

    public override IReadOnlyList<Grip> GetGrips()
        => new[] { new Grip(Id, 0, Position, GripKind.Center) };

    /// <summary>
    /// The single centre grip uses index 0; any other index is ignored.
    /// </summary>
    public override void MoveGrip(int index, Vec2 newWorld)
    {
        if (index == 0) Position = newWorld;
    }
}
