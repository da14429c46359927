/*
 * Attaches a URL to the selected entities, or removes it, as a single undo step. If anything is
 * already selected, Start goes straight to the URL step. Otherwise it begins a picking step in
 * which each click selects the entity under the cursor, and Enter moves on once something is
 * selected. At the URL step, typed text (or Enter, which clears) goes to ApplyHyperlink. That
 * method snapshots each entity's old Hyperlink, applies the change, pushes a LambdaUndo that
 * restores or reapplies it, then reports and redraws.
 */
using System.Linq;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// HYPERLINK — attach or remove a hyperlink URL on one or more entities.
/// Clearing: Enter with no input, or typing 'R'. Each change is pushed as one undo step.
/// </summary>
public sealed class HyperlinkCommand : CadCommandBase
{
    private Step _step;

    public override string Name => "HYPERLINK";

    public override void Start(CommandContext ctx)
    {
        _step = ctx.Document.SelectedEntities().Any()
            ? Step.Url
            : Step.Select;
        Prompt = _step == Step.Url
            ? "URL (Enter/R = xóa):"
            : "Chọn đối tượng (Enter khi xong):";
        ctx.Msg("HYPERLINK — gán/xóa hyperlink cho đối tượng");
    }

    /// <summary>
    /// Blank input, R and REMOVE, in any case, mean removal and yield null. Any other trimmed text
    /// becomes the URL unchanged. The method returns true in every case.
    /// </summary>
    public static bool TryParseUrlInput(string input, out string? url)
    {
        var trimmed = input.Trim();
        if (string.IsNullOrEmpty(trimmed)
            || trimmed.Equals("R", StringComparison.OrdinalIgnoreCase)
            || trimmed.Equals("REMOVE", StringComparison.OrdinalIgnoreCase))
        {
            url = null;
            return true;
        }

        url = trimmed;
        return true;
    }

    public static CommandResult ApplyHyperlink(
        CommandContext ctx,
        IReadOnlyList<Entity> entities,
        string? url)
    {
        return ApplyHyperlink(ctx, entities, url, "HYPERLINK");
    }

    public static CommandResult ApplyHyperlink(
        CommandContext ctx,
        IReadOnlyList<Entity> entities,
        string? url,
        string commandName)
    {
        // With no active construct, nothing changes and the result is Completed rather than
        // Cancelled.
        if (ctx.Document.ActiveConstruct == null)
        {
            ctx.Msg($"{commandName}: không có construct active.");
            ctx.Redraw();
            return CommandResult.Completed;
        }

        // Copying the targets fixes the set, so undo and redo act on the same entities even if the
        // selection changes later.
        var targets = entities.ToList();
        if (targets.Count == 0)
        {
            ctx.Msg($"{commandName}: không có đối tượng được chọn.");
            return CommandResult.Cancelled;
        }

        // The old values are captured before the loop below mutates them, pairing each entity with
        // its prior Hyperlink.
        var before = targets
            .Select(e => (e, e.Hyperlink))
            .ToList();

        foreach (var e in targets)
        {
            if (url == null)
                EntityHyperlink.Set(e, null);
            else
                EntityHyperlink.AttachUrl(e, url);
        }

        // The change has already been applied above. The redo closure repeats it with the same
        // captured URL and targets.
        ctx.Undo.Push(new LambdaUndo(
            commandName,
            () =>
            {
                // Undo assigns the saved values directly instead of going through EntityHyperlink.
                foreach (var (e, v) in before)
                    e.Hyperlink = v;
                ctx.Redraw();
            },
            () =>
            {
                foreach (var e in targets)
                {
                    if (url == null)
                        EntityHyperlink.Set(e, null);
                    else
                        EntityHyperlink.AttachUrl(e, url);
                }
                ctx.Redraw();
            }));

        if (url == null)
        {
            ctx.Msg($"{commandName}: đã xóa hyperlink trên {targets.Count} đối tượng.");
        }
        else
        {
            ctx.Msg($"{commandName}: {targets.Count} đối tượng → '{url}'.");
        }
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_step != Step.Select) return CommandResult.Continue;
        // The pick tolerance is 8 times the camera scale; at a scale of 0.5 that is 4.
        var tol = ctx.Camera.Scale * 8;
        var hit = SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings);
        if (hit == null) return CommandResult.Continue;
        // Clicks only add to the selection. A miss leaves the selection untouched.
        hit.IsSelected = true;
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_step == Step.Select)
        {
            // Enter with nothing selected cancels the command instead of asking for a URL.
            if (!ctx.Document.SelectedEntities().Any())
            {
                ctx.Msg("HYPERLINK: chọn ít nhất một đối tượng.");
                return CommandResult.Cancelled;
            }
            _step = Step.Url;
            Prompt = "URL (Enter/R = xóa):";
            return CommandResult.Continue;
        }
        // Enter at URL step = clear.
        return ApplyHyperlink(ctx, ctx.Document.SelectedEntities().ToList(), null);
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_step != Step.Url) return CommandResult.Continue;
        // The result is ignored because TryParseUrlInput always returns true.
        TryParseUrlInput(text, out var normalized);
        return ApplyHyperlink(ctx, ctx.Document.SelectedEntities().ToList(), normalized);
    }

    private enum Step { Select, Url }
}
