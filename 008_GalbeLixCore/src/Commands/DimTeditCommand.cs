/*
 * Moves the text of one dimension entity or sets its text angle. Start either takes a preselected
 * dimension or waits in the Pick step for a clicked one. BeginEdit then stores it in _target and
 * switches to NewTextPoint, where a clicked point, a keyword L/R/C/H, or A followed by a number
 * finishes the edit. Each change clones the dimension before and after, pushes both to the
 * geometry undo, then redraws.
 */
using System.Globalization;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

public sealed class DimTeditCommand : CadCommandBase
{
    private enum Step { Pick, NewTextPoint }
    private Step _step;
    private CadDimension? _target;
    private bool _askAngle;            // đang hỏi GÓC CHỮ qua dòng lệnh

    public override string Name => "DIMTEDIT";

    // Cửa NHẬP LIỆU qua DÒNG LỆNH: chỉ nhận vị trí chữ (L/R/C/H) hoặc góc chữ
    // (A/Angle rồi số) — cho người chỉ gõ không cần chuột. Không đụng chữ ghi đè (để DIMEDIT).
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Typed input is ignored until a dimension has been chosen, so text entered during the
        // Pick step does nothing.
        if (_step != Step.NewTextPoint || _target == null) return CommandResult.Continue;
        string t = (text ?? "").Trim();
        if (t.Length == 0) return CommandResult.Continue;

        if (_askAngle)
        {
            if (!NumberInput.TryParse(t, out double deg))
            {
                ctx.Msg("DIMTEDIT: góc chữ phải là số.");
                return CommandResult.Continue;
            }
            _askAngle = false;
            var truocG = _target.CloneEntity();
            // Stored as an invariant string with up to four decimals, so 30.123456 becomes
            // "30.1235". The two clones around it give undo the old and new state.
            _target.StyleOverrides["textangle"] = deg.ToString("0.####", CultureInfo.InvariantCulture);
            ctx.PushGeometryUndo(_target, truocG, _target.CloneEntity(), Name);
            ctx.Redraw();
            return CommandResult.Completed;
        }
        if (DimContinueCommand.Key(t, "A", "ANGLE"))              // a=góc chữ
        {
            // The next OnText call is read as the angle number instead of a keyword.
            _askAngle = true; ExpectsNumericText = true;
            Prompt = "Góc chữ kích thước:";
            return CommandResult.Continue;
        }

        Vec2? dat; // null = về chỗ mặc định
        if (DimContinueCommand.Key(t, "L", "LEFT")) dat = Along(_target, 0.15);
        else if (DimContinueCommand.Key(t, "R", "RIGHT")) dat = Along(_target, 0.85);
        else if (DimContinueCommand.Key(t, "C", "CENTER")) dat = Along(_target, 0.50);
        else if (DimContinueCommand.Key(t, "H", "HOME")) dat = null;
        else
        {
            ctx.Msg("DIMTEDIT: chỉ một điểm, hoặc L / R / C / H / A.");
            return CommandResult.Continue;
        }
        var truoc = _target.CloneEntity();
        _target.DatViTriChu(dat, ctx.Document.DimStyles);
        ctx.PushGeometryUndo(_target, truoc, _target.CloneEntity(), Name);
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Slides along the Start–End segment by fraction t and adds the offset of DimLinePoint from
    /// the segment midpoint. Example: Start (0,0), End (10,0), DimLinePoint (5,3), t 0.15 gives
    /// foot (1.5,0), midpoint (5,0), offset (0,3) and result (1.5,3), which lies on the dimension
    /// line near the left end.
    /// </summary>
    private static Vec2 Along(CadDimension dim, double t)
    {
        var a = dim.Start; var b = dim.End;
        var chan = new Vec2(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);
        var phuong = new Vec2((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0);
        var off = dim.DimLinePoint - phuong;
        return chan + off;
    }

    public override void Start(CommandContext ctx)
    {
        _target = null;
        // A dimension that is already selected skips the Pick step entirely.
        var selected = DimEditCommand.GetPreselectedDimension(ctx.Document.SelectedEntities());
        if (selected != null)
        {
            BeginEdit(selected, ctx);
            return;
        }

        _step = Step.Pick;
        Prompt = "Chọn dimension (linear ưu tiên):";
        ctx.Msg("DIMTEDIT — chỉ vị trí text dim");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_step)
        {
            case Step.Pick:
            {
                var dim = DimEditCommand.TryPickDimension(point, ctx, out _);
                if (dim == null) return CommandResult.Continue;
                BeginEdit(dim, ctx);
                return CommandResult.Continue;
            }

            case Step.NewTextPoint:
                if (_target == null) return CommandResult.Cancelled;
                return ApplyTextPosition(ctx, _target, point);

            default:
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// Enter cancels while nothing is picked. After a pick, Enter keeps the command waiting for a
    /// point or keyword.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) =>
        _step == Step.Pick ? CommandResult.Cancelled : CommandResult.Continue;

    public static Vec2 GetCurrentTextPosition(CadDimension dim) => dim.EffectiveTextPosition();

    public static void SetTextPosition(CadDimension dim, Vec2 point)
    {
        // Angular dimensions keep their text in TextPoint and linear ones in TextPosition. Any
        // other kind moves its DimLinePoint instead.
        if (dim.IsAngular) dim.TextPoint = point;
        else if (dim.IsLinear) dim.TextPosition = point;
        else dim.DimLinePoint = point;
    }

    public static CommandResult ApplyTextPosition(CommandContext ctx, CadDimension dim, Vec2 newPoint)
    {
        // A point within 1e-6 of the current text position completes without touching the entity
        // or adding an undo entry.
        if (Vec2.Distance(GetCurrentTextPosition(dim), newPoint) < 1e-6)
        {
            ctx.Msg("DIMTEDIT: vị trí text trùng hiện tại.");
            return CommandResult.Completed;
        }

        var before = dim.CloneEntity();
        // Linear dimensions go through DatViTriChu with the document's dimension styles rather
        // than a plain property write.
        if (dim.IsLinear) dim.DatViTriChu(newPoint, ctx.Document.DimStyles);
        else SetTextPosition(dim, newPoint);
        var after = dim.CloneEntity();
        ctx.PushGeometryUndo(dim, before, after, "DIMTEDIT");
        ctx.Msg($"DIMTEDIT — text ({newPoint.X:0.##}, {newPoint.Y:0.##}).");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private void BeginEdit(CadDimension dim, CommandContext ctx)
    {
        _target = dim;
        _step = Step.NewTextPoint;
        var cur = GetCurrentTextPosition(dim);
        Prompt = "Chỉ vị trí text dim mới hoặc [L=trái/R=phải/C=giữa/H=về chỗ mặc định/A=góc chữ]:";
        ctx.Msg($"DIMTEDIT — text hiện tại ({cur.X:0.##}, {cur.Y:0.##}).");
    }
}
