using System.Text.Json.Serialization;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

/// <summary>
/// Cốt thép — entity dựa trên <see cref="Entity"/> thuần. Không vẽ 3D; hiển thị bằng nhãn đặt tại
/// <see cref="Marker"/> trên mặt bằng. <see cref="HostMemberId"/> trỏ cột/dầm chủ.
/// Nhãn dạng số lượng + ký hiệu Ø (vd "4Ø16").
/// </summary>
public abstract class AecReinforcement : Entity
{
    public const double DefaultCoverMm = 25.0;
    public const double MinCoverMm = 15.0;

    /// <summary>Id cột hay dầm chủ. <see cref="Guid.Empty"/> nếu cốt thép không gắn với cấu kiện nào.</summary>
    public Guid HostMemberId { get; set; }

    public double DiameterMm { get; set; } = 16;

    /// <summary>Lớp bê tông bảo vệ [mm]. Mặc định 25 mm.</summary>
    public double CoverMm { get; set; } = DefaultCoverMm;

    /// <summary>Điểm đặt nhãn trên bản vẽ (cùng hệ tọa độ <see cref="Vec2"/> với entity khác). Người dùng có thể kéo bằng grip.</summary>
    public Vec2 Marker { get; set; }
    public string StyleName { get; set; } = "Cốt thép";

    // ------- Dẫn xuất -------

    [JsonIgnore] public double BarAreaMm2 => RebarSteel.AreaMm2(DiameterMm);
    [JsonIgnore] public double MassKgPerM => RebarSteel.MassKgPerM(DiameterMm);

    // ------- Entity contract -------

    public override IEnumerable<Vec2> GetSnapPoints()
    {
        yield return Marker;
    }

    public override bool HitTest(Vec2 world, double tol)
    {
        // Cốt thép chỉ biểu thị bằng nhãn trên mặt bằng — mở rộng tol tối thiểu 50 mm quanh điểm nhãn
        // để click bằng tay vẫn chọn được.
        return Vec2.Distance(world, Marker) <= Math.Max(tol, 50);
    }

    public override void Transform(Func<Vec2, Vec2> map)
    {
        Marker = map(Marker);
    }

    public override IReadOnlyList<Grip> GetGrips() => new[]
    {
        new Grip(Id, 0, Marker, GripKind.Center),
    };

    public override void MoveGrip(int index, Vec2 newWorld)
    {
        if (index == 0) Marker = newWorld;
    }
}

/// <summary>Thép chịu lực dọc của cột/dầm: <see cref="Count"/> thanh đường kính <see cref="AecReinforcement.DiameterMm"/>.</summary>
public sealed class AecRebar : AecReinforcement
{
    public int Count { get; set; } = 4;

    /// <summary>Chiều dài mỗi thanh (không kể đoạn neo). Dùng cho dự toán khối lượng.</summary>
    public double LengthMm { get; set; }

    /// <summary>Số đầu thanh được neo thêm. 2 = neo cả hai đầu, 1 = chỉ một đầu, 0 = không neo.</summary>
    public int AnchoredEnds { get; set; } = 2;

    /// <summary>Vị trí của thanh thép trên mặt cắt ngang.</summary>
    public RebarPlacement Placement { get; set; }

    /// <summary>Độ dài neo một đầu thanh theo <see cref="ConcreteGrade"/> (xem <see cref="RebarAnchorage.AnchorageMm"/>).</summary>
    [JsonIgnore] public double AnchorageLengthMm => RebarAnchorage.AnchorageMm(DiameterMm, ConcreteGrade);

    /// <summary>Đoạn nối chồng = 1,3 × độ dài neo, làm tròn lên bội số 10 mm.</summary>
    [JsonIgnore] public double LapLengthMm => RebarAnchorage.LapMm(DiameterMm, ConcreteGrade);

    /// <summary>Chiều dài một thanh cắt = L + neo tại từng đầu.</summary>
    [JsonIgnore] public double CutLengthMm => Math.Max(0, LengthMm) + Math.Clamp(AnchoredEnds, 0, 2) * AnchorageLengthMm;

    [JsonIgnore] public double TotalLengthMm => Math.Max(0, Count) * CutLengthMm;

    /// <summary>Mác bê tông (vd "B25", "M250"); quyết định bội số neo. Để trống sẽ dùng 40Ø.</summary>
    public string? ConcreteGrade { get; set; } = "";

    [JsonIgnore] public double MassKg => (TotalLengthMm / 1000.0) * MassKgPerM;

    /// <summary>Nhãn để vẽ và bóc dự toán — "4Ø16" (số lượng + ký hiệu Ø).</summary>
    public string Label => $"{Math.Max(0, Count)}Ø{DiameterMm:0.#}";

    protected override Entity CloneCore() => new AecRebar
    {
        Id = Guid.NewGuid(),
        LayerId = LayerId,
        LevelId = LevelId,
        HostMemberId = HostMemberId,
        DiameterMm = DiameterMm,
        CoverMm = CoverMm,
        Marker = Marker,
        StyleName = StyleName,
        Count = Count,
        LengthMm = LengthMm,
        AnchoredEnds = AnchoredEnds,
        Placement = Placement,
        ConcreteGrade = ConcreteGrade,
    };

    public override void ApplyGeometryFrom(Entity source)
    {
        if (source is not AecRebar o) return;
        base.ApplyGeometryFrom(source);
        HostMemberId = o.HostMemberId;
        DiameterMm = o.DiameterMm;
        CoverMm = o.CoverMm;
        Marker = o.Marker;
        StyleName = o.StyleName;
        Count = o.Count;
        LengthMm = o.LengthMm;
        AnchoredEnds = o.AnchoredEnds;
        Placement = o.Placement;
        ConcreteGrade = o.ConcreteGrade;
    }
}

/// <summary>Cốt thép đai của cột/dầm. <see cref="SpacingMm"/> là bước thường ở giữa. <see cref="DenseSpacingMm"/>/<see cref="DenseZoneMm"/> là bước dày và chiều dài vùng dày ở mỗi đầu cấu kiện (vùng dày 0 = đồng bước).</summary>
public sealed class AecStirrup : AecReinforcement
{
    public const double DefaultSpacingMm = 200;
    public const double DefaultDenseSpacingMm = 100;
    public const double BoiSoMocNeo = 10;

    public double SpacingMm { get; set; } = 200;

    /// <summary>Bước dày ở hai đầu (&lt;= 0 = dùng bước thường).</summary>
    public double DenseSpacingMm { get; set; } = 100;

    /// <summary>Vùng dày, đo từ từng đầu cấu kiện (0 = đồng bước, không có vùng dày).</summary>
    public double DenseZoneMm { get; set; }

    /// <summary>Mác bê tông (vd "B25") — xem <see cref="AecRebar.ConcreteGrade"/>.</summary>
    public string? ConcreteGrade { get; set; } = "";

    /// <summary>Phần móc hai đầu đai cộng thêm vào chu vi đường bao trong: 2 × 10Ø.</summary>
    [JsonIgnore] public double HookAllowanceMm => 20.0 * Math.Max(0, DiameterMm); // hai móc, mỗi móc 10d

    private double BuocGiua => SpacingMm > 0 ? SpacingMm : DefaultSpacingMm;
    private double BuocDay => DenseSpacingMm > 0 ? DenseSpacingMm : BuocGiua;

    /// <summary>Số đai trên một cấu kiện có chiều dài <c>shape.LengthMm</c>: tính riêng vùng dày ở mỗi đầu (bước dày) và vùng giữa (bước thường) rồi cộng lại — <c>2·floor(V_dày/s_dày) + floor(L_giữa/s_giữa) + 1</c>.
    /// </summary>
    public int StirrupCount(RebarHost.MemberShape shape)
    {
        double la = Math.Max(0, shape.LengthMm);
        if (la <= 0) return 0;
        // The dense zone is capped at half the length, so the two end zones never overlap.
        double zd = Math.Clamp(DenseZoneMm, 0, la / 2);   // vùng dày đo từ mỗi đầu
        double zm = Math.Max(0, la - 2 * zd);             // vùng giữa
        // Each zone contributes only whole spacings and one stirrup closes the member. Example:
        // 3000 mm length, 500 mm zones, 100/200 spacing gives 2 × 5 + 10 + 1 = 21.
        return (int)(2 * Math.Floor(zd / BuocDay) + Math.Floor(zm / BuocGiua)) + 1;
    }

    /// <summary>Chiều dài một đai = chu vi đường bao trong (trừ lớp bảo vệ và đường kính đai) + phần móc hai đầu. 0 nếu tiết diện quá nhỏ.
    /// </summary>
    public double OneLoopLengthMm(RebarHost.MemberShape shape)
    {
        // Cover is taken from both faces, and the bar diameter is subtracted once, so the loop
        // follows the bar's centre line.
        double subWidth = shape.WidthMm - 2 * CoverMm - DiameterMm;
        double subDepth = shape.DepthMm - 2 * CoverMm - DiameterMm;
        if (subWidth <= 0 || subDepth <= 0) return 0;
        // Despite its name, half holds the full loop: the inner perimeter plus both hooks.
        // Example: 300 × 500 section, cover 25, 8 mm bar gives 2 × (242 + 442) + 160 = 1528 mm.
        double half = 2.0 * (subWidth + subDepth) + HookAllowanceMm;
        return half;
    }

    /// <summary>Tổng chiều dài của mọi đai trên một member = số đai × chiều dài một đai.</summary>
    public double TotalLengthMm(RebarHost.MemberShape shape) => StirrupCount(shape) * OneLoopLengthMm(shape);

    /// <summary>Khối lượng thép đai = tổng chiều dài × khối lượng một mét.</summary>
    public double MassKg(RebarHost.MemberShape shape) => (TotalLengthMm(shape) / 1000.0) * MassKgPerM;

    /// <summary>Nhãn để vẽ và bóc dự toán: "Ø8a150" (đồng bước); "Ø8a100/150" (dày/thường) khi có vùng dày với bước khác bước thường.
    /// </summary>
    public string Label
        => DenseZoneMm > 0 && Math.Abs(BuocDay - BuocGiua) > 1e-9
            ? $"Ø{DiameterMm:0.#}a{BuocDay:0}/{BuocGiua:0}"
            : $"Ø{DiameterMm:0.#}a{BuocGiua:0}";

    protected override Entity CloneCore() => new AecStirrup
    {
        Id = Guid.NewGuid(),
        LayerId = LayerId,
        LevelId = LevelId,
        HostMemberId = HostMemberId,
        DiameterMm = DiameterMm,
        CoverMm = CoverMm,
        Marker = Marker,
        StyleName = StyleName,
        SpacingMm = SpacingMm,
        DenseSpacingMm = DenseSpacingMm,
        DenseZoneMm = DenseZoneMm,
        ConcreteGrade = ConcreteGrade,
    };

    public override void ApplyGeometryFrom(Entity source)
    {
        if (source is not AecStirrup o) return;
        base.ApplyGeometryFrom(source);
        HostMemberId = o.HostMemberId;
        DiameterMm = o.DiameterMm;
        CoverMm = o.CoverMm;
        Marker = o.Marker;
        StyleName = o.StyleName;
        SpacingMm = o.SpacingMm;
        DenseSpacingMm = o.DenseSpacingMm;
        DenseZoneMm = o.DenseZoneMm;
        ConcreteGrade = o.ConcreteGrade;
    }
}
