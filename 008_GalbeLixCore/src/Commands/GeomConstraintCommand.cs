/*
 * Runs a multi-step geometric constraint command as a state machine: the user first names a
 * constraint kind, then picks points or objects, and the `_phase` field decides how each typed
 * text, Enter or pick is handled. Horizontal and Vertical in two-point mode, Coincident
 * point-to-point or point-to-object, Symmetric and Fix are resolved here by moving an entity or
 * storing a constraint. Other choices are handed to an inner command that receives later input
 * until it ends. Each geometry change records an undo step and triggers a redraw.
 */
using System;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// GEOMCONSTRAINT: gõ một lần rồi chọn LOẠI ràng buộc, rồi chọn/chỉ điểm như lệnh
/// hình học tương ứng.
/// </summary>
public sealed class GeomConstraintCommand : CadCommandBase
{
    /// <summary>
    /// Current step of the dialogue; every input handler branches on it, and the helper methods
    /// below advance it.
    /// </summary>
    private Phase _phase = Phase.Kind;
    private GeometricConstraintKind _kind = GeometricConstraintKind.Horizontal;
    /// <summary>
    /// First picked constraint point and the entity that owns it, set in the Dau or First phase and
    /// read by every later step.
    /// </summary>
    private Vec2 _p1; private Entity? _e1;
    /// <summary>
    /// Second picked point and its entity, set in the Second phase and needed only by the symmetry
    /// step.
    /// </summary>
    private Vec2 _p2; private Entity? _e2;
    /// <summary>
    /// Delegate command; non-null only while in the Inner phase, when text, Enter and picks are
    /// forwarded to it.
    /// </summary>
    private CadCommandBase? _inner;

    public override string Name => "GEOMCONSTRAINT";

    /// <summary>
    /// Resets the phase and drops any earlier inner command, so a reused instance starts again by
    /// asking for the kind.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        _phase = Phase.Kind;
        _inner = null;
        ExpectsFreeText = true;
        Prompt = PromptLoai(ctx);
    }

    /// <summary>
    /// The default shown in angle brackets is the kind chosen last time, which an empty reply in
    /// the Kind phase selects.
    /// </summary>
    private static string PromptLoai(CommandContext ctx)
        => $"Enter constraint type [Horizontal/Vertical/Perpendicular/PArallel/Tangent/SMooth/Coincident/CONcentric/COLlinear/Symmetric/Equal/Fix] <{TenLoai(ctx.Settings.GeomConstraintLast)}>:";

    /// <summary>
    /// Capital letters mark the shortest accepted abbreviation, matching the minimum lengths in
    /// TryLoai.
    /// </summary>
    private static string TenLoai(GeometricConstraintKind k) => k switch
    {
        GeometricConstraintKind.Parallel => "PArallel",
        GeometricConstraintKind.Smooth => "SMooth",
        GeometricConstraintKind.Concentric => "CONcentric",
        GeometricConstraintKind.Collinear => "COLlinear",
        _ => k.ToString()
    };

    /// <summary>Nhận tên loại (chấp nhận rút gọn kiểu AutoCAD: "VE" → Vertical).</summary>
    public static bool TryLoai(string chu, out GeometricConstraintKind kind)
    {
        // Kind is given a value even on failure because it is an out parameter; callers must check
        // the return value.
        kind = GeometricConstraintKind.Coincident;
        var t = chu.Trim();
        if (t.Length == 0) return false;
        // Entries are tried in order and the first match wins. Input must be at least MinLen long
        // and a case-insensitive prefix of the full name. For example, "C" gives Coincident, "CON"
        // skips Coincident and gives Concentric, "S" skips Smooth (which needs 2 letters) and
        // gives Symmetric, and "PA" gives Parallel.
        foreach (var (k, full, toiThieu) in new (GeometricConstraintKind Kind, string Full, int MinLen)[]
                 {
                     (GeometricConstraintKind.Horizontal, "Horizontal", 1),
                     (GeometricConstraintKind.Vertical, "Vertical", 1),
                     (GeometricConstraintKind.Perpendicular, "Perpendicular", 1),
                     (GeometricConstraintKind.Parallel, "Parallel", 2),
                     (GeometricConstraintKind.Tangent, "Tangent", 1),
                     (GeometricConstraintKind.Smooth, "Smooth", 2),
                     (GeometricConstraintKind.Coincident, "Coincident", 1),
                     (GeometricConstraintKind.Concentric, "Concentric", 3),
                     (GeometricConstraintKind.Collinear, "Collinear", 3),
                     (GeometricConstraintKind.Symmetric, "Symmetric", 1),
                     (GeometricConstraintKind.Equal, "Equal", 1),
                     (GeometricConstraintKind.Fix, "Fix", 1)
                 })
        {
            if (t.Length < toiThieu) continue;
            if (!full.StartsWith(t, StringComparison.OrdinalIgnoreCase)) continue;
            kind = k; return true;
        }
        return false;
    }

    /// <summary>
    /// Typed text is read according to the phase. Unmatched input shows a message and keeps the
    /// command running rather than cancelling it.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_phase == Phase.Inner) return _inner!.OnText(text, ctx);
        var t = (text ?? "").Trim();

        if (_phase == Phase.Kind)
        {
            // An empty reply reuses the kind stored in settings.
            if (t.Length == 0) return ChonLoai(ctx.Settings.GeomConstraintLast, ctx);
            if (TryLoai(t, out var k)) return ChonLoai(k, ctx);
            ctx.Msg("Point or option keyword required.");
            return CommandResult.Continue;
        }

        if (_phase == Phase.Object)
        {
            // Enter hoặc "2Points" → chuyển vào chế độ 2 điểm.
            if (t.Length == 0 || "2POINTS".StartsWith(t.ToUpperInvariant(), StringComparison.Ordinal))
                return VaoHaiDiem();
            ctx.Msg("Point or option keyword required.");
            return CommandResult.Continue;
        }

        if (_phase == Phase.Dau)
        {
            // Only Coincident and Fix offer an Object option at the first prompt.
            bool coDoiTuong = _kind is GeometricConstraintKind.Coincident or GeometricConstraintKind.Fix;
            if (t.Length == 0)
            {
                if (coDoiTuong) return VaoDoiTuong();
                if (_kind == GeometricConstraintKind.Symmetric) return VaoHaiDiem();
                // For the remaining kinds, Enter at the first prompt ends the command.
                return CommandResult.Cancelled;
            }
            if (coDoiTuong && "OBJECT".StartsWith(t.ToUpperInvariant(), StringComparison.Ordinal))
                return VaoDoiTuong();
            if (_kind == GeometricConstraintKind.Symmetric && "2POINTS".StartsWith(t.ToUpperInvariant(), StringComparison.Ordinal))
                return VaoHaiDiem();
            // Autoconstrain chỉ có ở nhánh Coincident.
            if (_kind == GeometricConstraintKind.Coincident
                && "AUTOCONSTRAIN".StartsWith(t.ToUpperInvariant(), StringComparison.Ordinal))
            {
                // Autoconstrain takes over for the rest of the command through the Inner phase.
                _inner = new AutoConstrainCommand();
                _phase = Phase.Inner;
                ExpectsFreeText = false;
                _inner.Start(ctx);
                Prompt = "Select objects:";
                return CommandResult.Continue;
            }
            ctx.Msg("Point or option keyword required.");
            return CommandResult.Continue;
        }

        // Coincident → kiểu đích: [Object] (Point đã chọn xong ở bước Dau).
        if (_phase == Phase.HaiCoin)
        {
            if (t.Length == 0 || "OBJECT".StartsWith(t.ToUpperInvariant(), StringComparison.Ordinal))
            {
                _phase = Phase.DoiTuongCoin; ExpectsFreeText = false;
                Prompt = "Select object:";
                return CommandResult.Continue;
            }
            ctx.Msg("Point or option keyword required.");
            return CommandResult.Continue;
        }
        // Enter khi đang "Select object:" → huỷ lệnh.
        if (_phase == Phase.DoiTuong && t.Length == 0) return CommandResult.Cancelled;
        ctx.Msg("Point or option keyword required.");
        return CommandResult.Continue;
    }

    /// <summary>
    /// Enter is treated as empty text unless an inner command is active, which then gets its own
    /// Enter.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_phase == Phase.Inner) return _inner!.OnEnter(ctx);
        return OnText("", ctx);
    }

    /// <summary>
    /// Saves the kind to settings so it becomes the next default. Horizontal and Vertical go to an
    /// object-or-2Points prompt; the other kinds go to the Dau phase.
    /// </summary>
    private CommandResult ChonLoai(GeometricConstraintKind k, CommandContext ctx)
    {
        _kind = k;
        ctx.Settings.GeomConstraintLast = k;
        if (k is GeometricConstraintKind.Horizontal or GeometricConstraintKind.Vertical)
        {
            _phase = Phase.Object;
            Prompt = "Select an object or [2Points] <2Points>:";
            return CommandResult.Continue;
        }
        _phase = Phase.Dau;
        ExpectsFreeText = true;
        Prompt = CauHoiDau(k);
        return CommandResult.Continue;
    }

    private static string CauHoiDau(GeometricConstraintKind k) => k switch
    {
        GeometricConstraintKind.Smooth => "Select first spline curve:",
        GeometricConstraintKind.Collinear or GeometricConstraintKind.Equal => "Select first object or [Multiple]:",
        GeometricConstraintKind.Symmetric => "Select first object or [2Points] <2Points>:",
        GeometricConstraintKind.Coincident => "Select first point or [Object/Autoconstrain] <Object>:",
        GeometricConstraintKind.Fix => "Select point or [Object] <Object>:",
        _ => "Select first object:"
    };

    /// <summary>
    /// Switches to object selection; the next pick is forwarded to an inner command.
    /// </summary>
    private CommandResult VaoDoiTuong()
    {
        _phase = Phase.DoiTuong;
        Prompt = "Select object:";
        return CommandResult.Continue;
    }

    /// <summary>
    /// Starts two-point mode with point picks only. It is reached for Horizontal, Vertical and
    /// Symmetric.
    /// </summary>
    private CommandResult VaoHaiDiem()
    {
        _phase = Phase.First;
        ExpectsFreeText = false;
        Prompt = "Select first point:";
        return CommandResult.Continue;
    }

    /// <summary>
    /// Creates an inner command for the chosen kind, starts it and copies its prompt. From then on,
    /// all input is forwarded to it.
    /// </summary>
    private CommandResult ChuyenSang(CommandContext ctx)
    {
        _inner = new GeometricConstraintCommand(_kind);
        _phase = Phase.Inner;
        ExpectsFreeText = false;
        _inner.Start(ctx);
        Prompt = _inner.Prompt;
        return CommandResult.Continue;
    }

    /// <summary>
    /// A pick is turned into an action by the phase. A step that finds nothing under the cursor
    /// shows a message and keeps waiting.
    /// </summary>
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_phase)
        {
            case Phase.Inner:
            {
                var r = _inner!.OnPoint(point, ctx);
                Prompt = _inner.Prompt;
                return r;
            }

            case Phase.Dau:
            {
                // Coincident/Fix: lấy đầu mút gần nhất chỗ pick; không trúng điểm nào thì
                // xử lý như chọn đối tượng.
                if (_kind is GeometricConstraintKind.Coincident or GeometricConstraintKind.Fix)
                {
                    // A miss becomes default(DauMut), whose entity is null, so a pick that hits no
                    // snap point falls through to object selection.
                    var (viH, netH, _, vatH) = TimDau(ctx, point) ?? default;
                    if (vatH == null) goto case Phase.DoiTuong;
                    // Fix stores a constraint holding the picked point. Its undo removes the
                    // constraint by Id, and its redo adds the same instance back.
                    if (_kind == GeometricConstraintKind.Fix)
                    {
                        // Fix ghim điểm pick vào FixedPoint của ràng buộc.
                        var fix = new GeometricConstraint { Kind = GeometricConstraintKind.Fix, FirstId = vatH.Id, FixedPoint = viH };
                        var kho = ctx.Document.Constraints;
                        kho.Add(fix);
                        ctx.Undo.Push(new Undo.LambdaUndo($"{Name} (ràng buộc)",
                            () => kho.Geometric.RemoveAll(c => c.Id == fix.Id),
                            () => kho.Add(fix)));
                        ctx.Msg($"{Name}: đã áp {GeometricConstraintCommand.VietnameseLabel(_kind)}.");
                        return CommandResult.Completed;
                    }
                    // For Coincident, the first point is kept and a rubber band is drawn from it
                    // while the second target is chosen.
                    _p1 = viH; _e1 = vatH;
                    RubberBandFrom = _p1;
                    _phase = Phase.HaiCoin;
                    ExpectsFreeText = true;
                    Prompt = "Select second point or [Object] <Object>:";
                    return CommandResult.Continue;
                }
                goto case Phase.DoiTuong;
            }

            case Phase.HaiCoin:
            {
                var (viC, netC1, laDauC, vatC) = TimDau(ctx, point) ?? default;
                if (vatC == null) { ctx.Msg("No valid constraint point found."); return CommandResult.Continue; }
                // Picking the same point on the same entity again is rejected within 1e-9.
                if (ReferenceEquals(vatC, _e1) && Vec2.Distance(viC, _p1) < 1e-9)
                {
                    ctx.Msg("The object or point is already selected.  Select a different object or constraint point.");
                    return CommandResult.Continue;
                }
                // Moves the second entity by first point minus second point, so its picked point
                // lands on the first point.
                return DatTrung(vatC, _p1 - viC, ctx);
            }

            // Coincident → đích là ĐỐI TƯỢNG.
            case Phase.DoiTuongCoin:
            {
                // Pick tolerance is eight times the camera scale, the same radius TimDau uses.
                var vatC = GalbeLix.Core.Drafting.SelectionService.PickEntity(
                    ctx.Document, point, ctx.Camera.Scale * 8.0, ctx.Settings);
                if (vatC == null) { ctx.Msg($"{Name}: không trúng đối tượng nào."); return CommandResult.Continue; }
                return DatTrungDoiTuong(vatC, ctx);
            }

            // Symmetric → 2 điểm đã chọn + đoạn thẳng làm trục đối xứng.
            case Phase.Truc:
            {
                var vatT = GalbeLix.Core.Drafting.SelectionService.PickEntity(
                    ctx.Document, point, ctx.Camera.Scale * 8.0, ctx.Settings);
                // The symmetry axis must be a CadLine; any other hit or a miss keeps the prompt.
                if (!(vatT is CadLine truc)) { ctx.Msg($"{Name}: không trúng đối tượng nào."); return CommandResult.Continue; }
                return DatDoiXungDiem(truc, ctx);
            }

            case Phase.DoiTuong:
            {
                // Chuyển sang lệnh ràng buộc riêng và chuyển luôn điểm pick cho nó.
                var r1 = ChuyenSang(ctx);
                var r = _inner!.OnPoint(point, ctx);
                Prompt = _inner.Prompt;
                // Returns the inner command's result if it completed or cancelled on this pick;
                // otherwise returns Continue.
                return r != CommandResult.Continue ? r : r1;
            }

            case Phase.Object:
            {
                var r1 = ChuyenSang(ctx);
                var r = _inner!.OnPoint(point, ctx);
                Prompt = _inner.Prompt;
                return r != CommandResult.Continue ? r : r1;
            }

            case Phase.First:
            {
                var (viC, netC1, laDauC, vatC) = TimDau(ctx, point) ?? default;
                if (vatC == null) { ctx.Msg("No valid constraint point found."); return CommandResult.Continue; }
                _p1 = viC; _e1 = vatC;
                RubberBandFrom = _p1;
                _phase = Phase.Second;
                Prompt = "Select second point:";
                return CommandResult.Continue;
            }

            case Phase.Second:
            {
                var (viD, netD, laDauD, vatD) = TimDau(ctx, point) ?? default;
                if (vatD == null) { ctx.Msg("No valid constraint point found."); return CommandResult.Continue; }
                // The same point on the same entity cannot be both points.
                if (ReferenceEquals(vatD, _e1) && Vec2.Distance(viD, _p1) < 1e-9)
                {
                    ctx.Msg("The object or point is already selected.  Select a different object or constraint point.");
                    return CommandResult.Continue;
                }
                _p2 = viD; _e2 = vatD;
                if (_kind == GeometricConstraintKind.Symmetric)
                {
                    _phase = Phase.Truc;
                    Prompt = "Select symmetry line:";
                    return CommandResult.Continue;
                }
                // Only Horizontal or Vertical reach this call, because Symmetric branches to the
                // axis prompt above.
                return AnHaiDiem(new DauMut(viD, netD, laDauD, vatD), ctx);
            }
        }
        return CommandResult.Continue;
    }

    /// <summary>
    /// Đầu mút/tâm/đỉnh gần nhất trong bán kính bắt điểm quanh chỗ click.
    /// </summary>
    private static DauMut? TimDau(CommandContext ctx, Vec2 p)
    {
        // Search radius for snap points, scaled by the camera so it stays the same size on screen.
        var bk = ctx.Camera.Scale * 8.0;   // bán kính bắt click, px → mm logic
        DauMut? best = null;
        // The radius shrinks to each new best distance, so the nearest candidate wins. Because the
        // test is "<=", a tie goes to the later entity.
        var bk0 = bk;
        foreach (var vat in ctx.Document.ActiveEntities)
        {
            // Line and arc endpoints come with a flag for whether the point is the start; circles
            // offer only their centre, and polylines each vertex. Only lines carry themselves in
            // Net, which same-line handling needs.
            System.Collections.Generic.IEnumerable<(Vec2 Vi, CadLine? Net, bool LaDauMut)> dau = vat switch
            {
                CadLine l => new[] { (l.Start, (CadLine?)l, true), (l.End, (CadLine?)l, false) },
                CadArc a => new[] { (a.Start, (CadLine?)null, true), (a.End, (CadLine?)null, false) },
                CadCircle ci => new[] { (ci.Center, (CadLine?)null, true) },
                CadPolyline pl => pl.Vertices.Select(v => (v, (CadLine?)null, true)),
                _ => Array.Empty<(Vec2 Vi, CadLine? Net, bool LaDauMut)>()
            };
            foreach (var (vi, net, laDauMut) in dau)
            {
                var d = Vec2.Distance(vi, p);
                if (d <= bk0) { bk0 = d; best = new DauMut(vi, net, laDauMut, vat); }
            }
        }
        return best;
    }

    /// <summary>
    /// Snap result: the point, the owning line if any, the start-point flag and the owning entity.
    /// </summary>
    private readonly record struct DauMut(Vec2 Vi, CadLine? Net, bool LaDauMut, Entity? Vat = null);

    /// <summary>
    /// Aligns two picked points. A different entity is shifted along one axis only. Both picks on
    /// one line rotate that line instead.
    /// </summary>
    private CommandResult AnHaiDiem(DauMut thu2, CommandContext ctx)
    {
        // Điểm thứ hai đã cố định (Fix) còn điểm thứ nhất thì không → đổi chiều dịch.
        bool doiChieu = DaCoDinh(ctx, thu2.Vat, thu2.Vi) && !DaCoDinh(ctx, _e1, _p1);

        if (thu2.Vat is CadLine net && ReferenceEquals(net, _e1))
        {
            if (!doiChieu) return AnHaiDiemCungNet(net, _p1, thu2.LaDauMut, ctx);
            // When reversed, the second point is the anchor, and the first pick's endpoint moves;
            // which end it is comes from its distance to Start.
            return AnHaiDiemCungNet(net, thu2.Vi, Vec2.Distance(net.Start, _p1) < 1e-6, ctx);
        }
        if (ReferenceEquals(thu2.Vat, _e1))
        {
            ctx.Msg("Point or option keyword required.");
            return CommandResult.Continue;
        }

        // Horizontal matches Y and Vertical matches X. Example: p1 (10,5), p2 (30,2), Horizontal
        // gives (0,3), moving the second entity so p2 becomes (30,5); reversed moves the first
        // entity by (0,-3) instead.
        var dich = _kind == GeometricConstraintKind.Horizontal
            ? new Vec2(0, _p1.Y - thu2.Vi.Y)
            : new Vec2(_p1.X - thu2.Vi.X, 0);
        if (!doiChieu) return DoiEvrofenKhoi(thu2.Vat!, dich, ctx);
        return DoiEvrofenKhoi(_e1!, -dich, ctx);
    }

    /// <summary>
    /// A point counts as fixed when a Fix constraint on that entity has a FixedPoint within 1e-6 of
    /// it.
    /// </summary>
    private static bool DaCoDinh(CommandContext ctx, Entity? vat, Vec2 p)
        => vat != null && ctx.Document.Constraints.Geometric.Any(
            c => c.Kind == GeometricConstraintKind.Fix && c.FixedPoint is { } fp
                 && c.FirstId == vat.Id && Vec2.Distance(fp, p) < 1e-6);

    /// <summary>
    /// Translates every point of the entity by the offset. Clones taken before and after give the
    /// undo step both states.
    /// </summary>
    private CommandResult DoiEvrofenKhoi(Entity vat, Vec2 dich, CommandContext ctx)
    {
        var truoc = vat.CloneEntity();
        vat.Transform(p2 => p2 + dich);
        var sau = vat.CloneEntity();
        ctx.PushGeometryUndo(vat, truoc, sau, Name);
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Rejects any target on the entity that holds the first point, not only the same point.
    /// </summary>
    private CommandResult DatTrung(Entity vat, Vec2 dich, CommandContext ctx)
    {
        if (ReferenceEquals(vat, _e1))
        {
            ctx.Msg("Point or option keyword required.");
            return CommandResult.Continue;
        }
        return DoiEvrofenKhoi(vat, dich, ctx);
    }

    private CommandResult DatTrungDoiTuong(Entity vat, CommandContext ctx)
    {
        // Chọn lại chính đối tượng của điểm thứ nhất → báo lỗi "đã chọn".
        if (ReferenceEquals(vat, _e1))
        {
            ctx.Msg("The object or point is already selected.  Select a different object or constraint point.");
            return CommandResult.Continue;
        }
        var truoc = vat.CloneEntity();
        // The point-to-object step runs in a call whose error text is shown; on failure the
        // command is cancelled and no undo is pushed.
        if (!GeometricConstraintCommand.TryCoincidentPointToObject(_p1, vat, out var loi))
        { ctx.Msg($"{Name}: {loi}"); return CommandResult.Cancelled; }
        ctx.PushGeometryUndo(vat, truoc, vat.CloneEntity(), Name);
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Reflects the first point across the axis line, then moves the second entity so its picked
    /// point reaches that image.
    /// </summary>
    private CommandResult DatDoiXungDiem(CadLine truc, CommandContext ctx)
    {
        var dv = truc.End - truc.Start;
        if (dv.Length < 1e-9) { ctx.Msg($"{Name}: không trúng đối tượng nào."); return CommandResult.Continue; }
        dv = dv.Normalized();
        // Lấy đối xứng điểm THỨ NHẤT qua trục, rồi dịch vật thứ hai để điểm thứ hai tới đó.
        var v = _p1 - truc.Start;
        var t = Vec2.Dot(v, dv);
        // The foot of the perpendicular is Start + dv*t, and the image lies the same distance past
        // it. Example: axis (0,0)-(10,0), p1 (3,4), t = 3, foot (3,0), image (3,-4).
        var fp = truc.Start + dv * t - (v - dv * t);
        return DoiEvrofenKhoi(_e2!, fp - _p2, ctx);
    }

    /// <summary>
    /// Ràng buộc ngang/dọc khi cả hai điểm thuộc cùng MỘT đoạn thẳng: giữ nguyên chiều
    /// dài, đưa đầu mút được chọn về thẳng ngang/dọc so với điểm neo.
    /// </summary>
    private CommandResult AnHaiDiemCungNet(CadLine net, Vec2 neo, bool laDau, CommandContext ctx)
    {
        // The moved endpoint keeps its distance from the anchor and its side, chosen by the sign
        // of X or Y. Example: anchor (0,0), end (3,4), Horizontal gives length 5 and new end
        // (5,0).
        var truot = (laDau ? net.Start : net.End) - neo;
        var dai = truot.Length;
        if (dai < 1e-9)
        {
            ctx.Msg("Point or option keyword required.");
            return CommandResult.Continue;
        }
        var dich = _kind == GeometricConstraintKind.Horizontal
            ? neo + new Vec2(truot.X < 0 ? -dai : dai, 0)
            : neo + new Vec2(0, truot.Y < 0 ? -dai : dai);
        // Groups the geometry change and any constraint into one undo step; EndGroup runs in
        // finally, so the group closes even if a step throws.
        ctx.Undo.BeginGroup();
        try
        {
            var truoc = net.CloneEntity();
            if (laDau) net.Start = dich; else net.End = dich;
            var sau = net.CloneEntity();
            ctx.PushGeometryUndo(net, truoc, sau, Name);
            var moKia = laDau ? net.End : net.Start;
            // A constraint is stored only when the anchor is the line's own other endpoint, which
            // makes the whole line exactly horizontal or vertical.
            if (Vec2.Distance(moKia, neo) < 1e-6)
            {
                var r = new GeometricConstraint { Kind = _kind, FirstId = net.Id };
                var kho = ctx.Document.Constraints;
                kho.Add(r);
                ctx.Undo.Push(new Undo.LambdaUndo($"{Name} (ràng buộc)",
                    () => kho.Geometric.RemoveAll(c => c.Id == r.Id),
                    () => kho.Add(r)));
            }
        }
        finally { ctx.Undo.EndGroup(Name); }
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Dau is the first pick for non-Horizontal/Vertical kinds. HaiCoin and DoiTuongCoin are the
    /// Coincident second-target steps, and Truc waits for the symmetry axis.
    /// </summary>
    private enum Phase
    {
        Kind,
        Object,
        First,
        Second,
        Inner,
        Dau,
        DoiTuong,
        HaiCoin,
        DoiTuongCoin,
        Truc
    }
}
