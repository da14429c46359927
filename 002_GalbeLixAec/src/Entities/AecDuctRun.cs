/*
 * Models a duct run as a polyline path with a round or rectangular section. Sizing values such as
 * area, equivalent diameter and length are derived from that section and path. The run does not
 * store its terminals or fittings; Terminals and Fittings search a scene for entities whose id
 * fields point back to this run's Id. Tally adds up the linked terminals' airflow and compares the
 * actual area with the area DuctSizing requires for the run's Role. The plan draws both the
 * centreline and an outline, built by offsetting the path half the plan width to each side.
 */
using System.Text.Json.Serialization;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

public sealed class AecDuctRun : Entity
{
    public const double DefaultWidthMm = 400, DefaultHeightMm = 200, DefaultDiameterMm = 250;
    public List<Vec2> Path { get; set; } = new();
    public DuctShape Shape { get; set; }
    public double WidthMm { get; set; } = DefaultWidthMm;
    public double HeightMm { get; set; } = DefaultHeightMm;
    public double DiameterMm { get; set; } = DefaultDiameterMm;
    public DuctRole Role { get; set; } = DuctRole.Branch;
    public Guid UnitId { get; set; }
    public double InsulationThicknessMm { get; set; } = 25;
    public string Tag { get; set; } = "";
    public string StyleName { get; set; } = "Ống gió";

    /// <summary>
    /// Serialised under the JSON names startInvertMm and endInvertMm, not under the property names.
    /// </summary>
    [JsonPropertyName("startInvertMm")] public double? DeclaredStartInvertMm { get; set; }
    [JsonPropertyName("endInvertMm")] public double? DeclaredEndInvertMm { get; set; }

    // ---- thuộc tính dẫn xuất ----
    /// <summary>Bề rộng theo mặt bằng (mm) — đường kính với ống tròn, bề rộng với ống chữ nhật.</summary>
    [JsonIgnore] public double PlanWidthMm => Shape == DuctShape.Round ? Math.Max(1, DiameterMm) : Math.Max(1, WidthMm);
    [JsonIgnore] public double AreaM2 => Shape == DuctShape.Round ? DuctSizing.RoundAreaM2(DiameterMm) : DuctSizing.RectAreaM2(WidthMm, HeightMm);
    [JsonIgnore] public double EquivalentDiameterMm => Shape == DuctShape.Round ? Math.Max(0, DiameterMm) : DuctSizing.EquivalentDiameterMm(WidthMm, HeightMm);
    [JsonIgnore] public double PlanLengthMm
    {
        // Sums the segment lengths of the polyline; with fewer than two points the length is 0.
        get { double sum = 0; for (int i = 1; i < Path.Count; i++) sum += Vec2.Distance(Path[i - 1], Path[i]); return sum; }
    }
    [JsonIgnore] public bool IsOrphan => UnitId == Guid.Empty;
    /// <summary>Cao độ đáy ống tại điểm đầu có được KHAI BÁO tường minh hay không.</summary>
    [JsonIgnore] public bool InvertDeclared => DeclaredStartInvertMm.HasValue;
    [JsonIgnore] public string SizeLabel => Shape == DuctShape.Round ? $"Ø{DiameterMm:0}" : $"{WidthMm:0}×{HeightMm:0}";
    [JsonIgnore] public string ShapeLabel => Shape == DuctShape.Round ? "ống tròn" : "ống chữ nhật";
    [JsonIgnore] public string RoleLabel => Role == DuctRole.Main ? "ống chính" : "ống nhánh";

    /// <summary>Điểm neo nhãn — giữa cạnh DÀI NHẤT, đẩy lệch ra xa để nhãn không nằm đè lên chính ống.</summary>
    [JsonIgnore]
    public Vec2 LabelAnchor
    {
        get
        {
            // An empty path anchors at the origin, and a single point anchors at that point.
            if (Path.Count == 0) return Vec2.Zero;
            if (Path.Count == 1) return Path[0];
            int bestIndex = 1;
            double bestLength = -1;
            for (int i = 1; i < Path.Count; i++)
            {
                double length = Vec2.Distance(Path[i - 1], Path[i]);
                // The strict > keeps the earliest segment when two segments are equally long.
                if (length > bestLength)
                {
                    bestLength = length;
                    bestIndex = i;
                }
            }
            Vec2 from = Path[bestIndex - 1], to = Path[bestIndex];
            Vec2 mid = from + (to - from) * 0.5;
            Vec2 dir = (to - from).Normalized();
            Vec2 normal = dir.Perp();
            // Offset is half the plan width plus DefaultDiameterMm (250); a 400 mm rectangular
            // duct along (0,0)→(1000,0) anchors 450 from (500,0), on the side given by Perp.
            double offset = PlanWidthMm * 0.5 + DefaultDiameterMm;
            return mid + normal * offset;
        }
    }

    /// <summary>Các miệng gió đang NỐI thực sự vào ống này (DuctRunId trùng Id — nối qua thuộc tính, không so toạ độ).</summary>
    public IEnumerable<AecAirTerminal> Terminals(IEnumerable<Entity>? scene) => scene?.OfType<AecAirTerminal>().Where(m => m.DuctRunId == Id) ?? Array.Empty<AecAirTerminal>();

    /// <summary>
    /// A fitting counts when this run is its upstream, downstream or branch run; null scene yields
    /// empty.
    /// </summary>
    public IEnumerable<AecDuctFitting> Fittings(IEnumerable<Entity>? scene) => scene?.OfType<AecDuctFitting>()
        .Where(f => f.UpstreamRunId == Id || f.DownstreamRunId == Id || f.BranchRunId == Id) ?? Array.Empty<AecDuctFitting>();

    /// <summary>Bảng tiết diện/Q/V/v — tổng lưu lượng các miệng gió đang nối vào ống.</summary>
    public DuctRunTally Tally(IEnumerable<Entity>? scene)
    {
        // The scene is reused if it is already a collection and copied to a list otherwise; null
        // becomes an empty list.
        var live = scene as IReadOnlyCollection<Entity> ?? scene?.ToList() ?? new List<Entity>();
        double q = 0; int count = 0;
        // Negative airflows are clamped to 0, so they cannot lower the total.
        foreach (var terminal in Terminals(live)) { count++; q += Math.Max(0, terminal.AirflowM3H); }
        double area = AreaM2;
        double maxStatic = DuctSizing.RecommendedMaxVelocityMs(Role);
        double requiredArea = DuctSizing.RequiredAreaM2(q, maxStatic);
        return new DuctRunTally(count, q, area, EquivalentDiameterMm, DuctSizing.VelocityMs(q, area),
            maxStatic, requiredArea, DuctSizing.RoundDiameterForAreaMm(requiredArea), area + 1e-12 < requiredArea, PlanLengthMm,
            UnitId != Guid.Empty);
    }

    public IEnumerable<(Vec2 A, Vec2 B)> GetPlanSegments()
    {
        // Centreline only: one segment per consecutive pair of path points.
        for (int i = 1; i < Path.Count; i++) yield return (Path[i - 1], Path[i]);
    }

    public IEnumerable<(Vec2 A, Vec2 B)> GetPlanOutline()
    {
        double h = PlanWidthMm / 2;
        // Both offset polylines are emitted as separate open chains; nothing joins their ends.
        foreach (var side in new[] { OffsetPath(h), OffsetPath(-h) })
            for (int i = 1; i < side.Count; i++) yield return (side[i - 1], side[i]);
    }

    public IReadOnlyList<Vec2> OffsetPath(double khoangCach) => TuyenBeRong.Offset(Path, khoangCach);

    public override IEnumerable<Vec2> GetSnapPoints() => Path;

    public override bool HitTest(Vec2 world, double tol)
    {
        // A point hits when its distance to any centreline segment is within tol plus half the
        // plan width; a path with one point never hits.
        double half = PlanWidthMm / 2;
        for (int i = 1; i < Path.Count; i++)
            if (CadLine.PointToSegmentDistance(world, Path[i - 1], Path[i]) <= tol + half) return true;
        return false;
    }

    public override void Transform(Func<Vec2, Vec2> map)
    {
        // Points are mapped in place, so the existing Path list is modified.
        for (int i = 0; i < Path.Count; i++) Path[i] = map(Path[i]);
    }

    protected override Entity CloneCore() => new AecDuctRun
    {
        Id = Guid.NewGuid(), LayerId = LayerId, LevelId = LevelId,
        Path = new List<Vec2>(Path), Shape = Shape, WidthMm = WidthMm, HeightMm = HeightMm, DiameterMm = DiameterMm,
        Role = Role, UnitId = UnitId, InsulationThicknessMm = InsulationThicknessMm, DeclaredStartInvertMm = DeclaredStartInvertMm,
        DeclaredEndInvertMm = DeclaredEndInvertMm, Tag = Tag, StyleName = StyleName
    };

    public override void ApplyGeometryFrom(Entity source)
    {
        // A source that is not a duct run is ignored, base state included.
        if (source is not AecDuctRun d) return;
        base.ApplyGeometryFrom(source);
        // The path is copied rather than shared with the source.
        Path = new List<Vec2>(d.Path);
        Shape = d.Shape; WidthMm = d.WidthMm; HeightMm = d.HeightMm; DiameterMm = d.DiameterMm;
        Role = d.Role; UnitId = d.UnitId; InsulationThicknessMm = d.InsulationThicknessMm;
        DeclaredStartInvertMm = d.DeclaredStartInvertMm; DeclaredEndInvertMm = d.DeclaredEndInvertMm;
        Tag = d.Tag; StyleName = d.StyleName;
    }

    public override IReadOnlyList<Grip> GetGrips()
    {
        var grips = new List<Grip>(Path.Count);
        // Grip index equals path index, which MoveGrip relies on.
        for (int i = 0; i < Path.Count; i++) grips.Add(new Grip(Id, i, Path[i], GripKind.Vertex));
        return grips;
    }

    public override void MoveGrip(int index, Vec2 newWorld)
    {
        // Indices outside the path are ignored.
        if (index >= 0 && index < Path.Count) Path[index] = newWorld;
    }
}
