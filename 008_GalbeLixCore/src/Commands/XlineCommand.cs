/*
 * Builds construction lines of unbounded length, stored as CadXline, from picked points. A state
 * machine keyed by Mode decides how picks become a direction: two points, horizontal, vertical, a
 * typed angle, an angle bisector, or a parallel at a typed distance from a line, xline or ray.
 * OnText switches modes and reads numbers, and OnPoint collects points. Every creation goes
 * through ApplyXline, which validates the two points and adds the entity with undo.
 */
using GalbeLix.Core.Commands;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>XLINE — đường thẳng dựng hình vô hạn hai phía.</summary>
public sealed class XlineCommand : CadCommandBase
{
    public override bool BoTapChonSanKhiBatDau => true;

    private enum Mode { TwoPoint, Horizontal, Vertical, Angle, Bisect, Offset }

    /// <summary>
    /// _mode, _first, _bisectVertex and _bisectRay1 record progress within the current mode. Start
    /// clears all of them, so a restarted command begins in two-point mode.
    /// </summary>
    private Mode _mode;
    private Vec2? _first;
    private Vec2? _bisectVertex;
    private Vec2? _bisectRay1;
    /// <summary>
    /// _angleDeg and _offsetDist double as flags: while they are still zero, OnText treats the next
    /// entry as the number for the Angle or Offset mode.
    /// </summary>
    private double _angleDeg;
    private double _offsetDist;
    private Entity? _offsetSource;
    private int _daTao;

    public override string Name => "XLINE";

    public override void Start(CommandContext ctx)
    {
        _mode = Mode.TwoPoint;
        _first = null; _bisectVertex = null; _bisectRay1 = null;
        _angleDeg = 0; _offsetDist = 0; _offsetSource = null; _daTao = 0;
        ExpectsNumericText = false;
        RubberBandFrom = null;
        PromptStart();
        ctx.Msg("XLINE — đường dựng hình vô hạn");
    }

    private void PromptStart()
        => Prompt = "Chỉ điểm trên đường thẳng hoặc [H=ngang/V=đứng/A=góc/B=phân giác/O=song song]:";

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string s = (text ?? "").Trim();
        if (s.Length == 0)
            return OnEnter(ctx);

        // các nhánh chờ số (góc, khoảng cách song song)
        switch (_mode)
        {
            // The angle is read only before any point is set and while the stored angle is still
            // zero. Once it is set, later text falls through to the keyword checks.
            case Mode.Angle when !_first.HasValue && Math.Abs(_angleDeg) < 1e-12:
                if (!NumberInput.TryParse(s, out var ang))
                {
                    ctx.Msg("XLINE: góc phải là số.");
                    return CommandResult.Continue;
                }
                _angleDeg = ang;
                ExpectsNumericText = false;
                Prompt = "Chỉ điểm đường thẳng đi qua:";
                return CommandResult.Continue;

            // Zero or negative distances are refused and the prompt repeats. After a valid
            // distance the mode waits for a source line to be picked.
            case Mode.Offset when _offsetDist <= 0:
                if (!NumberInput.TryParse(s, out var off) || off <= 0)
                {
                    ctx.Msg("XLINE: khoảng cách phải > 0.");
                    return CommandResult.Continue;
                }
                _offsetDist = off;
                ExpectsNumericText = false;
                Prompt = "Chọn nét làm chuẩn:";
                return CommandResult.Continue;
        }

        if (_first.HasValue || _bisectVertex.HasValue)
        {
            ctx.Msg("XLINE: chỉ một điểm.");
            return CommandResult.Continue;
        }

        if (Key(s, "H", "HOR"))
        {
            _mode = Mode.Horizontal;
            Prompt = "Chỉ điểm đường ngang đi qua:";
            return CommandResult.Continue;
        }
        if (Key(s, "V", "VER"))
        {
            _mode = Mode.Vertical;
            Prompt = "Chỉ điểm đường đứng đi qua:";
            return CommandResult.Continue;
        }
        if (Key(s, "A", "ANG"))
        {
            _mode = Mode.Angle;
            ExpectsNumericText = true;
            Prompt = "Góc của đường thẳng (độ):";
            return CommandResult.Continue;
        }
        if (Key(s, "B", "BISECT"))
        {
            _mode = Mode.Bisect;
            Prompt = "Chỉ đỉnh góc cần phân giác:";
            return CommandResult.Continue;
        }
        if (Key(s, "O", "OFFSET"))
        {
            _mode = Mode.Offset;
            ExpectsNumericText = true;
            Prompt = "Khoảng cách song song:";
            return CommandResult.Continue;
        }

        ctx.Msg("XLINE: chỉ một điểm, hoặc H / V / A / B / O.");
        return CommandResult.Continue;
    }

    private static bool Key(string input, string letter, string word)
        => input.Equals(letter, StringComparison.OrdinalIgnoreCase)
           || input.Equals(word, StringComparison.OrdinalIgnoreCase);

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Layer and level are read from the document at each pick, so a change of current layer
        // between picks applies to the next line.
        Guid layer = ctx.Document.CurrentLayerId;
        Guid level = ctx.Document.ActiveLevelId;

        switch (_mode)
        {
            case Mode.Horizontal:
                return LapSauKhiTao(ApplyXline(ctx, point, point + new Vec2(1, 0), layer, level));

            case Mode.Vertical:
                return LapSauKhiTao(ApplyXline(ctx, point, point + new Vec2(0, 1), layer, level));

            case Mode.Angle:
            {
                // Degrees become a unit direction; 30° gives (0.866, 0.5), and the line runs
                // through the picked point along it.
                double rad = _angleDeg * Math.PI / 180.0;
                var hruong = new Vec2(Math.Cos(rad), Math.Sin(rad));
                return LapSauKhiTao(ApplyXline(ctx, point, point + hruong, layer, level));
            }

            case Mode.Bisect:
                if (!_bisectVertex.HasValue)
                {
                    _bisectVertex = point;
                    RubberBandFrom = point;
                    Prompt = "Chỉ điểm trên tia thứ nhất:";
                    return CommandResult.Continue;
                }
                if (!_bisectRay1.HasValue)
                {
                    _bisectRay1 = point;
                    Prompt = "Chỉ điểm trên tia thứ hai:";
                    return CommandResult.Continue;
                }
                // The third pick creates the bisector and returns ApplyBisect's result directly. A
                // successful bisector therefore ends the command instead of waiting for more.
                return ApplyBisect(ctx, _bisectVertex.Value, _bisectRay1.Value, point, layer, level);

            case Mode.Offset:
            {
                if (_offsetSource is null)
                {
                    // The source is the first line, xline or ray among the active entities within
                    // the pick tolerance of the point; other entity types are ignored.
                    double tol = KhauDoBatDiem.ChonDoiTuong(ctx.Camera, ctx.Settings);
                    var nguon = ctx.Document.ActiveEntities.FirstOrDefault(
                        e => (e is CadLine or CadXline or CadRay) && e.HitTest(point, tol));
                    if (nguon is null)
                    {
                        ctx.Msg("XLINE: chưa trúng nét nào để lấy làm chuẩn.");
                        return CommandResult.Continue;
                    }
                    _offsetSource = nguon;
                    Prompt = "Chỉ phía đặt đường song song:";
                    return CommandResult.Continue;
                }
                var kq = ApplyOffset(ctx, _offsetSource, _offsetDist, point, layer, level);
                // After a successful parallel the source is cleared but the distance is kept, so
                // the next picks offset another line by the same amount.
                if (kq == CommandResult.Completed)
                {
                    _daTao++;
                    _offsetSource = null;
                    Prompt = "Chọn nét làm chuẩn:";
                    return CommandResult.Continue;
                }
                return kq;
            }

            default:
                if (!_first.HasValue)
                {
                    _first = point;
                    RubberBandFrom = point;
                    Prompt = "Chỉ hướng (điểm thứ hai):";
                    return CommandResult.Continue;
                }
                // _first is never cleared here, so every later pick draws another line through the
                // same first point.
                return LapSauKhiTao(ApplyXline(ctx, _first.Value, point, layer, level));
        }
    }

    /// <summary>
    /// Turns a successful creation into Continue and counts it in _daTao, letting the user keep
    /// placing lines in the same mode. Any other result passes through unchanged.
    /// </summary>
    private CommandResult LapSauKhiTao(CommandResult kq)
    {
        if (kq != CommandResult.Completed)
            return kq;
        _daTao++;
        return CommandResult.Continue;
    }

    /// Đường phân giác của góc tạo bởi hai tia.
    private static CommandResult ApplyBisect(CommandContext ctx, Vec2 vertex, Vec2 ray1, Vec2 ray2,
        Guid layer, Guid level)
    {
        // The sum of the two unit ray directions gives the bisector direction. For example, vertex
        // (0,0) with ray points (2,0) and (0,3) gives u=(1,0) and v=(0,1), so the line runs along
        // (1,1), at 45°.
        Vec2 u = (ray1 - vertex).Normalized();
        Vec2 v = (ray2 - vertex).Normalized();
        // A ray direction that normalizes to near zero is reported as a ray point on the vertex.
        // Opposite rays cancel to a zero sum and leave no single bisector.
        if (u.Length < 1e-9 || v.Length < 1e-9)
        {
            ctx.Msg("XLINE: hai tia phải khác đỉnh góc.");
            return CommandResult.Continue;
        }
        Vec2 tong = u + v;
        if (tong.Length < 1e-9)
        {
            ctx.Msg("XLINE: hai tia ngược chiều nhau, không có phân giác duy nhất.");
            return CommandResult.Continue;
        }
        return ApplyXline(ctx, vertex, vertex + tong.Normalized(), layer, level);
    }

    /// Một điểm trên thực thể và hướng đơn vị của nó.
    internal static bool TryLineOf(Entity e, out Vec2 point, out Vec2 unitDir)
    {
        // A CadLine yields its start point and its normalized end-minus-start direction, and fails
        // when the line has no length. CadXline and CadRay return their stored Point and Direction
        // as they are.
        switch (e)
        {
            case CadLine l:
                point = l.Start;
                unitDir = (l.End - l.Start).Normalized();
                return unitDir.Length > 1e-9;
            case CadXline x:
                point = x.Point;
                unitDir = x.Direction;
                return true;
            case CadRay r:
                point = r.Point;
                unitDir = r.Direction;
                return true;
            default:
                point = default; unitDir = default;
                return false;
        }
    }

    /// Đường song song cách một nét một khoảng, về phía điểm được chọn.
    private static CommandResult ApplyOffset(CommandContext ctx, Entity source, double distance, Vec2 side,
        Guid layer, Guid level)
    {
        if (!TryLineOf(source, out var p, out var dong))
        {
            ctx.Msg("XLINE: nét chuẩn có độ dài bằng 0.");
            return CommandResult.Continue;
        }
        // The direction is turned a quarter turn counterclockwise, then flipped when the side
        // point lies behind it. For a line from (0,0) to (10,0) with side point (3,-2), the dot
        // product is -2, so the normal becomes (0,-1) and distance 5 puts the anchor at (0,-5).
        var vuongGoc = new Vec2(-dong.Y, dong.X);
        if (Vec2.Dot(side - p, vuongGoc) < 0) vuongGoc = new Vec2(-vuongGoc.X, -vuongGoc.Y);

        Vec2 anchor = p + vuongGoc * distance;
        return ApplyXline(ctx, anchor, anchor + dong, layer, level);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter finishes successfully once any line was made. If none was made, it names what is
        // missing and cancels.
        if (_daTao > 0)
            return CommandResult.Completed;
        ctx.Msg(_first.HasValue ? "XLINE: cần điểm hướng." : "XLINE: cần hai điểm.");
        return CommandResult.Cancelled;
    }

    public static bool TryCreate(Vec2 a, Vec2 b, out CadXline? xline, out string message)
    {
        xline = null;
        message = "";
        if (Vec2.Distance(a, b) < 1e-9)
        {
            message = "XLINE: hai điểm phải khác nhau.";
            return false;
        }
        xline = CadXline.FromTwoPoints(a, b);
        return true;
    }

    public static CommandResult ApplyXline(CommandContext ctx, Vec2 a, Vec2 b,
        Guid layerId, Guid levelId)
    {
        if (!TryCreate(a, b, out var xl, out var err))
        {
            ctx.Msg(err);
            return CommandResult.Continue;
        }
        // The new entity takes the given layer and level plus the current color and linetype. It
        // is then added under one undo entry labelled XLINE.
        xl!.LayerId = layerId;
        xl.LevelId = levelId;
        ColorCommand.ApplyCurrentColor(xl, ctx);
        LinetypeCommand.ApplyCurrentLinetype(xl, ctx);
        ctx.AddWithUndo(xl, "XLINE");
        ctx.Msg("XLINE: đã tạo.");
        return CommandResult.Completed;
    }
}
