/*
 * Models an electrical circuit drawn as a diamond marker on the plan, and the wire runs that
 * belong to it by matching CircuitId to the circuit's Id. Tally takes a scene, collects the
 * devices and wire runs linked to the circuit, and sums their loads and lengths. From those totals
 * it derives the current, the voltage drop and the smallest copper size in the internal table that
 * meets both the current and the drop limit. Wire runs measure their polyline Path plus a vertical
 * run, build label text from the linked circuit, and draw conductor tick marks.
 * AecElectricalReferences.Register adds the device→circuit and wire→circuit links to
 * EntityReferenceRegistry once per process, guarded by a static flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

/// <summary>Mạch điện — gốc hiển thị ở mặt bằng.</summary>
public sealed class AecElectricalCircuit : Entity
{
    /// <summary>
    /// Tally falls back to this voltage when VoltageV is zero (within 1e-9).
    /// </summary>
    public const double SinglePhaseVoltageV = 220.0;
    public const double ThreePhaseVoltageV = 380.0; // dây–dây

    /// <summary>Điện trở suất đồng 20 °C, Ω·mm²/m (trị số dùng phổ biến).</summary>
    public const double CopperResistivity = 0.0175;

    /// <summary>Giới hạn sụt áp mặc định: 5 %.</summary>
    public const double DefaultVoltageDropLimitPercent = 5.0;

    /// <summary>Dãy tiết diện dây đồng (mm²) cùng dòng cho phép (A), xếp tăng dần.</summary>
    private static readonly (double SizeMm2, double CurrentA)[] S_tietDienDayDong =
    {
        (1.5, 14.0), (2.5, 18.0), (4.0, 24.0), (6.0, 31.0), (10.0, 42.0),
        (16.0, 56.0), (25.0, 73.0), (35.0, 89.0), (50.0, 108.0), (70.0, 136.0), (95.0, 164.0),
    };

    /// <summary>
    /// Voltage drop in volts: √3 for three-phase (Phases ≥ 3), otherwise 2 for the out-and-back
    /// conductor, times resistivity, length in m, current and cosPhi, divided by the size. Example:
    /// 2.5 mm², 10 A, cosPhi 1, 20 m single-phase gives 2×0.0175×20×10/2.5 = 2.8 V, about 1.27 % of
    /// 220 V.
    /// </summary>
    private double SutApVolt(double tietDienMm2, double dongA, double cosPhi, double daiM)
    {
        // A zero or negative size or length reports no drop and avoids dividing by zero, so a
        // circuit with no route length shows 0 V.
        if (tietDienMm2 <= 1e-9 || daiM <= 1e-9) return 0;
        return (Phases >= 3 ? Math.Sqrt(3.0) : 2.0) * CopperResistivity * daiM * dongA * cosPhi / tietDienMm2;
    }

    /// <summary>
    /// Walks the ascending table and returns the first size whose current capacity covers dongA and
    /// whose drop stays within hanPhanTram. Example: at 20 A, 1.5 and 2.5 are skipped (14 A and 18
    /// A), so 4.0 is the first size tested.
    /// </summary>
    private double TietDienCanMm2(double dongA, double cosPhi, double daiM, double u, double hanPhanTram)
    {
        foreach (var (size, icap) in S_tietDienDayDong)
        {
            if (dongA > icap) continue;
            if (SutApVolt(size, dongA, cosPhi, daiM) / u * 100.0 <= hanPhanTram + 1e-9) return size;
        }

        // When no size passes, the largest entry (95 mm²) is returned even though it may still
        // fail the checks.
        return S_tietDienDayDong[^1].SizeMm2;
    }

    /// <summary>Dãy tiết diện chuẩn (mm²) dùng khi chọn tiết diện tối thiểu.</summary>
    public static IReadOnlyList<double> StandardConductorSizesMm2 =>
        S_tietDienDayDong.Select(d => d.SizeMm2).ToArray();

    /// <summary>Ký hiệu mặt bằng: hình thoi quanh gốc.</summary>
    public IEnumerable<(Vec2 A, Vec2 B)> GetPlanSegments()
    {
        // Half the marker size, never below 0.5 because MarkerSizeMm is clamped to at least 1.
        double ext = NuaDau;
        var n0 = Origin + new Vec2(0, ext);
        var n1 = Origin + new Vec2(ext, 0);
        var n2 = Origin + new Vec2(0, -ext);
        var n3 = Origin + new Vec2(-ext, 0);
        // Four edges close the diamond through the top, right, bottom and left vertices.
        yield return (n0, n1);
        yield return (n1, n2);
        yield return (n2, n3);
        yield return (n3, n0);
    }

    /// <summary>Tên mạch.</summary>
    public string Name { get; set; } = "";
    /// <summary>Tên tủ điện cấp cho mạch.</summary>
    public string PanelName { get; set; } = "";
    /// <summary>Tên tủ điện mà mạch này cấp nguồn (nếu có).</summary>
    public string FeedsPanelName { get; set; } = "";
    /// <summary>
    /// Tally uses the absolute value; zero is replaced by 220 V.
    /// </summary>
    public double VoltageV { get; set; } = SinglePhaseVoltageV;
    /// <summary>
    /// Three or more selects the three-phase formulas in SutApVolt and Tally; any other value is
    /// treated as single-phase.
    /// </summary>
    public int Phases { get; set; } = 1;
    /// <summary>
    /// Compared with the computed current to set the overload flag.
    /// </summary>
    public double BreakerRatingA { get; set; } = 16.0;
    /// <summary>
    /// Installed size, used for the voltage drop in Tally and shown in wire-run labels.
    /// </summary>
    public double ConductorSizeMm2 { get; set; } = 2.5;
    /// <summary>
    /// Tally treats zero or negative values as 1.
    /// </summary>
    public double DemandFactor { get; set; } = 1.0;
    /// <summary>Giới hạn sụt áp cho phép (%).</summary>
    public double VoltageDropLimitPercent { get; set; } = DefaultVoltageDropLimitPercent;
    public string StyleName { get; set; } = "Mạch điện";
    public double MarkerSizeMm { get; set; } = 400.0;

    public AecElectricalCircuit() { }

    /// <summary>Toạ độ gốc.</summary>
    public Vec2 Origin { get; set; }

    /// <summary>
    /// Gives "Panel/Name" whenever PanelName is set, even when Name is blank, otherwise Name, or
    /// "Mạch" when both are blank.
    /// </summary>
    [JsonIgnore] public string PlanLabel
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(PanelName))
                return PanelName + "/" + Name;
            return string.IsNullOrWhiteSpace(Name) ? "Mạch" : Name;
        }
    }

    /// <summary>
    /// Placed 0.8 × marker size above the origin, which is 0.3 × size beyond the diamond's top
    /// vertex.
    /// </summary>
    [JsonIgnore] public Vec2 LabelAnchor => Origin + new Vec2(0, Math.Max(1.0, MarkerSizeMm) * 0.8);
    private double NuaDau => Math.Max(1.0, MarkerSizeMm) / 2.0;

    /// <summary>Mọi thiết bị gắn mạch này trong scene.</summary>
    public IEnumerable<AecElectricalDevice> Devices(IEnumerable<Entity>? scene) =>
        scene?.OfType<AecElectricalDevice>().Where(d => d.CircuitId == Id) ?? Array.Empty<AecElectricalDevice>();

    /// <summary>Mọi tuyến dây gắn mạch này trong scene.</summary>
    public IEnumerable<AecWireRun> WireRuns(IEnumerable<Entity>? scene) =>
        scene?.OfType<AecWireRun>().Where(w => w.CircuitId == Id) ?? Array.Empty<AecWireRun>();

    /// <summary>Bảng tổng hợp mạch điện — tải đặt, tải tính toán theo hệ số đồng thời,
    /// hệ số công suất, dòng qua mạch (công suất biểu kiến / điện áp, nhân √3 với ba pha),
    /// tổng chiều dài tuyến, sụt áp và tiết diện tối thiểu.</summary>
    public ElectricalCircuitTally Tally(IEnumerable<Entity>? scene)
    {
        // Materializes the scene once, and turns null into an empty list, so that Devices and
        // WireRuns can each enumerate it without re-running a lazy query.
        if (scene is not IReadOnlyCollection<Entity>)
            scene = scene?.ToList() ?? [];
        var effectiveScene = (IReadOnlyCollection<Entity>)scene!;
        double rawActiveW = 0, rawApparentVa = 0;
        int mvt = 0;
        // Counts the linked devices and sums their raw connected and apparent loads before the
        // demand factor.
        foreach (var d in Devices(effectiveScene))
        {
            mvt++;
            rawActiveW += d.ConnectedLoadW;
            rawApparentVa += d.ApparentPowerVa;
        }

        double totalRunLen = 0, totalConductorLen = 0;
        // Records whether any run exists, so that zero total length can be told apart from having
        // no runs.
        bool coDuong = false;
        foreach (var w in WireRuns(effectiveScene))
        {
            coDuong = true;
            totalRunLen += w.TotalRunLengthMm;
            totalConductorLen += w.ConductorLengthMm;
        }

        // The same factor scales P and S, so it cancels out of cosPhi and only affects the power
        // and current totals.
        double heSoTai = DemandFactor <= 0 ? 1.0 : DemandFactor;
        double activeW = rawActiveW * heSoTai;
        double apparentVa = rawApparentVa * heSoTai;
        // With no apparent power, cosPhi defaults to 1 instead of dividing by zero.
        double cosPhi = apparentVa <= 1e-9 ? 1.0 : activeW / apparentVa;
        double u = Math.Abs(VoltageV) < 1e-9 ? SinglePhaseVoltageV : Math.Abs(VoltageV);
        // Current = S / (√3·U) for three-phase, else S / U. Example: 10000 VA at 380 V three-phase
        // gives 10000 / 658.2 ≈ 15.19 A; 2000 VA at 220 V single-phase gives 9.09 A.
        double ll = Phases >= 3 ? Math.Sqrt(3.0) * u : u;
        double dongA = apparentVa / ll;

        // Route length is stored in mm, while the drop formula expects metres.
        double daiDuongM = totalRunLen / 1000.0;
        double dropVolt = SutApVolt(ConductorSizeMm2, dongA, cosPhi, daiDuongM);
        // The drop percentage is taken against u, the same base that TietDienCanMm2 receives.
        double drop = dropVolt / u * 100.0;
        // A non-positive limit falls back to the default 5 %.
        double limit = VoltageDropLimitPercent <= 0 ? DefaultVoltageDropLimitPercent : VoltageDropLimitPercent;
        double tietDienCan = TietDienCanMm2(dongA, cosPhi, daiDuongM, u, limit);

        // The tolerance means a current exactly equal to the breaker rating is not flagged as
        // overload.
        bool overload = dongA > BreakerRatingA + 1e-9;
        bool exceedsDrop = drop > limit + 1e-9;

        return new ElectricalCircuitTally(mvt, rawActiveW, activeW, rawApparentVa, apparentVa, cosPhi,
            dongA, totalRunLen, coDuong, totalConductorLen, dropVolt, drop, tietDienCan, overload, exceedsDrop);
    }

    public override IEnumerable<Vec2> GetSnapPoints() { yield return Origin; }
    /// <summary>
    /// Hits within a circle of half the marker size plus tol, which is slightly larger than the
    /// diamond.
    /// </summary>
    public override bool HitTest(Vec2 world, double tol) => Vec2.Distance(world, Origin) <= NuaDau + tol;
    public override void Transform(Func<Vec2, Vec2> map) => Origin = map(Origin);
    /// <summary>
    /// The clone gets a new Id, so devices and runs in the scene that match by CircuitId still
    /// belong to the source circuit.
    /// </summary>
    protected override Entity CloneCore() => new AecElectricalCircuit
    {
        Id = Guid.NewGuid(), LayerId = LayerId, LevelId = LevelId,
        Origin = Origin, Name = Name, PanelName = PanelName, FeedsPanelName = FeedsPanelName,
        VoltageV = VoltageV, Phases = Phases, BreakerRatingA = BreakerRatingA,
        ConductorSizeMm2 = ConductorSizeMm2, DemandFactor = DemandFactor,
        VoltageDropLimitPercent = VoltageDropLimitPercent, StyleName = StyleName,
        MarkerSizeMm = MarkerSizeMm,
    };
    /// <summary>
    /// Sources of another type are ignored; all circuit settings are copied, but Id is not assigned
    /// here.
    /// </summary>
    public override void ApplyGeometryFrom(Entity source)
    {
        if (source is not AecElectricalCircuit m) return;
        base.ApplyGeometryFrom(source);
        Origin = m.Origin;
        Name = m.Name; PanelName = m.PanelName; FeedsPanelName = m.FeedsPanelName;
        VoltageV = m.VoltageV; Phases = m.Phases; BreakerRatingA = m.BreakerRatingA;
        ConductorSizeMm2 = m.ConductorSizeMm2; DemandFactor = m.DemandFactor;
        VoltageDropLimitPercent = m.VoltageDropLimitPercent; StyleName = m.StyleName;
        MarkerSizeMm = m.MarkerSizeMm;
    }
    public override IReadOnlyList<Grip> GetGrips() => new[] { new Grip(Id, 0, Origin, GripKind.Center) };
    /// <summary>
    /// Only grip 0, the centre, exists; other indices do nothing.
    /// </summary>
    public override void MoveGrip(int index, Vec2 newWorld) { if (index == 0) Origin = newWorld; }
}

/// <summary>Tuyến dây nối thiết bị về tủ — đa đoạn, thuộc về đúng một mạch.</summary>
public sealed class AecWireRun : Entity
{
    /// <summary>
    /// Default tick length for GetConductorTicks.
    /// </summary>
    public const double VachDemRuotMacDinhMm = 300.0;

    /// <summary>
    /// Guid.Empty means the run is not linked to a circuit (see IsOrphan).
    /// </summary>
    public Guid CircuitId { get; set; }
    public WireRoute Route { get; set; }
    public double VerticalRunMm { get; set; }
    /// <summary>
    /// Serialized under these JSON names rather than the property names.
    /// </summary>
    [JsonPropertyName("startInvertMm")] public double? DeclaredStartInvertMm { get; set; }
    [JsonPropertyName("endInvertMm")] public double? DeclaredEndInvertMm { get; set; }

    /// <summary>Khoảng cách rải nhãn dọc tuyến dây (mm).</summary>
    public double? LabelSpacingMm { get; set; }

    /// <summary>Khoảng hở dành cho nhãn tuyến dây (mm).</summary>
    public static double KhoangHoNhanMm => 150.0 * Math.Sin(Math.PI / 3.0) + 50.0;

    /// <summary>Nhãn tuyến dây: số ruột × tiết diện, đường kính ống, kèm tên mạch nếu có.</summary>
    public string RunLabelText(AecElectricalCircuit? mach)
    {
        // A circuit that does not match this run's CircuitId, or any circuit when the run is
        // unlinked, is dropped, so the label never shows another circuit's size or name.
        if (mach != null && (CircuitId == Guid.Empty || mach.Id != CircuitId))
            mach = null;
        double sizeMm2 = mach?.ConductorSizeMm2 ?? 0.0;
        // Gives "N×size" when the circuit size is finite and positive, "N ruột" without a usable
        // size, and nothing when ConductorCount is zero or less.
        string wirePart = ConductorCount <= 0 ? ""
            : double.IsFinite(sizeMm2) && sizeMm2 > 0
                ? $"{ConductorCount}×{NhanDocTuyen.So(sizeMm2)}"
                : $"{ConductorCount} ruột";
        string pipePart = double.IsFinite(ConduitDiameterMm) && ConduitDiameterMm > 0
            ? "D" + NhanDocTuyen.So(ConduitDiameterMm)
            : "";
        // The two parts are joined with a space only when both are present.
        string body = wirePart.Length > 0 && pipePart.Length > 0 ? wirePart + " " + pipePart : wirePart + pipePart;
        if (body.Length == 0) return "";
        string ten = mach?.Name?.Trim() ?? "";
        // The trimmed circuit name is prefixed as "name: body" when it is not blank.
        return ten.Length == 0 ? body : $"{ten}: {body}";
    }

    /// <summary>Rải nhãn dọc tuyến dây theo khoảng cách đã đặt; không đặt khoảng cách thì không rải.</summary>
    public IReadOnlyList<NhanTuyen> GetRunLabels(AecElectricalCircuit? mach) =>
        NhanDocTuyen.CoNhan(LabelSpacingMm)
            ? NhanDocTuyen.Dat(Path, RunLabelText(mach), LabelSpacingMm, KhoangHoNhanMm, 200.0)
            : Array.Empty<NhanTuyen>();

    [JsonIgnore] public double PlanLengthMm
    {
        // Sums the segment lengths; a path with 0 or 1 points has length 0.
        get { double s = 0; for (int i = 1; i < Path.Count; i++) s += Vec2.Distance(Path[i - 1], Path[i]); return s; }
    }
    [JsonIgnore] public double TotalRunLengthMm => PlanLengthMm + Math.Max(0, VerticalRunMm);
    /// <summary>
    /// Example: 10000 mm on plan plus 3000 mm vertical gives a 13000 mm run; with 3 conductors that
    /// is 39000 mm of conductor. Negative vertical runs and counts are clamped to 0.
    /// </summary>
    [JsonIgnore] public double ConductorLengthMm => TotalRunLengthMm * Math.Max(0, ConductorCount);

    [JsonIgnore] public bool IsOrphan => CircuitId == Guid.Empty;

    /// <summary>Có khai báo cao độ đầu tuyến hay không.</summary>
    [JsonIgnore] public bool InvertDeclared => DeclaredStartInvertMm.HasValue;

    /// <summary>
    /// Any route other than Ceiling or Floor is labelled as a wall run.
    /// </summary>
    [JsonIgnore] public string RouteLabel => Route switch
    {
        WireRoute.Ceiling => "đi trần",
        WireRoute.Floor => "đi sàn",
        _ => "đi tường",
    };

    public List<Vec2> Path { get; set; } = new();
    public int ConductorCount { get; set; } = 2;
    public double ConduitDiameterMm { get; set; } = 20.0;
    public string StyleName { get; set; } = "Tuyến dây";

    /// <summary>Các đoạn mặt bằng của tuyến dây.</summary>
    public IEnumerable<(Vec2 A, Vec2 B)> GetPlanSegments()
    {
        for (int i = 1; i < Path.Count; i++)
            yield return (Path[i - 1], Path[i]);
    }

    /// <summary>Vạch đếm ruột dây, đặt giữa đoạn dài nhất của tuyến.</summary>
    public IEnumerable<(Vec2 A, Vec2 B)> GetConductorTicks(double vachDaiMm = VachDemRuotMacDinhMm)
    {
        // No ticks are drawn for a path with fewer than two points or with no conductors.
        if (Path.Count < 2 || ConductorCount <= 0) yield break;
        int i = -1;
        double dai = 0;
        for (int j = 1; j < Path.Count; j++)
        {
            double doDai = Vec2.Distance(Path[j - 1], Path[j]);
            // The strict comparison keeps the first segment when several share the longest length.
            if (doDai <= dai) continue;
            dai = doDai;
            i = j;
        }

        // All segments have zero length, so there is no direction to draw along.
        if (i < 0 || dai < 1e-9) yield break;
        Vec2 a = Path[i - 1], b = Path[i];
        Vec2 h = (b - a).Normalized();
        // Half-tick vector turned 60° from the segment direction, which gives slanted ticks.
        Vec2 v = h.Rotate(Math.PI / 3.0) * (Math.Max(1.0, vachDaiMm) / 2.0);
        Vec2 giua = a + h * (dai / 2.0);
        // Spacing is the smaller of 0.4 × tick length and dai/(count+1), so the ticks fit on the
        // segment. Example: a 300 mm tick with 2 conductors on 1000 mm gives min(120, 333.3) =
        // 120.
        double buoc = Math.Min(Math.Max(1.0, vachDaiMm) * 0.4, dai / (ConductorCount + 1));
        for (int s = 0; s < ConductorCount; s++)
        {
            // Offsets are centred on the midpoint; for 2 conductors at 120 mm spacing they are −60
            // and +60 mm.
            Vec2 k = giua + h * ((s - (ConductorCount - 1) / 2.0) * buoc);
            yield return (k - v, k + v);
        }
    }

    public override IEnumerable<Vec2> GetSnapPoints() => Path;

    /// <summary>
    /// Hits when any segment lies within tol; a single-point path never hits.
    /// </summary>
    public override bool HitTest(Vec2 world, double tol)
    {
        for (int i = 1; i < Path.Count; i++)
            if (CadLine.PointToSegmentDistance(world, Path[i - 1], Path[i]) <= tol) return true;
        return false;
    }
    public override void Transform(Func<Vec2, Vec2> map) { for (int i = 0; i < Path.Count; i++) Path[i] = map(Path[i]); }
    /// <summary>
    /// Path is copied into a new list, so editing the clone's vertices leaves the source run
    /// unchanged.
    /// </summary>
    protected override Entity CloneCore() => new AecWireRun
    {
        Id = Guid.NewGuid(), LayerId = LayerId, LevelId = LevelId,
        Path = Path.ToList(), CircuitId = CircuitId, Route = Route,
        ConductorCount = ConductorCount, ConduitDiameterMm = ConduitDiameterMm,
        VerticalRunMm = VerticalRunMm, DeclaredStartInvertMm = DeclaredStartInvertMm,
        DeclaredEndInvertMm = DeclaredEndInvertMm, StyleName = StyleName,
        LabelSpacingMm = LabelSpacingMm,
    };
    public override void ApplyGeometryFrom(Entity source)
    {
        if (source is not AecWireRun r) return;
        base.ApplyGeometryFrom(source);
        // Copies the list for the same reason: it keeps the two runs from sharing vertex storage.
        Path = r.Path.ToList();
        CircuitId = r.CircuitId; Route = r.Route; ConductorCount = r.ConductorCount;
        ConduitDiameterMm = r.ConduitDiameterMm; VerticalRunMm = r.VerticalRunMm;
        DeclaredStartInvertMm = r.DeclaredStartInvertMm; DeclaredEndInvertMm = r.DeclaredEndInvertMm;
        StyleName = r.StyleName;
        LabelSpacingMm = r.LabelSpacingMm;
    }
    public override IReadOnlyList<Grip> GetGrips()
    {
        // One vertex grip per point, whose index equals the Path index that MoveGrip uses.
        var gs = new List<Grip>(Path.Count);
        for (int i = 0; i < Path.Count; i++) gs.Add(new Grip(Id, i, Path[i], GripKind.Vertex));
        return gs;
    }
    public override void MoveGrip(int index, Vec2 newWorld)
    {
        // Out-of-range indices are ignored.
        if (index >= 0 && index < Path.Count) Path[index] = newWorld;
    }
}

/// <summary>Đăng ký tham chiếu thiết bị điện → mạch và tuyến dây → mạch vào registry tham chiếu.</summary>
public static class AecElectricalReferences
{
    /// <summary>
    /// Kind names passed to the registry for each kind of link.
    /// </summary>
    public const string KindDeviceToCircuit = "thiết bị điện→mạch";
    public const string KindWireToCircuit = "tuyến dây→mạch";

    private static bool _daKhai;

    /// <summary>
    /// Getters return null for entities of other types; setters map a null id to Guid.Empty, which
    /// unlinks the device or run.
    /// </summary>
    public static void Register()
    {
        if (_daKhai) return;
        _daKhai = true;

        EntityReferenceRegistry.Register(KindDeviceToCircuit,
            e => (e as AecElectricalDevice)?.CircuitId,
            (e, id) => { if (e is AecElectricalDevice d) d.CircuitId = id ?? Guid.Empty; });
        EntityReferenceRegistry.Register(KindWireToCircuit,
            e => (e as AecWireRun)?.CircuitId,
            (e, id) => { if (e is AecWireRun w) w.CircuitId = id ?? Guid.Empty; });
    }
}
