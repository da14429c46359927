using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Bao một thao tác đổi hình: chụp trạng thái các entity cùng kích thước gắn với chúng, làm thao tác,
/// cập nhật kích thước gắn, giải ràng buộc, cập nhật hatch liên kết, rồi ghi một entry undo hợp nhất.
/// </summary>
public static class HostedDimFollow
{
    /// <summary>Chạy ngay trước khi hình đổi.</summary>
    public static Action<CommandContext, IReadOnlyList<Entity>>? TruocKhiDoiHinh;

    /// <summary>Chạy sau khi hình đã đổi và entry undo đã được ghi.</summary>
    public static Action<CommandContext, IReadOnlyList<Entity>>? SauKhiDoiHinh;

    /// <summary>Bao lệnh đổi hình với hoán đổi kích thước gắn; ghi đúng 1 entry undo hợp nhất.</summary>
    public static void Apply(
        CommandContext ctx,
        IReadOnlyList<Entity> targets,
        Action apply,
        string undoName)
    {
        ctx.Undo.BeginGroup();
        try
        {
            // When the caller passes a List it is reused without copying, so the undo lambdas keep
            // the caller's list and entity references.
            var list = targets as List<Entity> ?? targets.ToList();
            // The before-snapshot must be cloned before apply() runs; after that the geometry is
            // already changed and cannot be recovered.
            var before = list.Select(e => e.CloneEntity()).ToList();
            var map = HostedDimensionSync.Capture(list);
            // Kích thước gắn với các entity này; snapshot trước để undo.
            var dims = HostedDimensionSync.HostedLinear(ctx.Document, map);
            var beforeDims = dims.Select(d => d.CloneEntity()).ToList();
            // The hook runs inside the undo group, before the change, so anything it records
            // belongs to the same undoable step.
            TruocKhiDoiHinh?.Invoke(ctx, list);
            apply();
            // Hosted dimensions are updated from the map captured before the change, so Capture
            // must come before apply().
            HostedDimensionSync.AfterChange(ctx.Document, map);
            // The solver runs only after the dimensions follow the edit, and it may move the same
            // entities before the after-snapshot is taken.
            ConstraintSolver.SolveAndRecord(ctx, undoName, list.Select(e => e.Id).ToHashSet());
            // Hatch liên kết với các entity vừa đổi hình.
            var regen = HatchAssociation.Take(ctx.Document, list.Select(e => e.Id).ToHashSet(),
                ctx.Msg, ctx.Settings.HpgaptolValue);
            // The hatch regen entry is pushed only when it holds changes, so an edit with no
            // associated hatch adds no empty undo entry.
            if (!regen.IsEmpty)
            {
                ctx.Undo.Push(regen);
            }
            // The spatial index is rebuilt after every geometry change; otherwise hit-testing
            // would use the old bounds.
            ctx.Document.InvalidateSpatialIndex();
            // The after-snapshot is taken after the solver and hatch steps, so redo restores the
            // fully settled result and not only the raw edit.
            var after = list.Select(e => e.CloneEntity()).ToList();
            var afterDims = dims.Select(d => d.CloneEntity()).ToList();
            ctx.Undo.Push(new LambdaUndo(undoName,
                () =>
                {
                    // Undo copies geometry back into the live entities rather than swapping
                    // objects, so references held elsewhere stay valid.
                    EntityGeometry.CopyAll(before, list);
                    EntityGeometry.CopyAll(beforeDims, dims);
                    ctx.Document.InvalidateSpatialIndex();
                    ctx.Redraw();
                },
                () =>
                {
                    EntityGeometry.CopyAll(after, list);
                    EntityGeometry.CopyAll(afterDims, dims);
                    ctx.Document.InvalidateSpatialIndex();
                    ctx.Redraw();
                }));
            SauKhiDoiHinh?.Invoke(ctx, list);
        }
        finally
        {
            // EndGroup sits in finally so the group is closed even if apply() or a hook throws;
            // otherwise later undo entries would fall into an open group.
            ctx.Undo.EndGroup(undoName);
        }
    }
}
