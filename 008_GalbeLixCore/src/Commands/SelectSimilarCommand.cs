/*
 * Selects every active entity that has the same runtime type and layer as a seed entity. The seed
 * comes from the current selection, either when the command starts or when Enter is pressed, or
 * else from a click picked within a tolerance scaled by the camera. ApplySelectSimilar replaces
 * the selection through SelectSimilar, then reports the count, a type label and the layer name,
 * and redraws.
 */
using System;
using System.Linq;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

/// <summary>
/// SELECTSIMILAR — chọn đối tượng cùng loại và layer với đối tượng mẫu.
/// </summary>
public sealed class SelectSimilarCommand : CadCommandBase
{
    public override string Name => "SELECTSIMILAR";

    public override void Start(CommandContext ctx)
    {
        // If something is already selected, the command finishes at once: the first selected
        // entity becomes the seed, the active command is released and no prompt is shown.
        var seed = ctx.Document.SelectedEntities().FirstOrDefault();
        if (seed is not null)
        {
            ApplySelectSimilar(ctx, seed);
            ctx.Commands?.ReleaseActive();
            return;
        }

        Prompt = "Chọn đối tượng mẫu:";
        ctx.Msg("SELECTSIMILAR — chọn đối tượng cùng loại và layer");
    }

    public override CommandResult OnPoint(Geometry.Vec2 point, CommandContext ctx)
    {
        // The tolerance is eight times the camera scale, so a scale of 0.5 gives a pick radius of
        // 4.0.
        double pickTol = ctx.Camera.Scale * 8.0;
        var seed = SelectionService.PickEntity(ctx.Document, point, pickTol, ctx.Settings, false, false, false);
        // A click that hits nothing keeps the command waiting for another point.
        if (seed is null)
            return CommandResult.Continue;

        return ApplySelectSimilar(ctx, seed);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        var seed = ctx.Document.SelectedEntities().FirstOrDefault();
        if (seed is null)
        {
            ctx.Msg("SELECTSIMILAR: chọn một đối tượng mẫu.");
            return CommandResult.Continue;
        }

        return ApplySelectSimilar(ctx, seed);
    }

    public static bool MatchesSimilar(Entity entity, Entity seed)
    {
        // Types must match exactly, so a subclass never matches its base type.
        if (entity.GetType() != seed.GetType())
            return false;

        return entity.LayerId == seed.LayerId;
    }

    /// <summary>
    /// Known entity classes map to fixed labels. Any other type has every "Cad" removed from its
    /// class name and the rest uppercased, so a class named CadSpline would read SPLINE.
    /// </summary>
    public static string GetEntityTypeLabel(Entity entity) => entity switch
    {
        CadLine => "LINE",
        CadPolyline => "PLINE",
        CadCircle => "CIRCLE",
        CadArc => "ARC",
        CadText => "TEXT",
        CadBlockReference => "INSERT",
        CadHatch => "HATCH",
        _ => entity.GetType().Name.Replace("Cad", "", StringComparison.Ordinal).ToUpperInvariant()
    };

    public static int SelectSimilar(Document.ProjectDocument doc, Entity seed)
    {
        // The old selection is cleared first, so the result holds only matches. The seed counts
        // itself when it is among the active entities.
        doc.ClearSelection();
        int count = 0;
        foreach (var entity in doc.ActiveEntities)
        {
            if (!MatchesSimilar(entity, seed))
                continue;

            entity.IsSelected = true;
            count++;
        }

        return count;
    }

    public static CommandResult ApplySelectSimilar(CommandContext ctx, Entity seed)
    {
        int count = SelectSimilar(ctx.Document, seed);
        string typeLabel = GetEntityTypeLabel(seed);
        // A seed whose layer id is not found in Layers is reported with layer '?'.
        string layerName = ctx.Document.Layers.FirstOrDefault(l => l.Id == seed.LayerId)?.Name ?? "?";
        ctx.Msg($"SELECTSIMILAR: {count} đối tượng ({typeLabel}, layer '{layerName}').");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
