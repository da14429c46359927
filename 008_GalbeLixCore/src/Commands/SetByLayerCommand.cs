/*
 * Resets the colour, linetype, lineweight and transparency of chosen entities to ByLayer, with
 * undo. The user builds a selection and Enter passes it to ApplySetByLayer. That method snapshots
 * each entity's colour index, true colour, linetype, lineweight, transparency and transparency
 * mode, then calls EntityProperties.SetByLayer. Finally it pushes an undo entry that restores the
 * snapshot, or runs the reset again on redo.
 */
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// SETBYLAYER — đặt màu/nét về ByLayer cho đối tượng được chọn.
/// </summary>
public sealed class SetByLayerCommand : CadCommandBase
{
    public override string Name => "SETBYLAYER";

    public override void Start(CommandContext ctx)
    {
        Prompt = "Chọn đối tượng (Enter khi xong):";
        ExpectsSelection = true;
        ctx.Msg("SETBYLAYER — đặt màu/nét về ByLayer");
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        var selected = ctx.Document.SelectedEntities().ToList();
        if (selected.Count == 0)
        {
            ctx.Msg("SETBYLAYER: chọn ít nhất một đối tượng.");
            // An empty selection ends the command as Cancelled instead of waiting for more picks.
            return CommandResult.Cancelled;
        }

        return ApplySetByLayer(ctx, selected);
    }

    public static CommandResult ApplySetByLayer(
        CommandContext ctx,
        IReadOnlyList<Entities.Entity> entities)
    {
        if (entities.Count == 0)
        {
            ctx.Msg("SETBYLAYER: không có đối tượng.");
            return CommandResult.Cancelled;
        }

        // The snapshot must be taken before SetByLayer runs. Taken afterwards, undo would restore
        // the ByLayer values it is meant to remove.
        var before = entities.Select(e => (
            entity: e,
            colorIndex: e.ColorIndex,
            trueColor: e.TrueColorRgb,
            linetype: e.LinetypeName,
            lineweight: e.LineweightMm,
            transparency: e.Transparency,
            transparencyMode: e.TransparencyMode)).ToList();

        EntityProperties.SetByLayer(entities);

        // The change is applied before the undo entry is pushed, so redo only reruns SetByLayer on
        // the same entity list.
        ctx.Undo.Push(new LambdaUndo(
            "SETBYLAYER",
            () =>
            {
                // Undo writes back each entity's own captured values, including properties that
                // were already ByLayer.
                foreach (var (entity, colorIndex, trueColor, linetype, lineweight, transparency, transparencyMode) in before)
                {
                    entity.ColorIndex = colorIndex;
                    entity.TrueColorRgb = trueColor;
                    entity.LinetypeName = linetype;
                    entity.LineweightMm = lineweight;
                    entity.Transparency = transparency;
                    entity.TransparencyMode = transparencyMode;
                }

                ctx.Redraw();
            },
            () =>
            {
                EntityProperties.SetByLayer(entities);
                ctx.Redraw();
            }));

        ctx.Msg($"SETBYLAYER: {entities.Count} đối tượng → BYLAYER.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
