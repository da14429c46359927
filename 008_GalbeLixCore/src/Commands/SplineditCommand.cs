/*
 * A command that edits exactly one spline, taken from a single-spline preselection or picked with
 * a click. It offers two edits: toggling closure and moving one control point. _step goes from
 * Pick to Menu, then through MoveIndex to MovePoint, while _spline and _moveIndex hold the target
 * between callbacks. Each edit clones the spline before and after changing it in place, passes
 * both clones to PushGeometryUndo, redraws, and completes the command.
 */
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// SPLINEDIT (MVP): chọn 1 spline → [C] đóng/mở, [M] dịch 1 control point.
/// </summary>
public sealed class SplineditCommand : CadCommandBase
{
    /// <summary>
    /// MovePoint is only acted on when both _spline and a valid _moveIndex are set.
    /// </summary>
    private enum Step { Pick, Menu, MoveIndex, MovePoint }

    private Step _step;
    private CadSpline? _spline;
    /// <summary>
    /// -1 means no control point has been chosen; OnPoint moves a point only when this is
    /// non-negative.
    /// </summary>
    private int _moveIndex = -1;

    public override string Name => "SPLINEDIT";

    public override void Start(CommandContext ctx)
    {
        // A preselection skips picking only when exactly one spline is selected. Zero or several
        // splines fall back to the Pick step.
        _spline = GetPreselectedSpline(ctx.Document);
        if (_spline != null)
        {
            _step = Step.Menu;
            Prompt = DescribeMenuPrompt(_spline);
            ctx.Msg(DescribeStatus(_spline));
            return;
        }

        _step = Step.Pick;
        _spline = null;
        _moveIndex = -1;
        Prompt = "Chọn spline:";
        ctx.Msg("SPLINEDIT — C=close/open, M=move control point (MVP)");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_step == Step.Pick)
        {
            // A miss or a non-spline hit keeps the Pick step, so the user can click again.
            var spline = TryPickSpline(point, ctx, out var rejected);
            if (spline is null)
                return CommandResult.Continue;

            _spline = spline;
            _step = Step.Menu;
            Prompt = DescribeMenuPrompt(spline);
            ctx.Msg(DescribeStatus(spline));
            return CommandResult.Continue;
        }

        if (_step == Step.MovePoint && _spline != null && _moveIndex >= 0)
            return ApplyMoveControlPoint(ctx, _spline, _moveIndex, point);

        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Text is ignored until a spline has been chosen.
        if (_spline == null)
            return CommandResult.Continue;

        if (_step == Step.MoveIndex)
        {
            // A non-numeric or out-of-range index keeps the MoveIndex step and shows the valid
            // range, for example 0–4 for five points.
            if (!TryParseControlPointIndex(text, _spline, out int idx))
            {
                ctx.Msg($"SPLINEDIT: chỉ số 0–{_spline.ControlPoints.Count - 1}.");
                return CommandResult.Continue;
            }

            _moveIndex = idx;
            _step = Step.MovePoint;
            Prompt = $"Chỉ vị trí mới cho control point {idx}:";
            return CommandResult.Continue;
        }

        if (_step != Step.Menu)
            return CommandResult.Continue;

        var key = text.Trim();
        if (key.Length == 0)
            return CommandResult.Continue;

        // Only the first letter is checked, ignoring case, so "c" and "close" both toggle closure.
        if (key.StartsWith("C", System.StringComparison.OrdinalIgnoreCase))
            return ApplyCloseToggle(ctx, _spline);

        if (key.StartsWith("M", System.StringComparison.OrdinalIgnoreCase))
        {
            // M can carry its index inline: "M2" or "M=2" goes straight to MovePoint for index 2.
            // An invalid inline index falls back to asking for the index.
            string rest = key.Length > 1 ? key[1..].TrimStart('=') : "";
            if (rest.Length > 0 && TryParseControlPointIndex(rest, _spline, out int inlineIdx))
            {
                _moveIndex = inlineIdx;
                _step = Step.MovePoint;
                Prompt = $"Chỉ vị trí mới cho control point {inlineIdx}:";
                return CommandResult.Continue;
            }

            _step = Step.MoveIndex;
            Prompt = $"Chỉ số control point (0–{_spline.ControlPoints.Count - 1}):";
            return CommandResult.Continue;
        }

        ctx.Msg("SPLINEDIT: C=close/open, M=move control point.");
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter cancels only before a spline is chosen. In later steps it never ends the command,
        // and in the menu it only repeats the options.
        if (_step == Step.Pick)
            return CommandResult.Cancelled;

        if (_step == Step.Menu)
        {
            ctx.Msg("SPLINEDIT: C=close/open, M=move control point.");
            return CommandResult.Continue;
        }

        return CommandResult.Continue;
    }

    public static CadSpline? GetPreselectedSpline(ProjectDocument doc)
    {
        // Other selected entity kinds are ignored, so only the number of selected splines matters.
        var selected = doc.SelectedEntities().OfType<CadSpline>().ToList();
        return selected.Count == 1 ? selected[0] : null;
    }

    public static CadSpline? TryPickSpline(Vec2 point, CommandContext ctx, out bool rejected)
    {
        rejected = false;
        // Same 8-times-camera-scale pick radius as SPLINE.
        var hit = SelectionService.PickEntity(ctx.Document, point, ctx.Camera.Scale * 8, ctx.Settings);
        if (hit is null)
            return null;

        if (hit is not CadSpline spline)
        {
            ctx.Msg("SPLINEDIT: chọn CadSpline.");
            rejected = true;
            return null;
        }

        return spline;
    }

    public static string DescribeMenuPrompt(CadSpline spline)
        => $"C=Close/Open, M=Move CP (closed={spline.IsClosed}, n={spline.ControlPoints.Count}):";

    public static string DescribeStatus(CadSpline spline)
        => $"SPLINEDIT — {spline.ControlPoints.Count} control points, closed={spline.IsClosed}.";

    public static bool TryParseControlPointIndex(string text, CadSpline spline, out int index)
    {
        index = -1;
        // Parses with the current culture. Accepted indices run from 0 to count minus 1.
        if (!int.TryParse(text.Trim(), out int parsed))
            return false;

        if (parsed < 0 || parsed >= spline.ControlPoints.Count)
            return false;

        index = parsed;
        return true;
    }

    public static CommandResult ApplyCloseToggle(CommandContext ctx, CadSpline spline)
    {
        // Opening is always allowed, but closing needs at least three control points, the same
        // rule SPLINE uses for closed curves.
        if (!spline.IsClosed && spline.ControlPoints.Count < 3)
        {
            ctx.Msg("SPLINEDIT Close: cần ≥3 control points.");
            return CommandResult.Cancelled;
        }

        // Clones taken just before and after the change give PushGeometryUndo both geometries for
        // this edit.
        var before = (CadSpline)spline.CloneEntity();
        spline.IsClosed = !spline.IsClosed;
        var after = (CadSpline)spline.CloneEntity();
        ctx.PushGeometryUndo(spline, before, after, "SPLINEDIT Close");
        ctx.Msg(spline.IsClosed ? "SPLINEDIT: spline đã đóng." : "SPLINEDIT: spline đã mở.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult ApplyMoveControlPoint(
        CommandContext ctx,
        CadSpline spline,
        int index,
        Vec2 newPoint)
    {
        // Checked again because callers can pass any index; an out-of-range index cancels without
        // touching the spline.
        if (index < 0 || index >= spline.ControlPoints.Count)
        {
            ctx.Msg("SPLINEDIT: chỉ số control point không hợp lệ.");
            return CommandResult.Cancelled;
        }

        var before = (CadSpline)spline.CloneEntity();
        // The point is written in place, so the spline already in the document changes directly;
        // the clones around this line keep the old and new geometry.
        spline.ControlPoints[index] = newPoint;
        var after = (CadSpline)spline.CloneEntity();
        ctx.PushGeometryUndo(spline, before, after, $"SPLINEDIT Move CP");
        ctx.Msg($"SPLINEDIT: control point {index} → ({newPoint.X:0.###}, {newPoint.Y:0.###}).");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
