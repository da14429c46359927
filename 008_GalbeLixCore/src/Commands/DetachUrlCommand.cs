/*
 * Collects entities, either from the existing selection or from clicks, and on Enter sends those
 * that carry a hyperlink to `HyperlinkCommand.ApplyHyperlink` with a null link and the command
 * name. Clicks only add to the selection. The actual change happens in `ApplyDetachUrl`, which
 * other callers can use directly with their own entity list.
 */
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>User-facing DETACHURL command.</summary>
public sealed class DetachUrlCommand : CadCommandBase
{
    public override string Name => "DETACHURL";

    public override void Start(CommandContext ctx)
    {
        Prompt = ctx.Document.SelectedEntities().Any()
            ? "Enter để gỡ hyperlink:"
            : "Chọn đối tượng có hyperlink (Enter khi xong):";
        ctx.Msg("DETACHURL — gỡ hyperlink khỏi đối tượng");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // The pick tolerance is 8 times the camera scale, so a scale of 0.25 gives 2.0 drawing
        // units.
        var tol = ctx.Camera.Scale * 8.0;
        var entity = SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings, false, false, false);
        // A click that hits nothing is ignored and the command keeps waiting.
        if (entity == null) return CommandResult.Continue;

        entity.IsSelected = true;
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        var entities = ctx.Document.SelectedEntities().ToList();
        if (entities.Count == 0)
        {
            ctx.Msg("DETACHURL: chọn ít nhất một đối tượng.");
            return CommandResult.Cancelled;
        }
        return ApplyDetachUrl(ctx, entities);
    }

    public static CommandResult ApplyDetachUrl(CommandContext ctx, IReadOnlyList<Entity> entities)
    {
        // A missing active construct ends the command as Completed, not Cancelled, after a message
        // and a redraw.
        if (ctx.Document.ActiveConstruct == null)
        {
            ctx.Msg("DETACHURL: không có construct active.");
            ctx.Redraw();
            return CommandResult.Completed;
        }

        // Entities without a hyperlink are dropped without a message. The command is cancelled
        // only when none remain.
        var targets = entities.Where(EntityHyperlink.HasHyperlink).ToList();
        if (targets.Count == 0)
        {
            ctx.Msg("DETACHURL: không có hyperlink để gỡ.");
            return CommandResult.Cancelled;
        }

        return HyperlinkCommand.ApplyHyperlink(ctx, targets, null, "DETACHURL");
    }
}
