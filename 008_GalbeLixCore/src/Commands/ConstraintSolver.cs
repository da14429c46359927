using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// SA-152 — bộ tái-giải các ràng buộc hình học. Lặp có giới hạn: cứ vá từng
/// ràng buộc (<see cref="GeometricConstraintCommand.TryApplyGeometry"/>, cùng
/// hàm mà lệnh nắn dùng khi lưu),
/// rồi neo lại mốc cố định (<see cref="GeometricConstraintKind.Fix"/>
/// không có điểm cố định: đối tượng được chụp lại trước khi giải để
/// "FIX không nhúc nhích"; có điểm cố định: điểm khóa gần điểm ấy nhất được
/// dời về chỗ của nó lúc bắt đầu giải); dừng khi mọi điểm khóa đã yên (ngưỡng
/// <see cref="ToleranceMm"/>) hoặc hết số vòng
/// (<see cref="MaxIterations"/>) — không vòng lặp vô hạn, kể cả khi ràng buộc
/// mâu thuẫn nhau.
/// <para>
/// Vì sao không gọi một lượt: vá một ràng buộc sau có thể kéo lệch cái
/// vừa vá trước — khi các ràng buộc nhất quán thì lặp vài vòng là hội tụ.
/// Vòng lặp dừng ngay khi điểm khóa hết nhích; <see cref="MaxIterations"/>
/// là giới hạn phòng mâu thuẫn.
/// </para>
/// </summary>
public static class ConstraintSolver
{
    /// <summary>
    /// Hard cap on solver passes, so conflicting constraints still end after 24 passes instead of
    /// looping forever.
    /// </summary>
    public const int MaxIterations = 24;
    /// <summary>
    /// A pass counts as settled when no snap point moved more than this distance (0.0001 mm);
    /// DaXeDich uses the same threshold to decide what goes into the undo step.
    /// </summary>
    public const double ToleranceMm = 1e-4;

    /// <param name="Converged">false = chạy đủ <see cref="MaxIterations"/>
    /// vòng mà điểm khóa vẫn nhích — các ràng buộc nhiều khả năng mâu thuẫn
    /// nhau.</param>
    /// <param name="Applied">Tổng số lượt vá ràng buộc; 0 nghĩa là bộ giải
    /// không làm gì.</param>
    public readonly record struct Result(int Iterations, bool Converged, int Applied)
    {
        public bool DidWork => Applied > 0;
    }

    /// <summary>
    /// Changes the document in place. An entity missing from ActiveEntities makes its constraint
    /// count as orphaned, and that constraint is skipped rather than throwing.
    /// </summary>
    public static Result Solve(ProjectDocument doc)
    {
        ConstraintLibrary constraints = doc.Constraints;
        if (constraints.Geometric.Count == 0)
        {
            // With no constraints, report convergence with zero passes and zero applied, so
            // callers neither warn nor record.
            return new Result(0, true, 0);
        }

        // Tra vật theo Id — vật có thể đã bị xóa trong khi ràng buộc vẫn còn
        // trong thư viện: bỏ qua ràng buộc mồ côi thay vì sập.
        var entities = doc.ActiveEntities.ToDictionary(e => e.Id);

        // Mốc cố định (GeometricConstraintKind.Fix, không có điểm cố định):
        // chụp lại đối tượng trước khi giải; mỗi vòng khôi phục đối tượng
        // ấy về bản chụp sau khi vá các ràng buộc khác, để nó không nhúc nhích.
        var pinned = new Dictionary<Guid, Entity>();
        // Fix có điểm cố định: ghim điểm khóa gần điểm ấy nhất, tại chỗ của nó lúc bắt đầu giải.
        var pinnedPoints = new List<(Guid Id, int Index, Vec2 At)>();
        foreach (GeometricConstraint c in constraints.Geometric)
        {
            // Only a Fix without a fixed point pins the whole entity. A second Fix on the same
            // entity keeps the first snapshot.
            if (c.Kind == GeometricConstraintKind.Fix && !c.FixedPoint.HasValue
                && entities.TryGetValue(c.FirstId, out Entity? fixedEnt)
                && !pinned.ContainsKey(fixedEnt.Id))
            {
                // Clone before any pass runs, so every pass restores the pinned entity to its
                // state from before solving, not from the previous pass.
                pinned[fixedEnt.Id] = fixedEnt.CloneEntity();
            }
            else if (c.Kind == GeometricConstraintKind.Fix && c.FixedPoint is Vec2 fp
                && entities.TryGetValue(c.FirstId, out Entity? pointEnt)
                && GeometricConstraintCommand.NearestSnapPoint(pointEnt, fp) is Vec2 near)
            {
                pinnedPoints.Add((pointEnt.Id, pointEnt.GetSnapPoints().ToList().IndexOf(near), near));
            }
        }

        int applied = 0, iterations = 0;
        for (; iterations < MaxIterations; iterations++)
        {
            // Snap points of every active entity before this pass. It is compared with the state
            // after the pass to detect settling.
            List<Vec2> before = Snapshot(doc);
            foreach (GeometricConstraint constraint in constraints.Geometric)
            {
                if (constraint.Kind == GeometricConstraintKind.Fix)
                {
                    continue; // mốc, không phải quan hệ giữa hai đối tượng để vá (ghim ở trên và cuối vòng)
                }
                if (!entities.TryGetValue(constraint.FirstId, out Entity? first))
                {
                    continue;
                }
                // The second entity may be absent, for example with single-entity kinds or an
                // empty SecondId; it is then passed as null with a zero anchor.
                entities.TryGetValue(constraint.SecondId, out Entity? second);
                Vec2 anchorFirst = AnchorOf(first);
                Vec2 anchorSecond = second is not null ? AnchorOf(second) : Vec2.Zero;
                if (GeometricConstraintCommand.TryApplyGeometry(
                    constraint.Kind, first, anchorFirst, second, anchorSecond, out _))
                {
                    // Counts successful patches over all passes, so with three constraints
                    // settling in two passes this can reach 6.
                    applied++;
                }
            }
            // Khôi phục mốc cố định về bản chụp lúc bắt đầu giải.
            foreach ((Guid pinnedId, Entity saved) in pinned)
            {
                if (entities.TryGetValue(pinnedId, out Entity? live))
                {
                    // Restoring after the other constraints are patched undoes any pull they put
                    // on the pinned entity during this pass.
                    live.ApplyGeometryFrom(saved);
                }
            }
            // Dời cả đối tượng để điểm bị ghim về lại chỗ cũ; hướng và hình của nó giữ nguyên.
            foreach ((Guid pointId, int index, Vec2 at) in pinnedPoints)
            {
                if (entities.TryGetValue(pointId, out Entity? live))
                {
                    Vec2 shift = at - live.GetSnapPoints().ElementAt(index);
                    live.Transform(p => p + shift);
                }
            }
            // A change in point count makes MaxShift return double.MaxValue, so that pass never
            // counts as settled.
            if (MaxShift(before, Snapshot(doc)) <= ToleranceMm)
            {
                // Iterations counts the pass that just settled, so a document already satisfied
                // reports 1, not 0.
                return new Result(iterations + 1, true, applied);
            }
        }
        // Here iterations equals MaxIterations and the last pass still moved.
        return new Result(iterations, false, applied);
    }

    /// <summary>Giải rồi báo ngắn gọn: chỉ nhắc khi có việc đã làm mà
    /// KHÔNG hội tụ — tức mâu thuẫn; không báo gì khi không có ràng buộc
    /// nào hoặc đã yên.</summary>
    public static Result SolveAndReport(CommandContext ctx)
    {
        var result = Solve(ctx.Document);
        // A run with no applied patches gives no warning even when it did not converge.
        if (result.DidWork && !result.Converged)
        {
            ctx.Msg($"Ràng buộc: chạy {result.Iterations} vòng vẫn chưa yên — nhiều khả năng "
                + "các ràng buộc đang mâu thuẫn nhau. Hình đã nắn tới mức gần nhất có thể.");
        }
        return result;
    }

    /// <summary>Giải rồi GHI là một bước hoàn tác: đối tượng nào
    /// đổi hình khi giải thì ghi trạng thái trước/sau
    /// (<see cref="EntityGeometry"/>).
    /// <paramref name="daCoBanGhi"/> = đối tượng đã thuộc một bước ghi của
    /// lệnh đang chạy (SA-154), không ghi lần nữa. Không đối tượng nào đổi
    /// hình → không tạo bước.</summary>
    public static Result SolveAndRecord(
        CommandContext ctx, string tenBanGhi, IReadOnlyCollection<Guid>? daCoBanGhi = null)
    {
        ProjectDocument doc = ctx.Document;
        if (doc.Constraints.Geometric.Count == 0)
        {
            return new Result(0, true, 0);
        }
        // Only entities named by some constraint are cloned and compared; Guid.Empty is left out
        // because it marks a missing second entity.
        var lienQuan = new HashSet<Guid>();
        foreach (GeometricConstraint constraint in doc.Constraints.Geometric)
        {
            lienQuan.Add(constraint.FirstId);
            if (constraint.SecondId != Guid.Empty)
            {
                lienQuan.Add(constraint.SecondId);
            }
        }
        if (daCoBanGhi is not null)
        {
            // Entities already recorded by the running command are left out, so the same entity is
            // not recorded twice in the undo history.
            lienQuan.ExceptWith(daCoBanGhi);
        }
        var entitiesCuoi = doc.ActiveEntities.Where(e => lienQuan.Contains(e.Id)).ToList();
        // Before-state clones line up by index with entitiesCuoi, and the comparison loop below
        // relies on that.
        var entitiesDau = entitiesCuoi.Select(e => e.CloneEntity()).ToList();
        Result result = SolveAndReport(ctx);

        var doiVat = new List<Entity>();
        var doiTruoc = new List<Entity>();
        var doiSau = new List<Entity>();
        for (int i = 0; i < entitiesCuoi.Count; i++)
        {
            if (DaXeDich(entitiesDau[i], entitiesCuoi[i]))
            {
                doiVat.Add(entitiesCuoi[i]);
                doiTruoc.Add(entitiesDau[i]);
                // Clone the after-state now. The live entity keeps changing, and redo must restore
                // this exact shape.
                doiSau.Add(entitiesCuoi[i].CloneEntity());
            }
        }
        // When nothing moved, no undo step is pushed, though the result is still returned.
        if (doiVat.Count == 0)
        {
            return result;
        }

        // Geometry changed outside the normal edit path, so the spatial index is refreshed before
        // the undo step is pushed.
        doc.InvalidateSpatialIndex();
        ctx.Undo.Push(new LambdaUndo(tenBanGhi,
            () =>
            {
                EntityGeometry.CopyAll(doiTruoc, doiVat);
                doc.InvalidateSpatialIndex();
                ctx.Redraw();
            },
            () =>
            {
                EntityGeometry.CopyAll(doiSau, doiVat);
                doc.InvalidateSpatialIndex();
                ctx.Redraw();
            }));
        return result;
    }

    /// <summary>So sánh TRƯỚC và SAU bằng <b>điểm khóa</b>
    /// (<see cref="Entity.GetSnapPoints"/>): khác số điểm hoặc có điểm
    /// lệch quá <see cref="ToleranceMm"/> là đã xê dịch.</summary>
    private static bool DaXeDich(Entity a, Entity b)
    {
        var pa = a.GetSnapPoints().ToList();
        var pb = b.GetSnapPoints().ToList();
        // A different number of snap points counts as a move, even if the remaining points line
        // up.
        if (pa.Count != pb.Count)
        {
            return true;
        }
        for (int i = 0; i < pa.Count; i++)
        {
            if (Vec2.Distance(pa[i], pb[i]) > ToleranceMm)
            {
                return true;
            }
        }
        return false;
    }

    // Điểm neo để vá ràng buộc: điểm khóa đầu tiên của đối tượng
    // (<see cref="Entity.GetSnapPoints"/>).
    private static Vec2 AnchorOf(Entity ent)
        => ent.GetSnapPoints().FirstOrDefault();

    // Chụp điểm khóa của mọi đối tượng đang hoạt động trong bản vẽ.
    private static List<Vec2> Snapshot(ProjectDocument doc)
    {
        var points = new List<Vec2>();
        foreach (Entity ent in doc.ActiveEntities)
        {
            points.AddRange(ent.GetSnapPoints());
        }
        return points;
    }

    private static double MaxShift(List<Vec2> a, List<Vec2> b)
    {
        if (a.Count != b.Count)
        {
            return double.MaxValue; // số điểm khóa đã đổi
        }
        double max = 0;
        for (int i = 0; i < a.Count; i++)
        {
            max = Math.Max(max, Vec2.Distance(a[i], b[i]));
        }
        return max;
    }
}
