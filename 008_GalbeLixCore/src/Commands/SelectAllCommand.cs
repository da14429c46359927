using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

/// <summary>SELECTALL — chọn mọi đối tượng hiện có trên các layer đang nhìn thấy và không khoá.</summary>
public sealed class SelectAllCommand : CadCommandBase
{
    public override string Name => "SELECTALL";

    public override void Start(CommandContext ctx)
    {
        // Selection happens in Start, so the command does its work before any input. Entities that
        // were already selected stay selected and are counted again.
        var n = ApplySelectAll(ctx);
        ctx.Msg($"SELECTALL — chọn {n} đối tượng.");
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>Chọn mọi entity nhìn thấy/không khoá trên layer nhìn thấy. Trả số đã chọn.</summary>
    public static int ApplySelectAll(CommandContext ctx)
    {
        var doc = ctx.Document;
        // Layers are indexed by Id for the lookup. Two layers with the same Id would make
        // ToDictionary throw.
        var layers = doc.Layers.ToDictionary(l => l.Id);
        var count = 0;
        foreach (var e in doc.ActiveEntities)
        {
            // Entities that KhoaBoiPhienSuaThamChieu reports for the document are skipped even
            // when their layer allows selection.
            if (IsSelectable(e, layers) && !doc.KhoaBoiPhienSuaThamChieu(e))
            {
                e.IsSelected = true;
                count++;
            }
        }

        ctx.Redraw();
        return count;
    }

    public static bool IsSelectable(Entity entity, IReadOnlyDictionary<Guid, Layer> layers)
    {
        // An entity whose layer id is not in the table counts as selectable rather than being
        // skipped.
        if (!layers.TryGetValue(entity.LayerId, out var layer))
        {
            return true;
        }

        return layer.IsVisible && !layer.IsLocked;
    }
}
