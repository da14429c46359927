/*
 * Thaws every frozen layer in a single PushVisibilityChange labelled LAYTHW, then releases the
 * active command from Start, so the command takes no further input.
 */
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LAYTHW — "mở băng" toàn bộ layer đóng băng.
/// </summary>
public sealed class LayThwCommand : CadCommandBase
{
    public override string Name => "LAYTHW";

    public override void Start(CommandContext ctx)
    {
        var frozenLayers = ctx.Document.Layers.Where(l => l.IsFrozen).ToList();
        // With no frozen layers, nothing is pushed, but the same completion message is still
        // shown.
        if (frozenLayers.Count > 0)
        {
            LayerVisibilityCommands.PushVisibilityChange(ctx, () =>
            {
                foreach (var layer in frozenLayers)
                    layer.IsFrozen = false;
            }, "LAYTHW");
        }

        ctx.Msg("LAYTHW — đã mở băng toàn bộ layer.");
        ctx.Commands?.ReleaseActive();
    }
}
