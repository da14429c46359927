/*
 * Moves the selected entities onto the layer of a destination object, or onto a layer named by the
 * user. If a selection already exists, Start goes straight to the destination step; otherwise it
 * first asks for objects, and Enter closes that step. The selection is read again from the
 * document each time a destination is given. ApplyMatchLayer changes every entity and pushes one
 * undo entry that covers all of them.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>LAYMCH — đổi layer các đối tượng chọn theo layer đích (pick hoặc tên).</summary>
public sealed class LayMchCommand : CadCommandBase
{
    private enum Step { Select, Destination }

    private Step _step;

    public override string Name => "LAYMCH";

    public override void Start(CommandContext ctx)
    {
        bool hasSelection = ctx.Document.SelectedEntities().Any();
        if (hasSelection)
        {
            _step = Step.Destination;
            Prompt = "Chọn đối tượng đích hoặc nhập tên layer:";
        }
        else
        {
            _step = Step.Select;
            Prompt = "Chọn đối tượng (Enter khi xong):";
            ExpectsSelection = true;
        }

        ctx.Msg("LAYMCH — đổi layer theo đối tượng đích");
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // In the destination step Enter does nothing, so the command stays open until a
        // destination layer is given.
        if (_step != Step.Select)
            return CommandResult.Continue;

        var selection = ctx.Document.SelectedEntities().ToList();
        if (selection.Count == 0)
        {
            ctx.Msg("LAYMCH: chọn ít nhất một đối tượng.");
            // An empty selection after Enter cancels the command instead of moving on to the
            // destination step.
            return CommandResult.Cancelled;
        }

        _step = Step.Destination;
        Prompt = "Chọn đối tượng đích hoặc nhập tên layer:";
        ExpectsSelection = false;
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_step != Step.Destination)
            return CommandResult.Continue;

        string name = text.Trim();
        if (string.IsNullOrEmpty(name))
        {
            ctx.Msg("LAYMCH: chọn đối tượng đích hoặc nhập tên layer.");
            return CommandResult.Continue;
        }

        // Names are matched case-insensitively through LayMrgCommand.FindLayer, and an unknown
        // name leaves the step open for another entry.
        var destLayer = LayMrgCommand.FindLayer(ctx.Document, name);
        if (destLayer == null)
        {
            ctx.Msg($"LAYMCH: không thấy layer '{name}'.");
            return CommandResult.Continue;
        }

        return ApplyMatchLayer(ctx, ctx.Document.SelectedEntities().ToList(), destLayer);
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_step != Step.Destination)
            return CommandResult.Continue;

        var destLayer = PickDestinationLayer(ctx, point);
        if (destLayer == null)
            return CommandResult.Continue;

        return ApplyMatchLayer(ctx, ctx.Document.SelectedEntities().ToList(), destLayer);
    }

    public static Layer? PickDestinationLayer(CommandContext ctx, Vec2 point)
    {
        // The pick tolerance grows with the camera scale: at Scale 0.5 it is 4 units, and at Scale
        // 2 it is 16.
        double tol = ctx.Camera.Scale * 8;
        // Off and locked layers are included, so an object on either kind of layer can still name
        // the destination.
        var hit = SelectionService.PickEntity(
            ctx.Document, point, tol,
            ctx.Settings,
            includeOffLayers: true,
            includeLockedLayers: true,
            false);
        if (hit == null)
            return null;

        return ctx.Document.Layers.FirstOrDefault(l => l.Id == hit.LayerId);
    }

    public static CommandResult ApplyMatchLayer(
        CommandContext ctx,
        IReadOnlyList<Entity> entities,
        Layer layer)
    {
        if (entities.Count == 0)
        {
            ctx.Msg("LAYMCH: không có đối tượng.");
            return CommandResult.Cancelled;
        }

        // Each entity's own old layer is captured before any write, so undo puts entities that
        // came from different layers back on the layer each one had.
        var before = entities.Select(e => (e, oldLayerId: e.LayerId)).ToList();
        foreach (var entity in entities)
            entity.LayerId = layer.Id;

        // Redo sets every entity in the same list again, so one entry undoes or redoes the whole
        // batch.
        ctx.Undo.Push(new LambdaUndo("LAYMCH",
            undo: () =>
            {
                foreach (var (entity, oldLayerId) in before)
                    entity.LayerId = oldLayerId;
                ctx.Redraw();
            },
            redo: () =>
            {
                foreach (var entity in entities)
                    entity.LayerId = layer.Id;
                ctx.Redraw();
            }));

        ctx.Msg($"LAYMCH: {entities.Count} đối tượng → layer '{layer.Name}'.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
