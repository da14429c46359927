/*
 * Two commands that work on dimensional constraints without moving any geometry. DcConvertCommand
 * marks clicked entities as selected. On Enter it measures every selected circle, arc and line
 * through DimensionalConstraintCommand.TryMeasure and stores one constraint per measurable entity,
 * all under one undo step. DcDisplayCommand shows or hides those constraints from an S/H answer,
 * or toggles them on Enter. Both paths go through SetVisible, which pushes an undo step and
 * redraws.
 */
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Chuyển các đối tượng đã chọn thành ràng buộc kích thước theo số đo hiện tại:
/// đường tròn/cung thành bán kính, đoạn thẳng thành chiều dài. Chọn các đối tượng rồi Enter.
/// Đối tượng loại khác thì bỏ qua.
/// </summary>
public sealed class DcConvertCommand : CadCommandBase
{
    public override string Name => "DCCONVERT";

    public override void Start(CommandContext ctx)
    {
        Prompt = "Chọn đối tượng cần chuyển rồi Enter:";
        ctx.Msg("DCCONVERT — chuyển kích thước sang ràng buộc kích thước");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // The tolerance follows the camera scale: a scale of 0.5 gives 4.
        var tol = ctx.Camera.Scale * 8;
        var entity = SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings, false, false, false);
        // Misses are ignored silently. Picks join the document selection, so entities already
        // selected before the command are converted as well.
        if (entity != null)
        {
            entity.IsSelected = true;
            ctx.Redraw();
        }
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        var selected = ctx.Document.SelectedEntities().ToList();
        if (selected.Count == 0)
        {
            ctx.Msg("DCCONVERT: chưa chọn đối tượng nào.");
            return CommandResult.Cancelled;
        }

        var store = ctx.Document.Constraints;
        var added = new List<DimensionalConstraint>();
        foreach (var entity in selected)
        {
            // Circles and arcs become radius constraints and lines become aligned (true length)
            // constraints. Other types map to null and are skipped without a message.
            var kind = entity switch
            {
                CadCircle => DimensionalConstraintKind.Radius,
                CadArc => DimensionalConstraintKind.Radius,
                CadLine => DimensionalConstraintKind.Aligned,
                _ => (DimensionalConstraintKind?)null
            };
            // An arc whose radius TryMeasure cannot find is skipped as well. The stored value is
            // the present measurement: a line from (0,0) to (3,4) gives 5, under a name built from
            // the "d" prefix.
            if (kind is { } kd && DimensionalConstraintCommand.TryMeasure(kd, entity, null, out var value, out _))
            {
                var constraint = new DimensionalConstraint
                {
                    Name = store.NextName(kd == DimensionalConstraintKind.Radius ? "rad" : "d"),
                    Kind = kd,
                    FirstId = entity.Id,
                    Value = value
                };
                store.Add(constraint);
                added.Add(constraint);
            }
        }

        // When no constraint was created, no undo step is pushed.
        if (added.Count == 0)
        {
            ctx.Msg("DCCONVERT: không có đối tượng nào chuyển được.");
            return CommandResult.Cancelled;
        }

        // Undo removes the whole batch from store.Dimensional by Id, and redo adds the same
        // instances back.
        ctx.Undo.Push(new LambdaUndo(
            "DCCONVERT",
            () => store.Dimensional.RemoveAll(d => added.Any(a => a.Id == d.Id)),
            () => { foreach (var d in added) store.Add(d); }));
        ctx.Msg($"DCCONVERT: tạo {added.Count} ràng buộc kích thước.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}

/// <summary>
/// Bật/tắt hiển thị ràng buộc kích thước trên màn hình.
/// </summary>
public sealed class DcDisplayCommand : CadCommandBase
{
    public override string Name => "DCDISPLAY";

    public override void Start(CommandContext ctx)
    {
        var stateText = ctx.Document.Constraints.DimensionalVisible ? "đang hiện" : "đang ẩn";
        Prompt = "Hiện hay ẩn [S(how)/H(ide)]:";
        ctx.Msg("DCDISPLAY — ràng buộc kích thước " + stateText + ".");
    }

    /// <summary>
    /// Only the first character counts and case is ignored, so "show", "s" and "Hide" all work.
    /// Blank input keeps waiting, and any other text prints a hint.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        if (trimmed.Length == 0)
        {
            return CommandResult.Continue;
        }
        bool? visible = null;
        if (trimmed.StartsWith("S", System.StringComparison.OrdinalIgnoreCase))
        {
            visible = true;
        }
        else if (trimmed.StartsWith("H", System.StringComparison.OrdinalIgnoreCase))
        {
            visible = false;
        }
        if (visible == null)
        {
            ctx.Msg("DCDISPLAY: gõ S để hiện hoặc H để ẩn.");
            return CommandResult.Continue;
        }

        return SetVisible(ctx, visible.Value);
    }

    public override CommandResult OnEnter(CommandContext ctx) =>
        SetVisible(ctx, !ctx.Document.Constraints.DimensionalVisible);

    /// <summary>
    /// Uses no instance state. The undo step is pushed even when visibility does not change, and
    /// both its undo and redo redraw.
    /// </summary>
    public static CommandResult SetVisible(CommandContext ctx, bool visible)
    {
        var store = ctx.Document.Constraints;
        var before = store.DimensionalVisible;
        store.DimensionalVisible = visible;
        ctx.Undo.Push(new LambdaUndo(
            "DCDISPLAY",
            () => { store.DimensionalVisible = before; ctx.Redraw(); },
            () => { store.DimensionalVisible = visible; ctx.Redraw(); }));
        ctx.Msg("DCDISPLAY: ràng buộc kích thước " + (visible ? "hiện" : "ẩn") + ".");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
