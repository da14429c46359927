using System;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Áp một ràng buộc hình học: nắn hình/vị trí đối tượng, ghi một lần vào
/// nhật ký ràng buộc để liệt kê (<c>CONSTRAINTSLIST</c>) và Hoàn tác được.
///
/// Các trường hợp:
/// - Ràng buộc một đối tượng (Fix, Horizontal, Vertical): chọn một đối tượng
///   rồi áp ngay.
/// - Ràng buộc hai đối tượng (Parallel, Perpendicular, Collinear, Concentric,
///   Coincident, Equal, Tangent, Smooth): đối tượng thứ nhất giữ nguyên, đối
///   tượng chọn sau được nắn cho khớp đối tượng thứ nhất.
/// - Đối xứng (Symmetric): chọn hai đối tượng rồi chọn thêm một đoạn thẳng
///   làm trục.
/// </summary>
public sealed class GeometricConstraintCommand : CadCommandBase
{
    private readonly GeometricConstraintKind _kind;
    private Entity? _first;
    private Vec2 _firstPick;
    private Entity? _second;
    private Vec2 _secondPick;

    public GeometricConstraintCommand(GeometricConstraintKind kind)
    {
        _kind = kind;
    }

    /// <summary>
    /// For example, kind Parallel gives the name "GCPARALLEL"; ToUpperInvariant keeps this the same
    /// under every culture.
    /// </summary>
    public override string Name => "GC" + _kind.ToString().ToUpperInvariant();

    /// <summary>Ràng buộc một đối tượng — chọn xong là áp ngay.</summary>
    private bool IsSingle => _kind is GeometricConstraintKind.Fix
        or GeometricConstraintKind.Horizontal or GeometricConstraintKind.Vertical;

    /// <summary>Đối xứng cần thêm bước cuối chọn đường làm trục.</summary>
    private bool NeedsAxis => _kind == GeometricConstraintKind.Symmetric;

    public override void Start(CommandContext ctx)
    {
        _first = null;
        _second = null;
        // Start clears earlier picks, so restarting the command never reuses shapes from an
        // unfinished run.
        Prompt = IsSingle ? "Chọn đối tượng:" : "Chọn đối tượng thứ nhất (giữ nguyên):";
        ctx.Msg(Name + " — " + VietnameseLabel(_kind));
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // The pick tolerance is 8 units scaled by the camera, so it stays about the same size on
        // screen at any zoom.
        double tol = ctx.Camera.Scale * 8.0;
        Entity? hit = SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings, false);
        if (hit is null)
        {
            ctx.Msg(Name + ": không trúng đối tượng nào.");
            return CommandResult.Continue;
        }

        if (_first is null)
        {
            _first = hit;
            _firstPick = point;
            if (IsSingle)
            {
                return Apply(ctx);
            }
            Prompt = "Chọn đối tượng thứ hai (sẽ được nắn):";
            return CommandResult.Continue;
        }
        // This check also runs on the axis pick for Symmetric, so the axis cannot be the first
        // shape. It can be the second shape, because only the first Id is compared here.
        if (hit.Id == _first.Id)
        {
            ctx.Msg(Name + ": chọn đối tượng khác với đối tượng thứ nhất.");
            return CommandResult.Continue;
        }
        if (_second is null)
        {
            _second = hit;
            _secondPick = point;
            if (NeedsAxis)
            {
                Prompt = "Chọn đường làm trục đối xứng:";
                return CommandResult.Continue;
            }
            return Apply(ctx);
        }

        // Bước cuối của Đối xứng — chọn trục.
        if (hit is not CadLine axis)
        {
            ctx.Msg(Name + ": trục đối xứng phải là một đoạn thẳng.");
            return CommandResult.Continue;
        }
        // This point is reached only when first and second are both set and NeedsAxis is true;
        // every other kind has already returned from Apply.
        return ApplySymmetric(ctx, axis);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        ctx.Msg(Name + ": huỷ.");
        return CommandResult.Cancelled;
    }

    private CommandResult Apply(CommandContext ctx)
    {
        // Single-object kinds have no second pick, so the shape that gets reshaped is the first
        // one; for every other kind it is the second.
        Entity target = _second ?? _first!;
        // Khoanh vùng CHÍNH XÁC đối tượng sẽ bị nắn — sao lưu cả bản cũ lẫn
        // bản mới (đã nắn thật): Hoàn tác quay lại, Làm lại nắn lại.
        // Khoanh bản cũ trước khi nắn.
        Entity oldCopy = target.CloneEntity();

        if (!TryApplyGeometry(_kind, _first!, _firstPick, _second, _secondPick, out string error))
        {
            ctx.Msg(Name + ": " + error);
            // On failure nothing is pushed to undo and nothing is recorded, so the command ends
            // with no constraint entry.
            return CommandResult.Cancelled;
        }
        // This second snapshot holds the reshaped state, so redo can put it back without running
        // the constraint again.
        Entity newCopy = target.CloneEntity();
        ctx.PushGeometryUndo(target, oldCopy, newCopy, Name);

        // The constraint entry goes on the undo stack as its own step, after the geometry step.
        // Undo therefore removes the list entry first and restores the shape second.
        Record(ctx);
        ctx.Msg(Name + ": đã áp " + VietnameseLabel(_kind) + ".");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private CommandResult ApplySymmetric(CommandContext ctx, CadLine axis)
    {
        Entity target = _second!;
        Entity oldCopy = target.CloneEntity();
        if (!TrySymmetric(_first!, target, axis, out string error))
        {
            ctx.Msg(Name + ": " + error);
            return CommandResult.Cancelled;
        }
        Entity newCopy = target.CloneEntity();
        ctx.PushGeometryUndo(target, oldCopy, newCopy, Name);
        Record(ctx);
        ctx.Msg(Name + ": đã lấy đối xứng qua đường đã chọn.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private void Record(CommandContext ctx)
    {
        var entry = new GeometricConstraint
        {
            Kind = _kind,
            FirstId = _first!.Id,
            SecondId = _second?.Id ?? System.Guid.Empty,
        };
        ConstraintLibrary store = ctx.Document.Constraints;
        store.Add(entry);
        // Undo removes the entry by its Id, not by position, so entries added or removed in
        // between do not stop it finding the right one. Redo adds the same entry object back.
        ctx.Undo.Push(new LambdaUndo(
            Name + " (ràng buộc)",
            () => store.Geometric.RemoveAll(c => c.Id == entry.Id),
            () => store.Add(entry)));
    }

    // ------------------------------------------------------------------
    // Thi hành ràng buộc. Hai phần tách bạch — phần lõi thuần (nhận đối
    // tượng, đổi hình học) kiểm thử được trực tiếp; phần UI (chọn đối tượng
    // rồi ghi nhật ký) bọc quanh.
    // ------------------------------------------------------------------

    /// <summary>
    /// Nắn đối tượng cho đạt ràng buộc <paramref name="kind"/>: Nằm ngang/
    /// Thẳng đứng nắn <paramref name="first"/>, các loại hai đối tượng nắn
    /// <paramref name="second"/>. Thất bại thì trả lý do.
    /// </summary>
    public static bool TryApplyGeometry(GeometricConstraintKind kind,
        Entity first, Vec2 firstPick, Entity? second, Vec2 secondPick, out string error)
    {
        error = "";
        switch (kind)
        {
            case GeometricConstraintKind.Fix:
                // Fix does not change the shape; its only effect is the constraint entry and its
                // undo step.
                return true; // cố định — chỉ ghi nhật ký
            case GeometricConstraintKind.Horizontal:
                return TryAlignAxis(first, horizontal: true, out error);
            case GeometricConstraintKind.Vertical:
                return TryAlignAxis(first, horizontal: false, out error);
            case GeometricConstraintKind.Parallel:
                return TryParallel(first, second, out error);
            case GeometricConstraintKind.Perpendicular:
                return TryPerpendicular(first, second, out error);
            case GeometricConstraintKind.Collinear:
                return TryCollinear(first, second, out error);
            case GeometricConstraintKind.Concentric:
                return TryConcentric(first, second, out error);
            case GeometricConstraintKind.Coincident:
                return TryCoincident(first, firstPick, second, secondPick, out error);
            case GeometricConstraintKind.Equal:
                return TryEqual(first, second, out error);
            case GeometricConstraintKind.Tangent:
                return TryTangent(first, second, out error);
            case GeometricConstraintKind.Smooth:
                // Smooth only aligns the two directions, with no angle offset, rotating the second
                // line about its midpoint.
                return TryRotateAboutMidpoint(first, second, offsetDeg: 0.0, out error);
        }
        error = "loại ràng buộc chưa hỗ trợ.";
        return false;
    }

    /// <summary>
    /// Nắn một đoạn thẳng nằm ngang/thẳng đứng: giữ điểm đầu, đặt điểm cuối
    /// theo trục với cùng độ dài, giữ chiều.
    /// </summary>
    private static bool TryAlignAxis(Entity entity, bool horizontal, out string error)
    {
        error = "";
        if (entity is not CadLine line)
        {
            error = "ràng buộc này chỉ áp cho đoạn thẳng.";
            return false;
        }
        double len = Vec2.Distance(line.Start, line.End);
        Vec2 d = line.End - line.Start;
        // The sign of the old offset keeps the line pointing the same way, and a zero offset
        // counts as positive. For example, Start (0,0) and End (−3,4) give len 5, so horizontal
        // gives End (−5,0) and vertical gives End (0,4).
        line.End = horizontal
            ? new Vec2(line.Start.X + (d.X >= 0 ? len : -len), line.Start.Y)
            : new Vec2(line.Start.X, line.Start.Y + (d.Y >= 0 ? len : -len));
        return true;
    }

    private static bool HaiNet(Entity first, Entity? second, out CadLine a, out CadLine b, out string error)
    {
        error = "";
        // The out values are placeholders and are valid only when the method returns true.
        a = b = null!;
        if (first is not CadLine la || second is not CadLine lb)
        {
            error = "cần chọn hai đoạn thẳng.";
            return false;
        }
        if (Vec2.Distance(la.Start, la.End) < 1e-9 || Vec2.Distance(lb.Start, lb.End) < 1e-9)
        {
            error = "đoạn thẳng dài bằng 0, không rõ hướng.";
            return false;
        }
        a = la;
        b = lb;
        return true;
    }

    /// <summary>
    /// Xoay đoạn <paramref name="b"/> quanh <paramref name="pivot"/> đến cùng hướng
    /// với <paramref name="huong"/>, lấy cách gần nhất (không xoay quá một nửa vòng).
    /// </summary>
    internal static void XoayVeHuong(CadLine b, Vec2 pivot, Vec2 huong)
    {
        double goc1 = Math.Atan2(b.End.Y - b.Start.Y, b.End.X - b.Start.X);
        double goc2 = Math.Atan2(huong.Y, huong.X);
        // Both candidates are normalized into (−π, π] so that their absolute values compare true
        // turning amounts.
        double quay = NormalizeAngle(goc2 - goc1);
        double quayNguoc = NormalizeAngle(goc2 + Math.PI - goc1);
        // The reversed direction is used only when it is shorter by more than 1e-9, so a tie keeps
        // the forward turn. The line may end up pointing the opposite way to the reference. For
        // example, if b points at 0° and the reference at 170°, the forward turn is 170° and the
        // reversed one is −10°, so b turns −10° and ends antiparallel.
        double buoc = Math.Abs(quayNguoc) < Math.Abs(quay) - 1e-9 ? quayNguoc : quay;
        // Turns below 1e-12 rad are skipped, so a line that is already aligned keeps its exact
        // coordinates and picks up no rounding drift.
        if (Math.Abs(buoc) < 1e-12)
        {
            return;
        }
        RotateAbout(b, pivot, buoc);
    }

    /// <summary>Song song — xoay đoạn thứ hai quanh điểm đầu của nó cho hướng
    /// khớp đoạn thứ nhất (lấy cách gần nhất).</summary>
    private static bool TryParallel(Entity first, Entity second, out string error)
    {
        if (!HaiNet(first, second, out CadLine a, out CadLine b, out error))
        {
            return false;
        }
        XoayVeHuong(b, b.Start, a.End - a.Start);
        return true;
    }

    /// <summary>Vuông góc — xoay đoạn thứ hai quanh giao điểm (hoặc điểm đầu
    /// đoạn thứ hai nếu hai đoạn song song) cho hướng lệch 90° so với đoạn
    /// thứ nhất; chiều dài đoạn thứ hai giữ nguyên.</summary>
    private static bool TryPerpendicular(Entity first, Entity second, out string error)
    {
        if (!HaiNet(first, second, out CadLine a, out CadLine b, out error))
        {
            return false;
        }
        Vec2 d1 = a.End - a.Start;
        // The first direction is turned +90°. Because XoayVeHuong may choose the opposite
        // direction, either perpendicular orientation can result.
        Vec2 vuong = new Vec2(-d1.Y, d1.X);
        // Rotating about the crossing point keeps b passing through the point where it meets a.
        // Parallel lines have no crossing, so b turns about its own start instead.
        Vec2 pivot = TryGiaoDuong(a, b, out Vec2 giao) ? giao : b.Start;
        XoayVeHuong(b, pivot, vuong);
        return true;
    }

    /// <summary>Giao điểm hai đường thẳng chứa hai đoạn. Song song — false.</summary>
    public static bool TryGiaoDuong(CadLine a, CadLine b, out Vec2 giao)
    {
        giao = default;
        Vec2 da = a.End - a.Start, db = b.End - b.Start;
        // det is the 2D cross product of the two directions, and it is zero when they are
        // parallel.
        double det = da.X * db.Y - da.Y * db.X;
        // The tolerance is scaled by both lengths, so the parallel test depends on the angle
        // between the lines and not on drawing units. The cutoff is roughly a 1e-9 rad difference.
        if (Math.Abs(det) < 1e-9 * da.Length * db.Length)
        {
            return false;
        }
        Vec2 ab = b.Start - a.Start;
        // t is the parameter along a, so 0 gives a.Start and 1 gives a.End. Values outside that
        // range are allowed, because the lines are treated as infinite.
        double t = (ab.X * db.Y - ab.Y * db.X) / det;
        giao = a.Start + da * t;
        return true;
    }

    /// <summary>
    /// Xoay đoạn thứ hai quanh trung điểm cho cùng phương với đoạn thứ nhất
    /// (cộng thêm góc lệch <paramref name="offsetDeg"/>), lấy cách xoay ít nhất.
    /// </summary>
    private static bool TryRotateAboutMidpoint(Entity first, Entity second,
        double offsetDeg, out string error)
    {
        error = "";
        if (first is not CadLine a || second is not CadLine b)
        {
            error = "cần chọn hai đoạn thẳng.";
            return false;
        }
        double goc1 = Math.Atan2(a.End.Y - a.Start.Y, a.End.X - a.Start.X) + offsetDeg * Math.PI / 180.0;
        double goc2 = Math.Atan2(b.End.Y - b.Start.Y, b.End.X - b.Start.X);
        double quay = NormalizeAngle(goc1 - goc2);
        double quayNguoc = NormalizeAngle(goc1 + Math.PI - goc2);
        if (Math.Abs(quayNguoc) < Math.Abs(quay))
        {
            quay = quayNguoc;
        }
        RotateAbout(b, (b.Start + b.End) * 0.5, quay);
        return true;
    }

    /// <summary>
    /// Thẳng hàng — tịnh tiến đoạn thứ hai cho điểm đầu của nó nằm trên đường
    /// thẳng chứa đoạn thứ nhất, rồi xoay cho cùng hướng (cách gần nhất).
    /// </summary>
    private static bool TryCollinear(Entity first, Entity second, out string error)
    {
        if (!HaiNet(first, second, out CadLine a, out CadLine b, out error))
        {
            return false;
        }
        Vec2 batDau1 = a.Start;
        Vec2 huong1 = a.End - a.Start;
        // Only a translation happens here, one that brings b.Start onto a's infinite line. The
        // rotation that follows pivots on that moved start, so the start stays on the line.
        Vec2 chieu = ProjectOntoLine(b.Start, batDau1, a.End) - b.Start;
        b.Start += chieu;
        b.End += chieu;
        XoayVeHuong(b, b.Start, huong1);
        return true;
    }

    /// <summary>Đồng tâm — dời đường tròn/cung thứ hai để tâm trùng tâm đường
    /// thứ nhất; giữ nguyên bán kính của đường thứ hai.</summary>
    private static bool TryConcentric(Entity first, Entity second, out string error)
    {
        error = "";
        if (!TryGetCenter(first, out Vec2 fc))
        {
            error = "đối tượng thứ nhất phải là đường tròn hoặc cung.";
            return false;
        }
        if (second is CadCircle circle)
        {
            circle.Center = fc;
            return true;
        }
        if (second is CadArc arc)
        {
            if (!DimRadiusCommand.TryArcCircumcircle(arc, out Vec2 oldCenter, out _))
            {
                error = "không xác định được tâm cung thứ hai.";
                return false;
            }
            // All three defining points of the arc move by the same vector, so its radius and
            // sweep stay the same.
            Vec2 shift = fc - oldCenter;
            arc.Start += shift;
            arc.Mid += shift;
            arc.End += shift;
            return true;
        }
        error = "đối tượng thứ hai phải là đường tròn hoặc cung.";
        return false;
    }

    /// <summary>
    /// Trùng điểm — dời đối tượng thứ hai cho điểm nắn gần nhất chỗ trúng
    /// trên nó trùng với điểm nắn gần nhất chỗ trúng trên đối tượng đứng
    /// trước; đối tượng đứng trước giữ nguyên.
    /// </summary>
    private static bool TryCoincident(Entity first, Vec2 firstPick, Entity? second,
        Vec2 secondPick, out string error)
    {
        error = "";
        if (second is null)
        {
            error = "cần chọn hai đối tượng.";
            return false;
        }
        Vec2? target = NearestSnapPoint(first, firstPick);
        Vec2? mover = NearestSnapPoint(second, secondPick);
        if (target is null || mover is null)
        {
            error = "không tìm được điểm đặc trưng để trùng.";
            return false;
        }
        Vec2 shift = target.Value - mover.Value;
        second.Transform(p => p + shift);
        return true;
    }

    /// <summary>
    /// Bằng nhau — đoạn thẳng: kéo đoạn thứ hai dài bằng đoạn thứ nhất (giữ
    /// đầu mút nhỏ hơn theo X rồi Y, dời đầu mút còn lại theo hướng cũ);
    /// đường tròn/cung: gán bán kính đường thứ nhất cho đường thứ hai.
    /// </summary>
    private static bool TryEqual(Entity first, Entity? second, out string error)
    {
        error = "";
        if (first is CadLine l1 && second is CadLine l2)
        {
            double d = Vec2.Distance(l1.Start, l1.End);
            if (Vec2.Distance(l2.Start, l2.End) < 1e-9)
            {
                error = "đoạn thứ hai dài bằng 0.";
                return false;
            }
            // The endpoint that is greater by X, then by Y, is the one that moves, and the smaller
            // one stays put. For example, l2 from (4,0) to (1,0) with d = 6 keeps (1,0) and moves
            // Start to (1,0) + (1,0)·6 = (7,0).
            bool dauHon = Lon(l2.Start, l2.End);
            Vec2 diemKeo = dauHon ? l2.Start : l2.End;
            Vec2 xuat = dauHon ? l2.End : l2.Start;
            Vec2 huong = diemKeo - xuat;
            Vec2 ketQua = xuat + huong.Normalized() * d;
            if (dauHon)
            {
                l2.Start = ketQua;
            }
            else
            {
                l2.End = ketQua;
            }
            return true;
        }
        // The radius of the second shape is read only to confirm that it has one; SetRadius then
        // replaces it.
        if (TryRadiusOf(first, out double r1) && second is not null && TryRadiusOf(second, out _))
        {
            SetRadius(second, r1);
            return true;
        }
        error = "ràng buộc bằng nhau cần hai đoạn thẳng hoặc hai đường tròn.";
        return false;
    }

    private static bool Lon(Vec2 p, Vec2 q)
        => p.X > q.X + 1e-9 || (Math.Abs(p.X - q.X) <= 1e-9 && p.Y > q.Y + 1e-9);

    private static bool TryRadiusOf(Entity e, out double r)
    {
        r = 0.0;
        switch (e)
        {
            case CadCircle c:
                r = c.Radius;
                return true;
            case CadArc a:
                if (a.TryGetCircle(out _, out double ar))
                {
                    r = ar;
                    return true;
                }
                return false;
            default:
                return false;
        }
    }

    private static void SetRadius(Entity e, double r)
    {
        switch (e)
        {
            case CadCircle c:
                c.Radius = r;
                break;
            case CadArc a:
                // If the arc's circle cannot be found, or its radius is effectively 0, the arc is
                // left unchanged, because a ratio cannot be formed.
                if (!a.TryGetCircle(out Vec2 tam, out double bk) || bk <= 1e-9)
                {
                    return;
                }
                // Each point is scaled away from the centre, so the arc keeps its centre and
                // angles. For example, going from radius 5 to radius 10 gives tyLe 2, and every
                // point moves twice as far from the centre.
                double tyLe = r / bk;
                a.Start = tam + (a.Start - tam) * tyLe;
                a.Mid = tam + (a.Mid - tam) * tyLe;
                a.End = tam + (a.End - tam) * tyLe;
                break;
        }
    }

    /// <summary>
    /// Tiếp tuyến — một đường tròn/cung và một đoạn thẳng (thứ tự nào cũng
    /// được): đối tượng đứng sau được dời vuông góc với đoạn thẳng, giữ hướng
    /// và kích thước, cho khoảng cách từ tâm đến đường thẳng bằng bán kính
    /// (về bên mà tâm đang nằm). Hai đường tròn/cung: dời tâm đối tượng sau
    /// dọc theo đường nối hai tâm sao cho khoảng cách giữa hai tâm bằng tổng
    /// (tiếp xúc ngoài) hoặc hiệu (tiếp xúc trong) hai bán kính — lấy
    /// phương án gần khoảng cách hiện tại hơn.
    /// </summary>
    private static bool TryTangent(Entity first, Entity? second, out string error)
    {
        error = "";
        if (second is null)
        {
            error = "cần chọn hai đối tượng.";
            return false;
        }
        // The checks are ordered: circle then line, line then circle, then two circles. A
        // circle/arc paired with a non-line falls through to the next test.
        if (TryTamBanKinh(first, out Vec2 p, out double r))
        {
            if (second is CadLine line)
            {
                return DoiTiepTuyenDoan(line, p, r, out error);
            }
        }
        if (first is CadLine line2 && TryTamBanKinh(second, out Vec2 q, out double rq))
        {
            return DoiTiepTuyenTron(second, line2, q, rq, out error);
        }
        if (TryTamBanKinh(first, out Vec2 p2, out double r2) &&
            TryTamBanKinh(second, out Vec2 q2, out double r2q))
        {
            Vec2 tamKhac = q2 - p2;
            double khoangCach = tamKhac.Length;
            // If the two centres coincide there is no direction between them, so +X is used.
            Vec2 huongTam = khoangCach < 1e-9 ? new Vec2(1, 0) : tamKhac * (1.0 / khoangCach);
            double tiepXucNgoai = r2 + r2q;
            double tiepXucTrong = Math.Abs(r2 - r2q);
            // On a tie, external contact wins. For example, radii 2 and 3 at distance 4 give
            // external 5 (off by 1) and internal 1 (off by 3), so the second centre moves to
            // distance 5 along the line joining the centres.
            double dich = Math.Abs(khoangCach - tiepXucNgoai) <= Math.Abs(khoangCach - tiepXucTrong)
                ? tiepXucNgoai : tiepXucTrong;
            Vec2 tamDich = p2 + huongTam * dich;
            Vec2 doChenh = tamDich - q2;
            second.Transform(p => p + doChenh);
            return true;
        }
        error = "ràng buộc tiếp tuyến cần một đường tròn và một đoạn thẳng, hoặc hai đường tròn.";
        return false;
    }

    private static bool TryTamBanKinh(Entity e, out Vec2 tam, out double r)
    {
        tam = default;
        r = 0.0;
        switch (e)
        {
            case CadCircle c:
                tam = c.Center;
                r = c.Radius;
                return true;
            case CadArc a:
                return a.TryGetCircle(out tam, out r);
            default:
                return false;
        }
    }

    private static bool DoiTiepTuyenDoan(CadLine line, Vec2 tam, double r, out string error)
    {
        error = "";
        Vec2 huong = line.End - line.Start;
        if (huong.Length < 1e-9)
        {
            error = "đoạn thẳng dài bằng 0.";
            return false;
        }
        Vec2 phap = huong.Perp().Normalized();
        double cach = Vec2.Dot(tam - line.Start, phap);
        // The side is taken from the current signed distance, so the line stays on the side it
        // started on; a distance of exactly 0 counts as positive.
        double dauVao = cach >= 0 ? 1.0 : -1.0;
        // The line moves along its normal by (cach − sign·r). For example, a centre at signed
        // distance 7 with r = 2 moves the line 5 toward the centre, leaving a gap of 2.
        Vec2 doi = phap * (cach - dauVao * r);
        line.Start += doi;
        line.End += doi;
        return true;
    }

    /// <summary>
    /// Tiếp tuyến giữa một đường tròn/cung và một đoạn thẳng cho trước — dời
    /// đường tròn/cung (giữ nguyên bán kính) vuông góc với đoạn thẳng đến
    /// khoảng cách đúng bằng bán kính.
    /// </summary>
    private static bool DoiTiepTuyenTron(Entity tron, CadLine line, Vec2 tam, double r, out string error)
    {
        error = "";
        Vec2 huong = line.End - line.Start;
        if (huong.Length < 1e-9)
        {
            error = "đoạn thẳng dài bằng 0.";
            return false;
        }
        Vec2 phap = huong.Perp().Normalized();
        double cach = Vec2.Dot(tam - line.Start, phap);
        double dauVao = cach >= 0 ? 1.0 : -1.0;
        // Here the circle moves instead of the line, so the sign is the reverse of
        // DoiTiepTuyenDoan. With the same numbers, the centre moves −5 along the normal.
        Vec2 dich = phap * (dauVao * r - cach);
        tron.Transform(p => p + dich);
        return true;
    }

    // ------------------------------------------------------------------
    // Đối xứng và các hàm lõi dùng chung.
    // ------------------------------------------------------------------

    /// <summary>
    /// Đặt đối tượng thứ hai thành ảnh đối xứng của đối tượng thứ nhất qua
    /// trục <paramref name="axis"/>. Đường tròn/cung: dời tâm đối tượng thứ
    /// hai về ảnh tâm thứ nhất và lấy bán kính thứ nhất. Đoạn thẳng: dời đoạn
    /// thứ hai lên đường ảnh của đoạn thứ nhất rồi xoay cho cùng hướng.
    /// </summary>
    public static bool TrySymmetric(Entity first, Entity second, CadLine axis, out string error)
    {
        error = "";
        Vec2 av = axis.End - axis.Start;
        if (av.Length < 1e-9)
        {
            error = "đoạn thẳng dài bằng 0.";
            return false;
        }
        Vec2 u = av.Normalized();
        Vec2 Guong(Vec2 p)
        {
            Vec2 t = p - axis.Start;
            double x = Vec2.Dot(t, u);
            Vec2 chieu = u * x;
            // The part of t along the axis is kept and the perpendicular part is flipped: image =
            // start + along − (t − along).
            return axis.Start + chieu - (t - chieu);
        }

        if (TryTamBanKinh(first, out Vec2 c, out double r) &&
            TryTamBanKinh(second, out Vec2 cg, out _))
        {
            Vec2 dich = Guong(c) - cg;
            second.Transform(p => p + dich);
            // The position is moved first and the radius set afterwards. SetRadius scales about
            // the moved centre, so the centre stays on the mirror image.
            SetRadius(second, r);
            return true;
        }
        if (first is CadLine l1 && second is CadLine l2)
        {
            if (Vec2.Distance(l1.Start, l1.End) < 1e-9 ||
                Vec2.Distance(l2.Start, l2.End) < 1e-9)
            {
                error = "đoạn thẳng dài bằng 0, không rõ hướng.";
                return false;
            }
            Vec2 c1 = Guong(l1.Start);
            Vec2 c2 = Guong(l1.End);
            // l2 keeps its own length. It is only moved onto the mirrored line and turned to
            // match, and it does not take l1's mirrored endpoints.
            Vec2 dich = ProjectOntoLine(l2.Start, c1, c2) - l2.Start;
            l2.Start += dich;
            l2.End += dich;
            XoayVeHuong(l2, l2.Start, c2 - c1);
            return true;
        }
        error = "đối xứng cần hai đoạn thẳng hoặc hai đường tròn/cung.";
        return false;
    }

    /// <summary>
    /// Trùng điểm một điểm với một đối tượng: đoạn thẳng — tịnh tiến cho
    /// đường thẳng chứa nó đi qua điểm; đường tròn/cung — tịnh tiến cho tâm
    /// cách điểm đúng bán kính (giữ nguyên bán kính).
    /// </summary>
    public static bool TryCoincidentPointToObject(Vec2 diem, Entity doiTuong, out string error)
    {
        error = "";
        if (doiTuong is CadLine line)
        {
            if (Vec2.Distance(line.Start, line.End) < 1e-9)
            {
                error = "đoạn thẳng dài bằng 0.";
                return false;
            }
            Vec2 chan = ProjectOntoLine(diem, line.Start, line.End);
            Vec2 dich = diem - chan;
            line.Start += dich;
            line.End += dich;
            return true;
        }
        if (TryTamBanKinh(doiTuong, out Vec2 tam, out double r))
        {
            Vec2 huong = tam - diem;
            double khoangCach = huong.Length;
            // If the point is the centre, the circle is moved along +X so that it passes through
            // the point.
            Vec2 huongDon = khoangCach < 1e-9 ? new Vec2(1, 0) : huong.Normalized();
            Vec2 tamDich = diem + huongDon * r;
            Vec2 dich = tamDich - tam;
            doiTuong.Transform(p => p + dich);
            return true;
        }
        error = "điểm chỉ trùng được với đoạn thẳng, đường tròn hoặc cung.";
        return false;
    }

    /// <summary>
    /// Tâm của đường tròn; của cung thì lấy tâm đường tròn qua ba điểm đầu,
    /// giữa, cuối — không tính được thì trả false.
    /// </summary>
    public static bool TryGetCenter(Entity entity, out Vec2 center)
    {
        switch (entity)
        {
            case CadCircle c:
                center = c.Center;
                return true;
            case CadArc a:
                if (DimRadiusCommand.TryArcCircumcircle(a, out Vec2 tam, out _))
                {
                    center = tam;
                    return true;
                }
                break;
        }
        center = Vec2.Zero;
        return false;
    }

    /// <summary>
    /// Điểm bắt dính của đối tượng gần chỗ trúng nhất; đối tượng không có
    /// điểm bắt dính thì trả null.
    /// </summary>
    internal static Vec2? NearestSnapPoint(Entity entity, Vec2 near)
    {
        Vec2? best = null;
        // Ties keep the first snap point that was found. A shape with no snap points returns null.
        double bestDist = double.MaxValue;
        foreach (Vec2 sp in entity.GetSnapPoints())
        {
            double d = Vec2.Distance(sp, near);
            if (d < bestDist)
            {
                bestDist = d;
                best = sp;
            }
        }
        return best;
    }

    /// <summary>Hình chiếu vuông góc của điểm lên đường thẳng qua <paramref name="a"/>→<paramref name="b"/>.</summary>
    private static Vec2 ProjectOntoLine(Vec2 p, Vec2 a, Vec2 b)
    {
        Vec2 d = b - a;
        double len2 = Vec2.Dot(d, d);
        // A degenerate line (squared length below 1e-12) projects every point onto a.
        if (len2 < 1e-12)
        {
            return a;
        }
        double t = Vec2.Dot(p - a, d) / len2;
        return a + d * t;
    }

    private static void RotateAbout(CadLine line, Vec2 pivot, double radians)
    {
        line.Start = pivot + (line.Start - pivot).Rotate(radians);
        line.End = pivot + (line.End - pivot).Rotate(radians);
    }

    /// <summary>Chuẩn hoá góc về (−π, π].</summary>
    public static double NormalizeAngle(double radians)
    {
        // Each loop shifts by whole turns. Loops are used instead of a single remainder, so any
        // finite input ends in (−π, π] and exactly −π maps to π.
        while (radians <= -Math.PI)
        {
            radians += 2.0 * Math.PI;
        }
        while (radians > Math.PI)
        {
            radians -= 2.0 * Math.PI;
        }
        return radians;
    }

    internal static string VietnameseLabel(GeometricConstraintKind kind) => kind switch
    {
        GeometricConstraintKind.Coincident => "trùng điểm",
        GeometricConstraintKind.Collinear => "thẳng hàng",
        GeometricConstraintKind.Concentric => "đồng tâm",
        GeometricConstraintKind.Fix => "cố định",
        GeometricConstraintKind.Parallel => "song song",
        GeometricConstraintKind.Perpendicular => "vuông góc",
        GeometricConstraintKind.Horizontal => "nằm ngang",
        GeometricConstraintKind.Vertical => "thẳng đứng",
        GeometricConstraintKind.Tangent => "tiếp tuyến",
        GeometricConstraintKind.Smooth => "nối trơn",
        GeometricConstraintKind.Symmetric => "đối xứng",
        GeometricConstraintKind.Equal => "bằng nhau",
        _ => kind.ToString(),
    };
}
