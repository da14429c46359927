/*
 * Reorders the entities of the document's active construct by moving the selected entities as one
 * block. The block can go to the end of the list (Front), to the start (Back), or directly after
 * or before a picked reference entity (Above/Under). Input moves through a step field: entity
 * picks, then a typed option keyword, then a reference pick for Above or Under, with the stored
 * mode carrying the keyword into that last step. ComputeReorder builds the new order as a pure
 * function. ApplyDrawOrder validates the inputs, writes the order back into the construct and
 * pushes an undo entry that switches between the before and after snapshots.
 */
using System.Runtime.InteropServices;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>DRAWORDER: thứ tự vẽ đối tượng trên construct active.</summary>
public sealed class DrawOrderCommand : CadCommandBase
{
    /// <summary>
    /// Input phases: Select and Reference accept point picks, while Option accepts only typed text
    /// or Enter.
    /// </summary>
    private enum Step
    {
        Select,
        Option,
        Reference,
    }

    private Step _step = Step.Select;
    /// <summary>
    /// Holds Above or Under between the keyword step and the reference pick; it is null until one
    /// of them is chosen.
    /// </summary>
    private DrawOrderMode? _mode;

    public override string Name => "DRAWORDER";

    public override void Start(CommandContext ctx)
    {
        _mode = null;
        // An existing selection skips the pick phase, so the command opens directly at the keyword
        // prompt.
        if (ctx.Document.SelectedEntities().Any())
        {
            _step = Step.Option;
            Prompt = "Thứ tự vẽ [Front/Back/Above/Under] <Front>:";
        }
        else
        {
            _step = Step.Select;
            Prompt = "Chọn đối tượng (Enter khi xong):";
        }

        ctx.Msg("DRAWORDER — F/B/A/U hoặc Front/Back/Above/Under");
    }

    /// <summary>
    /// Points during the Option step are ignored, so the keyword must be typed.
    /// </summary>
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx) =>
        _step switch
        {
            Step.Select => OnSelectPoint(point, ctx),
            Step.Reference => OnReferencePoint(point, ctx),
            _ => CommandResult.Continue,
        };

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_step)
        {
            case Step.Select:
                // Enter with nothing selected ends the command instead of advancing to the keyword
                // prompt.
                if (!ctx.Document.SelectedEntities().Any())
                {
                    ctx.Msg("DRAWORDER: chọn ít nhất một đối tượng.");
                    return CommandResult.Cancelled;
                }

                _step = Step.Option;
                Prompt = "Thứ tự vẽ [Front/Back/Above/Under] <Front>:";
                return CommandResult.Continue;
            case Step.Option:
                // Enter at the keyword prompt takes the default, Front.
                return ApplyMode(ctx, DrawOrderMode.Front);
            case Step.Reference:
                ctx.Msg("DRAWORDER: chọn đối tượng tham chiếu.");
                return CommandResult.Continue;
            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Text outside the keyword step is ignored, so typing can't add to the selection or choose
        // a reference.
        if (_step != Step.Option)
            return CommandResult.Continue;

        var input = text.Trim();
        if (string.IsNullOrEmpty(input))
            return ApplyMode(ctx, DrawOrderMode.Front);

        // An unknown keyword keeps the prompt open for another try.
        if (!TryParseMode(input, out var mode))
        {
            ctx.Msg("DRAWORDER: nhập F/Front, B/Back, A/Above hoặc U/Under.");
            return CommandResult.Continue;
        }

        return ApplyMode(ctx, mode);
    }

    private CommandResult OnSelectPoint(Vec2 point, CommandContext ctx)
    {
        // The pick tolerance is proportional to the camera scale: a scale of 0.5 gives 4 and a
        // scale of 2 gives 16.
        var tol = ctx.Camera.Scale * 8;
        var ent = SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings);
        if (ent == null)
            return CommandResult.Continue;

        // Picks only add to the selection; picking the same entity again leaves it selected.
        ent.IsSelected = true;
        return CommandResult.Continue;
    }

    private CommandResult OnReferencePoint(Vec2 point, CommandContext ctx)
    {
        var tol = ctx.Camera.Scale * 8;
        // The current selection is excluded from the search so that the reference can't be one of
        // the entities being moved.
        var selected = ctx.Document.SelectedEntities().ToList();
        var reference = PickReferenceEntity(ctx.Document, point, tol, selected, ctx.Settings);
        if (reference == null)
            return CommandResult.Continue;

        // Reaching the reference step with no stored mode ends the command.
        if (_mode == null)
            return CommandResult.Cancelled;

        return ApplyDrawOrder(ctx, selected, _mode.Value, reference);
    }

    /// <summary>Nearest visible selectable entity outside the active selection (reference for Above/Under).</summary>
    public static Entity? PickReferenceEntity(
        ProjectDocument doc,
        Vec2 world,
        double tol,
        IReadOnlyList<Entity> exclude,
        DraftingSettings? settings = null)
    {
        var excludeSet = new HashSet<Entity>(exclude);
        Entity? best = null;
        var bestDist = double.MaxValue;

        foreach (var ent in doc.ActiveEntities)
        {
            if (excludeSet.Contains(ent))
                continue;

            // When no layer matches the entity's LayerId, layer is null and matches neither
            // pattern, so the entity stays pickable.
            var layer = doc.Layers.FirstOrDefault(l => l.Id == ent.LayerId);
            if (layer is { IsVisible: false } or { IsLocked: true })
                continue;
            if (!PhaseSelectionFilter.IsSelectable(ent, settings))
                continue;
            if (!ent.HitTest(world, tol))
                continue;

            // Among the hit entities, the smallest pick distance wins; on a tie, the entity that
            // comes first in ActiveEntities is kept.
            var d = PickDistance(ent, world);
            if (d < bestDist)
            {
                bestDist = d;
                best = ent;
            }
        }

        return best;
    }

    internal static double PickDistance(Entity ent, Vec2 world)
    {
        var best = double.MaxValue;
        // The distance is the minimum over the entity's snap points.
        foreach (var sp in ent.GetSnapPoints())
        {
            var d = Vec2.Distance(world, sp);
            if (d < best)
                best = d;
        }

        // For a line, the distance to the whole segment also counts, so a click near the middle of
        // a long line scores by its distance from the line rather than from the endpoints.
        if (ent is CadLine line)
        {
            var d = CadLine.PointToSegmentDistance(world, line.Start, line.End);
            if (d < best)
                best = d;
        }

        return best;
    }

    private CommandResult ApplyMode(CommandContext ctx, DrawOrderMode mode)
    {
        var selected = ctx.Document.SelectedEntities().ToList();
        if (selected.Count == 0)
        {
            ctx.Msg("DRAWORDER: không có đối tượng được chọn.");
            return CommandResult.Cancelled;
        }

        // Above and Under can't finish yet: the mode is stored and the command waits for a
        // reference pick.
        if (mode is DrawOrderMode.Above or DrawOrderMode.Under)
        {
            _mode = mode;
            _step = Step.Reference;
            Prompt = mode == DrawOrderMode.Above
                ? "Chọn đối tượng phía dưới (Above):"
                : "Chọn đối tượng phía trên (Under):";
            return CommandResult.Continue;
        }

        return ApplyDrawOrder(ctx, selected, mode, null);
    }

    public static bool TryParseMode(string input, out DrawOrderMode mode)
    {
        // Front is assigned only because the out parameter must be set; the false return marks the
        // failure.
        mode = DrawOrderMode.Front;
        // Trimming and upper-casing make the match case-insensitive, so " a " parses as Above.
        var t = input.Trim().ToUpperInvariant();
        switch (t)
        {
            case "FRONT" or "F":
                mode = DrawOrderMode.Front;
                return true;
            case "BACK" or "B":
                mode = DrawOrderMode.Back;
                return true;
            case "ABOVE" or "A":
                mode = DrawOrderMode.Above;
                return true;
            case "UNDER" or "U":
                mode = DrawOrderMode.Under;
                return true;
            default:
                return false;
        }
    }

    /// <summary>Pure ordering: preserves relative order in each bucket; selected entities move together.</summary>
    public static List<Entity> ComputeReorder(
        IReadOnlyList<Entity> list,
        IReadOnlyList<Entity> selected,
        DrawOrderMode mode,
        Entity? reference)
    {
        // Both buckets keep list order, not selection order, and selected entities missing from
        // list are dropped. Example: list [A,B,C,D] with selection {D,B} gives sel [B,D] and rest
        // [A,C], so Front yields [A,C,B,D] and Back yields [B,D,A,C].
        var selSet = new HashSet<Entity>(selected);
        var ordered = list.ToList();
        var sel = ordered.Where(selSet.Contains).ToList();
        var rest = ordered.Where(e => !selSet.Contains(e)).ToList();

        // Continuing that example with reference C, Above yields [A,C,B,D] and Under yields
        // [A,B,D,C].
        return mode switch
        {
            DrawOrderMode.Front => [.. rest, .. sel],
            DrawOrderMode.Back => [.. sel, .. rest],
            DrawOrderMode.Above => InsertRelative(rest, sel, reference, after: true),
            DrawOrderMode.Under => InsertRelative(rest, sel, reference, after: false),
            _ => ordered,
        };
    }

    private static List<Entity> InsertRelative(
        List<Entity> rest,
        List<Entity> moving,
        Entity? reference,
        bool after)
    {
        // A null reference, or one not in rest, gives -1, and the block is appended at the end
        // just as with Front.
        var refIdx = rest.IndexOf(reference!);
        if (refIdx < 0)
            return [.. rest, .. moving];

        // Above inserts after the reference; Under inserts at its index, pushing the reference
        // after the block. rest is a fresh list built in ComputeReorder, so mutating it touches
        // nothing the caller holds.
        rest.InsertRange(after ? refIdx + 1 : refIdx, moving);
        return rest;
    }

    public static CommandResult ApplyDrawOrder(
        CommandContext ctx,
        IReadOnlyList<Entity> selected,
        DrawOrderMode mode,
        Entity? reference)
    {
        var construct = ctx.Document.ActiveConstruct;
        if (construct == null)
        {
            ctx.Msg("DRAWORDER: không có construct active.");
            return CommandResult.Cancelled;
        }

        if (selected.Count == 0)
        {
            ctx.Msg("DRAWORDER: không có đối tượng được chọn.");
            return CommandResult.Cancelled;
        }

        // The reference checks repeat here because this public method can be called without the
        // interactive steps.
        if (mode is DrawOrderMode.Above or DrawOrderMode.Under)
        {
            if (reference == null)
            {
                ctx.Msg("DRAWORDER: cần đối tượng tham chiếu.");
                return CommandResult.Cancelled;
            }

            if (selected.Contains(reference))
            {
                ctx.Msg("DRAWORDER: đối tượng tham chiếu không được nằm trong selection.");
                return CommandResult.Cancelled;
            }

            // A reference outside this construct's list would not be found by InsertRelative, and
            // the block would be appended as with Front.
            if (!construct.Entities.Contains(reference))
            {
                ctx.Msg("DRAWORDER: đối tượng tham chiếu không hợp lệ.");
                return CommandResult.Cancelled;
            }
        }

        // This snapshot is the undo target and the baseline for the no-change check.
        var before = construct.Entities.ToList();
        var after = ComputeReorder(before, selected, mode, reference);
        // An unchanged order completes without pushing an undo entry or redrawing.
        if (EntityListsEqual(before, after))
        {
            ctx.Msg("DRAWORDER: thứ tự không đổi.");
            return CommandResult.Completed;
        }

        ApplyEntityOrder(construct, after);

        // Undo rewrites the construct to the before snapshot and redo rewrites it to the after
        // list, each followed by a redraw.
        ctx.Undo.Push(new LambdaUndo(
            "DRAWORDER",
            () =>
            {
                ApplyEntityOrder(construct, before);
                ctx.Redraw();
            },
            () =>
            {
                ApplyEntityOrder(construct, after);
                ctx.Redraw();
            }));

        var modeLabel = mode switch
        {
            DrawOrderMode.Front => "Front",
            DrawOrderMode.Back => "Back",
            DrawOrderMode.Above => "Above",
            DrawOrderMode.Under => "Under",
            _ => mode.ToString(),
        };
        ctx.Msg($"DRAWORDER: {selected.Count} đối tượng → {modeLabel}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// The construct's own list is cleared and refilled, so the list object stays the same and only
    /// its contents change.
    /// </summary>
    internal static void ApplyEntityOrder(Construct construct, IReadOnlyList<Entity> order)
    {
        construct.Entities.Clear();
        construct.Entities.AddRange(order);
    }

    /// <summary>
    /// Lists count as equal when they have the same length and the same entity Id at every
    /// position.
    /// </summary>
    internal static bool EntityListsEqual(IReadOnlyList<Entity> a, IReadOnlyList<Entity> b)
    {
        if (a.Count != b.Count)
            return false;
        for (var i = 0; i < a.Count; i++)
        {
            if (a[i].Id != b[i].Id)
                return false;
        }

        return true;
    }
}
