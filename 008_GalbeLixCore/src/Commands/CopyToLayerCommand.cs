/*
 * Duplicates the selected entities and puts the copies on a layer the user names, leaving the
 * originals on their own layers. A two-step state runs from selecting entities to naming the
 * layer, and the selection step is skipped when entities are already selected at Start. The layer
 * is found through LayMrgCommand.FindLayer. The clones are added to the document under a single
 * undo entry: undo removes them, and redo adds the same instances again.
 */
namespace GalbeLix.Core.Commands;

using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;

/// <summary>COPYTOLAYER — sao chép đối tượng chọn sang layer khác.</summary>
public sealed class CopyToLayerCommand : CadCommandBase
{
    public override string Name => "COPYTOLAYER";

    private Step _step;

    private enum Step
    {
        Select,
        Layer,
    }

    public override void Start(CommandContext ctx)
    {
        if (ctx.Document.SelectedEntities().Any())
        {
            _step = Step.Layer;
            Prompt = "Tên layer đích:";
            // ExpectsSelection stays in step with _step and is true only during Step.Select.
            ExpectsSelection = false;
        }
        else
        {
            _step = Step.Select;
            Prompt = "Chọn đối tượng (Enter khi xong):";
            ExpectsSelection = true;
        }

        ctx.Msg("COPYTOLAYER — sao chép đối tượng sang layer khác");
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_step != Step.Select)
        {
            // In the layer step Enter does nothing; only a typed name moves the command on.
            return CommandResult.Continue;
        }

        if (!ctx.Document.SelectedEntities().Any())
        {
            ctx.Msg("COPYTOLAYER: chọn ít nhất một đối tượng.");
            return CommandResult.Cancelled;
        }

        _step = Step.Layer;
        Prompt = "Tên layer đích:";
        ExpectsSelection = false;
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_step != Step.Layer)
        {
            return CommandResult.Continue;
        }

        var sources = ctx.Document.SelectedEntities().ToList();
        return ApplyCopyToLayer(ctx, sources, text.Trim());
    }

    public static CommandResult ApplyCopyToLayer(
        CommandContext ctx,
        IReadOnlyList<Entity> sources,
        string layerName)
    {
        if (sources.Count == 0)
        {
            ctx.Msg("COPYTOLAYER: không có đối tượng.");
            return CommandResult.Cancelled;
        }

        // An empty name or an unknown layer returns Continue so another name can be typed, and no
        // entity is copied.
        if (string.IsNullOrEmpty(layerName))
        {
            ctx.Msg("COPYTOLAYER: cần tên layer đích.");
            return CommandResult.Continue;
        }

        var target = LayMrgCommand.FindLayer(ctx.Document, layerName);
        if (target is null)
        {
            ctx.Msg($"COPYTOLAYER: không thấy layer '{layerName}'.");
            return CommandResult.Continue;
        }

        return CloneToLayer(ctx, sources, target);
    }

    internal static CommandResult CloneToLayer(
        CommandContext ctx,
        IReadOnlyList<Entity> sources,
        Layer layer)
    {
        // The whole selection is cloned as one set before any layer change, so the sources keep
        // their original layer.
        var clones = Entity.CloneSet(sources);
        foreach (var c in clones)
        {
            c.LayerId = layer.Id;
            ctx.Document.AddEntity(c);
        }

        // Both undo closures capture this single list, so undo and redo act on the same clone
        // instances.
        var cloneList = clones.ToList();
        ctx.Undo.Push(new LambdaUndo(
            "COPYTOLAYER",
            () =>
            {
                ctx.Document.RemoveEntities(cloneList, true);
                ctx.Redraw();
            },
            () =>
            {
                foreach (var c in cloneList)
                {
                    ctx.Document.AddEntity(c);
                }

                ctx.Redraw();
            }));

        ctx.Redraw();
        ctx.Msg($"COPYTOLAYER: +{cloneList.Count} đối tượng → layer '{layer.Name}'.");
        return CommandResult.Completed;
    }
}
