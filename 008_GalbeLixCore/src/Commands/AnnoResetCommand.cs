/*
 * Resets the annotation scales of annotative entities to the current annotation scale, with undo.
 * If annotative entities are already selected when Start runs, they are reset at once and later
 * input just completes the command. Otherwise clicks build a pick list, and Enter resets the
 * picks, or every active annotative entity if nothing was picked. ApplyReset snapshots each
 * target's scale set before and after calling ResetToScale on it. It pushes one undo step only
 * when at least one entity reports a change.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>ANNORESET — reset annotation scale của đối tượng annotative về scale hiện tại.</summary>
public sealed class AnnoResetCommand : CadCommandBase
{
    /// <summary>
    /// Entities picked by clicking, kept in pick order with no duplicates.
    /// </summary>
    private readonly List<Entity> _picked = new();
    /// <summary>
    /// Set when Start has already reset a preselection, so later points or Enter only finish the
    /// command.
    /// </summary>
    private bool _done;

    public override string Name => "ANNORESET";

    public override void Start(CommandContext ctx)
    {
        _done = false;
        _picked.Clear();

        var selected = GetSelectedAnnotative(ctx).ToList();
        if (selected.Count > 0)
        {
            ApplyReset(ctx, selected);
            _done = true;
            Prompt = "";
            return;
        }

        Prompt = "Chọn đối tượng annotative (Enter = tất cả):";
        ctx.Msg("ANNORESET — reset annotation scale về scale hiện tại.");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_done)
            return CommandResult.Completed;

        // The pick tolerance follows the camera, at eight times Camera.Scale.
        var tolerance = ctx.Camera.Scale * 8.0;
        var entity = SelectionService.PickEntity(
            ctx.Document, point, tolerance, ctx.Settings,
            false, false, false);

        // Clicks on empty space or on non-annotative entities are ignored, and picking continues.
        if (entity is null || !AnnoUpdateCommand.IsAnnotativeLikeEntity(entity))
            return CommandResult.Continue;

        entity.IsSelected = true;
        if (!_picked.Contains(entity))
            _picked.Add(entity);
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_done)
            return CommandResult.Completed;

        if (_picked.Count > 0)
            return ApplyReset(ctx, _picked);

        var targets = ctx.Document.ActiveEntities
            .Where(AnnoUpdateCommand.IsAnnotativeLikeEntity)
            .ToList();
        return ApplyReset(ctx, targets);
    }

    public static IEnumerable<Entity> GetSelectedAnnotative(CommandContext ctx)
        => ctx.Document.SelectedEntities()
            .Where(AnnoUpdateCommand.IsAnnotativeLikeEntity);

    /// <summary>
    /// Chooses targets the same way as Start and OnEnter but without picks: selected annotative
    /// entities, or else all active annotative entities.
    /// </summary>
    public static IReadOnlyList<Entity> GetResetTargets(CommandContext ctx)
    {
        var selected = GetSelectedAnnotative(ctx).ToList();
        if (selected.Count > 0)
            return selected;

        return ctx.Document.ActiveEntities
            .Where(AnnoUpdateCommand.IsAnnotativeLikeEntity)
            .ToList();
    }

    public static double ResolveCurrentScale(DraftingSettings settings)
    {
        var scale = settings.AnnotationScale;
        // An invalid stored scale falls back to 1.0, so the reset then targets scale 1.0.
        return ObjectAnnotationScaleLibrary.IsValidScale(scale)
            ? scale
            : 1.0;
    }

    public static CommandResult ApplyReset(CommandContext ctx, IReadOnlyList<Entity> targets)
    {
        var currentScale = ResolveCurrentScale(ctx.Settings);
        var label = AnnoUpdateCommand.FormatAnnotationScale(currentScale);

        if (targets.Count == 0)
        {
            ctx.Msg($"ANNORESET: không có đối tượng annotative (annotation scale {label}).");
            ctx.Redraw();
            return CommandResult.Completed;
        }

        // The snapshot is taken before any reset, so undo can restore every target's original set,
        // including the targets ResetToScale left alone.
        var before = CaptureScales(ctx.Document, targets);
        var changed = 0;
        foreach (var entity in targets)
        {
            if (ObjectAnnotationScaleLibrary.ResetToScale(ctx.Document, entity.Id, currentScale))
                changed++;
        }

        if (changed > 0)
        {
            var after = CaptureScales(ctx.Document, targets);
            // Undo and redo replace whole scale sets from the snapshots instead of replaying
            // ResetToScale, and each one redraws afterwards.
            ctx.Undo.Push(new LambdaUndo(
                "ANNORESET",
                () =>
                {
                    RestoreScales(ctx.Document, before);
                    ctx.Redraw();
                },
                () =>
                {
                    RestoreScales(ctx.Document, after);
                    ctx.Redraw();
                }));
        }

        // The count reported is the number of targets, not the number that changed.
        ctx.Msg($"ANNORESET: đã reset {targets.Count} đối tượng annotative (annotation scale {label}).");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// ToHashSet builds a new set per entity, so the snapshot does not share the set object that
    /// GetScales returns.
    /// </summary>
    private static Dictionary<Guid, HashSet<double>> CaptureScales(ProjectDocument doc,
        IEnumerable<Entity> targets)
    {
        var snapshot = new Dictionary<Guid, HashSet<double>>();
        foreach (var entity in targets)
            snapshot[entity.Id] = ObjectAnnotationScaleLibrary.GetScales(doc, entity.Id).ToHashSet();
        return snapshot;
    }

    private static void RestoreScales(ProjectDocument doc,
        Dictionary<Guid, HashSet<double>> snapshot)
    {
        foreach (var (entityId, scales) in snapshot)
            ObjectAnnotationScaleLibrary.ReplaceScales(doc, entityId, scales);
    }
}
