/*
 * Lengthens or shortens a CadLine or CadArc at whichever endpoint is nearer the pick, using a
 * small state machine over _phase and _mode. At the first prompt, picking an entity only reports
 * its length; DE, P or T ask for a number first, and DY goes straight to target picking. In
 * PickTarget each pick runs ApplyMode, which gets new endpoints from ModifyGeometry and hands them
 * to Commit or CommitArc. In dynamic mode it instead stores the entity and waits for a second
 * point. Each change is snapshotted into _done and pushed to the context's undo, so U can step
 * back within the command, and Enter ends it. The static helpers at the end parse typed input and
 * apply a one-shot delta or total to a line.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>LENGTHEN — kéo dài một nét thẳng theo delta / total / percent / kéo động.</summary>
public sealed class LengthenCommand : CadCommandBase
{
    /// <summary>
    /// Tells what the number in _value means; None until an option is chosen, and Dynamic takes a
    /// pointer position instead of a number.
    /// </summary>
    private enum Mode { None, Delta, Percent, Total, Dynamic }
    /// <summary>
    /// PickOrOption is the inspect-or-option prompt, AskValue waits for the number, PickTarget
    /// takes entities to change, and PickDynamicPoint waits for the new endpoint of the entity held
    /// in _dynLine.
    /// </summary>
    private enum Phase { PickOrOption, AskValue, PickTarget, PickDynamicPoint }

    /// <summary>
    /// Entities changed during this run, each paired with a clone taken before its change, in order
    /// of change; UndoLast pops the last pair, and OnEnter reports the count.
    /// </summary>
    private readonly List<(Entity P, Entity Snap)> _done = new();
    private Phase _phase;
    private Mode _mode;
    /// <summary>
    /// Delta amount (zero or negative allowed), percent of current length, or total length,
    /// depending on _mode; set only after OnText has validated it.
    /// </summary>
    private double _value;
    /// <summary>
    /// Entity picked in dynamic mode, held between the target pick and the endpoint pick, and
    /// cleared once a change is committed.
    /// </summary>
    private Entity? _dynLine;
    /// <summary>
    /// True when the start endpoint moves and End stays fixed, decided by which end was nearer the
    /// pick.
    /// </summary>
    private bool _dynTowardStart;
    /// <summary>
    /// Filled by the Set local function in ApplyMode so the line branch can commit after its
    /// switch.
    /// </summary>
    private Vec2 _pendingStart;
    private Vec2 _pendingEnd;

    public override string Name => "LENGTHEN";

    /// <summary>
    /// Resets all per-run state so a reused instance carries no mode, value or undo pairs over from
    /// an earlier run.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        _phase = Phase.PickOrOption;
        _mode = Mode.None;
        _value = 0;
        _done.Clear();
        _dynLine = null;
        ExpectsNumericText = false;
        PromptStart();
        ctx.Msg("LENGTHEN — chọn nét để xem độ dài, hoặc chọn cách đo (MVP: CadLine)");
    }

    private void PromptStart()
    {
        _phase = Phase.PickOrOption;
        ExpectsNumericText = false;
        Prompt = "Chọn nét để xem độ dài hoặc [DE=delta/P=phần trăm/T=tổng/DY=kéo động]:";
    }

    private void PromptTarget()
    {
        _phase = Phase.PickTarget;
        ExpectsNumericText = false;
        Prompt = "Chọn nét cần đổi hoặc [U=hoàn tác] (Enter kết thúc):";
    }

    /// <summary>
    /// A point means something different in each phase: in PickOrOption it only reports a length,
    /// in PickTarget it selects the entity and its nearer end, and in PickDynamicPoint it gives the
    /// new endpoint. AskValue falls to default and asks for a number.
    /// </summary>
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_phase)
        {
            case Phase.PickOrOption:
                if (!TryPickLine(ctx, point, out var info))
                    return CommandResult.Continue;
                ctx.Msg($"LENGTHEN: độ dài hiện tại = {DoDai(info):0.###} mm.");
                return CommandResult.Continue;
            case Phase.PickTarget:
                if (!TryPickLine(ctx, point, out var vat))
                    return CommandResult.Continue;
                var (dauMut, cuoiMut) = HaiDau(vat);
                // Strict comparison, so a pick exactly halfway makes End the moving end. E.g. line
                // (0,0)-(10,0) picked at (2,1): 2.24 to Start versus 8.06 to End, so the start end
                // changes.
                var ganDau = Vec2.Distance(point, dauMut) < Vec2.Distance(point, cuoiMut);
                ApplyMode(ctx, vat, ganDau);
                return CommandResult.Continue;
            case Phase.PickDynamicPoint:
            {
                if (_dynLine is null)
                    return CommandResult.Continue;
                if (_dynLine is CadArc arcDyn)
                {
                    if (!arcDyn.TryGetSweep(out var t0, out var r0, out _, out var thetaSigned0))
                    {
                        ctx.Msg("LENGTHEN: độ dài mới quá nhỏ.");
                        return CommandResult.Continue;
                    }

                    // The sign of the signed sweep gives the arc's direction of travel from Start
                    // to End.
                    var phatRa0 = thetaSigned0 < 0 ? -1.0 : 1.0;
                    // Angles are measured around the center t0 from the end that stays put: End
                    // when the start moves, Start otherwise.
                    var dauDong = _dynTowardStart ? arcDyn.End : arcDyn.Start;
                    var goc0 = Math.Atan2(dauDong.Y - t0.Y, dauDong.X - t0.X);
                    var gocChuot = Math.Atan2(point.Y - t0.Y, point.X - t0.X);
                    // Moving the start end means sweeping backward from End, so the travel
                    // direction is reversed.
                    var huong = _dynTowardStart ? -phatRa0 : phatRa0;
                    // Angle from the fixed end to the cursor in the travel direction, folded into
                    // [0, 2π) because % keeps the sign of its left operand.
                    var cosDong = (gocChuot - goc0) * huong % (Math.PI * 2);
                    if (cosDong < 0) cosDong += Math.PI * 2;
                    // New arc length minus old. E.g. r0 = 10, old sweep π/2, cursor at π in the
                    // travel direction: 10 × (π − π/2) ≈ 15.71, so the arc grows; a cursor inside
                    // the old sweep gives a negative delta and shortens it.
                    var deltaArc = r0 * (cosDong - Math.Abs(thetaSigned0));
                    if (!ModifyGeometry.TryLengthenArcDelta(arcDyn, _dynTowardStart, deltaArc,
                            out var dsA, out var dmA, out var deA))
                    {
                        ctx.Msg("LENGTHEN: độ dài mới quá nhỏ.");
                        return CommandResult.Continue;
                    }

                    CommitArc(ctx, arcDyn, dsA, dmA, deA);
                    // Clearing and going back to PickTarget lets the user drag another entity
                    // without choosing DY again; on the failure paths above the phase stays, so
                    // the user can point again.
                    _dynLine = null;
                    PromptDynamicPick();
                    return CommandResult.Continue;
                }

                var line = (CadLine)_dynLine;
                // Fixed end for a line, mirroring the arc case.
                var suation = _dynTowardStart ? line.End : line.Start;
                var dir = _dynTowardStart
                    ? (line.Start - line.End).Normalized()
                    : (line.End - line.Start).Normalized();
                // Projects the cursor onto the direction away from the fixed end, and that
                // projection becomes the new total length, so any sideways offset is ignored. E.g.
                // Start (0,0), End (10,0), moving End, cursor (15,3): total = 15.
                var total = Vec2.Dot(point - suation, dir);
                if (!ModifyGeometry.TryLengthenTotal(line, _dynTowardStart, total, out var ns2, out var ne2))
                {
                    ctx.Msg("LENGTHEN: độ dài mới quá nhỏ.");
                    return CommandResult.Continue;
                }

                Commit(ctx, line, ns2, ne2);
                _dynLine = null;
                PromptDynamicPick();
                return CommandResult.Continue;
            }
            default:
                ctx.Msg("LENGTHEN: bước này cần một số.");
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// Returns to PickTarget rather than PickDynamicPoint; the point phase is entered only through
    /// ApplyMode after a target is picked.
    /// </summary>
    private void PromptDynamicPick()
    {
        _phase = Phase.PickTarget;
        Prompt = "Chọn nét cần kéo hoặc [U=hoàn tác] (Enter kết thúc):";
    }

    /// <summary>
    /// Null, empty or whitespace-only text acts as Enter. Option keywords are accepted only in
    /// PickOrOption, and U only in PickTarget.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return OnEnter(ctx);
        switch (_phase)
        {
            case Phase.PickOrOption:
                if (Key(t, "DE", "DELTA")) return BeginValue(ctx, Mode.Delta, "Lượng thay đổi:");
                if (Key(t, "P", "PERCENT")) return BeginValue(ctx, Mode.Percent, "Phần trăm độ dài:");
                if (Key(t, "T", "TOTAL")) return BeginValue(ctx, Mode.Total, "Độ dài tổng:");
                if (Key(t, "DY", "DYNAMIC"))
                {
                    _mode = Mode.Dynamic;
                    PromptDynamicPick();
                    return CommandResult.Continue;
                }

                ctx.Msg("LENGTHEN: chỉ một nét, hoặc DE / P / T / DY.");
                return CommandResult.Continue;
            case Phase.AskValue:
                if (!NumberInput.TryParse(t, out var entered))
                {
                    ctx.Msg("LENGTHEN: cần một số."); return CommandResult.Continue;
                }
                // Delta may be zero or negative, but percent and total must be positive. Rejected
                // input keeps the AskValue phase so the user can retype.
                if (_mode == Mode.Percent && entered <= 0)
                {
                    ctx.Msg("LENGTHEN: phần trăm phải là số dương."); return CommandResult.Continue;
                }
                if (_mode == Mode.Total && entered <= 0)
                {
                    ctx.Msg("LENGTHEN: độ dài tổng phải là số dương."); return CommandResult.Continue;
                }
                _value = entered;
                PromptTarget();
                return CommandResult.Continue;
            case Phase.PickTarget:
                if (Key(t, "U", "UNDO")) return UndoLast(ctx);
                ctx.Msg("LENGTHEN: chỉ một nét, hoặc U để hoàn tác.");
                return CommandResult.Continue;
            default:
                ctx.Msg("LENGTHEN: bước này cần chỉ một điểm.");
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// Ending from the target or dynamic-point phase counts as completion even if nothing changed;
    /// from the first prompt or while a number is expected, it cancels.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_phase)
        {
            case Phase.PickTarget:
            case Phase.PickDynamicPoint:
                ctx.Msg($"LENGTHEN: đã đổi {_done.Count} nét."); return CommandResult.Completed;
            default:
                ctx.Msg("LENGTHEN: đã thoát."); return CommandResult.Cancelled;
        }
    }

    /// <summary>
    /// ExpectsNumericText tells the host the next input is a number; PromptTarget turns it back
    /// off.
    /// </summary>
    private CommandResult BeginValue(CommandContext ctx, Mode mode, string prompt)
    {
        _mode = mode;
        _phase = Phase.AskValue;
        ExpectsNumericText = true;
        Prompt = prompt;
        return CommandResult.Continue;
    }

    /// <summary>
    /// Returns 0 for entity types other than CadLine and CadArc.
    /// </summary>
    private static double DoDai(Entity e) => e switch
    {
        CadLine l => ModifyGeometry.LineLength(l), CadArc a => ModifyGeometry.ArcLength(a), _ => 0
    };
    /// <summary>
    /// Gives two zero vectors for other types; the callers here only pass entities that TryPickLine
    /// accepted.
    /// </summary>
    private static (Vec2 Dau, Vec2 Cuoi) HaiDau(Entity e) => e switch
    {
        CadLine l => (l.Start, l.End), CadArc a => (a.Start, a.End), _ => default
    };

    /// <summary>
    /// Accepts arcs as well as lines. The pick radius scales with ctx.Camera.Scale, e.g. scale 0.5
    /// gives 4. On failure it reports why and leaves line null.
    /// </summary>
    private bool TryPickLine(CommandContext ctx, Vec2 point, out Entity line)
    {
        line = null!;
        var pickRadius = ctx.Camera.Scale * 8;
        var entity = SelectionService.PickEntity(ctx.Document, point, pickRadius,
            ctx.Settings, false, false);
        if (entity is null) { ctx.Msg("LENGTHEN: không có đối tượng nào ở đó."); return false; }
        if (entity is not (CadLine or CadArc)) { ctx.Msg("LENGTHEN: chỉ làm được nét thẳng và cung."); return false; }
        line = entity; return true;
    }

    /// <summary>
    /// In dynamic mode nothing changes yet: the entity and its end are stored and the next point
    /// finishes the job. Otherwise _value is turned into new geometry, with arcs always going
    /// through a delta and lines through either a delta or a total.
    /// </summary>
    private void ApplyMode(CommandContext ctx, Entity vat, bool towardStart)
    {
        bool Set(Vec2 ns, Vec2 ne) { _pendingStart = ns; _pendingEnd = ne; return true; }
        bool Fail() => false;

        if (_mode == Mode.Dynamic)
        {
            _dynLine = vat;
            _dynTowardStart = towardStart;
            _phase = Phase.PickDynamicPoint;
            Prompt = "Chỉ điểm đầu mút mới:";
            return;
        }

        if (vat is CadArc arc)
        {
            var cur = ModifyGeometry.ArcLength(arc);
            double phatDelta;
            switch (_mode)
            {
                case Mode.Delta:
                    phatDelta = _value;
                    break;
                case Mode.Percent:
                    // Percent becomes a change in length. E.g. arc length 50 at 120 %: 50 × 1.2 −
                    // 50 = 10.
                    phatDelta = cur * _value / 100.0 - cur;
                    break;
                case Mode.Total:
                    phatDelta = _value - cur;
                    break;
                default:
                    phatDelta = double.NaN;
                    break;
            }

            var ok = ModifyGeometry.TryLengthenArcDelta(arc, towardStart, phatDelta, out var ns, out var nm, out var nend);
            if (!ok) { ctx.Msg("LENGTHEN: độ dài mới quá nhỏ."); return; }
            CommitArc(ctx, arc, ns, nm, nend);
            return;
        }

        var line = (CadLine)vat;
        var curLine = ModifyGeometry.LineLength(line);
        bool success;
        switch (_mode)
        {
            case Mode.Delta:
                success = ModifyGeometry.TryLengthenDelta(line, towardStart, _value, out var ns, out var ne)
                          ? Set(ns, ne) : Fail();
                break;
            case Mode.Percent:
                // For lines, percent becomes a target total. E.g. length 200 at 50 %: total 100.
                success = ModifyGeometry.TryLengthenTotal(line, towardStart, curLine * _value / 100.0, out ns, out ne)
                          ? Set(ns, ne) : Fail();
                break;
            case Mode.Total:
                success = ModifyGeometry.TryLengthenTotal(line, towardStart, _value, out ns, out ne)
                          ? Set(ns, ne) : Fail();
                break;
            default:
                success = Fail();
                break;
        }

        // A failure from ModifyGeometry leaves the entity untouched and keeps the PickTarget
        // phase.
        if (!success) { ctx.Msg("LENGTHEN: độ dài mới quá nhỏ."); return; }
        Commit(ctx, line, _pendingStart, _pendingEnd);
    }

    /// <summary>
    /// Order matters: the _done clone and the undo "before" state must be taken before Start and
    /// End are overwritten, and the "after" clone must follow the write.
    /// </summary>
    private void Commit(CommandContext ctx, CadLine line, Vec2 newStart, Vec2 newEnd)
    {
        var snap = line.CloneEntity();
        _done.Add((line, snap));
        line.Start = newStart; line.End = newEnd;
        var after = line.CloneEntity();
        ctx.PushGeometryUndo(line, snap, after, "LENGTHEN");
        ctx.Msg($"LENGTHEN: độ dài = {ModifyGeometry.LineLength(line):0.###} mm.");
        ctx.Redraw();
    }

    /// <summary>
    /// Same order as Commit, writing all three points returned by TryLengthenArcDelta.
    /// </summary>
    private void CommitArc(CommandContext ctx, CadArc arc, Vec2 newStart, Vec2 newMid, Vec2 newEnd)
    {
        var snap = arc.CloneEntity();
        _done.Add((arc, snap));
        arc.Start = newStart;
        arc.Mid = newMid;
        arc.End = newEnd;
        var after = arc.CloneEntity();
        ctx.PushGeometryUndo(arc, snap, after, "LENGTHEN");
        ctx.Msg($"LENGTHEN: độ dài = {ModifyGeometry.ArcLength(arc):0.###} mm.");
        ctx.Redraw();
    }

    /// <summary>
    /// Steps back only the changes made in this run, last one first. It copies the saved geometry
    /// onto the entity with EntityGeometry.CopyGeom and also calls ctx.Undo.Undo(); with _done
    /// empty it just reports and stays in the command.
    /// </summary>
    private CommandResult UndoLast(CommandContext ctx)
    {
        if (_done.Count == 0)
        {
            ctx.Msg("LENGTHEN: chưa đổi nét nào trong lệnh này để hoàn tác.");
            return CommandResult.Continue;
        }
        var last = _done[^1];
        _done.RemoveAt(_done.Count - 1);
        EntityGeometry.CopyGeom(last.Snap, last.P);
        ctx.Undo.Undo();
        ctx.Msg($"LENGTHEN: đã hoàn tác, độ dài = {DoDai(last.P):0.###} mm.");
        ctx.Redraw();
        return CommandResult.Continue;
    }

    /// <summary>
    /// Matches the whole input against the short or long keyword, ignoring case, so "de" and
    /// "Delta" match but "D" or "DEL" do not.
    /// </summary>
    private static bool Key(string input, string letter, string word) =>
        input.Equals(letter, StringComparison.OrdinalIgnoreCase)
        || input.Equals(word, StringComparison.OrdinalIgnoreCase);

    /// <summary>Phân tích <c>LENGTHEN</c> nhập <c>DELTA 50</c> hoặc <c>TOTAL 250</c>.</summary>
    public static bool TryParseLengthenInput(string text, out bool totalMode, out double value)
    {
        totalMode = false;
        value = 0;
        var t = text.Trim();
        if (string.IsNullOrEmpty(t)) return false;

        // TOTAL is tried before T so "TOTAL 250" leaves "250" rather than "OTAL 250"; "T250" also
        // works because no space is required after the prefix.
        if (TryStripPrefix(t, "TOTAL", out var rest) || TryStripPrefix(t, "T", out rest))
        {
            totalMode = true;
            return NumberInput.TryParse(rest, out value);
        }

        // Same order for DELTA and D. Any other input starting with D is stripped of that letter
        // before parsing, e.g. "DY" leaves "Y" for NumberInput.
        if (TryStripPrefix(t, "DELTA", out rest) || TryStripPrefix(t, "D", out rest))
        {
            totalMode = false;
            return NumberInput.TryParse(rest, out value);
        }

        // Text with neither prefix is read as a plain delta, e.g. "50" gives totalMode false and
        // value 50.
        totalMode = false;
        return NumberInput.TryParse(t, out value);
    }

    /// <summary>
    /// Matches ignoring case; the remainder loses its leading whitespace, and is empty when there
    /// is no match.
    /// </summary>
    private static bool TryStripPrefix(string input, string prefix, out string remainder)
    {
        if (input.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
        {
            remainder = input[prefix.Length..].TrimStart();
            return true;
        }

        remainder = "";
        return false;
    }

    /// <summary>Ghost static LENGTHEN kiểu DELTA.</summary>
    public static CommandResult ApplyDelta(CommandContext ctx, CadLine line, bool towardStart, double delta)
    {
        // One-shot line change outside the interactive flow. It is not recorded in _done, so only
        // the context undo reverts it, and a failure returns Cancelled.
        if (!ModifyGeometry.TryLengthenDelta(line, towardStart, delta, out var newStart, out var newEnd))
        {
            ctx.Msg("LENGTHEN: độ dài mới quá nhỏ.");
            return CommandResult.Cancelled;
        }

        return CommitStatic(ctx, line, newStart, newEnd);
    }

    /// <summary>Ghost static LENGTHEN kiểu TOTAL.</summary>
    public static CommandResult ApplyTotal(CommandContext ctx, CadLine line, bool towardStart, double totalLength)
    {
        // Same as ApplyDelta but with a target length.
        if (!ModifyGeometry.TryLengthenTotal(line, towardStart, totalLength, out var newStart, out var newEnd))
        {
            ctx.Msg("LENGTHEN: total không hợp lệ.");
            return CommandResult.Cancelled;
        }

        return CommitStatic(ctx, line, newStart, newEnd);
    }

    /// <summary>
    /// Mirrors Commit without the _done entry, and reports Completed.
    /// </summary>
    private static CommandResult CommitStatic(CommandContext ctx, CadLine line, Vec2 newStart, Vec2 newEnd)
    {
        var before = line.CloneEntity();
        line.Start = newStart;
        line.End = newEnd;
        var after = line.CloneEntity();
        ctx.PushGeometryUndo(line, before, after, "LENGTHEN");
        ctx.Msg($"LENGTHEN: độ dài = {ModifyGeometry.LineLength(line):0.###} mm.");
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
