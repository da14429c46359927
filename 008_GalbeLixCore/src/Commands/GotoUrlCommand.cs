/*
 * Opens the hyperlink attached to one drawing entity. When the command starts with exactly one
 * selected entity that has a hyperlink, that entity is used at once. Otherwise it prompts and
 * picks the entity nearest the clicked point within a tolerance based on the camera scale,
 * ignoring picks without a hyperlink. ApplyGotoUrl reads and trims the link and passes it to the
 * context's OpenUrl callback when one is set. Without the callback it only echoes the link as a
 * message.
 */
using System.Linq;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands
{
    public sealed class GotoUrlCommand : CadCommandBase
    {
        public override string Name => "GOTOURL";

        public override void Start(CommandContext ctx)
        {
            // With a valid preselection the link is opened directly from Start and no prompt is
            // set. Because Start returns nothing, the Completed result of ApplyGotoUrl is not used
            // here.
            var preselected = GetPreselectedHyperlinkEntity(ctx.Document);
            if (preselected != null)
            {
                ctx.Msg("GOTOURL — mở hyperlink trên đối tượng");
                ApplyGotoUrl(ctx, preselected);
                return;
            }

            Prompt = "Chọn đối tượng có hyperlink:";
            ctx.Msg("GOTOURL — mở hyperlink trên đối tượng");
        }

        public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
        {
            var target = TryPickHyperlinkEntity(point, ctx, out var rejected);
            // Clicking empty space or an entity without a hyperlink returns Continue, so the user
            // can click again. The rejection message was already printed by
            // TryPickHyperlinkEntity.
            if (target == null) return CommandResult.Continue;

            return ApplyGotoUrl(ctx, target);
        }

        public override CommandResult OnEnter(CommandContext ctx)
        {
            // Enter completes only if a single hyperlinked entity is still selected and does not
            // open the link a second time. Any other selection cancels the command.
            if (GetPreselectedHyperlinkEntity(ctx.Document) != null)
                return CommandResult.Completed;

            ctx.Msg("GOTOURL: cần chọn đối tượng có hyperlink.");
            return CommandResult.Cancelled;
        }

        public static Entity GetPreselectedHyperlinkEntity(ProjectDocument doc)
        {
            var selected = doc.SelectedEntities().ToList();
            // Zero or several selected entities count as no preselection, even if every one of
            // them has a hyperlink.
            if (selected.Count != 1) return null;

            var entity = selected[0];
            return EntityHyperlink.HasHyperlink(entity) ? entity : null;
        }

        public static Entity TryPickHyperlinkEntity(Vec2 point, CommandContext ctx, out bool rejected)
        {
            rejected = false;
            // Pick tolerance grows linearly with the camera scale; for example, a scale of 0.5
            // gives a tolerance of 4.
            var tol = ctx.Camera.Scale * 8;
            var entity = SelectionService.PickEntity(
                ctx.Document,
                point,
                tol,
                ctx.Settings,
                false,
                false,
                false);

            // Nothing under the point produces no message. Only a hit without a hyperlink sets
            // rejected and prints a message.
            if (entity == null) return null;
            if (EntityHyperlink.HasHyperlink(entity)) return entity;

            ctx.Msg("GOTOURL: đối tượng không có hyperlink.");
            rejected = true;
            return null;
        }

        public static CommandResult ApplyGotoUrl(CommandContext ctx, Entity entity)
        {
            var uri = EntityHyperlink.GetUri(entity);
            // An entity can pass HasHyperlink and still have a blank URI here. That case prints
            // the no-hyperlink message but still completes.
            if (string.IsNullOrWhiteSpace(uri))
            {
                ctx.Msg("GOTOURL: đối tượng không có hyperlink.");
                return CommandResult.Completed;
            }

            var normalized = uri.Trim();

            // OpenUrl is a delegate supplied by the host. When it is null the trimmed link is only
            // shown as text.
            if (ctx.OpenUrl != null)
            {
                ctx.OpenUrl(normalized);
                ctx.Msg("GOTOURL: " + normalized);
            }
            else
            {
                ctx.Msg("GOTOURL: " + normalized + " (App chưa wire OpenUrl)");
            }

            return CommandResult.Completed;
        }
    }
}
