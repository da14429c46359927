namespace GalbeLix.Aec.Entities;

using System.Text.Json.Serialization;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

/// <summary>
/// Tuyến ống dạng polyline, biết hệ, vật liệu, đường kính và cao độ đáy.
/// Thiết bị tham chiếu tuyến của mình qua <c>SupplyPipeId</c>/<c>DrainPipeId</c>
/// (AecPlumbingFixture).
/// </summary>
public sealed class AecPipeRun : Entity
{
    public List<Vec2> Path { get; set; } = new();
    public string Name { get; set; } = "";
    public PipeSystem SystemKind { get; set; } = PipeSystem.ColdSupply;
    /// <summary>Đường kính danh nghĩa (mm).</summary>
    public double DiameterMm { get; set; } = 25;
    public PipeMaterial Material { get; set; } = PipeMaterial.Ppr;
    public string StyleName { get; set; } = "Ống";

    /// <summary>
    /// Cao độ đáy khai báo tại đầu và cuối tuyến (mm); null khi chưa khai.
    /// </summary>
    [JsonPropertyName("startInvertMm")] public double? DeclaredStartInvertMm  { get; set; }
    [JsonPropertyName("endInvertMm")] public double? DeclaredEndInvertMm   { get; set; }
    /// <summary>
    /// InvertDeclared checks only the start invert, so it is true even when the end invert is still
    /// null.
    /// </summary>
    [JsonIgnore] public bool InvertDeclared => DeclaredStartInvertMm.HasValue;
    /// <summary>
    /// Reading an undeclared invert yields 0 rather than null; writing always declares it.
    /// </summary>
    [JsonIgnore] public double StartInvertMm { get => DeclaredStartInvertMm.GetValueOrDefault(); set => DeclaredStartInvertMm = value; }
    [JsonIgnore] public double EndInvertMm   { get => DeclaredEndInvertMm.GetValueOrDefault();   set => DeclaredEndInvertMm = value; }

    /// <summary>
    /// Khoảng cách lặp nhãn dọc tuyến (mm). Giá trị <c>null</c> = ống cũ,
    /// giữ nguyên kiểu nhãn cũ.
    /// </summary>
    public double? LabelSpacingMm { get; set; }
    /// <summary>
    /// A null spacing marks a legacy run; GetRunLabels then returns no repeated labels unless
    /// NhanDocTuyen.CoNhan accepts null.
    /// </summary>
    [JsonIgnore] public bool HasLegacyLabel => LabelSpacingMm is null;

    /// <summary>Chiều dài mặc định của nét mũi tên chiều chảy (mm).</summary>
    public const double MuiTenMacDinhMm = 300d;

    /// <summary>Bán kính tối thiểu của vòng tròn ký hiệu ống đứng (mm).</summary>
    public const double BanKinhKyHieuOngDungMm = 150d;

    /// <summary>
    /// Khoảng hở giữa nét tuyến và nhãn: tuyến thoát chừa thêm chỗ cho mũi tên.
    /// </summary>
    [JsonIgnore] public double KhoangHoNhanMm => IsDrain
        ? MuiTenMacDinhMm * Math.Sin(Math.PI / 4) + 50d
        : 100d;

    /// <summary>
    /// Chữ nhãn tuyến ống: số hiệu tuyến, D đường kính danh nghĩa, hệ và độ
    /// dốc với tuyến thoát. Các cụm rỗng không chiếm chỗ.
    /// </summary>
    [JsonIgnore] public string RunLabelText
    {
        get
        {
            var parts = new List<string>(3);
            string number = Name?.Trim() ?? "";
            if (number.Length > 0) parts.Add(number);
            if (double.IsFinite(DiameterMm) && DiameterMm > 0) parts.Add("D" + NhanDocTuyen.So(DiameterMm));
            // The generic Drain system omits its system word; supply, vent and the three separated
            // drain systems show it.
            if (!IsDrain) parts.Add(SystemLabel);
            else if (LaHeThoatTach) parts.Add(SystemLabel);
            // Slope text appears only when both inverts are declared and the run has plan length,
            // so an undeclared invert never reads as 0.
            if (IsDrain && DeclaredStartInvertMm is not null
                && DeclaredEndInvertMm is not null && PlanLengthMm > 1e-9)
            {
                double percent = SlopePercent;
                // A near-zero slope prints as i=0 before the sign test, so rounding noise never
                // shows as a reverse slope.
                if (Math.Abs(Slope) < 1e-9) parts.Add("i=0");
                else if (percent < 0) parts.Add("DỐC NGƯỢC " + NhanDocTuyen.So(-percent) + "%");
                else parts.Add("i=" + NhanDocTuyen.So(percent) + "%");
            }
            return string.Join(" ", parts);
        }
    }
    /// <summary>
    /// Risers are drawn as a circle with their own label, so they get no labels along the path.
    /// </summary>
    public IReadOnlyList<NhanTuyen> GetRunLabels()
        => IsRiser || !NhanDocTuyen.CoNhan(LabelSpacingMm)
            ? Array.Empty<NhanTuyen>()
            : NhanDocTuyen.Dat(Path, RunLabelText, LabelSpacingMm, KhoangHoNhanMm, 200d);

    [JsonIgnore] public bool IsSupply => SystemKind is PipeSystem.ColdSupply or PipeSystem.HotSupply;
    [JsonIgnore] public bool IsDrain => SystemKind is PipeSystem.Drain or PipeSystem.SoilDrain or PipeSystem.WasteDrain or PipeSystem.StormDrain;
    [JsonIgnore] public bool LaHeThoatTach => SystemKind is PipeSystem.SoilDrain or PipeSystem.WasteDrain or PipeSystem.StormDrain;
    [JsonIgnore] public double PlanLengthMm
    {
        get
        {
            double total = 0;
            for (int i = 1; i < Path.Count; i++) total += Vec2.Distance(Path[i - 1], Path[i]);
            return total;
        }
    }
    /// <summary>
    /// Chiều dài thực: mặt bằng kết hợp với chênh lệch cao độ giữa hai đầu
    /// khi cả hai đã khai báo.
    /// </summary>
    [JsonIgnore] public double TrueLengthMm
    {
        get
        {
            double plan = PlanLengthMm;
            // With an invert missing, true length falls back to plan length instead of treating
            // the missing value as 0.
            if (DeclaredStartInvertMm is not double start || DeclaredEndInvertMm is not double end) return plan;
            // Example: plan 3000 mm and fall 400 mm give √(3000² + 400²) ≈ 3026.5 mm.
            double fall = start - end;
            return Math.Sqrt(plan * plan + fall * fall);
        }
    }

    /// <summary>
    /// Độ giảm cao độ, đo bằng mm: dương là tuột xuống.
    /// </summary>
    [JsonIgnore] public double FallMm => StartInvertMm - EndInvertMm;
    /// <summary>
    /// Độ dốc không đơn vị: độ giảm cao độ chia chiều dài mặt bằng
    /// (0,02 là 2%); bằng 0 khi chưa có chiều dài.
    /// </summary>
    [JsonIgnore] public double Slope
        => PlanLengthMm <= 1e-9 ? 0 : FallMm / PlanLengthMm;

    /// <summary>Độ dốc tính theo phần trăm.</summary>
    [JsonIgnore] public double SlopePercent => Slope * 100;

    [JsonIgnore] public double MinimumSlope => MinimumDrainSlope(DiameterMm);

    /// <summary>
    /// Độ dốc tối thiểu của ống thoát theo đường kính: D60 trở xuống 2%,
    /// đến D90 1,25%, đến D110 1%, đến D160 0,67%, lớn hơn 0,5%.
    /// </summary>
    public static double MinimumDrainSlope(double duongKinhMm)
    {
        // The sign of the diameter is ignored, and a zero or unset diameter gets the strictest 2%
        // value.
        double absD = Math.Abs(duongKinhMm);
        if (absD <= 1e-9) return 0.02;
        if (absD <= 60) return 0.02;
        if (absD <= 90) return 0.0125;
        if (absD <= 110) return 0.01;
        // 0.015 / 2.25 ≈ 0.00667, the 0.67% step for sizes above D110 up to D160.
        if (absD <= 160) return 0.015 / 2.25;
        return 0.005;
    }

    public static IReadOnlyList<double> CommonSupplyDiametersMm => [20, 25, 32, 40, 50, 63, 75, 90];
    public static IReadOnlyList<double> CommonDrainDiametersMm => [42, 48, 60, 75, 90, 110, 125, 160, 200];

    [JsonIgnore] public string SystemLabel => SystemKind switch
    {
        PipeSystem.ColdSupply => "cấp lạnh",
        PipeSystem.HotSupply => "cấp nóng",
        PipeSystem.Drain => "thoát",
        PipeSystem.SoilDrain => "thoát xí",
        PipeSystem.WasteDrain => "thoát rửa",
        PipeSystem.StormDrain => "thoát mưa",
        _ => "thông hơi"
    };
    [JsonIgnore] public string MaterialLabel => Material switch
    {
        PipeMaterial.Ppr => "PP-R",
        PipeMaterial.Upvc => "uPVC",
        PipeMaterial.Hdpe => "HDPE",
        PipeMaterial.CastIron => "gang",
        PipeMaterial.GalvanisedSteel => "thép tráng kẽm",
        _ => "khác"
    };
    /// <summary>
    /// Nhãn độ dốc: tuyến cấp không soát dốc; tuyến thoát báo chưa có chiều
    /// dài, nằm ngang, dốc ngược hoặc i=1/n (%).
    /// </summary>
    [JsonIgnore] public string SlopeLabel
    {
        get
        {
            if (!IsDrain) return "không soát dốc";
            if (PlanLengthMm <= 1e-9) return "chưa có chiều dài";
            double measured = Slope;
            // Reverse slope is tested before 1/n, so 1/measured is only taken on a positive,
            // non-zero slope.
            if (Math.Abs(measured) < 1e-9) return "NẰM NGANG (i=0)";
            if (measured < 0) return "DỐC NGƯỢC " + Math.Abs(SlopePercent).ToString("0.00") + "%";
            // Example: slope 0.02 gives "i=1/50 (2.00%)".
            return "i=1/" + (1 / measured).ToString("0") + " (" + SlopePercent.ToString("0.00") + "%)";
        }
    }
    [JsonIgnore] public string PlanLabel => $"{(string.IsNullOrWhiteSpace(Name) ? "" : Name + " ")}{MaterialLabel} D{DiameterMm:0}{(LaHeThoatTach ? " " + SystemLabel : "")}{(IsDrain ? " " + SlopeLabel : "")}";

    /// <summary>
    /// Đoạn dài nhất của polyline (điểm đầu, điểm cuối, chiều dài);
    /// toàn số 0 khi tuyến chưa có đoạn nào.
    /// </summary>
    private (Vec2 p, Vec2 q, double length) DoanDaiNhat()
    {
        // Only a strictly longer segment replaces the best one, so ties keep the first;
        // zero-length segments are never chosen.
        int best = -1; double bestLen = 0;
        for (int i = 1; i < Path.Count; i++)
        {
            double length = Vec2.Distance(Path[i - 1], Path[i]);
            if (length > bestLen)
            {
                bestLen = length;
                best = i;
            }
        }
        return best < 0 ? (new Vec2(), new Vec2(), 0) : (Path[best - 1], Path[best], bestLen);
    }
    /// <summary>
    /// Neo nhãn: lệch vuông góc khỏi trung điểm đoạn dài nhất.
    /// </summary>
    [JsonIgnore] public Vec2 LabelAnchor
    {
        get
        {
            var (p, q, length) = DoanDaiNhat();
            if (length <= 1e-9) return Path.Count > 0 ? Path[0] : new Vec2();
            Vec2 center = (p + q) * 0.5;
            Vec2 dir = (q - p).Normalized();
            // The label sits left of the segment direction, offset by the riser symbol radius or
            // the diameter, whichever is larger.
            return center + dir.Rotate(Math.PI / 2) * Math.Max(BanKinhKyHieuOngDungMm, DiameterMm);
        }
    }

    /// <summary>
    /// Thiết bị tham chiếu tuyến này qua <c>SupplyPipeId</c> (tuyến cấp)
    /// hoặc <c>DrainPipeId</c> (tuyến còn lại).
    /// </summary>
    public IEnumerable<AecPlumbingFixture> ServedFixtures(IEnumerable<Entity>? scene)
    {
        var fixtures = scene?.OfType<AecPlumbingFixture>();
        // A null scene gives an empty sequence rather than null.
        if (fixtures is null) return Array.Empty<AecPlumbingFixture>();
        // Vent runs are not supply, so they match fixtures by DrainPipeId.
        return IsSupply
            ? fixtures.Where(f => f.SupplyPipeId == Id)
            : fixtures.Where(f => f.DrainPipeId == Id);
    }

    /// <summary>
    /// Đường kính nhánh nối thiết bị vào tuyến này.
    /// </summary>
    public double StubDiameterOf(AecPlumbingFixture? fixtureEntity)
        => fixtureEntity is null ? 0 : (IsSupply ? fixtureEntity.SupplyDiameterMm : fixtureEntity.DrainDiameterMm);

    /// <summary>
    /// Thống kê tuyến trong một lần duyệt: số thiết bị, nhánh lớn nhất,
    /// chiều dài và kiểm tra độ dốc.
    /// </summary>
    public PipeRunTally Tally(IEnumerable<Entity>? scene)
    {
        // The scene is materialised once so a lazy sequence is not enumerated more than once.
        IReadOnlyCollection<Entity> s = scene as IReadOnlyCollection<Entity> ?? (scene?.ToList() ?? new List<Entity>());
        int served = 0;
        double branch = 0;
        foreach (var f in ServedFixtures(s))
        {
            served++;
            branch = Math.Max(branch, StubDiameterOf(f));
        }
        double plan = PlanLengthMm;
        double slope = Slope;
        double minimum = MinimumSlope;
        // Exactly one declared invert makes slope unmeasurable; with both missing, FallMm is 0 and
        // the slope counts as flat.
        bool midpointUnknown = DeclaredStartInvertMm.HasValue != DeclaredEndInvertMm.HasValue;
        bool slopeMeasurable = IsDrain && plan > 1e-9 && !midpointUnknown;
        // A reverse slope is reported on its own and is not also counted as below the minimum.
        bool illegalSlope = slopeMeasurable && slope < -1e-9;
        // Branch-oversize flag: the widest fixture stub exceeds the run diameter.
        return new PipeRunTally(served, branch, branch > DiameterMm + 1e-9,
            plan, FallMm, slope, minimum, slopeMeasurable, illegalSlope,
            slopeMeasurable && !illegalSlope && slope + 1e-9 < minimum);
    }

    public IEnumerable<(Vec2 p, Vec2 q)> GetPlanSegments()
    {
        for (int i = 1; i < Path.Count; i++)
            yield return (Path[i - 1], Path[i]);
    }
    /// <summary>
    /// Hai nét mũi tên chỉ chiều chảy giữa đoạn dài nhất của tuyến thoát.
    /// </summary>
    public IEnumerable<(Vec2 p, Vec2 q)> GetFlowArrows(double coMm = 300d)
    {
        if (!IsDrain) yield break;
        var (p, q, len) = DoanDaiNhat();
        if (len <= 1e-9) yield break;
        // Arrows point downhill, so the segment is flipped when the run rises from start to end.
        if (FallMm < 0) (p, q) = (q, p);
        Vec2 u = (q - p).Normalized();
        // Arrow size is clamped to at least 1 mm and at most 40% of the longest segment so it fits
        // on it.
        double co = Math.Min(Math.Max(1d, coMm), len * 0.4d);
        // The tip sits half an arrow length past the midpoint, centring the arrowhead on the
        // segment.
        Vec2 chop = (p + q) * 0.5 + u * (co * 0.5);
        yield return (chop - u.Rotate(Math.PI / 4) * co, chop);
        yield return (chop - u.Rotate(-Math.PI / 4) * co, chop);
    }

    /// <summary>
    /// Điểm bắt là mọi đỉnh của polyline.
    /// </summary>
    public override IEnumerable<Vec2> GetSnapPoints() => Path;

    public override bool HitTest(Vec2 world, double tol)
    {
        // A riser is hit only through its symbol circle; its path segments are not tested.
        if (GetRiserCircle() is var riser && riser.HasValue)
            return Vec2.Distance(world, riser.Value.Center) <= riser.Value.Radius + tol;
        for (int i = 1; i < Path.Count; i++)
            if (CadLine.PointToSegmentDistance(world, Path[i - 1], Path[i]) <= tol)
                return true;
        return false;
    }

    public override void Transform(Func<Vec2, Vec2> map)
    {
        for (int i = 0; i < Path.Count; i++) Path[i] = map(Path[i]);
    }

    /// <summary>
    /// Ống đứng: vẽ thành vòng tròn ký hiệu tại <c>Path[0]</c>.
    /// </summary>
    public bool IsRiser { get; set; }

    /// <summary>Vòng tròn ký hiệu ống đứng: (tâm = Path[0], bán kính). Null với tuyến thường.</summary>
    public (Vec2 Center, double Radius)? GetRiserCircle()
        => IsRiser && Path.Count > 0
            ? (Path[0], Math.Max(BanKinhKyHieuOngDungMm, (double.IsFinite(DiameterMm) ? Math.Abs(DiameterMm) : 0) / 2 + 50))
            : null;

    /// <summary>Nhãn ống đứng: tên + "D{đường kính}".</summary>
    [JsonIgnore] public string RiserLabelText
    {
        get
        {
            var parts = new List<string>(2);
            string number = Name?.Trim() ?? "";
            if (number.Length > 0) parts.Add(number);
            if (double.IsFinite(DiameterMm) && DiameterMm > 0) parts.Add("D" + NhanDocTuyen.So(DiameterMm));
            return string.Join(" ", parts);
        }
    }

    /// <summary>Neo nhãn ống đứng: phía trên vòng tròn ký hiệu.</summary>
    [JsonIgnore] public Vec2 RiserLabelAnchor
        => GetRiserCircle() is var c && c.HasValue
            ? c.Value.Center + new Vec2(0, c.Value.Radius + 100)
            : (Path.Count > 0 ? Path[0] : new Vec2());

    private bool _laBongTangKhac;
    private Guid _nguonBongId;

    /// <summary>Cờ đánh dấu bản bóng được dựng bởi <see cref="TaoBong"/>.</summary>
    [JsonIgnore] public bool LaBongTangKhac => _laBongTangKhac;
    /// <summary>Id của tuyến gốc, hoặc <see cref="Guid.Empty"/> với tuyến thường.</summary>
    [JsonIgnore] public Guid NguonBongId => _nguonBongId;

    /// <summary>
    /// The clone gets a new Id and copies the shadow flag and source Id at their defaults, so only
    /// TaoBong marks a copy as a shadow.
    /// </summary>
    protected override Entity CloneCore() => new AecPipeRun
    {
        Id = Guid.NewGuid(),
        LayerId = LayerId,
        LevelId = LevelId,
        Path = new List<Vec2>(Path),
        Name = Name,
        SystemKind = SystemKind,
        DiameterMm = DiameterMm,
        Material = Material,
        DeclaredStartInvertMm = DeclaredStartInvertMm,
        DeclaredEndInvertMm = DeclaredEndInvertMm,
        StyleName = StyleName,
        LabelSpacingMm = LabelSpacingMm,
        IsRiser = IsRiser
    };

    /// <summary>
    /// Tạo bản bóng của tuyến này, đánh dấu cờ bóng và ghi Id tuyến gốc.
    /// </summary>
    internal AecPipeRun TaoBong()
    {
        // Shadow state is set after cloning because CloneCore always leaves it cleared.
        var b = (AecPipeRun)CloneEntity();
        b._laBongTangKhac = true;
        b._nguonBongId = Id;
        return b;
    }

    /// <inheritdoc/>
    public override void ApplyGeometryFrom(Entity source)
    {
        // Geometry from another entity type is ignored without error.
        if (source is not AecPipeRun p) return;
        base.ApplyGeometryFrom(source);
        // The path list is copied so the two runs do not share the list.
        Path = new List<Vec2>(p.Path);
        Name = p.Name;
        SystemKind = p.SystemKind;
        DiameterMm = p.DiameterMm;
        Material = p.Material;
        DeclaredStartInvertMm = p.DeclaredStartInvertMm;
        DeclaredEndInvertMm = p.DeclaredEndInvertMm;
        StyleName = p.StyleName;
        LabelSpacingMm = p.LabelSpacingMm;
        IsRiser = p.IsRiser;
    }

    public override IReadOnlyList<Grip> GetGrips()
    {
        // A riser exposes one centre grip at Path[0].
        if (IsRiser && Path.Count > 0)
            return new[] { new Grip(Id, 0, Path[0], GripKind.Center) };
        var grips = new List<Grip>(Path.Count);
        for (int i = 0; i < Path.Count; i++)
            grips.Add(new Grip(Id, i, Path[i]));
        return grips;
    }

    public override void MoveGrip(int index, Vec2 newWorld)
    {
        if (IsRiser)
        {
            // Moving a riser collapses every vertex onto the new point; other grip indices are
            // ignored.
            if (index == 0) for (int i = 0; i < Path.Count; i++) Path[i] = newWorld;
            return;
        }
        // Out-of-range grip indices are ignored.
        if (index >= 0 && index < Path.Count) Path[index] = newWorld;
    }
}
