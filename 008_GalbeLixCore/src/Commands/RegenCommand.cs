namespace GalbeLix.Core.Commands;

/// <summary>
/// REGEN (RE): tái tạo bản vẽ — dựng lại spatial index, cập nhật kích thước liên kết rồi vẽ lại.
/// Không sửa hình học nên không vào undo.
/// </summary>
public sealed class RegenCommand : CadCommandBase
{
    public override string Name => "REGEN";

    public override void Start(CommandContext ctx)
    {
        Apply(ctx);
        ctx.Commands?.ReleaseActive();
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static CommandResult Apply(CommandContext ctx)
    {
        ctx.Document.InvalidateSpatialIndex();
        ctx.Document.GetSpatialIndex();
        GalbeLix.Core.Entities.DimAssociation.Refresh(ctx.Document);
        ctx.Redraw();
        ctx.Msg($"REGEN: đã tái tạo bản vẽ ({ctx.Document.ActiveEntities.Count()} entity).");
        return CommandResult.Completed;
    }
}
