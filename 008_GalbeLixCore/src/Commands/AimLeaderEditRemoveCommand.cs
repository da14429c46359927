using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// AIMLEADEREDITREMOVE: gỡ một đường dẫn (một mũi tên) khỏi một multileader đã có, chừa lại
/// ít nhất một đường dẫn; muốn xóa luôn cả multileader thì dùng ERASE. Việc tìm đường dẫn
/// cần gỡ là một lần gọi vào model <see cref="CadMLeader.NearestLeaderIndex"/> (tìm leader gần
/// điểm bấm nhất).
/// </summary>
public sealed class AimLeaderEditRemoveCommand : CadCommandBase
{
    public override string Name => "AIMLEADEREDITREMOVE";

    private enum Step { Pick, Leader }

    private Step _step;
    private CadMLeader? _target;

    public override void Start(CommandContext ctx)
    {
        _target = null;
        // A multileader already selected goes straight to choosing which arrow to remove.
        var preselected = MLeaderEditCommand.GetPreselectedMLeader(ctx.Document.SelectedEntities());
        if (preselected is not null)
        {
            BeginRemove(preselected, ctx);
            return;
        }
        _step = Step.Pick;
        Prompt = "Chọn multileader cần gỡ đường dẫn:";
        ctx.Msg("AIMLEADEREDITREMOVE — gỡ đường dẫn của multileader");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_step == Step.Pick)
        {
            var ml = TryPick(point, ctx);
            if (ml is null) return CommandResult.Continue;
            BeginRemove(ml, ctx);
            return CommandResult.Continue;
        }

        if (_target is null) return CommandResult.Cancelled;
        // Each click removes at most one leader; ApplyRemove returns Completed on success, so the
        // command ends after one removal.
        return ApplyRemove(ctx, _target, point);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter never commits anything here, because every removal is applied and undone on its
        // own inside ApplyRemove.
        ctx.Msg(_step == Step.Pick
            ? "AIMLEADEREDITREMOVE: cần chọn một multileader."
            : "AIMLEADEREDITREMOVE: cần chỉ đường dẫn muốn gỡ.");
        return CommandResult.Cancelled;
    }

    public override void OnCancel(CommandContext ctx)
    {
        ctx.Msg("AIMLEADEREDITREMOVE: đã hủy.");
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Gỡ đường dẫn gần <paramref name="near"/> nhất; từ chối khi multileader chỉ còn một
    /// đường dẫn.
    /// </summary>
    public static CommandResult ApplyRemove(CommandContext ctx, CadMLeader ml, Vec2 near)
    {
        // At least one leader must remain; removing the last would leave a multileader without
        // arrows.
        if (ml.LeaderCount <= 1)
        {
            ctx.Msg("AIMLEADEREDITREMOVE: multileader chỉ còn một đường dẫn, không gỡ được — multileader không có đường dẫn nào thì vô nghĩa. Dùng ERASE để xóa cả multileader.");
            return CommandResult.Cancelled;
        }
        int index = ml.NearestLeaderIndex(near, out _);
        // A negative index means no leader was found near the point; returns Continue to keep
        // asking.
        if (index < 0) return CommandResult.Continue;
        return ApplyRemoveAt(ctx, ml, index);
    }

    /// <summary>
    /// Gỡ đường dẫn ở một chỉ số cho trước, không cần tìm leader gần điểm bấm
    /// (xem <see cref="ApplyRemove"/>).
    /// </summary>
    public static CommandResult ApplyRemoveAt(CommandContext ctx, CadMLeader ml, int index)
    {
        // Repeated here because callers can reach ApplyRemoveAt directly, without going through
        // ApplyRemove.
        if (ml.LeaderCount <= 1)
        {
            ctx.Msg("AIMLEADEREDITREMOVE: multileader chỉ còn một đường dẫn, không gỡ được — multileader không có đường dẫn nào thì vô nghĩa. Dùng ERASE để xóa cả multileader.");
            return CommandResult.Cancelled;
        }
        // Snapshot taken only after the count check, so a refused removal costs no clone.
        var before = ml.CloneEntity();
        // A false result from RemoveLeaderAt (an index out of range) leaves the geometry untouched
        // and pushes no undo.
        if (!ml.RemoveLeaderAt(index))
        {
            ctx.Msg("AIMLEADEREDITREMOVE: không tìm ra đường dẫn để gỡ.");
            return CommandResult.Continue;
        }
        ctx.PushGeometryUndo(ml, before, ml.CloneEntity(), "AIMLEADEREDITREMOVE");
        // Index is shown one-based: removing index 0 reports "đường dẫn 1".
        ctx.Msg($"AIMLEADEREDITREMOVE: gỡ đường dẫn {index + 1}, còn {ml.LeaderCount}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    // Chọn một CadMLeader tại điểm bấm.
    private static CadMLeader? TryPick(Vec2 point, CommandContext ctx)
    {
        // Same screen-constant pick tolerance as AIMLEADEREDITADD.
        double tol = ctx.Camera.Scale * 8;
        var e = SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings);
        if (e is null) return null;
        if (e is CadMLeader ml) return ml;
        ctx.Msg("AIMLEADEREDITREMOVE: chọn CadMLeader.");
        return null;
    }

    private void BeginRemove(CadMLeader ml, CommandContext ctx)
    {
        _target = ml;
        _step = Step.Leader;
        Prompt = "Chỉ gần đường dẫn muốn gỡ:";
        ctx.Msg($"AIMLEADEREDITREMOVE — multileader \"{ml.Text}\" đang có {ml.LeaderCount} đường dẫn.");
    }
}
