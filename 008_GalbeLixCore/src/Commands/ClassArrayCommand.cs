/*
 * Flips entities in and out of the document's ClassicArrayIds set, one ID per entity. If the
 * document already has a selection when Start runs, that selection is toggled at once and the
 * command is flagged as done, so a later Enter only completes. Otherwise point clicks collect
 * entities into a pick list, and Enter toggles that list. ApplyToggle counts how many IDs were
 * added and removed, and FormatToggleMessage turns those counts plus the set size into the
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// CLASSARRAY: toggle classic array membership.
/// </summary>
public sealed class ClassArrayCommand : CadCommandBase
{
    /// <summary>
    /// Entities picked in this run, in click order, each listed once.
    /// </summary>
    private readonly List<Entity> _picked = new();
    /// <summary>
    /// Set when Start has already toggled the preselection, so that OnEnter does not toggle again.
    /// </summary>
    private bool _completedInStart;

    public override string Name => "CLASSARRAY";

    public override void Start(CommandContext ctx)
    {
        _completedInStart = false;
        var preselect = ctx.Document.SelectedEntities().ToList();
        if (preselect.Count > 0)
        {
            ToggleClassicArray(ctx, preselect);
            _completedInStart = true;
            return;
        }

        // Clearing here keeps picks from an earlier run of this instance out of this run's toggle.
        _picked.Clear();
        Prompt = "Chọn đối tượng array (Enter khi xong):";
        ctx.Msg("CLASSARRAY — đánh dấu classic array (legacy conversion stub; chưa có CadArray).");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // The pick tolerance is eight times the camera scale. For example, a scale of 0.5 gives a
        // radius of 4.
        var pick = ctx.Camera.Scale * 8;
        var entity = SelectionService.PickEntity(ctx.Document, point, pick, ctx.Settings, false, false, false);
        if (entity == null)
            return CommandResult.Continue;

        // The entity is flagged as selected. Listing it only once stops a repeated click on it
        // from toggling its ID twice.
        entity.IsSelected = true;
        if (!_picked.Contains(entity))
            _picked.Add(entity);

        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_completedInStart)
            return CommandResult.Completed;

        // Enter with nothing picked cancels the command instead of completing it.
        if (_picked.Count == 0)
        {
            ctx.Msg("CLASSARRAY: chưa chọn đối tượng.");
            return CommandResult.Cancelled;
        }

        return ToggleClassicArray(ctx, _picked);
    }

    public static bool IsClassicArrayMember(ProjectDocument doc, Guid entityId)
    {
        return doc.ClassicArrayIds.Contains(entityId);
    }

    /// <summary>
    /// Remove is tried first: if the ID was present it is unmarked, otherwise Add marks it.
    /// Example: a set {A} with entities [A, B] gives (1, 1). A list holding A twice removes A and
    /// then adds it back, which counts (1, 1) while leaving the set as it was.
    /// </summary>
    public static (int Marked, int Unmarked) ApplyToggle(ProjectDocument doc, IEnumerable<Entity> entities)
    {
        var marked = 0;
        var unmarked = 0;
        foreach (var entity in entities)
        {
            if (doc.ClassicArrayIds.Remove(entity.Id))
                unmarked++;
            else if (doc.ClassicArrayIds.Add(entity.Id))
                marked++;
        }

        return (marked, unmarked);
    }

    /// <summary>
    /// totalClassic is the set size after the toggle. When both counts are zero, the message
    /// reports no change.
    /// </summary>
    public static string FormatToggleMessage(int marked, int unmarked, int totalClassic)
    {
        if (marked > 0 && unmarked > 0)
            return $"CLASSARRAY: {marked} marked classic, {unmarked} unmarked ({totalClassic} total classic).";
        if (marked > 0)
            return $"CLASSARRAY: {marked} marked classic ({totalClassic} total classic).";
        if (unmarked > 0)
            return $"CLASSARRAY: {unmarked} unmarked ({totalClassic} total classic).";
        return "CLASSARRAY: no change.";
    }

    public static CommandResult ToggleClassicArray(CommandContext ctx, IReadOnlyList<Entity> entities)
    {
        // This guard covers direct callers that pass an empty list. OnEnter already checks its own
        // list.
        if (entities.Count == 0)
        {
            ctx.Msg("CLASSARRAY: chưa chọn đối tượng.");
            return CommandResult.Cancelled;
        }

        var (marked, unmarked) = ApplyToggle(ctx.Document, entities);
        ctx.Msg(FormatToggleMessage(marked, unmarked, ctx.Document.ClassicArrayIds.Count));
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
