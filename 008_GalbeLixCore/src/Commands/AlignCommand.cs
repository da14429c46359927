/*
 * Moves, and optionally rotates and scales, a set of drawing entities so that one or two picked
 * source points land on picked destination points. Start takes the current selection or, if there
 * is none, hands point and Enter input to ImpliedSelect until Enter ends the selection. OnPoint
 * then walks _phase through the source and destination picks, OnEnter finishes or advances a
 * phase, and OnText handles the Y/N scale answer. The static helpers hold the point math and apply
 * it to every chosen entity through Entity.Transform, inside HostedDimFollow.Apply.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// ALIGN (AL) — dời + xoay + phóng (tùy chọn) đối tượng theo cặp điểm nguồn/đích (RD-59).
/// 1 cặp: dịch theo vector. 2 cặp: dịch + xoay + phóng theo AutoCAD.
/// </summary>
public sealed class AlignCommand : CadCommandBase
{
    /// <summary>
    /// Phases run in declaration order; Source3 only waits for Enter, and ScaleAnswer waits for
    /// typed text or Enter.
    /// </summary>
    private enum Phase { Source1, Dest1, Source2, Dest2, Source3, ScaleAnswer }

    private Phase _phase;
    /// <summary>
    /// Nullable so that ChotHaiCap and the Enter handler can tell which points were actually picked
    /// before applying anything.
    /// </summary>
    private Vec2? _s1, _d1, _s2, _d2;
    private List<Entity>? _sources;
    /// <summary>
    /// While true, OnPoint and OnEnter are forwarded to ImpliedSelect and OnText ignores input, so
    /// no alignment point can be taken before the object set is fixed.
    /// </summary>
    private bool _selecting;
    private Vec2? _boxStart;

    public override bool NhaTapChonSauKhiXong => true;
    public override bool ChonQuaImpliedSelect => true;
    public override string Name => "ALIGN";

    public override void Start(CommandContext ctx)
    {
        _phase = Phase.Source1;
        // Clears points from any earlier run, so the null checks in ChotHaiCap only see points
        // picked in this run.
        _s1 = _d1 = _s2 = _d2 = null;
        _boxStart = null;
        _sources = null;
        ExpectsFreeText = false;

        if (ImpliedSelect.HasSelection(ctx))
        {
            _selecting = false;
            // Copies the current selection into a new list, so the command works on the entities
            // selected at start.
            _sources = [.. ctx.Document.SelectedEntities()];
            PromptSource1(ctx);
        }
        else
        {
            _selecting = true;
            Prompt = "Chọn đối tượng:";
            ctx.Msg("ALIGN");
        }
    }

    private void PromptSource1(CommandContext ctx)
    {
        Prompt = "Điểm nguồn thứ nhất:";
        ctx.Msg("ALIGN — 1 cặp = dịch; 2 cặp = dịch + xoay, hỏi thêm có phóng không");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_selecting)
        {
            return ImpliedSelect.OnPoint(ctx, point, ref _boxStart,
                p => RubberBandFrom = p);
        }

        // An empty selection cancels at the first point rather than prompting for points that
        // would move nothing.
        if (_sources is null || _sources.Count == 0)
            return CommandResult.Cancelled;

        switch (_phase)
        {
            case Phase.Source1:
                _s1 = point;
                _phase = Phase.Dest1;
                // The rubber band starts at the source point while its destination is picked and
                // is cleared once that pair is complete.
                RubberBandFrom = point;
                Prompt = "Điểm đích thứ nhất:";
                return CommandResult.Continue;

            case Phase.Dest1:
                _d1 = point;
                _phase = Phase.Source2;
                RubberBandFrom = null;
                Prompt = "Điểm nguồn thứ hai hoặc <Enter = chỉ dịch chuyển>:";
                return CommandResult.Continue;

            case Phase.Source2:
                _s2 = point;
                _phase = Phase.Dest2;
                RubberBandFrom = point;
                Prompt = "Điểm đích thứ hai:";
                return CommandResult.Continue;

            case Phase.Dest2:
                _d2 = point;
                _phase = Phase.Source3;
                RubberBandFrom = null;
                Prompt = "Điểm nguồn thứ ba hoặc <Enter = tiếp tục>:";
                return CommandResult.Continue;

            // A third point is refused and the phase stays put, so only Enter can move on to the
            // scale question.
            case Phase.Source3:
                ctx.Msg("ALIGN: bản vẽ mặt bằng chỉ dùng hai cặp điểm — Enter để tiếp tục.");
                return CommandResult.Continue;

            case Phase.ScaleAnswer:
                ctx.Msg("ALIGN: trả lời Y hoặc N.");
                return CommandResult.Continue;

            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_selecting)
        {
            return ImpliedSelect.OnEnter(ctx, () =>
            {
                _selecting = false;
                _boxStart = null;
                RubberBandFrom = null;
                _sources = [.. ctx.Document.SelectedEntities()];
                PromptSource1(ctx);
            });
        }

        if (_sources is null)
            return CommandResult.Cancelled;

        switch (_phase)
        {
            // Enter here means a single pair: a pure translation by d1 - s1. If s1 or d1 is
            // missing, the break falls through to Cancelled.
            case Phase.Source2:
                if (_s1 is not null && _d1 is not null)
                    return ApplyTranslateAlign(ctx, _sources, _s1.Value, _d1.Value);
                break;

            case Phase.Source3:
                _phase = Phase.ScaleAnswer;
                // Switching to free text lets the host deliver the typed Y/N answer through
                // OnText.
                ExpectsFreeText = true;
                Prompt = "Phóng đối tượng theo cặp điểm? [Y=có/N=không] <N>:";
                return CommandResult.Continue;

            case Phase.ScaleAnswer:
                // Enter at the scale prompt takes the default shown in the prompt, no scaling.
                return ChotHaiCap(ctx, scale: false);
        }

        return CommandResult.Cancelled;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_selecting)
            return CommandResult.Continue;

        // Null is treated as empty, and empty text behaves exactly like Enter.
        var t = (text ?? "").Trim();
        if (t.Length == 0)
            return OnEnter(ctx);

        if (_phase == Phase.ScaleAnswer)
        {
            if (t.Equals("Y", StringComparison.OrdinalIgnoreCase) ||
                t.Equals("YES", StringComparison.OrdinalIgnoreCase))
            {
                return ChotHaiCap(ctx, scale: true);
            }

            if (t.Equals("N", StringComparison.OrdinalIgnoreCase) ||
                t.Equals("NO", StringComparison.OrdinalIgnoreCase))
            {
                return ChotHaiCap(ctx, scale: false);
            }

            ctx.Msg("ALIGN: trả lời Y hoặc N.");
            return CommandResult.Continue;
        }

        // Outside the scale question, typed text is rejected and the command keeps waiting for a
        // point.
        ctx.Msg("ALIGN: chỉ một điểm.");
        return CommandResult.Continue;
    }

    private CommandResult ChotHaiCap(CommandContext ctx, bool scale)
    {
        ExpectsFreeText = false;
        // Any missing point or object list cancels instead of applying a partial alignment.
        if (_sources is null || _s1 is null || _d1 is null || _s2 is null || _d2 is null)
            return CommandResult.Cancelled;

        return ApplyTwoPointAlign(ctx, _sources, _s1.Value, _s2.Value, _d1.Value, _d2.Value, scale);
    }

    /// <summary>
    /// For example, p = (5,5), source (0,0) and dest (10,0) give (15,5).
    /// </summary>
    public static Vec2 AlignPointTranslate(Vec2 p, Vec2 source, Vec2 dest) => p + (dest - source);

    /// <summary>
    /// Moves s1 to the origin, rotates by the angle between the two pair vectors, multiplies by the
    /// length ratio and adds d1. For s1 = (0,0), s2 = (2,0), d1 = (5,0), d2 = (9,0) and scale on,
    /// ang = 0 and scale2 = 2, so p = (1,0) maps to (7,0).
    /// </summary>
    public static Vec2 AlignPointTwoPoint(Vec2 p, Vec2 s1, Vec2 s2, Vec2 d1, Vec2 d2, bool scale = true)
    {
        var sv = s2 - s1;
        var dv = d2 - d1;
        double sl = sv.Length;
        // A degenerate source pair has no direction, so the point is returned unchanged.
        // ApplyTwoPointAlign already rejects pairs closer than 1e-6.
        if (sl < 1e-9)
            return p;

        // With scale off, only the direction of d2 - d1 matters and its length is ignored.
        var scale2 = scale ? dv.Length / sl : 1.0;

        double angS = Math.Atan2(sv.Y, sv.X);
        double angD = Math.Atan2(dv.Y, dv.X);
        double ang = angD - angS;

        return d1 + (p - s1).Rotate(ang) * scale2;
    }

    public static void AlignEntityTranslate(Entity entity, Vec2 source, Vec2 dest) =>
        entity.Transform(p => AlignPointTranslate(p, source, dest));

    public static void AlignEntityTwoPoint(Entity entity, Vec2 s1, Vec2 s2, Vec2 d1, Vec2 d2, bool scale = true) =>
        entity.Transform(p => AlignPointTwoPoint(p, s1, s2, d1, d2, scale));

    public static CommandResult ApplyTranslateAlign(CommandContext ctx,
        IReadOnlyList<Entity> sources, Vec2 source, Vec2 dest)
    {
        if (sources.Count == 0)
        {
            ctx.Msg("ALIGN: không có đối tượng.");
            return CommandResult.Cancelled;
        }

        // Takes a list copy that both the callback and HostedDimFollow.Apply receive.
        var sel = sources.ToList();
        HostedDimFollow.Apply(ctx, sel, () =>
        {
            foreach (var e in sel)
                AlignEntityTranslate(e, source, dest);
        }, "ALIGN");

        ctx.Msg("ALIGN: dịch chuyển.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult ApplyTwoPointAlign(CommandContext ctx,
        IReadOnlyList<Entity> sources,
        Vec2 s1, Vec2 s2, Vec2 d1, Vec2 d2, bool scale = true)
    {
        if (sources.Count == 0)
        {
            ctx.Msg("ALIGN: không có đối tượng.");
            return CommandResult.Cancelled;
        }

        // Coincident source points give no rotation angle, so the command cancels before any
        // entity is touched.
        if (Vec2.Distance(s1, s2) < 1e-6)
        {
            ctx.Msg("ALIGN: hai điểm nguồn trùng nhau.");
            return CommandResult.Cancelled;
        }

        var sel = sources.ToList();
        HostedDimFollow.Apply(ctx, sel, () =>
        {
            foreach (var e in sel)
                AlignEntityTwoPoint(e, s1, s2, d1, d2, scale);
        }, "ALIGN");

        ctx.Msg(scale ? "ALIGN: dịch + xoay + phóng theo cặp điểm." : "ALIGN: dịch + xoay.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
