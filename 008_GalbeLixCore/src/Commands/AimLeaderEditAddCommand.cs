using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// AIMLEADEREDITADD: thêm một đường dẫn (một mũi tên) vào một multileader đã có.
/// <see cref="CadMLeader"/> giữ một vòng chữ chung và nhiều mũi tên — lệnh này chọn leader
/// rồi chỉ thêm mũi tên mới, không gỡ leader nào.
///
/// <c>AddLeader</c> từ chối điểm gần trùng một mũi tên đã có — khi gặp điểm đó lệnh báo
/// hướng dẫn thay vì huỷ (cứ tiếp tục hỏi điểm khác).
/// </summary>
public sealed class AimLeaderEditAddCommand : CadCommandBase
{
    public override string Name => "AIMLEADEREDITADD";

    private enum Step { Pick, Arrows }

    private Step _step;
    private CadMLeader? _target;
    private Entity? _before;
    /// <summary>
    /// Count of arrows added in this session; cancel restores geometry and Enter pushes undo only
    /// when it is above zero.
    /// </summary>
    private int _added;

    public override void Start(CommandContext ctx)
    {
        _target = null;
        _before = null;
        _added = 0;
        // A multileader already selected skips the pick step and goes straight to placing arrows.
        var preselected = MLeaderEditCommand.GetPreselectedMLeader(ctx.Document.SelectedEntities());
        if (preselected is not null)
        {
            // BeginAdd takes the snapshot here, so an undo or cancel always restores the state
            // from before the first new arrow.
            BeginAdd(preselected, ctx);
            return;
        }
        _step = Step.Pick;
        Prompt = "Chọn multileader cần thêm đường dẫn:";
        ctx.Msg("AIMLEADEREDITADD — thêm đường dẫn cho multileader");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_step == Step.Pick)
        {
            var ml = TryPick(point, ctx);
            if (ml is null) return CommandResult.Continue;
            BeginAdd(ml, ctx);
            return CommandResult.Continue;
        }

        // Arrow step with no target cannot continue, so the command ends.
        if (_target is null) return CommandResult.Cancelled;
        // A rejected point keeps the command running so the user can pick another point.
        if (!_target.AddLeader(point))
        {
            ctx.Msg("AIMLEADEREDITADD: điểm trùng mũi tên đã có.");
            return CommandResult.Continue;
        }
        _added++;
        // Clears the rubber band so the next arrow is not drawn from the previous point.
        RubberBandFrom = null;
        ctx.Msg($"AIMLEADEREDITADD: đường dẫn {_target.LeaderCount} — ({point.X:0.##}, {point.Y:0.##}).");
        ctx.Redraw();
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_step == Step.Pick)
        {
            ctx.Msg("AIMLEADEREDITADD: cần chọn một multileader.");
            return CommandResult.Cancelled;
        }
        // Enter is the only commit point: one undo step covers every arrow added, using the
        // snapshot taken in BeginAdd.
        if (_target is null || _before is null) return CommandResult.Cancelled;
        // Nothing was changed, so no empty undo entry is pushed.
        if (_added == 0)
        {
            ctx.Msg("AIMLEADEREDITADD: chưa thêm đường dẫn nào.");
            return CommandResult.Cancelled;
        }
        ctx.PushGeometryUndo(_target, _before, _target.CloneEntity(), Name);
        ctx.Msg($"AIMLEADEREDITADD: thêm {_added} đường dẫn, tổng {_target.LeaderCount}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override void OnCancel(CommandContext ctx)
    {
        // Hủy giữa chừng: chép lại hình học gốc lên entity để bỏ các đường dẫn đã thêm.
        if (_target is not null && _before is not null && _added > 0)
        {
            EntityGeometry.CopyGeom(_before, _target);
            ctx.Redraw();
        }
        ctx.Msg("AIMLEADEREDITADD: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Thêm các đường dẫn mũi tên mới không cần nhắc (xem <see cref="CadMLeader.AddLeader"/>);
    /// toàn bộ thay đổi là một bước undo qua <c>PushGeometryUndo</c>.
    /// </summary>
    public static CommandResult ApplyAdd(
        CommandContext ctx, CadMLeader ml, System.Collections.Generic.IReadOnlyList<Vec2> arrows)
    {
        // Snapshot before any AddLeader call; the whole batch becomes a single undo step.
        var before = ml.CloneEntity();
        int added = 0;
        foreach (var a in arrows)
        {
            if (ml.AddLeader(a)) added++;
        }
        // An empty list, or one where every point is rejected, leaves the entity unchanged and
        // pushes no undo.
        if (added == 0)
        {
            ctx.Msg("AIMLEADEREDITADD: không thêm được đường dẫn nào (điểm trùng mũi tên đã có).");
            return CommandResult.Cancelled;
        }
        ctx.PushGeometryUndo(ml, before, ml.CloneEntity(), "AIMLEADEREDITADD");
        ctx.Msg($"AIMLEADEREDITADD: thêm {added} đường dẫn, tổng {ml.LeaderCount}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    // Chọn một CadMLeader tại điểm bấm.
    private static CadMLeader? TryPick(Vec2 point, CommandContext ctx)
    {
        // Tolerance of 8 times the camera scale, so picking keeps a constant on-screen size at any
        // zoom.
        double tol = ctx.Camera.Scale * 8;
        var e = SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings);
        if (e is null) return null;
        // Any other entity type is reported and ignored, leaving the command in the pick step.
        if (e is CadMLeader ml) return ml;
        ctx.Msg("AIMLEADEREDITADD: chọn CadMLeader.");
        return null;
    }

    private void BeginAdd(CadMLeader ml, CommandContext ctx)
    {
        _target = ml;
        // Clone rather than reference, because later AddLeader calls change _target in place.
        _before = ml.CloneEntity();
        _step = Step.Arrows;
        Prompt = "Chỉ điểm mũi tên mới (Enter để xong):";
        ctx.Msg($"AIMLEADEREDITADD — multileader \"{ml.Text}\" đang có {ml.LeaderCount} đường dẫn.");
    }
}
