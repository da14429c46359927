/*
 * Covers TEXT/MTEXT entities with rectangular wipeout hatches and removes them again, both as
 * undoable edits. TextMaskCommand runs in two steps: first it toggles texts into the selection,
 * then it asks for a factor that scales the padding around each text's bounding box. Each mask
 * carries a tag built from its text's id, which is how later runs skip texts that already have a
 * mask and how TextUnmaskCommand finds the masks to delete. Both commands snapshot the active
 * construct's entity list before and after the change, and undo and redo swap in a whole snapshot
 * through ReplaceEntities.
 */
using System.Globalization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Mask a TEXT/MTEXT by placing a Wipeout (filled rectangle) behind it.
/// The mask is a real HATCH (IsWipeout + SuperHatchSource = "TextMask:&lt;guid&gt;")
/// so it can be found later and removed on unmask.
/// Offset = effective text height × factor (default 0.35), on all four sides
/// (left/right include the glyph-anchor padding of the horizontal justification).
/// </summary>
public sealed class TextMaskCommand : CadCommandBase
{
    /// <summary>
    /// Padding as a fraction of the effective text height; for a height of 2.5 this gives 0.875 on
    /// each side.
    /// </summary>
    public const double DefaultOffsetFactor = 0.35;

    private enum Step { Select, Offset }

    /// <summary>
    /// Select collects texts by picking; Offset waits for the factor and then applies.
    /// </summary>
    private Step _step;

    public override string Name => "TEXTMASK";

    public override void Start(CommandContext ctx)
    {
        _step = Step.Select;
        RubberBandFrom = null;
        // If texts are already selected, picking is skipped and the command goes straight to the
        // factor prompt.
        if (GetSelectedTexts(ctx).Count >= 1) { BeginOffset(ctx); return; }
        Prompt = "Chọn TEXT/MTEXT cần che nền (Enter khi xong):";
        ctx.Msg("TEXTMASK — tạo wipeout dưới chữ");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Points are ignored once the factor prompt is active.
        if (_step != Step.Select) return CommandResult.Continue;
        var e = ExpressToolSupport.Pick(ctx, point);
        if (e == null) return CommandResult.Continue;
        if (e is not CadText)
        {
            ctx.Msg("TEXTMASK: chọn CadText (TEXT/MTEXT).");
            return CommandResult.Continue;
        }
        // Picking a text toggles its selection, so clicking a selected text again removes it from
        // the set.
        e.IsSelected = !e.IsSelected;
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_step)
        {
            case Step.Select:
                if (GetSelectedTexts(ctx).Count < 1)
                {
                    ctx.Msg("TEXTMASK: chọn ít nhất 1 CadText.");
                    return CommandResult.Cancelled;
                }
                BeginOffset(ctx);
                return CommandResult.Continue;
            case Step.Offset:
                // Enter at the factor prompt applies the default factor.
                return ApplyTextMask(ctx, GetSelectedTexts(ctx), DefaultOffsetFactor);
            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Text typed during the pick step is ignored; only the factor prompt reads text.
        if (_step != Step.Offset) return CommandResult.Continue;
        var trimmed = text.Trim();
        if (trimmed.Length == 0) return ApplyTextMask(ctx, GetSelectedTexts(ctx), DefaultOffsetFactor);
        if (!TryParseOffsetFactor(trimmed, out double factor))
        {
            ctx.Msg($"TEXTMASK: hệ số offset > 0 (Enter = {DefaultOffsetFactor:0.##}).");
            return CommandResult.Continue;
        }
        return ApplyTextMask(ctx, GetSelectedTexts(ctx), factor);
    }

    private void BeginOffset(CommandContext ctx)
    {
        _step = Step.Offset;
        Prompt = $"Hệ số offset theo chiều cao chữ <{DefaultOffsetFactor:0.##}>:";
        ctx.Msg($"TEXTMASK — {GetSelectedTexts(ctx).Count} text; Enter = {DefaultOffsetFactor:0.##}");
    }

    public static List<CadText> GetSelectedTexts(CommandContext ctx)
        => ctx.Document.SelectedEntities().OfType<CadText>().ToList();

    public static bool TryParseOffsetFactor(string input, out double factor)
    {
        factor = DefaultOffsetFactor;
        if (string.IsNullOrWhiteSpace(input)) return false;
        var t = input.Trim();
        if (!double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out factor) &&
            !double.TryParse(t, NumberStyles.Float, CultureInfo.CurrentCulture, out factor))
            return false;
        // Zero and negative factors fail, and so does unparsable text, keeping the prompt open.
        return factor > 0;
    }

    /// <summary>Identity tag stored in SuperHatchSource for text-mask wipeouts.</summary>
    public static string MaskTag(Guid textId) => "TextMask:" + textId.ToString("N");

    /// <summary>
    /// Recognises any text-mask wipeout by prefix and flag, whichever text it belongs to.
    /// </summary>
    public static bool IsTextMask(Entity entity)
        => entity is CadHatch h && h.IsWipeout
            && h.SuperHatchSource != null
            && h.SuperHatchSource.StartsWith("TextMask:", StringComparison.Ordinal);

    /// <summary>
    /// Matches on the exact tag only, so any hatch carrying it counts whether or not IsWipeout is
    /// set.
    /// </summary>
    public static bool IsMaskFor(Entity entity, Guid textId)
        => entity is CadHatch h
            && string.Equals(h.SuperHatchSource, MaskTag(textId), StringComparison.Ordinal);

    public static List<CadHatch> FindMasks(ProjectDocument doc, Guid textId)
        => doc.ActiveEntities.OfType<CadHatch>().Where(h => IsMaskFor(h, textId)).ToList();

    /// <summary>
    /// Mask bounds for a text (world coords, model units): the axis-aligned box
    /// of the horizontal label — (-anchor - factor*h, -factor*h) → (-anchor + length + factor*h,
    /// height + factor*h) translated by the text position.
    /// </summary>
    public static (Vec2 min, Vec2 max) ComputeMaskBounds(CadText text, double offsetFactor)
    {
        // A non-positive factor falls back to 0.35 here, so direct callers of CreateMask still get
        // padding.
        if (offsetFactor <= 0) offsetFactor = DefaultOffsetFactor;
        double length = TCircleCommand.DoBeRong(text);
        double height = TCircleCommand.ApproximateHeight(text);
        double offset = TCircleCommand.EffectiveHeight(text) * offsetFactor;
        double anchorX = JustifyTextCommand.AnchorOffsetX(text.Justify, length);

        // Example: position (10,5), length 20, height 2.5, effective height 2.5, factor 0.35 and
        // anchorX 0 give offset 0.875, min (9.125, 4.125) and max (30.875, 8.375).
        var min = new Vec2(text.Position.X - anchorX - offset, text.Position.Y - offset);
        var max = new Vec2(text.Position.X - anchorX + length + offset, text.Position.Y + height + offset);
        return (min, max);
    }

    /// <summary>The wipeout entity for one text (not yet added to the construct).</summary>
    public static CadHatch CreateMask(CadText text, double offsetFactor)
    {
        var (min, max) = ComputeMaskBounds(text, offsetFactor);
        var corners = new List<Vec2>
        {
            new Vec2(min.X, min.Y),
            new Vec2(max.X, min.Y),
            new Vec2(max.X, max.Y),
            new Vec2(min.X, max.Y),
        };
        // The wipeout takes the text's layer and level, so the mask follows the text on those.
        var mask = WipeoutCommand.NewWipeout(corners, text.LayerId, text.LevelId);
        // The tag ties the mask to this text's id for later lookup by FindMasks.
        mask.SuperHatchSource = MaskTag(text.Id);
        return mask;
    }

    public static CommandResult ApplyTextMask(
        CommandContext ctx, IReadOnlyList<CadText> texts, double offsetFactor)
    {
        var construct = ctx.Document.ActiveConstruct;
        if (construct == null) { ctx.Msg("TEXTMASK: không có construct active."); return CommandResult.Cancelled; }
        if (texts.Count < 1) { ctx.Msg("TEXTMASK: cần ít nhất 1 CadText."); return CommandResult.Cancelled; }
        if (offsetFactor <= 0) { ctx.Msg("TEXTMASK: hệ số offset > 0."); return CommandResult.Cancelled; }

        // Snapshot taken before any insertion; undo restores exactly this order.
        var before = construct.Entities.ToList();
        var pairs = new List<(CadText text, CadHatch mask)>();
        int skippedEmpty = 0, skippedExisting = 0;
        foreach (var text in texts)
        {
            // A zero maximum line length means there is nothing to size a box from.
            if (TCircleCommand.MaxLineLength(text) == 0) { skippedEmpty++; continue; }
            // A text that already has a mask is skipped, so repeated runs never stack masks.
            if (FindMasks(ctx.Document, text.Id).Count > 0) { skippedExisting++; continue; }
            pairs.Add((text, CreateMask(text, offsetFactor)));
        }
        // The message names existing masks if at least one text was skipped for that reason,
        // otherwise empty text.
        if (pairs.Count == 0)
        {
            ctx.Msg(skippedExisting > 0
                ? "TEXTMASK: các chữ đã có mask sẵn (dùng TEXTUNMASK để gỡ)."
                : "TEXTMASK: chữ rỗng nên không tạo được mask.");
            return CommandResult.Cancelled;
        }

        // Insert each mask just before its text in draw order.
        foreach (var (text, mask) in pairs)
        {
            // The index is looked up fresh for each pair because earlier inserts shift positions;
            // a text not in the construct gets its mask appended at the end.
            int idx = construct.Entities.IndexOf(text);
            if (idx < 0) construct.Entities.Add(mask);
            else construct.Entities.Insert(idx, mask);
        }
        // The entity list changed, so the spatial index must be rebuilt before picking or
        // redrawing uses it.
        ctx.Document.InvalidateSpatialIndex();
        var after = construct.Entities.ToList();
        // Undo and redo replace the whole list with a snapshot, restoring both membership and draw
        // order.
        ctx.Undo.Push(new LambdaUndo("TEXTMASK",
            () => { ReplaceEntities(ctx, construct, before); ctx.Redraw(); },
            () => { ReplaceEntities(ctx, construct, after); ctx.Redraw(); }));
        string skipped = skippedEmpty + skippedExisting > 0
            ? $" (bỏ qua {skippedEmpty} chữ rỗng, {skippedExisting} chữ đã có mask)" : "";
        ctx.Msg($"TEXTMASK: {pairs.Count} mask, offset={offsetFactor:0.###}{skipped}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Swaps the construct's entity list for a stored order and invalidates the spatial index so
    /// lookups match it.
    /// </summary>
    internal static void ReplaceEntities(CommandContext ctx, Construct construct, IReadOnlyList<Entity> order)
    {
        construct.Entities.Clear();
        construct.Entities.AddRange(order);
        ctx.Document.InvalidateSpatialIndex();
    }
}

/// <summary>Removes the text-mask wipeouts belonging to the selected TEXT/MTEXT (undoable).</summary>
public sealed class TextUnmaskCommand : CadCommandBase
{
    public override string Name => "TEXTUNMASK";

    public override void Start(CommandContext ctx)
    {
        RubberBandFrom = null;
        // With a preselection, Enter alone removes the masks; otherwise the user picks texts
        // first.
        if (TextMaskCommand.GetSelectedTexts(ctx).Count >= 1)
        {
            Prompt = "Enter để gỡ mask của các chữ đang chọn:";
            ctx.Msg($"TEXTUNMASK — {TextMaskCommand.GetSelectedTexts(ctx).Count} text đang chọn");
            return;
        }
        Prompt = "Chọn TEXT/MTEXT cần gỡ mask (Enter khi xong):";
        ctx.Msg("TEXTUNMASK — gỡ wipeout do TEXTMASK tạo");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        var e = ExpressToolSupport.Pick(ctx, point);
        if (e == null) return CommandResult.Continue;
        // Only CadText entities can be toggled; picking a hatch or any other entity leaves the
        // selection unchanged.
        if (e is not CadText)
        {
            ctx.Msg("TEXTUNMASK: chọn CadText (TEXT/MTEXT).");
            return CommandResult.Continue;
        }
        e.IsSelected = !e.IsSelected;
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
        => ApplyTextUnmask(ctx, TextMaskCommand.GetSelectedTexts(ctx));

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Only empty input acts like Enter; any typed text is ignored.
        if (text.Trim().Length != 0) return CommandResult.Continue;
        return OnEnter(ctx);
    }

    public static CommandResult ApplyTextUnmask(CommandContext ctx, IReadOnlyList<CadText> texts)
    {
        var construct = ctx.Document.ActiveConstruct;
        if (construct == null) { ctx.Msg("TEXTUNMASK: không có construct active."); return CommandResult.Cancelled; }
        if (texts.Count < 1) { ctx.Msg("TEXTUNMASK: chọn ít nhất 1 CadText."); return CommandResult.Cancelled; }

        var masks = new List<CadHatch>();
        foreach (var text in texts)
            foreach (var m in TextMaskCommand.FindMasks(ctx.Document, text.Id))
                if (!masks.Contains(m)) masks.Add(m);
        if (masks.Count == 0)
        {
            ctx.Msg("TEXTUNMASK: các chữ được chọn không có mask nào của TEXTMASK.");
            return CommandResult.Cancelled;
        }

        // Snapshot before removal so undo can put the masks back in their original draw positions.
        var before = construct.Entities.ToList();
        // Removal only touches the active construct's entity list.
        foreach (var mask in masks) construct.Entities.Remove(mask);
        ctx.Document.InvalidateSpatialIndex();
        var after = construct.Entities.ToList();
        ctx.Undo.Push(new LambdaUndo("TEXTUNMASK",
            () => { TextMaskCommand.ReplaceEntities(ctx, construct, before); ctx.Redraw(); },
            () => { TextMaskCommand.ReplaceEntities(ctx, construct, after); ctx.Redraw(); }));
        ctx.Msg($"TEXTUNMASK: gỡ {masks.Count} mask.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
