/*
 * Merges one layer into another. Every entity on the source layer, including those inside block
 * definitions, moves to the destination layer, and the source layer is removed when allowed. The
 * source is chosen by name or by pick, then the destination by name only, because OnPoint ignores
 * clicks after the first step. ApplyMerge makes the whole change and pushes a single undo entry.
 * FindLayer is shared with LAYMCH.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>LAYMRG — gộp layer nguồn vào layer đích.</summary>
public sealed class LayMrgCommand : CadCommandBase
{
    private enum Step { Source, Destination }

    private Step _step;
    private Layer? _sourceLayer;

    public override string Name => "LAYMRG";

    public override void Start(CommandContext ctx)
    {
        _step = Step.Source;
        _sourceLayer = null;
        Prompt = "Nhập tên layer nguồn hoặc chọn đối tượng:";
        ctx.Msg("LAYMRG — gộp layer nguồn vào layer đích");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string name = text.Trim();
        if (_step == Step.Source)
        {
            if (string.IsNullOrEmpty(name))
            {
                ctx.Msg("LAYMRG: cần tên layer nguồn.");
                return CommandResult.Continue;
            }

            var source = FindLayer(ctx.Document, name);
            if (source == null)
            {
                ctx.Msg($"LAYMRG: không thấy layer '{name}'.");
                return CommandResult.Continue;
            }

            _sourceLayer = source;
            _step = Step.Destination;
            Prompt = "Tên layer đích:";
            return CommandResult.Continue;
        }

        // Reaching the destination step without a stored source cancels the command.
        if (_sourceLayer == null)
            return CommandResult.Cancelled;

        return ApplyDestinationByName(name, ctx, _sourceLayer);
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_step != Step.Source)
            return CommandResult.Continue;

        // This pick leaves out objects on off layers and on locked layers.
        var source = LayerVisibilityCommands.PickLayer(ctx, point);
        if (source == null)
            return CommandResult.Continue;

        _sourceLayer = source;
        _step = Step.Destination;
        Prompt = "Tên layer đích:";
        return CommandResult.Continue;
    }

    public static CommandResult ApplyDestinationByName(
        string name,
        CommandContext ctx,
        Layer sourceLayer)
    {
        if (string.IsNullOrEmpty(name))
        {
            ctx.Msg("LAYMRG: cần tên layer đích.");
            return CommandResult.Continue;
        }

        var destLayer = FindLayer(ctx.Document, name);
        if (destLayer == null)
        {
            ctx.Msg($"LAYMRG: không thấy layer '{name}'.");
            return CommandResult.Continue;
        }

        return ApplyMerge(ctx, sourceLayer, destLayer);
    }

    public static Layer? FindLayer(ProjectDocument doc, string name) =>
        doc.Layers.FirstOrDefault(l => string.Equals(l.Name, name, StringComparison.OrdinalIgnoreCase));

    public static CommandResult ApplyMerge(
        CommandContext ctx,
        Layer sourceLayer,
        Layer destLayer)
    {
        // Merging a layer into itself is refused, and the command stays open for another
        // destination name.
        if (sourceLayer.Id == destLayer.Id)
        {
            ctx.Msg("LAYMRG: layer nguồn và đích trùng nhau.");
            return CommandResult.Continue;
        }

        var moved = CollectEntitiesOnLayer(ctx.Document, sourceLayer.Id);
        // The clone is taken before removal, so undo can put back a layer with the same Id and
        // properties.
        bool removeSource = CanRemoveSourceLayer(ctx.Document, sourceLayer);
        Layer? removedLayer = removeSource ? CloneLayer(sourceLayer) : null;

        // Entities are moved before the source is removed, so no entity is left pointing at a
        // layer that is gone.
        foreach (var (entity, _) in moved)
            entity.LayerId = destLayer.Id;

        if (removeSource)
            ctx.Document.Layers.Remove(sourceLayer);

        ctx.Undo.Push(new LambdaUndo("LAYMRG",
            undo: () =>
            {
                foreach (var (entity, oldLayerId) in moved)
                    entity.LayerId = oldLayerId;
                // The presence check stops undo from adding a second layer with the same Id if one
                // is already in the list.
                if (removedLayer != null &&
                    !ctx.Document.Layers.Any(l => l.Id == removedLayer.Id))
                {
                    // The layer is added back at the end of the list, not at its old position.
                    ctx.Document.Layers.Add(removedLayer);
                }
                ctx.Redraw();
            },
            redo: () =>
            {
                foreach (var (entity, _) in moved)
                    entity.LayerId = destLayer.Id;
                if (removeSource)
                    ctx.Document.Layers.RemoveAll(l => l.Id == sourceLayer.Id);
                ctx.Redraw();
            }));

        string tail = removeSource ? $", xóa layer '{sourceLayer.Name}'" : "";
        ctx.Msg($"LAYMRG: {moved.Count} đối tượng '{sourceLayer.Name}' → '{destLayer.Name}'{tail}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static List<(Entity entity, Guid oldLayerId)> CollectEntitiesOnLayer(ProjectDocument doc, Guid layerId)
    {
        var result = new List<(Entity, Guid)>();
        // Entities from AllEntities are checked first, then those in every block definition; each
        // match is stored with the layer Id it had at that moment.
        foreach (var entity in DocumentBlocks.AllEntities(doc))
        {
            if (entity.LayerId == layerId)
                result.Add((entity, entity.LayerId));
        }

        foreach (var block in doc.Blocks.Values)
        {
            foreach (var entity in block.Entities)
            {
                if (entity.LayerId == layerId)
                    result.Add((entity, entity.LayerId));
            }
        }

        return result;
    }

    /// <summary>
    /// Layer "0" (in any case) and the current layer are kept; their entities still move, and only
    /// the emptied layer stays.
    /// </summary>
    public static bool CanRemoveSourceLayer(ProjectDocument doc, Layer source)
    {
        if (string.Equals(source.Name, "0", StringComparison.OrdinalIgnoreCase))
            return false;
        if (source.Id == doc.CurrentLayerId)
            return false;
        return true;
    }

    private static Layer CloneLayer(Layer source) =>
        new()
        {
            Id = source.Id,
            Name = source.Name,
            IsOn = source.IsOn,
            IsFrozen = source.IsFrozen,
            IsLocked = source.IsLocked,
            ColorIndex = source.ColorIndex,
            Linetype = source.Linetype,
            IsPlottable = source.IsPlottable,
        };
}
