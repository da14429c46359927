/*
 * An interactive command pair builds circles and polylines from clicked points and typed text, and
 * adds the result to the document with undo. The host calls Start, then OnPoint, OnText or OnEnter
 * for each input and PreviewAt for rubber-band previews. Each command keeps private step state in
 * fields such as the mode, the collected points and the pending question, and every handler
 * branches on it. A handler returns Continue to ask for more input and Completed once an entity is
 * added. Both commands apply the current layer, level, color and linetype, and remember the last
 * radius or width in the shared settings.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Tools;

namespace GalbeLix.Core.Commands;

/// <summary>
/// CIRCLE — 3P, 2P, Ttr; hoặc chỉ tâm rồi bán kính.
/// </summary>
public sealed class CircleCommand : CadCommandBase
{
    /// <summary>
    /// CIRCLE cho dựng trước khi chọn, kiểu Civil 3D. Phải bật rõ ở đây: lớp cơ sở
    /// mặc định từ chối điều đó.
    /// </summary>
    public override bool BoTapChonSanKhiBatDau => true;

    public override string Name => "CIRCLE";
    private enum Mode { Center, TwoPoint, ThreePoint, Ttr }

    /// <summary>
    /// _mode picks the branch in OnPoint and OnText; it changes only through the 3P, 2P and T
    /// keywords.
    /// </summary>
    private Mode _mode;
    /// <summary>
    /// Center is set by the first pick in Center mode, or computed by the 2P, 3P or Ttr paths just
    /// before Create. Create reads it with a null-forgiving operator, so each path must set it
    /// before calling Create.
    /// </summary>
    private Vec2? _c;
    private bool _diameter;
    /// <summary>
    /// Collects the picks for 2P and 3P; while it is non-empty, keywords are no longer accepted.
    /// </summary>
    private readonly List<Vec2> _pts = new();

    /// <summary>
    /// Clears the mode, center, point list and tangent targets so no earlier input carries into a
    /// new run.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        _mode = Mode.Center;
        _c = null;
        _diameter = false;
        _pts.Clear();
        _tanId1 = Guid.Empty;
        _tan1 = null;
        _tan2 = null;
        ExpectsNumericText = false;
        Prompt = "Chỉ tâm đường tròn hoặc [3P=ba điểm/2P=hai điểm/T=ttr]:";
        ctx.Msg("CIRCLE");
    }

    public override IReadOnlyList<Entity> PreviewAt(Vec2 cursor, CommandContext ctx)
    {
        // Only Center mode with a center already picked has a preview: the cursor distance is the
        // radius, halved after the D option. A cursor on the center gives no circle.
        if (_mode != Mode.Center || _c == null) return Array.Empty<Entity>();
        var r = Vec2.Distance(_c.Value, cursor);
        if (_diameter) r /= 2;
        if (r < 1e-9) return Array.Empty<Entity>();
        return new Entity[] { new CadCircle { Center = _c.Value, Radius = r,
                                              LayerId = ctx.Document.CurrentLayerId, LevelId = ctx.Document.ActiveLevelId } };
    }

    /// <summary>
    /// In each mode, points are collected until enough are present, then the circle is computed and
    /// handed to Create.
    /// </summary>
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_mode)
        {
            case Mode.Ttr:
                // Điểm ở đây là vị trí pick một đối tượng, không phải tâm.
                return OnTtrPoint(point, ctx);
            case Mode.TwoPoint:
                _pts.Add(point);
                if (_pts.Count < 2)
                {
                    RubberBandFrom = point;
                    Prompt = "Chỉ điểm thứ hai của đường kính:";
                    return CommandResult.Continue;
                }
                // The midpoint of the two picks is the center and half their distance is the
                // radius; for example (0,0) and (4,0) give center (2,0) and radius 2.
                _c = new Vec2((_pts[0].X + _pts[1].X) / 2, (_pts[0].Y + _pts[1].Y) / 2);
                return Create(Vec2.Distance(_pts[0], _pts[1]) / 2, ctx);

            case Mode.ThreePoint:
                _pts.Add(point);
                if (_pts.Count < 3)
                {
                    RubberBandFrom = point;
                    Prompt = _pts.Count == 1 ? "Chỉ điểm thứ hai:" : "Chỉ điểm thứ ba:";
                    return CommandResult.Continue;
                }
                // Collinear points reset the point list and stay in 3P mode, so the user can retry
                // without restarting the command.
                if (!TryCircumcircle(_pts[0], _pts[1], _pts[2], out var tam, out var bk))
                {
                    ctx.Msg("CIRCLE: ba điểm thẳng hàng, không dựng được đường tròn.");
                    _pts.Clear();
                    Prompt = "Chỉ điểm thứ nhất:";
                    return CommandResult.Continue;
                }
                _c = tam;
                return Create(bk, ctx);

            default:
                // Center mode: the first click is the center and switches input to expect a
                // number; the second click's distance is the radius.
                if (_c is null)
                {
                    _c = point;
                    RubberBandFrom = point;
                    ExpectsNumericText = true;
                    PromptRadius(ctx);
                    return CommandResult.Continue;
                }
                // After the D option the clicked distance is a diameter, so it is halved.
                var khoangCach = Vec2.Distance(_c.Value, point);
                return Create(_diameter ? khoangCach / 2 : khoangCach, ctx);
        }
    }

    private void PromptRadius(CommandContext ctx)
        => Prompt = $"Bán kính đường tròn hoặc [D=đường kính] <{ctx.Settings.CircleradValue.ToString("0.####", CultureInfo.InvariantCulture)}>:";

    // --- TTR: tiếp tuyến - tiếp tuyến - bán kính. ---
    private Guid _tanId1;
    /// <summary>
    /// _tan1 is null until the first object is picked; a non-null _tan2 means both objects are
    /// chosen and only a radius is awaited. OnTtrPoint, OnEnter and OnText all branch on these two
    /// fields.
    /// </summary>
    private TangentCircle.Target? _tan1;
    private TangentCircle.Target? _tan2;
    /// <summary>
    /// The pick locations are kept and passed to TangentCircle.TrySolve along with the two targets.
    /// </summary>
    private Vec2 _tanPick1, _tanPick2;

    private void PromptTangent(int thu)
        => Prompt = thu == 1 ? "Chỉ điểm trên đối tượng thứ nhất để lấy tiếp tuyến:"
                   : "Chỉ điểm trên đối tượng thứ hai để lấy tiếp tuyến:";

    private void PromptTtrRadius(CommandContext ctx)
        => Prompt = $"Bán kính đường tròn <{ctx.Settings.CircleradValue.ToString("0.####", CultureInfo.InvariantCulture)}>:";

    /// <summary>
    /// Handles each Ttr click: it finds the entity under the cursor, rejects the same entity twice,
    /// converts it into a tangent target, and fills _tan1 first and then _tan2.
    /// </summary>
    private CommandResult OnTtrPoint(Vec2 point, CommandContext ctx)
    {
        // Câu hỏi đang chờ là một số, không phải một điểm.
        if (_tan2 != null)
        {
            ctx.Msg("CIRCLE: bước này cần một số — bán kính đường tròn.");
            return CommandResult.Continue;
        }

        // Uses the same pick tolerance as implied selection, so a click must land near a drawn
        // stroke.
        var entity = SelectionService.PickEntity(ctx.Document, point,
            ImpliedSelect.PickTol(ctx), ctx.Settings);
        if (entity == null)
        {
            ctx.Msg("CIRCLE: không có đối tượng nào ở đó — chỉ vào một nét, đường tròn hoặc cung.");
            return CommandResult.Continue;
        }
        // Chặn chỗ này, không để TrySolve làm: nếu cùng một đối tượng được dùng cho
        // cả hai vai, nó vẫn có nghiệm (hai đường tròn cùng tâm xúc đồng thời) và sẽ
        // trả một đường tròn xanh biến mất ngay khi Enter — dính méo mà khó hiểu.
        if (_tan1 != null && entity.Id == _tanId1)
        {
            ctx.Msg("CIRCLE: phải là hai đối tượng khác nhau.");
            return CommandResult.Continue;
        }

        if (!TangentCircle.TryFromEntity(entity, point, out var chon))
        {
            ctx.Msg("CIRCLE: Ttr chỉ lấy tiếp tuyến của nét thẳng, đường tròn, cung hoặc polyline.");
            return CommandResult.Continue;
        }

        // The first valid pick only records the target; the second switches to the radius prompt.
        if (_tan1 == null)
        {
            _tan1 = chon;
            _tanId1 = entity.Id;
            _tanPick1 = point;
            PromptTangent(2);
            return CommandResult.Continue;
        }

        _tan2 = chon;
        _tanPick2 = point;
        ExpectsNumericText = true;
        PromptTtrRadius(ctx);
        return CommandResult.Continue;
    }

    /// <summary>
    /// Validates the radius before solving, so a zero, negative or non-finite value is rejected and
    /// the radius can be entered again.
    /// </summary>
    private CommandResult CreateTtr(double radius, CommandContext ctx)
    {
        if (!double.IsFinite(radius) || radius <= 0)
        {
            ctx.Msg("CIRCLE: bán kính phải là số dương.");
            return CommandResult.Continue;
        }

        if (!TangentCircle.TrySolve(_tan1!.Value, _tanPick1, _tan2!.Value, _tanPick2, radius, out var center))
        {
            ctx.Msg($"CIRCLE: không có đường tròn bán kính "
                + $"{radius.ToString("0.####", CultureInfo.InvariantCulture)} nào tiếp xúc cả hai đối tượng.");
            // Thoát hẳn thay vì quay lại chọn đối tượng.
            return CommandResult.Completed;
        }

        _c = center;
        return Create(radius, ctx);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Trong Ttr, bước chờ là một số; trong Center, thông lệ CAD là lặp lại bán kính cũ.
        if (_mode == Mode.Ttr)
            return _tan2 != null ? CreateTtr(ctx.Settings.CircleradValue, ctx) : CommandResult.Completed;
        // In Center mode with a center, Enter reuses the remembered radius. In any other state,
        // including 2P or 3P midway, Enter ends the command without a circle.
        if (_mode == Mode.Center && _c != null)
            return Create(ctx.Settings.CircleradValue, ctx);
        return CommandResult.Completed;
    }

    /// <summary>
    /// Empty text behaves like Enter. In Ttr mode, text is only a radius, accepted once both
    /// objects are picked.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return OnEnter(ctx);

        if (_mode == Mode.Ttr)
        {
            if (_tan2 == null)
            {
                ctx.Msg("CIRCLE: chỉ vào một nét, đường tròn hoặc cung để lấy tiếp tuyến.");
                return CommandResult.Continue;
            }
            if (!NumberInput.TryParse(t, out var rt))
            {
                ctx.Msg("CIRCLE: cần một số cho bán kính.");
                return CommandResult.Continue;
            }
            return CreateTtr(rt, ctx);
        }

        // Chỉ hợp lệ trước điểm đầu tiên.
        if (_c == null && _pts.Count == 0)
        {
            if (t.Equals("3P", StringComparison.OrdinalIgnoreCase))
            {
                _mode = Mode.ThreePoint;
                Prompt = "Chỉ điểm thứ nhất:";
                return CommandResult.Continue;
            }
            if (t.Equals("2P", StringComparison.OrdinalIgnoreCase))
            {
                _mode = Mode.TwoPoint;
                Prompt = "Chỉ điểm thứ nhất của đường kính:";
                return CommandResult.Continue;
            }
            if (t.Equals("T", StringComparison.OrdinalIgnoreCase) || t.Equals("TTR", StringComparison.OrdinalIgnoreCase))
            {
                _mode = Mode.Ttr;
                PromptTangent(1);
                return CommandResult.Continue;
            }
        }

        // Any text other than a keyword needs a center first.
        if (_c is null) { ctx.Msg("CIRCLE: chỉ một điểm, hoặc 3P / 2P / T."); return CommandResult.Continue; }

        // Any text starting with D, such as "D" or "DIAM", switches the next typed number or click
        // to mean a diameter.
        if (t.StartsWith("D", StringComparison.OrdinalIgnoreCase))
        {
            _diameter = true;
            Prompt = "Đường kính:";
            return CommandResult.Continue;
        }
        if (!NumberInput.TryParse(t, out var r)) { ctx.Msg("CIRCLE: cần một số hoặc một điểm."); return CommandResult.Continue; }
        // A parsed diameter is halved here; Create rejects the result if it is not positive.
        return Create(_diameter ? r / 2 : r, ctx);
    }

    /// <summary>Đường tròn ngoại tiếp ba điểm. false nếu thẳng hàng.</summary>
    public static bool TryCircumcircle(Vec2 a, Vec2 b, Vec2 c, out Vec2 center, out double radius)
    {
        center = default;
        radius = 0;
        // d is twice the cross product of the triangle's edges and is zero for collinear points.
        // For a=(0,0), b=(2,0), c=(0,2), d=8; ux=8/8=1 and uy=8/8=1, so the center is (1,1).
        var d = 2 * (a.X * (b.Y - c.Y) + b.X * (c.Y - a.Y) + c.X * (a.Y - b.Y));
        if (Math.Abs(d) < 1e-9) return false;
        var ux = ((a.X * a.X + a.Y * a.Y) * (b.Y - c.Y) + (b.X * b.X + b.Y * b.Y) * (c.Y - a.Y)
                + (c.X * c.X + c.Y * c.Y) * (a.Y - b.Y)) / d;
        var uy = ((a.X * a.X + a.Y * a.Y) * (c.X - b.X) + (b.X * b.X + b.Y * b.Y) * (a.X - c.X)
                + (c.X * c.X + c.Y * c.Y) * (b.X - a.X)) / d;
        center = new Vec2(ux, uy);
        // Any of the three points gives the same distance; in the example, √2.
        radius = Vec2.Distance(center, a);
        return true;
    }

    /// <summary>
    /// Shared end of every circle path. A bad radius keeps the command running instead of
    /// completing, so the user can type another value.
    /// </summary>
    private CommandResult Create(double radius, CommandContext ctx)
    {
        if (!double.IsFinite(radius) || radius <= 0) { ctx.Msg("CIRCLE: bán kính phải là số dương."); return CommandResult.Continue; }
        var arg = new CadCircle
        {
            Center = _c!.Value, Radius = radius,
            LayerId = ctx.Document.CurrentLayerId, LevelId = ctx.Document.ActiveLevelId
        };
        ColorCommand.ApplyCurrentColor(arg, ctx);
        LinetypeCommand.ApplyCurrentLinetype(arg, ctx);
        ctx.AddWithUndo(arg, "CIRCLE");
        // Stored as the default shown in later radius prompts and reused by Enter.
        ctx.Settings.CircleradValue = radius;
        return CommandResult.Completed;
    }
}

/// <summary>
/// PLINE — điểm đầu, rồi điểm tiếp. A chuyển sang dựng cung, L quay lại đoạn thẳng,
/// C đóng, W/H đặt bề rộng nét, U hoàn tác một đỉnh.
/// </summary>
public sealed class PlineCommand : CadCommandBase
{
    public override bool BoTapChonSanKhiBatDau => true;

    public override string Name => "PLINE";
    private readonly List<Vec2> _pts = new();
    /// <summary>
    /// _bulges holds one entry per segment, so it always has one fewer entry than a non-empty _pts.
    /// OnPoint, ExtendByLength and U keep this in step.
    /// </summary>
    private readonly List<double> _bulges = new();
    /// <summary>
    /// Polyline width, taken from settings at Start and changed by W or H.
    /// </summary>
    private double _width;
    private enum Ask { None, Width, HalfWidth, WidthEnd, HalfWidthEnd, Length }
    /// <summary>
    /// The pending typed question; when it is None, text is read as a keyword.
    /// </summary>
    private Ask _ask;
    /// <summary>Chế độ hiện hành: cung (true) hay đoạn thẳng (false).</summary>
    private bool _arcMode;

    /// <summary>
    /// Gives the vertex before the rubber-band anchor, only while an anchor exists and at least two
    /// vertices are placed.
    /// </summary>
    public override Vec2? RubberBandPrevious
        => RubberBandFrom is not null && _pts.Count >= 2 ? _pts[^2] : null;

    /// <summary>
    /// Only arc mode draws a preview: the placed vertices plus the cursor, with the tangent-arc
    /// bulge that OnPoint would store for that point.
    /// </summary>
    public override IReadOnlyList<Entity> PreviewAt(Vec2 cursor, CommandContext ctx)
    {
        if (!_arcMode || _pts.Count == 0) return Array.Empty<Entity>();
        // Con trỏ nằm đúng ở đỉnh cuối thì không có cung nào để xem trước.
        if (Vec2.Distance(_pts[^1], cursor) < 1e-9) return Array.Empty<Entity>();
        return new Entity[] { new CadPolyline
        {
            Vertices = [.. _pts, cursor],
            Bulges = [.. _bulges, BulgeToward(_pts[^1], cursor)],
            IsClosed = false,
            Width = _width,
            LayerId = ctx.Document.CurrentLayerId, LevelId = ctx.Document.ActiveLevelId
        }};
    }

    /// <summary>
    /// Restores the width from settings and clears the vertices, bulges, pending question and arc
    /// mode.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        _pts.Clear();
        _bulges.Clear();
        _width = PlinewidCommand.ResolveValue(ctx.Settings);
        _ask = Ask.None;
        _arcMode = false;
        ExpectsNumericText = false;
        Prompt = "Chỉ điểm đầu:";
        ctx.Msg("PLINE");
    }

    /// <summary>
    /// In arc mode, a point adds a vertex and the bulge of the segment leading to it.
    /// </summary>
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_pts.Count == 0)
            ctx.Msg("Bề rộng nét hiện hành là " + _width.ToString("0.####", CultureInfo.InvariantCulture));

        // The bulge must be computed before the point is added, because BulgeToward reads the
        // current last vertex and last bulge.
        if (_pts.Count > 0)
            _bulges.Add(_arcMode ? BulgeToward(_pts[^1], point) : 0);
        _pts.Add(point);
        RubberBandFrom = point;
        if (_arcMode) Prompt = "Điểm cuối cung tiếp hoặc [L=quay lại đoạn thẳng]:";
        else PromptNext();
        return CommandResult.Continue;
    }

    /// <summary>
    /// bulge = tan(θ/4) với θ là góc ở tâm, dương khi cung đi về phía bên trái chiều
    /// chạy.
    /// </summary>
    private double BulgeToward(Vec2 from, Vec2 to)
    {
        // The first segment has no previous direction, so it gets a fixed bulge of 1.
        if (_pts.Count < 2) return 1;
        // Cung đi tiếp theo hướng nét đang vẽ, như AutoCAD làm khi người dùng để yên.
        var daycu = (from - _pts[^2]).Normalized();
        // The end tangent of the previous segment is its chord rotated by 2·atan(bulge), half its
        // included angle; a straight previous segment (bulge 0) keeps the chord direction.
        var quay = 2 * Math.Atan(_bulges[^1]);
        var tieptuyen = new Vec2(daycu.X * Math.Cos(quay) - daycu.Y * Math.Sin(quay),
                                 daycu.X * Math.Sin(quay) + daycu.Y * Math.Cos(quay));
        var day = to - from;
        if (tieptuyen.Length < 1e-9 || day.Length < 1e-9) return 0;

        // The signed angle from the tangent to the new chord is half the arc's included angle. For
        // a tangent along +X and a chord toward (1,1) it is 45°, giving a 90° arc turning left.
        var goc = Math.Atan2(Vec2.Cross(tieptuyen, day), Vec2.Dot(tieptuyen, day));
        return BulgeArc.FromIncludedAngle(2 * goc);
    }

    private void PromptNext()
    {
        _ask = Ask.None;
        ExpectsNumericText = false;
        Prompt = _pts.Count >= 2 ? "Chỉ điểm tiếp hoặc [A=cung/C=đóng/H=nửa bề rộng/L=chiều dài/U=hoàn tác/W=bề rộng]:"
                                 : "Chỉ điểm tiếp hoặc [A=cung/H=nửa bề rộng/L=chiều dài/U=hoàn tác/W=bề rộng]:";
    }

    /// <summary>
    /// Text first answers a pending numeric question. Only when nothing is pending is it read as a
    /// keyword.
    /// </summary>
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return OnEnter(ctx);

        // Hai nhánh bề rộng dùng chung mã; nhánh nửa bề rộng nhân đôi giá trị nhập.
        switch (_ask)
        {
            case Ask.Width:
            case Ask.HalfWidth:
                if (!NumberInput.TryParse(t, out var halfQty) || halfQty < 0)
                {
                    ctx.Msg("PLINE: bề rộng phải là số ≥ 0.");
                    return CommandResult.Continue;
                }
                // A half-width is doubled, so H then 0.25 sets width 0.5; the value is saved to
                // settings before the end width is asked.
                _width = _ask == Ask.HalfWidth ? halfQty * 2 : halfQty;
                ctx.Settings.PlinewidValue = _width;
                var hoiNua = _ask == Ask.HalfWidth;
                _ask = hoiNua ? Ask.HalfWidthEnd : Ask.WidthEnd;
                ExpectsNumericText = true;
                var macDinh = (hoiNua ? _width / 2 : _width).ToString("0.####", CultureInfo.InvariantCulture);
                Prompt = hoiNua ? $"Nửa bề rộng cuối <{macDinh}>:" : $"Bề rộng cuối <{macDinh}>:";
                return CommandResult.Continue;

            case Ask.WidthEnd:
            case Ask.HalfWidthEnd:
                if (!NumberInput.TryParse(t, out var endQty) || endQty < 0)
                {
                    ctx.Msg("PLINE: bề rộng phải là số ≥ 0.");
                    return CommandResult.Continue;
                }
                // A differing end width only produces a message; _width keeps the start value in
                // both branches.
                var end = _ask == Ask.HalfWidthEnd ? endQty * 2 : endQty;
                if (Math.Abs(end - _width) > 1e-9)
                    // Polyline rộng dần (taper) chưa có trong mô hình; giữ bề rộng đầu.
                    ctx.Msg($"PLINE: bề rộng cuối khác bề rộng đầu (vuốt thon) chưa hỗ trợ — dùng bề rộng đầu {_width.ToString("0.####", CultureInfo.InvariantCulture)}.");
                else
                    ctx.Msg("PLINE: bề rộng = " + _width.ToString("0.####", CultureInfo.InvariantCulture));
                PromptNext();
                return CommandResult.Continue;

            case Ask.Length:
                if (!NumberInput.TryParse(t, out var dai) || dai <= 0)
                {
                    ctx.Msg("PLINE: chiều dài phải > 0.");
                    return CommandResult.Continue;
                }
                return ExtendByLength(dai, ctx);
        }

        // Ở chế độ cung, L nghĩa là quay lại đoạn thẳng.
        if (_arcMode && Key(t, "L", "LINE"))
        {
            _arcMode = false;
            PromptNext();
            return CommandResult.Continue;
        }

        if (Key(t, "W", "WIDTH"))
        {
            _ask = Ask.Width;
            ExpectsNumericText = true;
            Prompt = "Bề rộng nét <" + _width.ToString("0.####", CultureInfo.InvariantCulture) + ">:";
            return CommandResult.Continue;
        }
        if (Key(t, "H", "HALFWIDTH"))
        {
            _ask = Ask.HalfWidth;
            ExpectsNumericText = true;
            Prompt = $"Nửa bề rộng nét <{(_width / 2).ToString("0.####", CultureInfo.InvariantCulture)}>:";
            return CommandResult.Continue;
        }
        // Outside arc mode L means LENGTH, because arc-mode L was already handled above. A
        // direction needs at least two vertices.
        if (Key(t, "L", "LENGTH"))
        {
            if (_pts.Count < 2)
            {
                ctx.Msg("PLINE: cần ít nhất hai điểm mới biết hướng để nối dài.");
                return CommandResult.Continue;
            }
            _ask = Ask.Length;
            ExpectsNumericText = true;
            Prompt = "Chiều dài đoạn nối tiếp theo hướng cũ:";
            return CommandResult.Continue;
        }
        // Removes the last vertex and its bulge together. Removing the only vertex leaves no bulge
        // to drop and clears the rubber band.
        if (Key(t, "U", "UNDO"))
        {
            if (_pts.Count == 0) { ctx.Msg("PLINE: chưa có đỉnh nào để hoàn tác."); return CommandResult.Continue; }
            _pts.RemoveAt(_pts.Count - 1);
            if (_bulges.Count > 0) _bulges.RemoveAt(_bulges.Count - 1);
            RubberBandFrom = _pts.Count > 0 ? _pts[^1] : null;
            PromptNext();
            ctx.Msg($"PLINE: đã bỏ đỉnh cuối, còn {_pts.Count}.");
            ctx.Redraw();
            return CommandResult.Continue;
        }

        // Closing needs three vertices; the polyline is finished at once with the closed flag.
        if (Key(t, "C", "CLOSE"))
        {
            if (_pts.Count < 3) { ctx.Msg("PLINE: cần ít nhất 3 đỉnh mới đóng được."); return CommandResult.Continue; }
            return Finish(ctx, true);
        }
        // Arc mode needs a start vertex, since the arc begins at the last placed point.
        if (Key(t, "A", "ARC"))
        {
            if (_pts.Count == 0) { ctx.Msg("PLINE: chỉ điểm đầu trước đã."); return CommandResult.Continue; }
            _arcMode = true;
            ExpectsNumericText = false;
            Prompt = "Điểm cuối cung hoặc [L=quay lại đoạn thẳng]:";
            return CommandResult.Continue;
        }

        ctx.Msg("PLINE: chỉ một điểm, hoặc A / C / H / L / U / W.");
        return CommandResult.Continue;
    }

    /// <summary>
    /// Matches either the one-letter key or the full word, ignoring case.
    /// </summary>
    private static bool Key(string input, string letter, string word)
        => input.Equals(letter, StringComparison.OrdinalIgnoreCase) || input.Equals(word, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Nối dài theo hướng của đoạn cuối bằng một đoạn thẳng (bulge 0).
    /// </summary>
    private CommandResult ExtendByLength(double length, CommandContext ctx)
    {
        // Continues along the last chord, even when the last segment is an arc. For vertices (0,0)
        // and (3,4) with length 10, the direction is (0.6,0.8) and the new vertex is (6,8).
        var huong = (_pts[^1] - _pts[^2]).Normalized();
        if (huong.Length < 1e-9)
        {
            ctx.Msg("PLINE: hai đỉnh cuối trùng nhau, không suy được hướng.");
            PromptNext();
            return CommandResult.Continue;
        }
        var diemMoi = _pts[^1] + huong * length;
        _bulges.Add(0);
        _pts.Add(diemMoi);
        RubberBandFrom = diemMoi;
        PromptNext();
        return CommandResult.Continue;
    }

    /// <summary>
    /// Enter keeps the current width and moves on to the end-width prompt. At any other pending
    /// question it returns to the vertex prompt, and otherwise it finishes the polyline.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Đang ở bước bề rộng thì Enter giữ bề rộng cũ.
        if (_ask is Ask.Width or Ask.HalfWidth)
        {
            var hoiNua = _ask == Ask.HalfWidth;
            _ask = hoiNua ? Ask.HalfWidthEnd : Ask.WidthEnd;
            var macDinh = (hoiNua ? _width / 2 : _width).ToString("0.####", CultureInfo.InvariantCulture);
            Prompt = hoiNua ? $"Nửa bề rộng cuối <{macDinh}>:" : $"Bề rộng cuối <{macDinh}>:";
            return CommandResult.Continue;
        }
        if (_ask != Ask.None) { PromptNext(); return CommandResult.Continue; }
        // With fewer than two vertices nothing is added and the command is cancelled.
        return _pts.Count >= 2 ? Finish(ctx, false) : CommandResult.Cancelled;
    }

    /// <summary>
    /// Copies the vertex and bulge lists into a new polyline, so later edits to the command's lists
    /// don't touch it.
    /// </summary>
    private CommandResult Finish(CommandContext ctx, bool closed)
    {
        var arg = new CadPolyline
        {
            Vertices = [.. _pts], Bulges = [.. _bulges], IsClosed = closed, Width = _width,
            LayerId = ctx.Document.CurrentLayerId, LevelId = ctx.Document.ActiveLevelId
        };
        ColorCommand.ApplyCurrentColor(arg, ctx);
        LinetypeCommand.ApplyCurrentLinetype(arg, ctx);
        ctx.AddWithUndo(arg, closed ? "PLINE (closed)" : "PLINE");
        return CommandResult.Completed;
    }
}
