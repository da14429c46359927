using System.Text.Json.Serialization;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

/// <summary>
/// Cột AEC — cấu kiện lăng trụ: tiết diện đặt trên mặt bằng 2D quanh <see cref="Center"/>, kéo
/// theo <see cref="HeightMm"/> thành khối 3D. <see cref="SectionShape"/> quyết định hình tiết diện
/// (chữ nhật/tròn/thép hình; với tròn, đường kính nằm ở <see cref="Width"/>).
/// <see cref="SectionAreaMm2"/>/<see cref="VolumeM3"/> là chỉ số đo từ mô hình (mm²/m³).
/// </summary>
public sealed class AecColumn : Entity
{
    /// <summary>
    /// Key của <see cref="Entity.Properties"/> — chỉ còn để đọc lại dữ liệu cũ lưu trước khi
    /// <see cref="ConcreteGrade"/> tách thành property riêng; <see cref="EffectiveConcreteGrade"/>
    /// ưu tiên đọc <see cref="ConcreteGrade"/>, chỉ fallback sang đây khi nó còn trống.
    /// </summary>
    public const string KhoaMacBeTongCu = "MacBeTong";

    /// <summary>Tâm cột trên mặt bằng (world, mm).</summary>
    public Vec2 Center { get; set; }

    /// <summary>Chiều rộng/đường kính theo X (mm) — mặc định 300.</summary>
    public double Width { get; set; } = 300.0;

    /// <summary>Chiều sâu theo Y (mm) — mặc định 300.</summary>
    public double Depth { get; set; } = 300.0;

    /// <summary>Chiều cao cấu kiện theo phương thẳng đứng (mm) — mặc định 3000.</summary>
    public double HeightMm { get; set; } = 3000.0;

    /// <summary>
    /// Dạng hình tiết diện — mặc định <see cref="MemberSectionShape.Rectangular"/>.
    /// </summary>
    public MemberSectionShape SectionShape { get; set; } = MemberSectionShape.Rectangular;

    /// <summary>
    /// Bề dày bản cánh thép (mm) — chỉ dùng khi <see cref="SectionShape"/> là thép hình;
    /// mặc định 0.
    /// </summary>
    public double FlangeThicknessMm { get; set; }

    /// <summary>Bề dày bản bụng thép (mm) — chỉ dùng khi là thép hình; mặc định 0.</summary>
    public double WebThicknessMm { get; set; }

    /// <summary>
    /// Cường độ bê tông của cấu kiện. Chuỗi rỗng = chưa chọn (xem <see cref="EffectiveConcreteGrade"/>).
    /// </summary>
    public string ConcreteGrade { get; set; } = "";

    /// <summary>
    /// Góc quay trên mặt bằng (độ) quanh tâm <see cref="Center"/>, dương ngược chiều kim đồng hồ.
    /// Mặc định 0.
    /// </summary>
    public double RotationDeg { get; set; }

    /// <summary>
    /// Định vị neo theo lưới trục — xem <see cref="AxisGridAnchor"/>.
    /// </summary>
    public AxisGridAnchor GridAnchor { get; set; }

    /// <summary>Tiết diện hiện hành dựng từ dạng và kích thước của cấu kiện.</summary>
    [JsonIgnore]
    public MemberSection Section => MemberSection.Create(SectionShape, Width, Depth, FlangeThicknessMm, WebThicknessMm);

    /// <summary>Nhãn của tiết diện hiện hành.</summary>
    [JsonIgnore]
    public string SectionLabel => Section.Label;

    /// <summary>Diện tích tiết diện cắt ngang (mm²) — đo từ mô hình.</summary>
    [JsonIgnore]
    public double SectionAreaMm2 => Section.AreaMm2;

    /// <summary>
    /// Thể tích (m³) = diện tích tiết diện × chiều cao (chiều cao âm tính là 0) — quy về mét khối.
    /// </summary>
    [JsonIgnore]
    public double VolumeM3 => SectionAreaMm2 * Math.Max(0.0, HeightMm) / 1e9;

    /// <summary>
    /// Cường độ bê tông hiệu lực — <see cref="ConcreteGrade"/> trước, rỗng mới fallback sang
    /// <c>Properties[KhoaMacBeTongCu]</c> (dữ liệu cũ). Chuỗi rỗng = cả hai đều chưa chọn.
    /// </summary>
    [JsonIgnore]
    public string EffectiveConcreteGrade =>
        !string.IsNullOrWhiteSpace(ConcreteGrade)
            ? ConcreteGrade
            : Properties.TryGetValue(KhoaMacBeTongCu, out var cu) && !string.IsNullOrWhiteSpace(cu)
                ? cu
                : "";

    public override IEnumerable<Vec2> GetSnapPoints()
    {
        yield return Center;

        // Round columns return the centre plus four rim points and stop before the rectangle
        // corners.
        if (SectionShape == MemberSectionShape.Tron)
        {
            // Tròn: snap ở 4 cực biên của vòng tròn, không có "góc" riêng như hình chữ nhật
            var radius = Width / 2.0;
            yield return PointInWorld(radius, 0);
            yield return PointInWorld(-radius, 0);
            yield return PointInWorld(0, radius);
            yield return PointInWorld(0, -radius);
            yield break;
        }

        yield return NeCorner;
        yield return NwCorner;
        yield return SeCorner;
        yield return SwCorner;

        // Rectangles stop after the four corners; only steel shapes add every vertex of their
        // outline loops.
        if (!SectionShape.LaThepHinh())
        {
            yield break;
        }

        // Thép hình: thêm mọi đỉnh của các vòng biên tiết diện.
        foreach (var ring in GetPlanLoops())
        {
            foreach (var point in ring)
            {
                yield return point;
            }
        }
    }

    /// <summary>
    /// Hit-test theo dạng tiết diện:
    /// <list type="bullet">
    /// <item><description><c>ChuNhat</c> không xoay: hộp bao theo trục, nới thêm
    /// <paramref name="tol"/>; chữ nhật xoay: hộp bao trong toạ độ cục bộ.</description></item>
    /// <item><description><c>Tron</c>: khoảng cách tới tâm ≤ <c>Width/2 + tol</c>.</description></item>
    /// <item><description>Thép hình: điểm nằm trong tiết diện thật, hoặc cách một cạnh biên
    /// không quá <paramref name="tol"/>.</description></item>
    /// </list>
    /// </summary>
    public override bool HitTest(Vec2 world, double tol)
    {
        // Fast path for an unrotated rectangle: an axis-aligned box widened by tol, with no
        // rotation math.
        if ((SectionShape == MemberSectionShape.Rectangular) && Math.Abs(RotationDeg) < 1e-9)
        {
            return Math.Abs(world.X - Center.X) <= Width / 2.0 + tol &&
                   Math.Abs(world.Y - Center.Y) <= Depth / 2.0 + tol;
        }

        var local = LocalPointOf(world);

        // Rejection on the local bounding box runs before the costlier shape checks; every shape
        // lies inside this box.
        if (Math.Abs(local.X) > Width / 2.0 + tol || Math.Abs(local.Y) > Depth / 2.0 + tol)
        {
            return false;
        }

        if (SectionShape == MemberSectionShape.Tron)
        {
            // For round sections the diameter is Width, and Depth is not used in the radius.
            return local.Length <= Width / 2.0 + tol;
        }

        if (SectionShape == MemberSectionShape.Rectangular)
        {
            // Chữ nhật xoay — hộp bao trong toạ độ cục bộ chính là tiết diện.
            return true;
        }

        // Thép hình: chỉ trúng điểm thuộc tiết diện thật, không phải cả hộp bao.
        if (Section.ContainsPoint(Center, RotationDeg, world))
        {
            return true;
        }

        // Hoặc đủ gần một cạnh biên của tiết diện.
        foreach (var (p1, p2) in GetPlanOutline())
        {
            if (CadLine.PointToSegmentDistance(world, p1, p2) <= tol)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Biến đổi tâm và góc quay (<see cref="Center"/>/<see cref="RotationDeg"/>), giữ nguyên
    /// <see cref="Width"/>/<see cref="Depth"/>.
    /// </summary>
    public override void Transform(Func<Vec2, Vec2> map)
    {
        var oldCenter = Center;
        // One unit along local X is mapped so the new rotation can be read from the image of that
        // direction.
        var oldDirection = PointInWorld(1, 0);

        Center = map(oldCenter);

        var newDirection = map(oldDirection) - Center;

        // If the map collapses the direction (for example a zero scale), the old rotation is kept
        // rather than reading an undefined angle.
        if (newDirection.Length < 1e-12)
        {
            return;
        }

        // The angle comes from Atan2, so it is in degrees within (-180, 180]; size is never
        // rescaled, even under scaling maps.
        var newDeg = Math.Atan2(newDirection.Y, newDirection.X) * 180.0 / Math.PI;

        if (Math.Abs(newDeg - RotationDeg) > 1e-9)
        {
            RotationDeg = newDeg;
        }
    }

    /// <summary>
    /// The copy gets a new Id. Properties, including the old concrete-grade key, are not copied
    /// here.
    /// </summary>
    protected override Entity CloneCore() => new AecColumn
    {
        Id = System.Guid.NewGuid(),
        LayerId = LayerId,
        LevelId = LevelId,
        Center = Center,
        Width = Width,
        Depth = Depth,
        HeightMm = HeightMm,
        GridAnchor = GridAnchor,
        SectionShape = SectionShape,
        FlangeThicknessMm = FlangeThicknessMm,
        WebThicknessMm = WebThicknessMm,
        RotationDeg = RotationDeg,
        ConcreteGrade = ConcreteGrade,
    };

    public override void ApplyGeometryFrom(Entity source)
    {
        if (source is not AecColumn column)
        {
            return;
        }

        // The shared base state is applied first, then each column field. Sources that are not
        // columns are ignored entirely.
        base.ApplyGeometryFrom(source);
        Center = column.Center;
        Width = column.Width;
        Depth = column.Depth;
        HeightMm = column.HeightMm;
        GridAnchor = column.GridAnchor;
        SectionShape = column.SectionShape;
        FlangeThicknessMm = column.FlangeThicknessMm;
        WebThicknessMm = column.WebThicknessMm;
        RotationDeg = column.RotationDeg;
        ConcreteGrade = column.ConcreteGrade;
    }

    /// <summary>
    /// Index 0 = tâm (kéo = di chuyển); 1..4 = 4 góc (kéo = đổi kích thước, góc đối diện giữ
    /// nguyên, các cạnh song song trục cục bộ của cột).
    /// </summary>
    public override IReadOnlyList<Grip> GetGrips() => new[]
    {
        new Grip(Id, 0, Center, GripKind.Center),
        new Grip(Id, 1, NeCorner, GripKind.Normal),
        new Grip(Id, 2, NwCorner, GripKind.Normal),
        new Grip(Id, 3, SeCorner, GripKind.Normal),
        new Grip(Id, 4, SwCorner, GripKind.Normal),
    };

    public override void MoveGrip(int index, Vec2 newWorld)
    {
        switch (index)
        {
            case 0:
                Center = newWorld;
                break;
            case 1:
                // Each corner grip resizes against the diagonally opposite corner: NE against SW,
                // NW against SE, and so on.
                ResizeFromCorner(SwCorner, newWorld);
                break;
            case 2:
                ResizeFromCorner(SeCorner, newWorld);
                break;
            case 3:
                ResizeFromCorner(NwCorner, newWorld);
                break;
            case 4:
                ResizeFromCorner(NeCorner, newWorld);
                break;
        }
    }

    private void ResizeFromCorner(Vec2 fixedCorner, Vec2 movedCorner)
    {
        // Both corners go into local coordinates, so width and depth follow the column's own axes
        // even when it is rotated.
        var fixedLocal = LocalPointOf(fixedCorner);
        var movedLocal = LocalPointOf(movedCorner);

        // The 50 mm floor stops a drag from collapsing or inverting the section. Both sizes are
        // absolute, so crossing the fixed corner just mirrors.
        var newWidth = Math.Max(50.0, Math.Abs(movedLocal.X - fixedLocal.X));
        var newDepth = Math.Max(50.0, Math.Abs(movedLocal.Y - fixedLocal.Y));

        if (SectionShape == MemberSectionShape.Tron)
        {
            // A round section stays circular: the larger of the two drag extents becomes the
            // diameter.
            newWidth = Math.Max(newWidth, newDepth);
            newDepth = newWidth;
        }

        Width = newWidth;
        Depth = newDepth;

        // The centre is computed before the new sizes change anything, because PointInWorld reads
        // only Center and rotation. It is the midpoint of the two local corners. When the 50 mm
        // floor or the round rule applies, the fixed corner shifts.
        Center = PointInWorld(
            (fixedLocal.X + movedLocal.X) / 2.0,
            (fixedLocal.Y + movedLocal.Y) / 2.0);
    }

    /// <summary>Toạ độ cục bộ (<paramref name="localX"/>, <paramref name="localY"/>) → world, có xét góc quay.</summary>
    private Vec2 PointInWorld(double localX, double localY)
        => Center + new Vec2(localX, localY).Rotate(RotationGocRad);

    /// <summary>World → toạ độ cục bộ (quay ngược về góc 0).</summary>
    private Vec2 LocalPointOf(Vec2 world) => (world - Center).Rotate(-RotationGocRad);

    private double RotationGocRad => RotationDeg * Math.PI / 180.0;

    private Vec2 SwCorner => PointInWorld(-Width / 2.0, -Depth / 2.0);
    private Vec2 SeCorner => PointInWorld(+Width / 2.0, -Depth / 2.0);
    private Vec2 NwCorner => PointInWorld(-Width / 2.0, +Depth / 2.0);
    private Vec2 NeCorner => PointInWorld(+Width / 2.0, +Depth / 2.0);

    /// <summary>
    /// Đổi sang tiết diện chữ nhật (kích thước tối thiểu 1 mm), xoá bề dày cánh/bụng.
    /// </summary>
    public void DatTietDienChuNhat(double rongMm, double sauMm)
    {
        SectionShape = MemberSectionShape.Rectangular;
        Width = Math.Max(1.0, rongMm);
        Depth = Math.Max(1.0, sauMm);
        FlangeThicknessMm = 0;
        WebThicknessMm = 0;
    }

    /// <summary>
    /// Tiết diện tròn — <paramref name="duongKinhMm"/> gán cho cả <see cref="Width"/> lẫn
    /// <see cref="Depth"/>.
    /// </summary>
    public void DatTietDienTron(double duongKinhMm)
    {
        SectionShape = MemberSectionShape.Tron;
        Width = Math.Max(1.0, duongKinhMm);
        Depth = Width;
        FlangeThicknessMm = 0;
        WebThicknessMm = 0;
    }

    /// <summary>
    /// Thép hình — bề rộng/cánh/bụng dựng theo <see cref="MemberSectionCatalog.DanhNghia"/>;
    /// <paramref name="caoMm"/> = chiều cao tiết diện (theo Y). Dạng không phải thép hình thì
    /// chuyển sang chữ nhật.
    /// </summary>
    public void DatTietDienThep(MemberSectionShape dang, double caoMm, double? rongMm = null)
    {
        if (!dang.LaThepHinh())
        {
            // Shapes that are not steel fall back to a rectangle, with the width defaulting to the
            // depth, so the result is square.
            DatTietDienChuNhat(rongMm ?? caoMm, caoMm);
            return;
        }

        // The catalog's depth becomes Depth, the plan Y extent, and the width becomes Width along
        // X.
        var thep = MemberSectionCatalog.DanhNghia(dang, caoMm, rongMm);

        SectionShape = thep.Shape;
        Width = thep.WidthMm;
        Depth = thep.DepthMm;
        FlangeThicknessMm = thep.FlangeThicknessMm;
        WebThicknessMm = thep.WebThicknessMm;
    }

    /// <summary>
    /// Các cạnh biên của tiết diện trên mặt bằng (world, đã xoay).
    /// </summary>
    public System.Collections.Generic.IEnumerable<(Vec2 Start, Vec2 End)> GetPlanOutline()
        => Section.PlanSegments(Center, RotationDeg);

    /// <summary>
    /// Các vòng đa giác kín của tiết diện trên mặt bằng (world, đã xoay).
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<System.Collections.Generic.IReadOnlyList<Vec2>> GetPlanLoops()
        => Section.PlanLoops(Center, RotationDeg);

    /// <summary>
    /// Neo vào giao điểm trục (<paramref name="ix"/>, <paramref name="iy"/>) của
    /// <paramref name="grid"/> kèm độ lệch (<paramref name="dx"/>, <paramref name="dy"/>), rồi đặt
    /// lại <see cref="Center"/> theo neo — xem <see cref="AxisGridAnchor.At"/>.
    /// </summary>
    public void AnchorTo(AecAxisGrid grid, int ix, int iy, double dx = 0, double dy = 0)
    {
        GridAnchor = AxisGridAnchor.At(grid, ix, iy, dx, dy);
        ResolveFromGrid(grid);
    }

    /// <summary>
    /// Đặt lại <see cref="Center"/> theo neo lưới; trả về <c>true</c> nếu tâm thay đổi.
    /// </summary>
    public bool ResolveFromGrid(AecAxisGrid grid)
    {
        // If the anchor cannot be resolved against this grid, the centre is left unchanged.
        if (!GridAnchor.TryResolve(grid, out var world))
        {
            return false;
        }

        // A tolerance of 1e-9 mm stops tiny floating-point moves from reporting a change.
        if (Vec2.Distance(world, Center) < 1e-9)
        {
            return false;
        }

        Center = world;
        return true;
    }

    /// <summary>
    /// Cập nhật neo lưới theo vị trí <see cref="Center"/> hiện tại; trả về <c>true</c> nếu neo
    /// thay đổi.
    /// </summary>
    public bool AbsorbDriftFrom(AecAxisGrid grid)
    {
        // The anchor is rewritten from the current centre, the reverse of ResolveFromGrid.
        if (!GridAnchor.TryAbsorb(grid, Center, out var updated))
        {
            return false;
        }

        GridAnchor = updated;
        return true;
    }
}
