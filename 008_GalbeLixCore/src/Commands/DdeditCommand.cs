/*
 * Runs a two-step text edit: a point pick, then new content. `TryPickTextEntity` accepts
 * `CadText`, `CadAttributeDef` and `CadDimension` within a tolerance scaled from the camera.
 * Single-line text, attribute defaults and dimension overrides are applied by `ApplyEdit`, which
 * clones the entity before and after and pushes a geometry undo. Multiline `CadText` instead takes
 * a snapshot at pick time and hands it to `MtEditCommand.ApplyEdit`. While in that step,
 * `InPlaceEdit` and the `TrySetInPlace*` methods change the live entity directly, which is why
 * `KhoiPhuc` copies the snapshot back on Enter, empty text or cancel.
 */
using System;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DDEDIT / TEXTEDIT / MTEDIT — chỉnh nội dung <see cref="CadText"/> một dòng (TEXT),
/// đoạn nhiều dòng (MTEXT → gọi <see cref="Commands.MtEditCommand.ApplyEdit"/>) hoặc
/// <see cref="CadAttributeDef"/> mặc định.
/// </summary>
public sealed class DdeditCommand : CadCommandBase, IInPlaceTextEdit
{
    /// <summary>
    /// Command name reported by `Name` and used in messages. It always comes out of the constructor
    /// trimmed and upper-case.
    /// </summary>
    private readonly string _ten;
    private Step _step = Step.Pick;
    private Entity _target;
    /// <summary>
    /// Snapshot of a multiline target taken at pick time. It is non-null only until the edit is
    /// applied or restored.
    /// </summary>
    private Entity _truoc;

    /// <summary>Lệnh DDEDIT gốc.</summary>
    public DdeditCommand() : this("DDEDIT")
    {
    }

    /// <summary>Biến thể tên khác nhau (TEXTEDIT/MTEDIT) — cùng hành vi.</summary>
    public DdeditCommand(string ten)
    {
        // Null or whitespace falls back to "DDEDIT", and " textedit " becomes "TEXTEDIT".
        _ten = string.IsNullOrWhiteSpace(ten) ? "DDEDIT" : ten.Trim().ToUpperInvariant();
    }

    public override string Name => _ten;

    public override void Start(CommandContext ctx)
    {
        // All state is reset here, so a reused instance always starts at Pick with no target or
        // snapshot.
        _step = Step.Pick;
        _target = null;
        _truoc = null;
        ExpectsFreeText = false;
        Prompt = "Chọn chữ, thuộc tính hoặc kích thước:";
        ctx.Msg(_ten + " — sửa nội dung text (CadText / CadAttributeDef default)");
    }

    /// <summary>
    /// <see cref="CadText"/> nhiều dòng đang sửa tại bước nội dung — kênh đoạn nhiều dòng
    /// (<see cref="Commands.MtEditCommand.ApplyEdit"/>); nhánh một dòng giữ nguyên hành vi cũ.
    /// </summary>
    private CadText MTextDangSua
        => _step == Step.Content && _target is CadText ct && ct.IsMultiline
            ? ct
            : null;

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Points are ignored once a target is chosen, so clicking cannot replace the entity
        // mid-edit.
        if (_step != Step.Pick)
            return CommandResult.Continue;

        // A miss and a wrong entity type both return null, leaving the command in Pick. The
        // `rejected` flag is not consulted here.
        Entity hit = TryPickTextEntity(point, ctx, out bool rejected);
        if (hit == null)
            return CommandResult.Continue;

        _target = hit;
        _step = Step.Content;
        string current = GetCurrentContent(hit);
        // Tells the host to deliver the next input as free text for the content step.
        ExpectsFreeText = true;
        if (hit is CadText mtHit && mtHit.IsMultiline)
        {
            // The snapshot is taken before any in-place format, width or column changes, so
            // restoring undoes all of them.
            _truoc = mtHit.CloneEntity();
            Prompt = "Nội dung mới (hiện \"" + mtHit.DisplayContent + "\", Enter = giữ):";
        }
        else
        {
            Prompt = hit is CadDimension
                ? "Chữ kích thước mới (hiện \"" + current + "\", <> = trị số đo, Enter = về trị số đo):"
                : "Nội dung mới (hiện \"" + current + "\"):";
        }
        ctx.Msg(_ten + " — " + DescribeEntity(hit) + ".");
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Text typed before a target is picked is ignored.
        if (_step != Step.Content || _target == null)
            return CommandResult.Continue;
        CadText mt = MTextDangSua;
        if (mt != null)
        {
            // An empty reply to a multiline edit means keep the original. It restores the snapshot
            // and cancels, unlike the single-line path where empty text is applied.
            if (string.IsNullOrEmpty(text))
                return GiuEvrofen(ctx);
            CommandResult rMt = Commands.MtEditCommand.ApplyEdit(ctx, mt, _truoc, text);
            // Cleared after handing off, so a later `OnCancel` cannot overwrite the applied edit
            // with the old state.
            _truoc = null;
            return rMt;
        }
        return ApplyEdit(ctx, _target, text);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (MTextDangSua != null)
            return GiuEvrofen(ctx);
        // On the single-line path Enter applies an empty string. This clears `CadText` content or
        // an attribute default, and sets a dimension override to null.
        if (_step == Step.Content && _target != null)
            return ApplyEdit(ctx, _target, "");
        // Enter while still picking cancels the command; in any other state it keeps waiting.
        return _step == Step.Pick ? CommandResult.Cancelled : CommandResult.Continue;
    }

    public override void OnCancel(CommandContext ctx)
    {
        KhoiPhuc(ctx);
        base.OnCancel(ctx);
    }

    /// <summary>Đường enter một dòng dùng chung: khôi phục bản chụp nếu đang sửa MTEXT, rồi hủy.</summary>
    private CommandResult GiuEvrofen(CommandContext ctx)
    {
        KhoiPhuc(ctx);
        ctx.Msg(_ten + ": giữ nguyên (hủy).");
        return CommandResult.Cancelled;
    }

    private void KhoiPhuc(CommandContext ctx)
    {
        // Does nothing without a `CadText` target and a snapshot, so calling it twice has no
        // further effect.
        if (!(_target is CadText ct) || _truoc == null)
            return;
        Undo.EntityGeometry.CopyGeom(_truoc, ct);
        // After copying the snapshot geometry back, the spatial index is invalidated and the view
        // redrawn, so picking and display use the restored entity.
        ctx.Document.InvalidateSpatialIndex();
        ctx.Redraw();
        _truoc = null;
    }

    /// <summary>Khung soạn thảo tại chỗ của <see cref="CadText"/> nhiều dòng đang sửa; null khi không áp dụng.</summary>
    public InPlaceTextFrame InPlaceEdit
    {
        get
        {
            CadText ct = MTextDangSua;
            if (ct == null)
                return null;
            // Example: with `Height` 2.5, 3 lines and `LineStep` 1.6, the height is 2.5 × (1 + 2 ×
            // 1.6) = 10.5. A `LineCount` of 0 is clamped to 1, giving just `Height`.
            int nDong = System.Math.Max(1, ct.LineCount);
            double chieuCao = ct.Height * (1.0 + (nDong - 1) * ct.LineStep);
            return new InPlaceTextFrame(ct.FrameTopLeft(ct.WrapWidthMm), ct.WrapWidthMm, chieuCao,
                ct.Height, ct.RotationDeg, ct.Justify, ct.LineSpacingFactor,
                ct.Content, true, ct.ColumnCount, ct.StyleName);
        }
    }

    public bool TrySetInPlaceFormat(double? textHeightMm, TextJustify? justify, double? lineSpacingFactor)
    {
        CadText ct = MTextDangSua;
        if (ct == null)
            return false;
        // Null or non-positive height and spacing are ignored. The method returns true whenever a
        // multiline edit is active, even if nothing changed.
        if (textHeightMm.HasValue && textHeightMm.Value > 0)
            ct.Height = textHeightMm.Value;
        if (justify.HasValue)
            ct.Justify = justify.Value;
        if (lineSpacingFactor.HasValue && lineSpacingFactor.Value > 0)
            ct.LineSpacingFactor = lineSpacingFactor.Value;
        return true;
    }

    /// <summary>Áp ribbon MTEXT Columns cho <see cref="CadText"/> nhiều dòng đang sửa tại bước nội dung.</summary>
    public bool TrySetInPlaceColumns(int? count, double? gutterMm, double? columnHeightMm)
    {
        CadText ct = MTextDangSua;
        if (ct == null)
            return false;
        // Zero is accepted for count, gutter and height, and negatives are ignored.
        if (count.HasValue && count.Value >= 0)
            ct.ColumnCount = count.Value;
        if (gutterMm.HasValue && gutterMm.Value >= 0)
            ct.ColumnGutterMm = gutterMm.Value;
        if (columnHeightMm.HasValue && columnHeightMm.Value >= 0)
            ct.ColumnHeightMm = columnHeightMm.Value;
        return true;
    }

    public bool TrySetInPlaceWidth(double widthMm)
    {
        CadText ct = MTextDangSua;
        if (ct == null || double.IsNaN(widthMm) || double.IsInfinity(widthMm))
            return false;
        // NaN and infinity are rejected, and smaller widths are raised to `BeRongKhungToiThieu`.
        ct.WrapWidthMm = Math.Max(widthMm, ct.BeRongKhungToiThieu);
        return true;
    }

    public bool TrySetInPlaceStyle(string styleName)
    {
        CadText ct = MTextDangSua;
        if (ct == null || string.IsNullOrWhiteSpace(styleName))
            return false;
        // The style name is trimmed but not checked against any style table here.
        ct.StyleName = styleName.Trim();
        return true;
    }

    /// <summary>Chọn một <see cref="CadText"/> hoặc <see cref="CadAttributeDef"/> tại bước Pick.</summary>
    /// <param name="rejected">Đặt true khi trúng entity khác → in “chọn TEXT/MTEXT/ATTDEF”.</param>
    public static Entity TryPickTextEntity(Vec2 point, CommandContext ctx, out bool rejected)
    {
        rejected = false;
        // The pick radius is proportional to `ctx.Camera.Scale`, eight times that value.
        double tol = ctx.Camera.Scale * 8.0;
        Entity hit = SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings);
        if (hit == null)
            return null;
        if (hit is CadText || hit is CadAttributeDef || hit is CadDimension)
            return hit;

        // The message always names DDEDIT because this method is static and has no `_ten`.
        ctx.Msg("DDEDIT: chọn chữ (TEXT/MTEXT), thuộc tính (ATTDEF) hoặc kích thước.");
        rejected = true;
        return null;
    }

    public static string GetCurrentContent(Entity entity)
    {
        return entity switch
        {
            CadText ct => ct.Content,
            CadAttributeDef ad => ad.DefaultValue,
            CadDimension dim => string.IsNullOrEmpty(dim.TextOverride) ? "<>" : dim.TextOverride,
            _ => ""
        };
    }

    public static string DescribeEntity(Entity entity)
    {
        return entity switch
        {
            CadText ct => "CadText \"" + ct.DisplayContent + "\"",
            CadAttributeDef ad => $"ATTDEF tag {ad.Tag}, default \"{ad.DisplayText}\"",
            CadDimension dim => "kích thước \"" + Geometry.DimInspectGeometry.LabelText(dim, null) + "\"",
            _ => "?"
        };
    }

    /// <summary>Áp chuỗi mới lên cùng entity đã chọn (bước Content / in-place).</summary>
    public static CommandResult ApplyEdit(CommandContext ctx, Entity entity, string newContent)
    {
        // This guard covers callers that pass an entity not produced by `TryPickTextEntity`.
        if (entity is not (CadText or CadAttributeDef or CadDimension))
        {
            ctx.Msg("DDEDIT: chỉ áp dụng cho chữ, thuộc tính hoặc kích thước.");
            return CommandResult.Cancelled;
        }

        // Clones taken around the single mutation give the undo entry exact before and after
        // states.
        var before = entity.CloneEntity();
        switch (entity)
        {
            case CadText ct:
                ct.Content = newContent;
                break;
            case CadAttributeDef ad:
                ad.DefaultValue = newContent;
                break;
            case CadDimension dim:
                // A blank or whitespace reply clears the override to null, rather than storing
                // spaces.
                dim.TextOverride = string.IsNullOrWhiteSpace(newContent) ? null : newContent;
                break;
        }

        var after = entity.CloneEntity();
        ctx.PushGeometryUndo(entity, before, after, "DDEDIT");
        ctx.Msg("DDEDIT — " + DescribeEntity(entity) + ".");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private enum Step
    {
        Pick,
        Content
    }
}
