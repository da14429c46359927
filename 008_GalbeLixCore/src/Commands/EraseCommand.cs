using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

/// <summary>
/// ERASE (E): xóa đối tượng chọn (chọn trước thì xóa ngay). Bản sao đối tượng đã xóa giữ ở
/// <c>Document.LastErased</c> để OOPS khôi phục; một bước undo.
/// </summary>
public sealed class EraseCommand : SelectionActionCommandBase
{
    public override string Name => "ERASE";

    protected override string SelectPrompt => "Chọn đối tượng cần xóa:";

    protected override CommandResult ApDung(CommandContext ctx, IReadOnlyList<Entity> vat) => ApplyErase(ctx, vat);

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
