using System.Text.Json.Serialization;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

/// <summary>
/// Dầm AEC — cấu kiện lăng trụ: đường tâm <c>Start</c>→<c>End</c> trên mặt bằng 2D, tiết diện
/// (<see cref="SectionShape"/> + <see cref="Width"/>/<see cref="HeightMm"/> +
/// <see cref="FlangeThicknessMm"/>/<see cref="WebThicknessMm"/>) quét dọc theo chiều dài.
/// SectionAreaMm2/VolumeM3 là chỉ số đo từ mô hình (mm²/m³).
/// </summary>
public sealed class AecBeam : Entity
{
    /// <summary>Đầu 1 (world, mm).</summary>
    public Vec2 Start { get; set; }

    /// <summary>Đầu 2 (world, mm).</summary>
    public Vec2 End { get; set; }

    /// <summary>Chiều rộng tiết diện (mm; mặc định 200).</summary>
    public double Width { get; set; } = 200.0;

    /// <summary>
    /// Chiều cao tiết diện (mm; mặc định 400).
    /// </summary>
    public double HeightMm { get; set; } = 400.0;

    /// <summary>
    /// Cao độ mặt trên dầm tính từ cao độ tầng (mm). <c>null</c> = mặt trên dầm ở chiều cao tầng.
    /// </summary>
    public double? TopOffsetMm { get; set; }

    /// <summary>
    /// Dạng hình tiết diện của dầm — mặc định <see cref="MemberSectionShape.Rectangular"/>.
    /// </summary>
    public MemberSectionShape SectionShape { get; set; } = MemberSectionShape.Rectangular;

    /// <summary>Bề dày bản cánh thép, mm — chỉ dùng khi là thép hình; 0 = bỏ qua.</summary>
    public double FlangeThicknessMm { get; set; }

    /// <summary>Bề dày bản bụng thép, mm — chỉ dùng khi là thép hình; 0 = bỏ qua.</summary>
    public double WebThicknessMm { get; set; }

    /// <summary>
    /// Cường độ bê tông của cấu kiện. Chuỗi rỗng = chưa chọn (xem <see cref="EffectiveConcreteGrade"/>).
    /// </summary>
    public string ConcreteGrade { get; set; } = "";

    /// <summary>
    /// Tiết diện hiện hành dựng từ <c>SectionShape</c>/<c>Width</c>/<c>HeightMm</c> và hai bề dày
    /// <see cref="FlangeThicknessMm"/>/<see cref="WebThicknessMm"/>.
    /// </summary>
    [JsonIgnore]
    public MemberSection Section
        => MemberSection.Create(SectionShape, Width, HeightMm, FlangeThicknessMm, WebThicknessMm);

    /// <summary>Nhãn của tiết diện hiện hành.</summary>
    [JsonIgnore]
    public string SectionLabel => Section.Label;

    /// <summary>Diện tích tiết diện cắt ngang (mm²) — đo từ mô hình.</summary>
    [JsonIgnore]
    public double SectionAreaMm2 => Section.AreaMm2;

    /// <summary>Chiều cao tiết diện dùng để tính mặt dưới dầm (mm) — bằng <see cref="HeightMm"/>.</summary>
    [JsonIgnore]
    public double SectionDepthMm => HeightMm;

    /// <summary>
    /// Chiều dài đường tâm (mm).
    /// </summary>
    [JsonIgnore]
    public double SpanMm => Vec2.Distance(Start, End);

    /// <summary>
    /// Offset mặt trên dầm tính từ cao độ tầng (mm) — <see cref="TopOffsetMm"/> nếu có, không thì
    /// bằng chiều cao tầng.
    /// </summary>
    public double EffectiveTopOffsetMm(double storeyHeightMm) =>
        TopOffsetMm ?? storeyHeightMm;

    /// <summary>
    /// Offset mặt dưới dầm (mm) = <see cref="EffectiveTopOffsetMm(double)"/> − chiều cao tiết diện
    /// <see cref="SectionDepthMm"/> (giá trị âm tính là 0).
    /// </summary>
    public double SoffitOffsetMm(double storeyHeightMm) =>
        EffectiveTopOffsetMm(storeyHeightMm) - Math.Max(0.0, SectionDepthMm);

    /// <summary>Cao độ mặt trên dầm tuyệt đối (mm) = cao độ tầng + offset mặt trên.</summary>
    public double TopElevationMm(double levelElevationMm, double storeyHeightMm) =>
        levelElevationMm + EffectiveTopOffsetMm(storeyHeightMm);

    /// <summary>Cao độ mặt dưới dầm tuyệt đối (mm) = cao độ tầng + <see cref="SoffitOffsetMm"/>.</summary>
    public double SoffitElevationMm(double levelElevationMm, double storeyHeightMm) =>
        levelElevationMm + SoffitOffsetMm(storeyHeightMm);

    /// <summary>
    /// Thể tích (m³) = diện tích tiết diện × chiều dài đường tâm — quy về mét khối.
    /// </summary>
    [JsonIgnore]
    public double VolumeM3 => SectionAreaMm2 * SpanMm / 1e9;

    /// <summary>
    /// Cường độ bê tông hiệu lực — <see cref="ConcreteGrade"/> trước, rỗng mới fallback sang
    /// <c>Properties["MacBeTong"]</c> (dữ liệu cũ). Chuỗi rỗng = cả hai đều chưa chọn.
    /// </summary>
    [JsonIgnore]
    public string EffectiveConcreteGrade =>
        !string.IsNullOrWhiteSpace(ConcreteGrade)
            ? ConcreteGrade
            : Properties.TryGetValue("MacBeTong", out var cu) && !string.IsNullOrWhiteSpace(cu)
                ? cu
                : "";

    /// <summary>
    /// Đổi dầm sang tiết diện chữ nhật (kích thước tối thiểu 1 mm), đặt lại
    /// <see cref="SectionShape"/> và xoá bề dày cánh/bụng.
    /// </summary>
    public void DatTietDienChuNhat(double rongMm, double caoMm)
    {
        SectionShape = MemberSectionShape.Rectangular;
        Width = Math.Max(1.0, rongMm);
        // Height is clamped like width, so SoffitOffsetMm always subtracts at least 1 mm after
        // this call.
        HeightMm = Math.Max(1.0, caoMm);
        FlangeThicknessMm = 0;
        WebThicknessMm = 0;
    }

    /// <summary>
    /// Thép hình — <c>Width</c>/<c>HeightMm</c>/bề dày dựng theo
    /// <see cref="MemberSectionCatalog.DanhNghia"/>; dạng không phải thép hình thì chuyển sang
    /// chữ nhật.
    /// </summary>
    public void DatTietDienThep(MemberSectionShape dang, double caoMm, double? rongMm = null)
    {
        // Shapes that are not steel become a rectangle whose width defaults to the height.
        if (!dang.LaThepHinh())
        {
            DatTietDienChuNhat(rongMm ?? caoMm, caoMm);
            return;
        }

        var thep = MemberSectionCatalog.DanhNghia(dang, caoMm, rongMm);

        SectionShape = thep.Shape;
        Width = thep.WidthMm;
        // Catalog depth maps to HeightMm, the vertical extent for a beam, unlike the column, where
        // it is plan Depth.
        HeightMm = thep.DepthMm;
        FlangeThicknessMm = thep.FlangeThicknessMm;
        WebThicknessMm = thep.WebThicknessMm;
    }

    /// <summary>
    /// Neo lưới trục của đầu <see cref="Start"/>.
    /// </summary>
    public AxisGridAnchor StartAnchor { get; set; }

    /// <summary>
    /// Neo lưới trục của đầu <see cref="End"/>.
    /// </summary>
    public AxisGridAnchor EndAnchor { get; set; }

    public void AnchorTo(
        AecAxisGrid grid,
        int ixDau,
        int iyDau,
        int ixCuoi,
        int iyCuoi,
        double dx = 0,
        double dy = 0)
    {
        // Both ends share the same dx and dy offset, so the beam keeps the anchored axis-to-axis
        // direction.
        StartAnchor = AxisGridAnchor.At(grid, ixDau, iyDau, dx, dy);
        EndAnchor = AxisGridAnchor.At(grid, ixCuoi, iyCuoi, dx, dy);
        ResolveFromGrid(grid);
    }

    public bool ResolveFromGrid(AecAxisGrid grid)
    {
        var changed = false;

        // Each end resolves on its own; an unresolvable anchor leaves that end where it is while
        // the other may still move.
        if (StartAnchor.TryResolve(grid, out var ngoaiDau) &&
            Vec2.Distance(ngoaiDau, Start) >= 1e-9)
        {
            Start = ngoaiDau;
            changed = true;
        }

        if (EndAnchor.TryResolve(grid, out var ngoaiCuoi) &&
            Vec2.Distance(ngoaiCuoi, End) >= 1e-9)
        {
            End = ngoaiCuoi;
            changed = true;
        }

        return changed;
    }

    public bool AbsorbDriftFrom(AecAxisGrid grid)
    {
        var changed = false;

        // Both ends are always tried, with no short-circuit, so the other anchor updates even if
        // one fails.
        if (StartAnchor.TryAbsorb(grid, Start, out var cai))
        {
            StartAnchor = cai;
            changed = true;
        }

        if (EndAnchor.TryAbsorb(grid, End, out var cuoi))
        {
            EndAnchor = cuoi;
            changed = true;
        }

        return changed;
    }

    public override IEnumerable<Vec2> GetSnapPoints()
    {
        yield return Start;
        yield return End;
        yield return new Vec2((Start.X + End.X) / 2.0, (Start.Y + End.Y) / 2.0);
    }

    /// <summary>
    /// Hit-testing uses only the centreline widened by half the width. The section shape and the
    /// beam ends are treated like rounded caps.
    /// </summary>
    public override bool HitTest(Vec2 world, double tol)
        => CadLine.PointToSegmentDistance(world, Start, End) <= Width / 2.0 + tol;

    /// <summary>
    /// Width and height are kept; only the endpoints are mapped, so scaling changes span but not
    /// section size.
    /// </summary>
    public override void Transform(Func<Vec2, Vec2> map)
    {
        Start = map(Start);
        End = map(End);
    }

    /// <summary>
    /// The copy gets a new Id. The end anchors are copied as values, and Properties are not carried
    /// over.
    /// </summary>
    protected override Entity CloneCore() => new AecBeam
    {
        Id = System.Guid.NewGuid(),
        LayerId = LayerId,
        LevelId = LevelId,
        Start = Start,
        End = End,
        Width = Width,
        HeightMm = HeightMm,
        TopOffsetMm = TopOffsetMm,
        StartAnchor = StartAnchor,
        EndAnchor = EndAnchor,
        SectionShape = SectionShape,
        FlangeThicknessMm = FlangeThicknessMm,
        WebThicknessMm = WebThicknessMm,
        ConcreteGrade = ConcreteGrade,
    };

    public override void ApplyGeometryFrom(Entity source)
    {
        if (source is not AecBeam beam)
        {
            return;
        }

        base.ApplyGeometryFrom(source);
        Start = beam.Start;
        End = beam.End;
        Width = beam.Width;
        HeightMm = beam.HeightMm;
        TopOffsetMm = beam.TopOffsetMm;
        StartAnchor = beam.StartAnchor;
        EndAnchor = beam.EndAnchor;
        SectionShape = beam.SectionShape;
        FlangeThicknessMm = beam.FlangeThicknessMm;
        WebThicknessMm = beam.WebThicknessMm;
        ConcreteGrade = beam.ConcreteGrade;
    }

    /// <summary>Start/End là 2 đầu mút; grip giữa (index 2) kéo = di chuyển cả dầm.</summary>
    public override IReadOnlyList<Grip> GetGrips() => new[]
    {
        new Grip(Id, 0, Start, GripKind.Normal),
        new Grip(Id, 1, End, GripKind.Normal),
        new Grip(
            Id,
            2,
            new Vec2((Start.X + End.X) / 2.0, (Start.Y + End.Y) / 2.0),
            GripKind.Midpoint),
    };

    public override void MoveGrip(int index, Vec2 newWorld)
    {
        switch (index)
        {
            case 0:
                Start = newWorld;
                break;
            case 1:
                End = newWorld;
                break;
            case 2:
                // The midpoint is computed from the current ends before either moves, so both
                // shift by the same delta and length is kept.
                var mid = new Vec2((Start.X + End.X) / 2.0, (Start.Y + End.Y) / 2.0);
                var delta = newWorld - mid;

                Start += delta;
                End += delta;
                break;
        }
    }

    /// <summary>
    /// Đường bao chữ nhật của dầm trên mặt bằng (bề rộng <see cref="Width"/> quanh đường tâm):
    /// 4 cạnh, tính từ hình học hiện hành (không lưu trên entity). Dầm dài 0 thì không có cạnh nào.
    /// </summary>
    public System.Collections.Generic.IEnumerable<(Vec2 Start, Vec2 End)> GetPlanOutline()
    {
        var direction = End - Start;

        // A zero-length beam has no direction for the normal, so there is no outline rather than a
        // division by zero.
        if (direction.Length < 1e-9)
        {
            yield break;
        }

        var unit = direction * (1.0 / direction.Length);
        // The left-hand normal is the unit direction rotated 90 degrees counter-clockwise. For
        // Start (0,0), End (1000,0) and Width 200, the corners are (0,100), (1000,100),
        // (1000,-100) and (0,-100).
        var normal = new Vec2(-unit.Y, unit.X);
        var halfWidth = Width / 2.0;

        var c1 = Start + normal * halfWidth;
        var c2 = End + normal * halfWidth;
        var c3 = End - normal * halfWidth;
        var c4 = Start - normal * halfWidth;

        yield return (c1, c2);
        yield return (c2, c3);
        yield return (c3, c4);
        yield return (c4, c1);
    }
}
