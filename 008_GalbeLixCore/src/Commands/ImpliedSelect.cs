using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Chọn trước: pick đối tượng hoặc cửa sổ chọn trước khi lệnh xử lý phần tử.
/// Chế độ bỏ chọn = bỏ khỏi tập chọn; Enter khi không chọn gì = huỷ.
/// </summary>
internal static class ImpliedSelect
{
    /// <summary>Dung sai pick theo camera và settings.</summary>
    public static double PickTol(CommandContext ctx)
        => SelectionTolerance.Pick(ctx.Camera, ctx.Settings);

    public static bool HasSelection(CommandContext ctx)
        => ctx.Document.SelectedEntities().Any();

    /// <summary>Click-first: rect (trái→phải chọn, phải→trái bỏ) hoặc pick đơn (chế độ bỏ chọn thì bỏ).
    /// Luôn trả về Continue để tiếp tục chờ.</summary>
    public static CommandResult OnPoint(
        CommandContext ctx,
        Vec2 point,
        ref Vec2? boxStart,
        Action<Vec2?> setRubber)
    {
        // With no command manager present, selection runs in add mode.
        var drop = ctx.Commands?.DangBoChon ?? false;

        if (boxStart is { } start)
        {
            // Dragging left to right selects in window mode; dragging right to left selects in
            // crossing mode. In deselect mode the rectangle removes from the selection instead.
            var leftToRight = point.X >= start.X;
            SelectionService.SelectByRect(
                ctx.Document, start, point,
                drop ? SelectionMode.Subtract : SelectionMode.Window,
                leftToRight,
                ctx.Settings);
            // The box start is cleared and the rubber band removed after every rectangle, so the
            // next click begins a new pick.
            boxStart = null;
            setRubber(null);
            ctx.Msg(drop
                ? $"Còn {ctx.Document.SelectedEntities().Count()} đang chọn"
                : $"Đã chọn {ctx.Document.SelectedEntities().Count()}");
            ctx.Redraw();
            return CommandResult.Continue;
        }

        var hit = SelectionService.PickEntity(ctx.Document, point, PickTol(ctx), ctx.Settings, false, false, false);
        if (hit != null)
        {
            // A single pick takes the hit's whole group (PICKSTYLE), as the engine's own pick does;
            // in deselect mode it removes instead.
            SelectionService.SelectWithGroupExpand(ctx.Document, hit, drop ? SelectionMode.Remove : SelectionMode.Add, ctx.Settings);
            ctx.Msg(drop
                ? $"Còn {ctx.Document.SelectedEntities().Count()} đang chọn"
                : $"Đã chọn {ctx.Document.SelectedEntities().Count()}");
            ctx.Redraw();
            return CommandResult.Continue;
        }

        // A click that hits nothing becomes the first corner of a selection window, which the next
        // point completes.
        boxStart = point;
        setRubber(point);
        ctx.Msg("Chỉ góc đối diện của cửa sổ chọn:");
        return CommandResult.Continue;
    }

    /// <summary>Enter trong chờ-chọn: không có selection → Cancelled; có → chạy <paramref name="onReady"/>.</summary>
    public static CommandResult OnEnter(CommandContext ctx, Action onReady)
    {
        if (!HasSelection(ctx))
        {
            ctx.Msg("Không có đối tượng được chọn.");
            return CommandResult.Cancelled;
        }

        // Continue is returned after onReady, so the caller decides when the command ends.
        onReady();
        return CommandResult.Continue;
    }
}
