/*
 * Isolates layers. While the command waits for a selection, the user picks entities; on Enter,
 * their layer ids are gathered and every other visible layer is switched off. Before anything is
 * hidden, the current visibility is captured and stored in the document's LayerIsoRestore, the
 * slot that LAYUNISO reads back. Undo and redo swap both the layer visibility and that slot, so a
 * later LAYUNISO matches whichever state is on screen.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LAYISO — "cô lập" layer.
/// Ẩn mọi layer đang hiện, trừ layer của đối tượng được chọn. Có thể chọn nhiều đối tượng.
/// </summary>
public sealed class LayIsoCommand : CadCommandBase
{
    public override string Name => "LAYISO";

    public override bool NhaTapChonSauKhiXong => true;

    public override void Start(CommandContext ctx)
    {
        ExpectsSelection = true;
        Prompt = "Chọn đối tượng trên các lớp cần cô lập (Enter khi xong):";
        ctx.Msg("LAYISO — chỉ hiện layer của đối tượng");
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        ExpectsSelection = false;

        var keep = CollectLayerIdsFromSelection(ctx);
        if (keep.Count == 0)
        {
            ctx.Msg("LAYISO: chưa chọn đối tượng nào — không cô lập gì.");
            return CommandResult.Cancelled;
        }

        return ApplyIsolate(ctx, keep);
    }

    public override void OnCancel(CommandContext ctx)
    {
        ExpectsSelection = false;
        base.OnCancel(ctx);
    }

    /// <summary>
    /// Entities whose LayerId is Guid.Empty are skipped, and the set removes duplicates, so three
    /// selected entities on two layers give a count of 2.
    /// </summary>
    internal static HashSet<Guid> CollectLayerIdsFromSelection(CommandContext ctx)
    {
        var keepLayers = new HashSet<Guid>();
        foreach (var e in ctx.Document.SelectedEntities())
        {
            if (e.LayerId != Guid.Empty)
                keepLayers.Add(e.LayerId);
        }

        return keepLayers;
    }

    public static CommandResult ApplyIsolate(CommandContext ctx, IEnumerable<Guid> keepLayerIds)
    {
        // Callers may pass any sequence with repeats, so it is collapsed to a set here, and an
        // empty set is rejected with Cancelled before any state is touched. The count in the final
        // message is the size of this id set, not the number of layers actually found.
        var keep = keepLayerIds.ToHashSet();
        if (keep.Count == 0)
        {
            ctx.Msg("LAYISO: không xác định được layer.");
            return CommandResult.Cancelled;
        }

        var before = LayerVisibilitySnapshot.Capture(ctx.Document.Layers);
        // The previous slot value is kept so that undo can put it back, for example when LAYISO
        // runs twice without a LAYUNISO in between.
        var prevRestore = ctx.Document.LayerIsoRestore;
        ctx.Document.LayerIsoRestore = before;

        int hidden = 0;
        foreach (var layer in ctx.Document.Layers)
        {
            if (keep.Contains(layer.Id))
                continue;

            // Layers that are already not visible are left alone and are not added to the hidden
            // count.
            if (!layer.IsVisible)
                continue;

            // Isolation turns IsOn off and leaves IsFrozen as it was.
            layer.IsOn = false;
            hidden++;
        }

        var after = LayerVisibilitySnapshot.Capture(ctx.Document.Layers);

        // Undo re-applies the pre-isolation snapshot and the old slot value. Redo re-applies the
        // post-isolation snapshot and points the slot at the pre-isolation state again.
        ctx.Undo.Push(new LambdaUndo("LAYISO",
            () =>
            {
                before.Apply(ctx.Document);
                ctx.Document.LayerIsoRestore = prevRestore;
                ctx.Redraw();
            },
            () =>
            {
                after.Apply(ctx.Document);
                ctx.Document.LayerIsoRestore = before;
                ctx.Redraw();
            }));

        ctx.Msg($"LAYISO: hiện {keep.Count} layer, ẩn {hidden} layer.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
