/*
 * Edits one multiline's vertex list through a small state machine held in _step. The target comes
 * from a single preselected CadMline or from a click; a menu text then chooses M (move a vertex,
 * with the index given inline or asked next) or A (append a point at the end), and the following
 * click performs the edit. Both edits clone the entity before and after the change and push the
 * pair as one geometry undo step, then redraw and complete. _mline and _moveIndex carry the choice
 * between calls, so each handler checks the step before using them.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>MLEDIT — edit multiline vertices (MVP: Move vertex, Append vertex).</summary>
public sealed class MleditCommand : CadCommandBase
{
    private enum Step
    {
        Pick,
        Menu,
        MoveIndex,
        MovePoint,
        AppendPoint
    }

    /// <summary>
    /// Current stage of the dialogue; OnPoint and OnText act only in the stages they handle and
    /// ignore input otherwise.
    /// </summary>
    private Step _step;
    private CadMline? _mline;
    /// <summary>
    /// Index chosen for a move; -1 means none, and OnPoint will not move a vertex while it is
    /// negative.
    /// </summary>
    private int _moveIndex = -1;

    public override string Name => "MLEDIT";

    public override void Start(CommandContext ctx)
    {
        // Exactly one selected multiline skips picking and goes straight to the menu; zero or
        // several selected ones fall back to the pick prompt.
        _mline = GetPreselectedMline(ctx.Document);
        if (_mline != null)
        {
            _step = Step.Menu;
            Prompt = DescribeMenuPrompt(_mline);
            ctx.Msg(DescribeStatus(_mline));
            return;
        }

        _step = Step.Pick;
        _mline = null!;
        _moveIndex = -1;
        Prompt = "Chọn multiline:";
        ctx.Msg("MLEDIT — M=move vertex, A=append vertex (MVP)");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_step == Step.Pick)
        {
            var picked = TryPickMline(point, ctx, out var rejected);
            // A miss, or a hit on another entity type, keeps the command in Pick so the user can
            // click again.
            if (picked == null)
                return CommandResult.Continue;
            _mline = picked;
            _step = Step.Menu;
            Prompt = DescribeMenuPrompt(picked);
            ctx.Msg(DescribeStatus(picked));
            return CommandResult.Continue;
        }

        if (_step == Step.MovePoint && _mline != null && _moveIndex >= 0)
            return ApplyMoveVertex(ctx, _mline, _moveIndex, point);

        if (_step == Step.AppendPoint && _mline != null)
            return ApplyAppendVertex(ctx, _mline, point);

        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_mline == null)
            return CommandResult.Continue;

        if (_step == Step.MoveIndex)
        {
            if (!TryParseVertexIndex(text, _mline, out var idx))
            {
                ctx.Msg($"MLEDIT: chỉ số 0–{_mline.Vertices.Count - 1}.");
                return CommandResult.Continue;
            }

            _moveIndex = idx;
            _step = Step.MovePoint;
            Prompt = $"Chỉ vị trí mới cho vertex {idx}:";
            return CommandResult.Continue;
        }

        if (_step != Step.Menu)
            return CommandResult.Continue;

        var s = text.Trim();
        if (s.Length == 0)
            return CommandResult.Continue;

        if (s.StartsWith("M", StringComparison.OrdinalIgnoreCase))
        {
            // 'M2', 'M=2' and 'M 2' all select vertex 2 directly, because the index parser trims
            // spaces. A bare 'M' or an unparsable rest asks for the index next.
            var rest = s.Length > 1 ? s[1..].TrimStart('=') : "";
            if (rest.Length > 0 && TryParseVertexIndex(rest, _mline, out var idx))
            {
                _moveIndex = idx;
                _step = Step.MovePoint;
                Prompt = $"Chỉ vị trí mới cho vertex {idx}:";
                return CommandResult.Continue;
            }

            _step = Step.MoveIndex;
            Prompt = $"Chỉ số vertex (0–{_mline.Vertices.Count - 1}):";
            return CommandResult.Continue;
        }

        // Any text starting with A selects append, with no further argument read.
        if (s.StartsWith("A", StringComparison.OrdinalIgnoreCase))
        {
            _step = Step.AppendPoint;
            Prompt = "Chỉ điểm vertex mới (append cuối path):";
            return CommandResult.Continue;
        }

        ctx.Msg("MLEDIT: M=move vertex, A=append vertex.");
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter while picking cancels the command. In the move and append stages Enter does
        // nothing, so a point is still required.
        if (_step == Step.Pick)
            return CommandResult.Cancelled;
        if (_step == Step.Menu)
        {
            ctx.Msg("MLEDIT: M=move vertex, A=append vertex.");
            return CommandResult.Continue;
        }

        return CommandResult.Continue;
    }

    public static CadMline? GetPreselectedMline(ProjectDocument doc)
    {
        var selected = doc.SelectedEntities().OfType<CadMline>().ToList();
        return selected.Count == 1 ? selected[0] : null;
    }

    public static CadMline? TryPickMline(Vec2 point, CommandContext ctx, out bool rejected)
    {
        rejected = false;
        // The pick tolerance scales with the camera scale and is passed to the shared entity
        // picker.
        var pickPx = ctx.Camera.Scale * 8;
        var hit = SelectionService.PickEntity(ctx.Document, point, pickPx, ctx.Settings, false, false, false);
        if (hit == null)
            return null;

        if (hit is CadMline ml)
            return ml;

        ctx.Msg("MLEDIT: chọn CadMline.");
        rejected = true;
        return null;
    }

    public static string DescribeMenuPrompt(CadMline mline) =>
        $"M=Move vertex, A=Append (n={mline.Vertices.Count}, w={mline.Width:0.###}):";

    public static string DescribeStatus(CadMline mline) =>
        $"MLEDIT — {mline.Vertices.Count} vertices, width {mline.Width:0.###} mm.";

    public static bool TryParseVertexIndex(string text, CadMline mline, out int index)
    {
        index = -1;
        if (!int.TryParse(text.Trim(), out var i))
            return false;
        // Valid indices run from 0 to Count-1, so a multiline with no vertices accepts none.
        if (i < 0 || i >= mline.Vertices.Count)
            return false;
        index = i;
        return true;
    }

    public static CommandResult ApplyMoveVertex(CommandContext ctx, CadMline mline, int index, Vec2 newPoint)
    {
        // Checked again because the method is public; an out-of-range index cancels before the
        // list write.
        if (index < 0 || index >= mline.Vertices.Count)
        {
            ctx.Msg("MLEDIT: chỉ số vertex không hợp lệ.");
            return CommandResult.Cancelled;
        }

        // The before clone must be taken ahead of the assignment, or the undo entry would hold the
        // already moved state on both sides.
        var before = (CadMline)mline.CloneEntity();
        mline.Vertices[index] = newPoint;
        var after = (CadMline)mline.CloneEntity();
        ctx.PushGeometryUndo(mline, before, after, "MLEDIT Move");
        ctx.Msg($"MLEDIT: vertex {index} → ({newPoint.X:0.###}, {newPoint.Y:0.###}).");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult ApplyAppendVertex(CommandContext ctx, CadMline mline, Vec2 newPoint)
    {
        var before = (CadMline)mline.CloneEntity();
        // The point is appended with no check on the resulting geometry.
        mline.Vertices.Add(newPoint);
        var after = (CadMline)mline.CloneEntity();
        ctx.PushGeometryUndo(mline, before, after, "MLEDIT Append");
        ctx.Msg($"MLEDIT: append vertex ({newPoint.X:0.###}, {newPoint.Y:0.###}) — n={mline.Vertices.Count}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
