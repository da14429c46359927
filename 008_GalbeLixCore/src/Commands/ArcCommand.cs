using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Vẽ cung ARC. Các cách nhập:
///
/// <list type="bullet">
///   <item>Mặc định — ba điểm: <c>ARC → p1 → p2 → p3</c>.</item>
///   <item>Tâm · đầu · cuối: nhập <c>C</c> trước điểm đầu tiên rồi chỉ tâm,
///     điểm đầu và hướng điểm cuối.</item>
///   <item>Đầu · tâm · cuối: chỉ điểm đầu, nhập <c>C</c> rồi chỉ tâm và hướng
///     điểm cuối.</item>
///   <item>Đầu · cuối: chỉ điểm đầu, nhập <c>E</c> rồi chỉ điểm cuối; sau đó chỉ
///     tâm, hoặc nhập <c>A</c> (góc ôm), <c>D</c> (hướng tiếp tuyến tại điểm đầu)
///     hay <c>R</c> (bán kính).</item>
/// </list>
/// Khi đã có tâm và điểm đầu, <c>A</c> nhận góc ôm và <c>L</c> nhận chiều dài dây cung.
/// Enter ở bước đầu tiên nối tiếp cung từ nét đoạn thẳng hoặc cung cuối cùng.
/// </summary>
public sealed class ArcCommand : CadCommandBase
{
    /// <summary>Ask mode: <see cref="_ask"/> collects the remaining arc parameter.</summary>
    private enum Ask { None, Angle, ChordLength, Direction, Radius }
    /// <summary>Input arrangement selected before the first picked point.</summary>
    private enum Mode { ThreePoint, StartCenterEnd, CenterStartEnd, StartEnd }

    /// <summary>
    /// The mode is chosen before the first point and decides how _a and _b are read. In
    /// CenterStartEnd, _a is the centre and _b the start. In StartCenterEnd, _a is the start and _b
    /// the centre. In StartEnd, _a is the start and _b the end.
    /// </summary>
    private Mode _mode;
    private Vec2? _a;
    private Vec2? _b;
    /// <summary>
    /// The tangent the continuation entry brings in — stored as a unit vector, not a
    /// point.
    /// </summary>
    private Vec2? _continueDir;
    private Ask _ask;

    /// <summary>
    /// Returning true allows objects to be selected before the command starts, though ARC itself
    /// never reads a selection.
    /// </summary>
    public override bool BoTapChonSanKhiBatDau => true;
public override string Name => "ARC";
    // ------------------------------------------------------------ lifecycle

    public override void Start(CommandContext ctx)
    {
        // Every field is reset here because one instance can be started again, and a leftover
        // _continueDir or _ask would hijack the next run.
        _mode = Mode.ThreePoint;
        _a = _b = null;
        _continueDir = null;
        _ask = Ask.None;
        ExpectsNumericText = false;
        Prompt = "Chỉ điểm đầu cung hoặc [C=tâm] <nối tiếp>:";
        ctx.Msg("ARC");
    }

    /// <summary>
    /// Enter at the first step continues the last line or arc: the new arc starts
    /// at that segment's end point, tangent to it, and the next point is its end.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Continuation is offered only before the first point. Once _a is set, Enter would
        // otherwise overwrite a point the user already picked.
        if (_a.HasValue)
        {
            ctx.Msg("ARC: bước này cần một điểm hoặc một tuỳ chọn — Esc nếu muốn huỷ.");
            return CommandResult.Continue;
        }
        if (!TryLastTangent(ctx, out var from, out var dir))
        {
            ctx.Msg("ARC: chưa có nét nào phía trước để nối tiếp.");
            return CommandResult.Continue;
        }
        // Only _a and _continueDir are set and _b stays null, so OnPoint reads the next pick as
        // the end of a tangent arc.
        _a = from;
        _continueDir = dir;
        _mode = Mode.ThreePoint;
        RubberBandFrom = from;
        Prompt = "Chỉ điểm cuối cung:";
        ctx.Msg($"ARC: nối tiếp từ {from.X:0.####},{from.Y:0.####}.");
        return CommandResult.Continue;
    }

    private static bool TryLastTangent(CommandContext ctx, out Vec2 from, out Vec2 dir)
    {
        from = default;
        dir = default;
        // This takes the last line or arc in ActiveEntities order and skips any other entity types
        // that come after it.
        var last = ctx.Document.ActiveEntities.LastOrDefault(e => e is CadLine or CadArc);
        switch (last)
        {
            case CadLine l:
                from = l.End;
                dir = (l.End - l.Start).Normalized();
                // A zero-length line has no direction, so it cannot seed a continuation.
                return dir.Length > 1e-9;
            case CadArc a:
                from = a.End;
                return a.TryEndTangent(out dir);
            default:
                return false;
        }
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var input = (text ?? "").Trim();
        if (input.Length == 0) return CommandResult.Continue;

        // While a number is expected, all text goes to ReadNumber, so option letters are not
        // recognised until the number is accepted.
        if (_ask != Ask.None) return ReadNumber(input, ctx);

        // C means different things depending on when it is typed. Before any point, the first pick
        // becomes the centre. After the first point, the second pick becomes the centre.
        if (Key(input, "C", "CENTER") && _a is null)
        {
            _mode = Mode.CenterStartEnd;
            Prompt = "Chỉ tâm cung:";
            return CommandResult.Continue;
        }
        if (Key(input, "C", "CENTER") && _a is { } && _b is null)
        {
            _mode = Mode.StartCenterEnd;
            Prompt = "Chỉ tâm cung:";
            return CommandResult.Continue;
        }
        if (Key(input, "E", "END") && _a is { } && _b is null)
        {
            _mode = Mode.StartEnd;
            Prompt = "Chỉ điểm cuối cung:";
            return CommandResult.Continue;
        }
        // Angle, chord and radius options need both stored points, so they are accepted only after
        // _b is set.
        if (_b is { })
        {
            // A là góc ôm — dấu là chiều quay.
            if (_mode != Mode.ThreePoint && Key(input, "A", "ANGLE"))
                return BeginAsk(Ask.Angle, "Góc ôm của cung (độ):");
            if (_mode is Mode.StartCenterEnd or Mode.CenterStartEnd && Key(input, "L", "LENGTH"))
                return BeginAsk(Ask.ChordLength, "Chiều dài dây cung:");
            if (_mode == Mode.StartEnd && Key(input, "D", "DIRECTION"))
                return BeginAsk(Ask.Direction, "Hướng tiếp tuyến tại điểm đầu (độ):");
            if (_mode == Mode.StartEnd && Key(input, "R", "RADIUS"))
                return BeginAsk(Ask.Radius, "Bán kính cung:");
        }
        ctx.Msg(_a is null ? "ARC: chỉ một điểm, hoặc C."
              : _b is null ? "ARC: chỉ một điểm, hoặc C=tâm / E=điểm cuối."
              : PromptHopLe());
        return CommandResult.Continue;
    }

    /// <summary>
    /// Gợi ý các tuỳ chọn hợp lệ theo chế độ đang chọn.
    /// </summary>
    private string PromptHopLe() => _mode == Mode.StartEnd
        ? "ARC: chỉ một điểm, hoặc A=góc / D=hướng / R=bán kính."
        : "ARC: chỉ một điểm, hoặc A=góc / L=dây cung.";

    private CommandResult BeginAsk(Ask ask, string prompt)
    {
        _ask = ask;
        ExpectsNumericText = true;
        Prompt = prompt;
        return CommandResult.Continue;
    }

    private static bool Key(string input, string letter, string word)
        => input.Equals(letter, StringComparison.OrdinalIgnoreCase)
        || input.Equals(word, StringComparison.OrdinalIgnoreCase);

    private CommandResult ReadNumber(string s, CommandContext ctx)
    {
        // On a parse failure _ask stays set, so the user can retype the number without choosing
        // the option again.
        if (!NumberInput.TryParse(s, out var value))
        {
            ctx.Msg("ARC: cần một con số.");
            return CommandResult.Continue;
        }

        // _ask is cleared before building the arc. If construction fails, the command returns to
        // point or option input rather than asking for the number again.
        var ask = _ask;
        _ask = Ask.None;
        ExpectsNumericText = false;

        // Respect which point was typed first: in StartCenterEnd, _b is the center
        // and _a the start; otherwise _a is the center and _b the start.
        var (center, startPoint) = _mode == Mode.StartCenterEnd
            ? (_b!.Value, _a!.Value)
            : (_a!.Value, _b!.Value);

        // In StartEnd mode the tuple above is not used, because _a and _b are the start and the
        // end. The StartEnd branches pass them directly.
        switch (ask)
        {
            case Ask.Angle:
                // The angle option is shared by two modes. In StartEnd it sweeps across the chord;
                // otherwise it sweeps around the picked centre.
                if (_mode == Mode.StartEnd)
                {
                    if (!TryArcFromChordAngle(_a!.Value, _b!.Value, value,
                            out var sA, out var mA, out var eA))
                    { ctx.Msg("ARC: góc ôm phải khác 0 và khác bội của 360°."); return CommandResult.Continue; }
                    return Emit(ctx, sA, mA, eA);
                }
                if (!TryArcFromCenterAngle(center, startPoint, value,
                        out var s1, out var m1, out var e1))
                { ctx.Msg("ARC: tâm trùng điểm đầu hoặc góc ôm bằng 0."); return CommandResult.Continue; }
                return Emit(ctx, s1, m1, e1);
            case Ask.ChordLength:
                if (!TryArcFromCenterChord(center, startPoint, value,
                        out var s2, out var m2, out var e2))
                { ctx.Msg("ARC: dây cung phải > 0 và không dài hơn đường kính."); return CommandResult.Continue; }
                return Emit(ctx, s2, m2, e2);
            case Ask.Direction:
                // Degrees counter-clockwise from +X: 90° runs the tangent toward +Y.
                double rad = value * Math.PI / 180.0;
                var tangent = new Vec2(Math.Cos(rad), Math.Sin(rad));
                if (!TryTangentArc(_a!.Value, tangent, _b!.Value,
                        out var s3, out var m3, out var e3))
                { ctx.Msg("ARC: hướng tiếp tuyến trùng phương dây cung, không dựng được cung."); return CommandResult.Continue; }
                return Emit(ctx, s3, m3, e3);
            case Ask.Radius:
                // A radius shorter than half the chord is refused.
                if (!TryArcFromChordRadius(_a!.Value, _b!.Value, value,
                        out var s4, out var m4, out var e4))
                { ctx.Msg("ARC: bán kính phải lớn hơn nửa khoảng cách hai đầu cung."); return CommandResult.Continue; }
                return Emit(ctx, s4, m4, e4);
        }
        // This is only reached if _ask held None, which the caller rules out.
        return CommandResult.Continue;
    }

    // ------------------------------------------------------------- preview

    public override IReadOnlyList<Entity> PreviewAt(Vec2 cursor, CommandContext ctx)
    {
        // No preview while a number is being typed or while continuing tangent
        // from the last segment.
        if (_ask != Ask.None || _continueDir.HasValue)
            return Array.Empty<Entity>();
        // The preview needs both stored points. The StartEnd mode has no preview until the arc is
        // finished.
        if (_a is not { } a || _b is not { } b)
            return Array.Empty<Entity>();

        Vec2 start, mid, end;
        switch (_mode)
        {
            case Mode.ThreePoint:
                start = a; mid = b; end = cursor;
                break;
            case Mode.StartCenterEnd:
                if (!TryArcFromCenter(b, a, cursor, out start, out mid, out end))
                    return Array.Empty<Entity>();
                break;
            case Mode.CenterStartEnd:
                if (!TryArcFromCenter(a, b, cursor, out start, out mid, out end))
                    return Array.Empty<Entity>();
                break;
            default:
                return Array.Empty<Entity>();
        }
        // Start and end coinciding is not a drawable arc.
        if (Vec2.Distance(start, end) < 1e-9) return Array.Empty<Entity>();

        return new[]
        {
            new CadArc { Start = start, Mid = mid, End = end,
                          LayerId = ctx.Document.CurrentLayerId, LevelId = ctx.Document.ActiveLevelId }
        };
    }

    // ------------------------------------------------------------ lấy điểm

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_a is null)
        {
            _a = point;
            RubberBandFrom = point;
            // A center reorders the pick pair: _a holds the center,
            // TryArcFromCenter expects (center, start).
            Prompt = _mode == Mode.CenterStartEnd
                ? "Chỉ điểm đầu cung:"
                : "Chỉ điểm giữa cung hoặc [C=tâm/E=điểm cuối]:";
            return CommandResult.Continue;
        }

        // Continuation: the first point's tangent direction came with the entry —
        // pick the end and the arc is tangent to the previous segment.
        if (_continueDir is { } t)
        {
            // The tangent direction and start point came from the previous segment, so this single
            // pick completes the arc.
            if (!TryTangentArc(_a.Value, t, point, out var start, out var mid, out var end))
            { ctx.Msg("ARC: điểm cuối nằm trên chính đường tiếp tuyến, không dựng được cung."); return CommandResult.Continue; }
            return Emit(ctx, start, mid, end);
        }

        if (_b is null)
        {
            _b = point;
            RubberBandFrom = point;
            Prompt = _mode switch
            {
                Mode.StartCenterEnd or Mode.CenterStartEnd => "Chỉ điểm cuối cung hoặc [A=góc ôm/L=dây cung]:",
                Mode.StartEnd => "Chỉ tâm cung hoặc [A=góc ôm/D=hướng tiếp tuyến/R=bán kính]:",
                _ => "Chỉ điểm cuối cung:",
            };
            return CommandResult.Continue;
        }

        Vec2 s, m, e;
        switch (_mode)
        {
            // In StartEnd the points arrive as start, end, then centre. TryArcFromCenter still
            // takes them as (centre, start, end direction).
            case Mode.StartEnd:
                // The last point is the centre: the arc runs from the first
                // point round to the second.
                if (!TryArcFromCenter(point, _a.Value, _b.Value, out s, out m, out e))
                { ctx.Msg("ARC: tâm trùng điểm đầu, không dựng được cung."); return CommandResult.Cancelled; }
                break;
            case Mode.StartCenterEnd:
                if (!TryArcFromCenter(_b.Value, _a.Value, point, out s, out m, out e))
                { ctx.Msg("ARC: tâm trùng điểm đầu, không dựng được cung."); return CommandResult.Cancelled; }
                break;
            case Mode.CenterStartEnd:
                if (!TryArcFromCenter(_a.Value, _b.Value, point, out s, out m, out e))
                { ctx.Msg("ARC: tâm trùng điểm đầu, không dựng được cung."); return CommandResult.Cancelled; }
                break;
            default:
                // In the three-point case the picks are passed through unchanged. Collinear picks
                // are caught in Emit.
                s = _a.Value; m = _b.Value; e = point;
                break;
        }
        return Emit(ctx, s, m, e);
    }

    /// <summary>
    /// Build the arc from three points (as carried on <see cref="CadArc"/>) and
    /// finish, or refuse when they are collinear or coincide.
    /// </summary>
    private static CommandResult Emit(CommandContext ctx, Vec2 start, Vec2 mid, Vec2 end)
    {
        var arc = new CadArc { Start = start, Mid = mid, End = end,
                                LayerId = ctx.Document.CurrentLayerId, LevelId = ctx.Document.ActiveLevelId };
        // Every construction path ends here, so this is the single check that the three points
        // define a circle.
        if (!arc.TryGetCircle(out _, out _))
        {
            ctx.Msg("ARC: ba điểm thẳng hàng hoặc trùng nhau, không có cung nào đi qua.");
            return CommandResult.Cancelled;
        }
        ColorCommand.ApplyCurrentColor(arc, ctx);
        LinetypeCommand.ApplyCurrentLinetype(arc, ctx);
        ctx.AddWithUndo(arc, "ARC");
        return CommandResult.Completed;
    }

    /// <summary>
    /// Centre + start + swept angle. The sign is the sweep: positive runs
    /// counter-clockwise, negative clockwise.
    /// </summary>
    public static bool TryArcFromCenterAngle(
        Vec2 center, Vec2 startPoint, double angleDeg,
        out Vec2 start, out Vec2 mid, out Vec2 end)
    {
        start = startPoint; mid = new Vec2(); end = new Vec2();
        double r = Vec2.Distance(center, startPoint);
        // Zero radius or zero sweep is refused. Sweeps of 360° or more are not refused and simply
        // wrap around the circle.
        if (r < 1e-9 || Math.Abs(angleDeg) < 1e-9) return false;

        // The mid point is placed at half the sweep so the three-point arc keeps the intended
        // direction. For example, a0 = 0 with 270° puts mid at 135° and end at 270°.
        double a0 = Math.Atan2(startPoint.Y - center.Y, startPoint.X - center.X);
        double delta = angleDeg * Math.PI / 180.0;
        mid = OnCircle(center, r, a0 + delta / 2.0);
        end = OnCircle(center, r, a0 + delta);
        return true;
    }

    /// <summary>
    /// Centre + start + chord length. The chord must be positive in magnitude and
    /// no longer than the diameter; a positive chord gives the minor arc,
    /// a negative one the major arc.
    /// </summary>
    public static bool TryArcFromCenterChord(
        Vec2 center, Vec2 startPoint, double chord,
        out Vec2 start, out Vec2 mid, out Vec2 end)
    {
        start = startPoint; mid = new Vec2(); end = new Vec2();
        double r = Vec2.Distance(center, startPoint);
        double len = Math.Abs(chord);
        if (r < 1e-9 || len < 1e-9 || len > 2 * r + 1e-9) return false;

        // Math.Min clamps a ratio that slightly exceeds 1 within the tolerance, because Asin would
        // return NaN. Example: r = 5, chord 5 gives asin(0.5) = 30°, so delta = 60°. A chord of −5
        // gives 300°.
        double delta = 2 * Math.Asin(Math.Min(1.0, len / (2 * r)));
        double sweep = chord > 0 ? delta : (Math.PI * 2 - delta);

        double a0 = Math.Atan2(startPoint.Y - center.Y, startPoint.X - center.X);
        mid = OnCircle(center, r, a0 + sweep / 2.0);
        end = OnCircle(center, r, a0 + sweep);
        return true;
    }

    /// <summary>
    /// Start + end + swept angle. The sign of the angle is the direction of the
    /// sweep; zero and whole turns are refused.
    /// </summary>
    public static bool TryArcFromChordAngle(
        Vec2 from, Vec2 to, double angleDeg,
        out Vec2 start, out Vec2 mid, out Vec2 end)
    {
        start = from; end = to; mid = new Vec2();

        var chord = to - from;
        double len = chord.Length;
        double delta = angleDeg * Math.PI / 180.0;
        double sin = Math.Sin(delta / 2.0);
        if (len < 1e-9 || Math.Abs(sin) < 1e-9 || Math.Abs(delta) >= Math.PI * 2.0 - 1e-9)
            return false;

        // Example: chord 10 with 90° gives sin 45° ≈ 0.7071, so radius ≈ 7.071 and h = √(50 − 25)
        // = 5.
        double radius = len / (2 * Math.Abs(sin));
        // Math.Max keeps rounding error from taking the square root of a small negative number.
        double h = Math.Sqrt(Math.Max(0.0, radius * radius - len * len / 4.0));
        var u = chord * (1.0 / len);
        var n = new Vec2(-u.Y, u.X);
        var mid0 = new Vec2((from.X + to.X) / 2.0, (from.Y + to.Y) / 2.0);

        // The centre sits to the left of the chord for a counter-clockwise sweep
        // under half a turn, and crosses to the other side beyond half a turn.
        var wantCcw = (delta > 0 ? 1 : -1) * (Math.Abs(delta) > Math.PI ? -1 : 1);
        var center = mid0 + n * (h * wantCcw);
        double startAngle = Math.Atan2(from.Y - center.Y, from.X - center.X);
        // The end point is already fixed by the caller, so only the mid point is derived, at half
        // the sweep from the start.
        mid = OnCircle(center, radius, startAngle + delta / 2.0);
        return true;
    }

    /// <summary>
    /// Start + end + radius. A radius under half the chord is refused; the sign
    /// of the radius picks the side of the centre, and the arc always runs
    /// counter-clockwise from the start to the end.
    /// </summary>
    public static bool TryArcFromChordRadius(
        Vec2 from, Vec2 to, double radius,
        out Vec2 start, out Vec2 mid, out Vec2 end)
    {
        start = from; end = to; mid = new Vec2();

        var chord = to - from;
        double len = chord.Length;
        double r = Math.Abs(radius);
        if (len < 1e-9 || r < len / 2 - 1e-9) return false;

        double half = len / 2.0;
        // Example: chord 10 with r = 5 gives t = 0, so the centre is the chord midpoint and the
        // arc is a half circle.
        double t = Math.Sqrt(Math.Max(0.0, r * r - half * half));
        var mid0 = new Vec2((from.X + to.X) / 2.0, (from.Y + to.Y) / 2.0);
        var u = chord * (1.0 / len);
        var n = new Vec2(-u.Y, u.X);
        var center = radius >= 0 ? mid0 + n * t : mid0 - n * t;

        double a0 = Math.Atan2(from.Y - center.Y, from.X - center.X);
        double delta = Math.Atan2(to.Y - center.Y, to.X - center.X) - a0;
        while (delta <= 0) delta += Math.PI * 2;
        mid = OnCircle(center, r, a0 + delta / 2.0);
        return true;
    }

    /// <summary>Point on the circle at the given angle.</summary>
    private static Vec2 OnCircle(Vec2 center, double radius, double angle) =>
        new(center.X + radius * Math.Cos(angle), center.Y + radius * Math.Sin(angle));

    /// <summary>
    /// Tangent to (from, tangent) through <paramref name="to"/> — circle through the two
    /// points and tangent to the incoming direction.
    /// </summary>
    public static bool TryTangentArc(Vec2 from, Vec2 tangent, Vec2 to,
                                      out Vec2 start, out Vec2 mid, out Vec2 end)
    {
        start = from; end = to; mid = new Vec2();
        var t = tangent.Normalized();
        if (t.Length < 1e-9) return false;

        // Centre lies on the normal at `from`: c = from + n·h. Solving
        // |c-from| = |c-to| along n:  h = |to-from|² / (2·n·(to-from)).
        var n = new Vec2(-t.Y, t.X);
        var d = to - from;
        double denom = 2.0 * Vec2.Dot(n, d);
        if (Math.Abs(denom) < 1e-9) return false;          // to lies on the tangent
        // Example: from (0,0), tangent (1,0), to (0,2) gives n = (0,1) and d = (0,2). Then denom =
        // 4 and h = 1, so the centre is (0,1) and the radius is 1.
        double h = (Vec2.Dot(d, d)) / denom;
        var c = from + n * h;
        double r = Math.Abs(h);
        if (r < 1e-9) return false;

        // A centre on the left of the tangent sweeps counter-clockwise,
        // one on the right clockwise.
        double a0 = Math.Atan2(from.Y - c.Y, from.X - c.X);
        double delta = Math.Atan2(to.Y - c.Y, to.X - c.X) - a0;
        // The sign of h tells which side the centre is on. Forcing delta's sign to match keeps the
        // arc leaving along the tangent rather than against it.
        if (h > 0)
        {
            while (delta <= 0) delta += Math.PI * 2;
        }
        else
        {
            while (delta >= 0) delta -= Math.PI * 2;
        }
        double mid1 = a0 + delta / 2.0;
        mid = OnCircle(c, r, mid1);
        return true;
    }

    /// <summary>Centre + start + end direction. Sweep runs start → end CCW.</summary>
    public static bool TryArcFromCenter(Vec2 center, Vec2 startPoint, Vec2 endDirection,
                                         out Vec2 start, out Vec2 mid, out Vec2 end)
    {
        start = startPoint; mid = new Vec2(); end = new Vec2();
        double r = Vec2.Distance(center, startPoint);
        if (r < 1e-9) return false;

        double a0 = Math.Atan2(startPoint.Y - center.Y, startPoint.X - center.X);
        // Only the angle of the third point is used. Its distance is ignored and the end point is
        // projected onto the circle.
        double a1 = Math.Atan2(endDirection.Y - center.Y, endDirection.X - center.X);
        double delta = a1 - a0;
        while (delta <= 0) delta += Math.PI * 2;
        double mid1 = a0 + delta / 2.0;
        mid = OnCircle(center, r, mid1);
        end = OnCircle(center, r, a1);
        return true;
    }
}
