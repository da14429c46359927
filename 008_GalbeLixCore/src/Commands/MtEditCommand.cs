/*
 * Edits the content of a multi-line CadText (MTEXT) and records the change for undo; single-line
 * CadText is turned away with a pointer to DDEDIT. A preselected MTEXT goes straight to the
 * content step; otherwise a point pick chooses the target. Entering the content step keeps a clone
 * of the entity. While in that step, the IInPlaceTextEdit setters change style, width, format and
 * columns on the live entity. Typed text goes through ApplyEdit, which pushes one geometry undo
 * from the clone to the new state; Enter, empty text or cancel copy the clone back over the
 * entity.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>MTEDIT</c> — sửa nội dung MTEXT; từ chối <see cref="CadText"/> một dòng.
/// </summary>
public sealed class MtEditCommand : CadCommandBase, IInPlaceTextEdit
{
    public const string SingleLineRejectMessage =
        "MTEDIT: chỉ sửa MTEXT (nhiều dòng). TEXT một dòng dùng DDEDIT.";

    /// <summary>
    /// Pick waits for a point; Content waits for new text and is the only step in which the
    /// in-place frame and setters work.
    /// </summary>
    private enum Step
    {
        Pick,
        Content,
    }

    private Step _step;
    /// <summary>
    /// The live entity, not a copy: the in-place setters and KhoiPhucEvrofenTrang write into it
    /// directly.
    /// </summary>
    private CadText? _target;
    /// <summary>Bản sao thuộc tính trước edit — dùng cho Undo (cùng entity instance).</summary>
    private Entity? _truoc;

    public override string Name => "MTEDIT";

    public override void Start(CommandContext ctx)
    {
        // Both fields are reset so a later restore can only touch an entity chosen in this run.
        _target = null;
        _truoc = null;
        CadText? preselected = GetPreselectedMText(ctx.Document.SelectedEntities());
        if (preselected != null)
        {
            BeginContent(preselected, ctx);
            return;
        }

        // The message only explains why the selection was not used; the command still goes on to
        // wait for a pick.
        if (HasOnlySingleLineTextSelected(ctx.Document.SelectedEntities()))
            ctx.Msg(SingleLineRejectMessage);

        _step = Step.Pick;
        Prompt = "Chọn MTEXT:";
        ctx.Msg("MTEDIT — sửa nội dung text nhiều dòng (MTEXT)");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_step != Step.Pick)
            return CommandResult.Continue;

        // TryPickMText already prints the reason for a wrong hit, so a null result just keeps
        // waiting.
        CadText? t = TryPickMText(point, ctx, out _);
        if (t == null)
            return CommandResult.Continue;

        BeginContent(t, ctx);
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_step != Step.Content || _target == null)
            return CommandResult.Continue;

        // Empty text acts as cancel and restores the clone, which also undoes any in-place format,
        // width or column change.
        if (string.IsNullOrEmpty(text))
            return CancelKeepOriginal(ctx);

        // Passing _truoc makes the undo's before-state the clone taken when editing began, so
        // in-place changes are undone together with the content.
        return ApplyEdit(ctx, _target, _truoc, text);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // In the content step Enter keeps the original; in the pick step it ends the command as
        // cancelled.
        if (_step == Step.Content && _target != null)
            return CancelKeepOriginal(ctx);
        if (_step == Step.Pick)
            return CommandResult.Cancelled;
        return CommandResult.Continue;
    }

    private void BeginContent(CadText target, CommandContext ctx)
    {
        _target = target;
        // The clone must be taken before any in-place setter runs, because those setters write
        // straight into the entity.
        _truoc = target.CloneEntity();
        _step = Step.Content;
        Prompt = "Nội dung mới (hiện \"" + target.Content + "\", Enter = giữ):";
        ctx.Msg("MTEDIT — MTEXT \"" + target.DisplayContent + "\".");
    }

    private CommandResult CancelKeepOriginal(CommandContext ctx)
    {
        KhoiPhucEvrofenTrang(ctx);
        ctx.Msg("MTEDIT: giữ nguyên (hủy).");
        return CommandResult.Cancelled;
    }

    public override void OnCancel(CommandContext ctx)
    {
        KhoiPhucEvrofenTrang(ctx);
        base.OnCancel(ctx);
    }

    private void KhoiPhucEvrofenTrang(CommandContext ctx)
    {
        // Nothing is restored when no entity was reached or the clone was already used; clearing
        // _truoc afterwards makes a second call do nothing.
        if (_target == null || _truoc == null)
            return;
        EntityGeometry.CopyGeom(_truoc, _target);
        // Restored height, width or columns can change the entity's extent, so the spatial index
        // is invalidated before the redraw.
        ctx.Document.InvalidateSpatialIndex();
        ctx.Redraw();
        _truoc = null;
    }

    /// <summary>Khung editor trên canvas cho MTEXT đang sửa.</summary>
    public InPlaceTextFrame? InPlaceEdit
    {
        get
        {
            if (_step != Step.Content || _target is not { } text)
                return null;

            // Frame height grows with lines: Height 2.5, 3 lines and LineStep 1.6 give 2.5 × (1 +
            // 2 × 1.6) = 10.5; a LineCount of 0 counts as one line.
            int lineCount = Math.Max(1, text.LineCount);
            double width = text.WrapWidthMm;
            double topLeftHeight = text.Height * (1.0 + (lineCount - 1) * text.LineStep);
            return new InPlaceTextFrame(
                text.FrameTopLeft(width),
                width,
                topLeftHeight,
                text.Height,
                text.RotationDeg,
                text.Justify,
                text.LineSpacingFactor,
                text.Content,
                true,
                text.ColumnCount,
                text.StyleName);
        }
    }

    public bool TrySetInPlaceStyle(string styleName)
    {
        if (_step != Step.Content || _target is not { } text)
            return false;
        // A blank style name is refused; others are stored trimmed, with no check that the style
        // exists.
        if (string.IsNullOrWhiteSpace(styleName))
            return false;
        text.StyleName = styleName.Trim();
        return true;
    }

    public bool TrySetInPlaceWidth(double widthMm)
    {
        if (_step != Step.Content || _target is not { } text)
            return false;
        if (double.IsNaN(widthMm) || double.IsInfinity(widthMm))
            return false;
        // Widths below BeRongKhungToiThieu are raised to it rather than refused; only NaN and
        // infinity are refused.
        text.WrapWidthMm = Math.Max(widthMm, text.BeRongKhungToiThieu);
        return true;
    }

    public bool TrySetInPlaceFormat(double? textHeightMm, TextJustify? justify, double? lineSpacingFactor)
    {
        if (_step != Step.Content || _target is not { } text)
            return false;
        // Each argument is optional; a null or non-positive height or spacing is skipped, yet the
        // method still returns true in the content step.
        if (textHeightMm.HasValue && textHeightMm.Value > 0)
            text.Height = textHeightMm.Value;
        if (justify.HasValue)
            text.Justify = justify.Value;
        if (lineSpacingFactor.HasValue && lineSpacingFactor.Value > 0)
            text.LineSpacingFactor = lineSpacingFactor.Value;
        return true;
    }

    public bool TrySetInPlaceColumns(int? count, double? gutterMm, double? columnHeightMm)
    {
        if (_step != Step.Content || _target is not { } text)
            return false;
        // Zero is accepted for count, gutter and column height; negative values are skipped
        // without a message.
        if (count.HasValue && count.Value >= 0)
            text.ColumnCount = count.Value;
        if (gutterMm.HasValue && gutterMm.Value >= 0)
            text.ColumnGutterMm = gutterMm.Value;
        if (columnHeightMm.HasValue && columnHeightMm.Value >= 0)
            text.ColumnHeightMm = columnHeightMm.Value;
        return true;
    }

    /// <summary>Entity này có phải MTEXT (nhiều dòng) không?</summary>
    public static bool IsMText(Entity? entity)
    {
        // Null or any non-CadText gives false.
        return entity is CadText t && t.IsMultiline;
    }

    /// <summary>MTEXT đang chọn sẵn (dùng trước MTEDIT); rỗng nếu không có.</summary>
    public static CadText? GetPreselectedMText(IEnumerable<Entity> selected)
    {
        // Only the first multi-line CadText in selection order is used.
        return selected.OfType<CadText>().FirstOrDefault(t => t.IsMultiline);
    }

    /// <summary>Có chọn sẵn <see cref="CadText"/> nhưng tất cả đều một dòng?</summary>
    public static bool HasOnlySingleLineTextSelected(IEnumerable<Entity> selected)
    {
        List<CadText> texts = selected.OfType<CadText>().ToList();
        // A selection with no CadText at all returns false, so Start shows no reject message for
        // it.
        return texts.Count > 0 && texts.All(t => !t.IsMultiline);
    }

    /// <summary>MTEXT trong selection hiện tại (có thể nhiều).</summary>
    public static List<CadText> GetSelectedMTexts(CommandContext ctx)
    {
        return ctx.Document.SelectedEntities()
            .OfType<CadText>()
            .Where(t => t.IsMultiline)
            .ToList();
    }

    /// <summary>Pick MTEXT tại điểm — từ chối <see cref="CadText"/> một dòng.</summary>
    public static CadText? TryPickMText(Vec2 point, CommandContext ctx, out bool rejected)
    {
        rejected = false;
        // Pick tolerance follows the camera: eight times Camera.Scale, e.g. a scale of 0.5 gives
        // 4.0.
        double tol = ctx.Camera.Scale * 8.0;
        Entity? hit = SelectionService.PickEntity(
            ctx.Document, point, tol, ctx.Settings, false);
        if (hit == null)
            return null;

        if (hit is CadText text && text.IsMultiline)
            return text;

        // rejected tells a wrong hit apart from an empty hit; both return null.
        if (hit is CadText)
        {
            ctx.Msg(SingleLineRejectMessage);
            rejected = true;
            return null;
        }

        ctx.Msg("MTEDIT: chọn CadText nhiều dòng (MTEXT).");
        rejected = true;
        return null;
    }

    /// <summary>Áp nội dung đã edit (hoặc unchanged).</summary>
    public static CommandResult ApplyEdit(CommandContext ctx, CadText text, string newContent)
    {
        return ApplyEdit(ctx, text, null, newContent);
    }

    /// <summary>
    /// Without a snapshot the clone is taken now, after any earlier changes to text, so in effect
    /// only the content is compared and recorded.
    /// </summary>
    public static CommandResult ApplyEdit(
        CommandContext ctx,
        CadText text,
        Entity? snapshot,
        string newContent)
    {
        // A single-line target ends as Cancelled, not Completed.
        if (!text.IsMultiline)
        {
            ctx.Msg(SingleLineRejectMessage);
            return CommandResult.Cancelled;
        }

        var truoc = snapshot ?? text.CloneEntity();
        // Null content becomes empty, and line breaks are normalised before both the comparison
        // and the store.
        string normalized = CadText.NormalizeLineBreaks(newContent ?? "");
        // Unchanged content, format and columns create no undo entry.
        if (truoc is CadText snapT
            && string.Equals(snapT.Content, normalized, StringComparison.Ordinal)
            && snapT.Height.Equals(text.Height)
            && snapT.Justify == text.Justify
            && snapT.LineSpacingFactor.Equals(text.LineSpacingFactor)
            && snapT.WrapWidthMm.Equals(text.WrapWidthMm)
            && string.Equals(snapT.StyleName, text.StyleName, StringComparison.Ordinal)
            && snapT.ColumnCount == text.ColumnCount
            && snapT.ColumnGutterMm.Equals(text.ColumnGutterMm)
            && snapT.ColumnHeightMm.Equals(text.ColumnHeightMm))
        {
            // Nothing is written: every compared property matches the snapshot, so the entity
            // already equals it.
            ctx.Msg("MTEDIT: không đổi.");
            ctx.Redraw();
            return CommandResult.Completed;
        }

        // Content is written before cloning so the after-state given to PushGeometryUndo holds the
        // new text.
        text.Content = normalized;
        var sau = text.CloneEntity();
        ctx.PushGeometryUndo(text, truoc, sau, "MTEDIT");

        ctx.Msg("MTEDIT — \"" + text.DisplayContent + "\".");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
