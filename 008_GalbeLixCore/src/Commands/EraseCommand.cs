using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// ERASE (E): xóa đối tượng chọn (chọn trước thì xóa ngay). Bản sao đối tượng đã xóa giữ ở
/// <c>Document.LastErased</c> để OOPS khôi phục; một bước undo.
/// </summary>
public sealed class EraseCommand : CadCommandBase
{
    private Vec2? _boxStart;

    public override string Name => "ERASE";
    public override bool ChonQuaImpliedSelect => true;

    public override void Start(CommandContext ctx)
    {
        var chonTruoc = ctx.Document.SelectedEntities().ToList();
        if (chonTruoc.Count > 0)
        {
            ApplyErase(ctx, chonTruoc);
            ctx.Commands?.ReleaseActive();
            return;
        }
        ExpectsSelection = true;
        Prompt = "Chọn đối tượng cần xóa:";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
        => ImpliedSelect.OnPoint(ctx, point, ref _boxStart, p => RubberBandFrom = p);

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (ImpliedSelect.OnEnter(ctx, () => { }) == CommandResult.Cancelled)
            return CommandResult.Cancelled;
        return ApplyErase(ctx, ctx.Document.SelectedEntities().ToList());
    }

    /// <summary>Xóa <paramref name="targets"/> (bỏ qua vật trên lớp khóa) trong một bước undo.</summary>
    public static CommandResult ApplyErase(CommandContext ctx, IReadOnlyList<Entity> targets)
    {
        var xoa = targets.Where(e => e is not null && !ctx.Document.IsOnLockedLayer(e)).Distinct().ToList();
        int khoa = targets.Count - xoa.Count;
        if (xoa.Count == 0)
        {
            ctx.Msg(khoa > 0 ? $"ERASE: {khoa} đối tượng nằm trên lớp khóa." : "ERASE: không có đối tượng.");
            return CommandResult.Cancelled;
        }
        foreach (var e in xoa) e.IsSelected = false;
        ctx.Document.LastErased = xoa.Select(e => { var c = e.CloneEntity(); c.Id = e.Id; return c; }).ToList();
        ctx.RemoveWithUndo(xoa, "ERASE");
        ctx.Msg(khoa > 0 ? $"ERASE: đã xóa {xoa.Count} đối tượng ({khoa} trên lớp khóa giữ nguyên)."
                         : $"ERASE: đã xóa {xoa.Count} đối tượng.");
        return CommandResult.Completed;
    }
}
