/*
 * Steps back to the previous layer state by popping a snapshot from LayerStateHistory and applying
 * it. The full state is captured before and after so the change can be undone and redone. Start
 * runs this and releases the active command at once.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LAYERP — Layer Previous. Pops last LayerStateSnapshot from LayerStateHistory.
/// </summary>
public sealed class LayerPCommand : CadCommandBase
{
    public override string Name => "LAYERP";

    public override void Start(CommandContext ctx)
    {
        ApplyLayerPrevious(ctx);
        ctx.Commands?.ReleaseActive();
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    public static CommandResult ApplyLayerPrevious(CommandContext ctx)
    {
        var prev = LayerStateHistory.Pop(ctx.Document);
        // An empty history returns Completed silently, with no message, no redraw and no undo
        // entry.
        if (prev == null)
            return CommandResult.Completed;

        var before = LayerStateSnapshot.Capture(ctx.Document);
        prev.Apply(ctx.Document);
        var after = LayerStateSnapshot.Capture(ctx.Document);

        // Undo re-applies the state captured before the pop but does not put the popped snapshot
        // back into LayerStateHistory.
        ctx.Undo.Push(new LambdaUndo("LAYERP",
            () =>
            {
                before.Apply(ctx.Document);
                ctx.Redraw();
            },
            () =>
            {
                after.Apply(ctx.Document);
                ctx.Redraw();
            }));

        ctx.Msg("LAYERP: đã khôi phục trạng thái layer trước.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
