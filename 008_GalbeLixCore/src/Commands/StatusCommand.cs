/*
 * Prints a one-shot summary of the current document from DocumentStats.Collect: entity, layer and
 * block counts, active level, units and the bounding box of its geometry. Start then releases the
 * command as the active one.
 */
using GalbeLix.Core.Document;

namespace GalbeLix.Core.Commands;

public sealed class StatusCommand : CadCommandBase
{
    public override string Name => "STATUS";

    public override void Start(CommandContext ctx)
    {
        ctx.Msg("STATUS");
        EchoDocumentStats(ctx);
        // Commands is null-checked, so without a command manager only the stats are printed and
        // nothing is released.
        ctx.Commands?.ReleaseActive();
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    internal static void EchoDocumentStats(CommandContext ctx)
    {
        var stats = DocumentStats.Collect(ctx.Document);
        ctx.Msg(
            $"  Entities={stats.EntityCount}  Layers={stats.LayerCount}  Blocks={stats.BlockCount}");
        ctx.Msg("  ActiveLevel=" + stats.ActiveLevelName + "  Units=" + stats.Units);
        if (stats.HasExtents)
        {
            ctx.Msg(
                $"  Extents AABB: ({stats.MinX:0.###}, {stats.MinY:0.###}) — ({stats.MaxX:0.###}, {stats.MaxY:0.###}) mm");
        }
        else
        {
            ctx.Msg("  Extents: (không tính được — không có geometry)");
        }
    }
}
