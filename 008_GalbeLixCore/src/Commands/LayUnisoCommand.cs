/*
 * Reverses LAYISO by applying the snapshot held in the document's LayerIsoRestore and then
 * clearing that slot. An undo entry restores both the layer visibility and the slot. Start runs
 * this and releases the active command immediately.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LAYUNISO — "không cô lập"; khôi phục trạng thái layer trước LAYISO.
/// </summary>
public sealed class LayUnisoCommand : CadCommandBase
{
    public override string Name => "LAYUNISO";

    public override void Start(CommandContext ctx)
    {
        ApplyUniso(ctx);
        ctx.Commands?.ReleaseActive();
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static CommandResult ApplyUniso(CommandContext ctx)
    {
        var snap = ctx.Document.LayerIsoRestore;
        // A null slot only prints a message and returns Completed, and no undo entry is pushed.
        if (snap == null)
        {
            ctx.Msg("LAYUNISO: không có trạng thái layer trước LAYISO.");
            return CommandResult.Completed;
        }

        var before = LayerVisibilitySnapshot.Capture(ctx.Document.Layers);
        snap.Apply(ctx.Document);
        // Clearing the slot makes a second LAYUNISO print the "no state" message until LAYISO
        // stores a new snapshot.
        ctx.Document.LayerIsoRestore = null;

        var after = LayerVisibilitySnapshot.Capture(ctx.Document.Layers);
        ctx.Undo.Push(new LambdaUndo("LAYUNISO",
            () =>
            {
                before.Apply(ctx.Document);
                ctx.Document.LayerIsoRestore = snap;
                ctx.Redraw();
            },
            () =>
            {
                after.Apply(ctx.Document);
                ctx.Document.LayerIsoRestore = null;
                ctx.Redraw();
            }));

        ctx.Msg("LAYUNISO: đã khôi phục trạng thái layer.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
