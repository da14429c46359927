/*
 * Attaches a hyperlink URL to entities in two steps tracked by _step: pick entities, then type the
 * URL. If a selection already exists, Start skips straight to the URL step. Each click adds the
 * entity under the cursor to the document selection, and Enter moves on. The typed URL and the
 * selected entities then go to HyperlinkCommand.ApplyHyperlink.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>ATTACHURL — gan URL hyperlink cho doi tuong (map AutoCAD).</summary>
public sealed class AttachUrlCommand : CadCommandBase
{
    public override string Name => "ATTACHURL";

    private Step _step;

    public override void Start(CommandContext ctx)
    {
        _step = ctx.Document.SelectedEntities().Any() ? Step.Url : Step.Select;
        Prompt = _step == Step.Url
            ? "URL:"
            : "Chọn đối tượng (Enter khi xong):";
        ctx.Msg("ATTACHURL — gán hyperlink URL cho đối tượng");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_step != Step.Select)
            return CommandResult.Continue;

        // The pick tolerance is eight times the camera scale. For example, Scale 0.25 gives 2.0.
        var pixel = ctx.Camera.Scale * 8d;
        var hit = SelectionService.PickEntity(ctx.Document, point, pixel, ctx.Settings);
        if (hit is null)
            return CommandResult.Continue;
        // Clicks only add to the selection. Clicking an already selected entity does not deselect
        // it.
        hit.IsSelected = true;
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_step == Step.Select)
        {
            if (!ctx.Document.SelectedEntities().Any())
            {
                ctx.Msg("ATTACHURL: chọn ít nhất một đối tượng.");
                // Enter with nothing selected ends the command as Cancelled instead of advancing
                // to the URL step.
                return CommandResult.Cancelled;
            }
            _step = Step.Url;
            Prompt = "URL:";
            return CommandResult.Continue;
        }

        // In the URL step, Enter applies nothing. The command waits for non-empty text.
        ctx.Msg("ATTACHURL: nhập URL.");
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_step != Step.Url)
            return CommandResult.Continue;

        var url = text.Trim();
        if (string.IsNullOrEmpty(url))
        {
            ctx.Msg("ATTACHURL: nhập URL.");
            return CommandResult.Continue;
        }

        // Takes a list snapshot of the current selection before handing it to ApplyHyperlink.
        var selected = ctx.Document.SelectedEntities().ToList();
        return HyperlinkCommand.ApplyHyperlink(ctx, selected, url, "ATTACHURL");
    }

    /// <summary>
    /// Static entry for callers that already have the entities. An empty URL ends the command with
    /// Cancelled, not the re-prompt that OnText gives.
    /// </summary>
    public static CommandResult ApplyAttachUrl(CommandContext ctx,
        IReadOnlyList<Entity> entities, string url)
    {
        var trimmed = url.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            ctx.Msg("ATTACHURL: nhập URL.");
            return CommandResult.Cancelled;
        }

        return HyperlinkCommand.ApplyHyperlink(ctx, entities, trimmed, "ATTACHURL");
    }

    private enum Step
    {
        Select,
        Url,
    }
}
