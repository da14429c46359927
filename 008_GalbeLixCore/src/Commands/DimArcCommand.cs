/*
 * Dimensions the length of a circular arc, or of part of one, as an interactive command. Start
 * resets state. OnPoint then moves through three steps: picking an arc (a CadArc or the nearest
 * bulged segment of a polyline), optionally picking two points for a partial length, and placing
 * the dimension line. OnText handles the Partial and Leader keywords and passes anything else to
 * the shared text-option handler. The chosen arc, optional sub-arc, source id and leader flag
 * build up in fields and go together to ApplyDimArc, which builds the CadDimension, applies the
 * current colour and linetype, and adds it with undo.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>DIMARC</c> — Ghi chiều dài cung tròn (⌒), kèm leader nếu cung quét &gt; 90° (ARCLSYM=0 không ngoặc)
/// </summary>
public sealed class DimArcCommand : CadCommandBase
{
    public override string Name => "DIMARC";

    /// <summary>
    /// Which kind of point the next OnPoint call expects; Start returns it to Pick.
    /// </summary>
    private DimArcCommand.Phase _phase = DimArcCommand.Phase.Pick;
    private CadArc? _arc;
    /// <summary>
    /// Id of the picked CadArc, kept so the dimension can be associated with it; stays null for a
    /// polyline segment, whose arc is a newly built object, and is dropped once a partial sub-arc
    /// is chosen.
    /// </summary>
    private Guid? _nguonId;

    /// <summary>
    /// First point of a partial pick, held until the second point arrives.
    /// </summary>
    private Vec2 _partialDiem1;
    /// <summary>
    /// Start, middle and end of the chosen sub-arc; null means the whole arc is dimensioned.
    /// </summary>
    private (Vec2 Cung1, Vec2 CungGiua, Vec2 Cung2)? _partial;

    /// <summary>
    /// True when the picked arc sweeps more than 90°, the only case in which the Leader keywords
    /// are offered.
    /// </summary>
    private bool _coTheLeader;
    /// <summary>
    /// Leader toggle chosen by the user; OnText only changes it while _coTheLeader is true.
    /// </summary>
    private bool _leader;
    /// <summary>
    /// Text override state, reused across runs of the command, so Start resets it.
    /// </summary>
    private readonly DimTextOption _textOption = new();

    private const string PromptViTri =
        "Specify arc length dimension location, or [Mtext/Text/Angle/Partial]:";

    private const string PromptViTriCoLeader =
        "Specify arc length dimension location, or [Mtext/Text/Angle/Partial/Leader]:";

    private const string PromptViTriBoLeader =
        "Specify arc length dimension location, or [Mtext/Text/Angle/Partial/No leader]:";

    /// <summary>
    /// PartialFirst and PartialSecond are entered from DimLine by the Partial keyword and lead back
    /// to DimLine once a valid sub-arc is found.
    /// </summary>
    private enum Phase
    {
        Pick = 0,
        DimLine = 1,
        PartialFirst = 2,
        PartialSecond = 3,
    }

    public override void Start(CommandContext ctx)
    {
        _phase = DimArcCommand.Phase.Pick;
        _arc = null;
        _nguonId = null;
        _partial = null;
        _coTheLeader = false;
        _leader = false;
        _textOption.Reset();
        RubberBandFrom = null;
        Prompt = "Chọn arc:";
        ctx.Msg("DIMARC — dim chiều dài cung (⌒), chọn arc → vị trí dòng dim");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Any unrecognised phase cancels the command.
        return _phase switch
        {
            DimArcCommand.Phase.Pick => OnPickArc(point, ctx),
            DimArcCommand.Phase.DimLine => OnPlaceDimLine(point, ctx),
            DimArcCommand.Phase.PartialFirst => OnPartialFirst(point),
            DimArcCommand.Phase.PartialSecond => OnPartialSecond(point, ctx),
            _ => CommandResult.Cancelled,
        };
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Keywords are accepted only while placing the dimension line; in other phases typed text
        // is ignored.
        if (_phase != DimArcCommand.Phase.DimLine)
            return CommandResult.Continue;

        var token = text.Trim();
        // Any prefix of PARTIAL, such as "P" or "par", selects partial mode unless the text-option
        // handler is waiting for a value, in which case the text belongs to it. This check runs
        // before the Leader keywords and the text options, so a leading P never reaches them.
        if (!_textOption.Awaiting && token.Length > 0 && "PARTIAL".StartsWith(token.ToUpperInvariant(), StringComparison.Ordinal))
        {
            _phase = DimArcCommand.Phase.PartialFirst;
            Prompt = "Specify first point for arc length dimension:";
            return CommandResult.Continue;
        }

        // The same prefix matching applies, so "L" turns the leader on and "N" or "NO" turns it
        // off; each keyword is recognised only in the state it would change.
        if (_coTheLeader && !_textOption.Awaiting && token.Length > 0)
        {
            var u = token.ToUpperInvariant();
            if (!_leader && "LEADER".StartsWith(u, StringComparison.Ordinal))
            {
                _leader = true;
                Prompt = PromptViTriHienTai();
                return CommandResult.Continue;
            }

            if (_leader && (
                    "NO LEADER".StartsWith(u, StringComparison.Ordinal)
                    || "NOLEADER".StartsWith(u, StringComparison.Ordinal)))
            {
                _leader = false;
                Prompt = PromptViTriHienTai();
                return CommandResult.Continue;
            }
        }

        // AskMore keeps the handler's follow-up prompt, Done returns to the location prompt with
        // the current leader wording, and any other result only prints a message and stays in
        // DimLine.
        var ketQua = _textOption.Handle(text, ctx, Name, out var promptNext);
        switch (ketQua)
        {
            case DimOptionResult.AskMore:
                Prompt = promptNext!;
                return CommandResult.Continue;
            case DimOptionResult.Done:
                Prompt = PromptViTriHienTai();
                return CommandResult.Continue;
            default:
                ctx.Msg("Point or option keyword required.");
                return CommandResult.Continue;
        }
    }

    private CommandResult OnPartialFirst(Vec2 point)
    {
        _partialDiem1 = point;
        // The rubber band now starts at the first partial point to preview the span.
        RubberBandFrom = point;
        _phase = DimArcCommand.Phase.PartialSecond;
        Prompt = "Specify second point for arc length dimension:";
        return CommandResult.Continue;
    }

    private CommandResult OnPartialSecond(Vec2 point, CommandContext ctx)
    {
        if (_arc == null)
            return CommandResult.Cancelled;
        // A null result means both picks land on the same arc position, or the arc has no circle,
        // so the user is sent back to pick the first point again.
        _partial = DoanCungTuHaiDiem(_arc, _partialDiem1, point);
        if (_partial == null)
        {
            ctx.Msg("The two points are the same on the arc.");
            _phase = DimArcCommand.Phase.PartialFirst;
            Prompt = "Specify first point for arc length dimension:";
            return CommandResult.Continue;
        }

        _phase = DimArcCommand.Phase.DimLine;
        // The preview now starts at the middle of the sub-arc instead of the whole arc.
        RubberBandFrom = _partial.Value.CungGiua;
        Prompt = PromptViTriHienTai();
        return CommandResult.Continue;
    }

    /// <summary>Đoạn cung nhỏ hơn MEASUREMENT giữa hai điểm pick trên cung (ACAD DIMPARTIAL).</summary>
    public static (Vec2 Cung1, Vec2 CungGiua, Vec2 Cung2)? DoanCungTuHaiDiem(CadArc arc, Vec2 p1, Vec2 p2)
    {
        // Wraps an angle into [0, 2π); C# % keeps the dividend's sign, so a negative remainder
        // gets 2π added.
        static double Chuan(double v) { v %= 2 * Math.PI; return v < 0 ? v + 2 * Math.PI : v; }
        if (!CadDimension.TryArcCircle(arc.Start, arc.Mid, arc.End, out var tam, out var r) || r < 1e-12)
            return null;

        // A positive bulge is treated as counterclockwise; every offset below is measured from
        // Start in the arc's own direction.
        var ccw = PeditCommand.BulgeCuaCung(arc) > 0;
        var goc0 = Math.Atan2(arc.Start.Y - tam.Y, arc.Start.X - tam.X);
        // tong is the full sweep from Start to End measured that way, so points on the arc have
        // offsets in [0, tong].
        var tong = Tuong(Math.Atan2(arc.End.Y - tam.Y, arc.End.X - tam.X));
        double Tuong(double goc) => Chuan(ccw ? goc - goc0 : goc0 - goc);
        // Pick chạm đầu/cuối cung bằng độ lệch làm tròn: kéo về trong phạm vi cung rồi mới sort.
        double Kep(double t) => t <= tong ? t : (2 * Math.PI - t < t - tong ? 0 : tong);
        Vec2 TaiGoc(double tuong)
        {
            // Turns an offset back into an absolute angle in the same direction and returns that
            // point on the circle.
            var d = ccw ? goc0 + tuong : goc0 - tuong;
            return new Vec2(tam.X + r * Math.Cos(d), tam.Y + r * Math.Sin(d));
        }
        var b = Kep(Tuong(Math.Atan2(p1.Y - tam.Y, p1.X - tam.X)));
        var c = Kep(Tuong(Math.Atan2(p2.Y - tam.Y, p2.X - tam.X)));
        // Sorting makes the sub-arc run from b to c in the arc's direction, whatever order the
        // points were picked in.
        if (b > c)
            (b, c) = (c, b);
        if (c - b < 1e-9)
            return null;
        // The middle point uses the mean offset, so it lies on the circle halfway along the
        // sub-arc.
        return (TaiGoc(b), TaiGoc((b + c) / 2), TaiGoc(c));
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter never completes the command; it only names what is still missing and cancels.
        ctx.Msg(_phase == DimArcCommand.Phase.Pick ? "DIMARC: cần chọn một arc." : "DIMARC: cần chỉ vị trí dòng dim.");
        return CommandResult.Cancelled;
    }

    private CommandResult OnPickArc(Vec2 point, CommandContext ctx)
    {
        var tol = ctx.Camera.Scale * 8;
        var hit = SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings,
            false, false, false);

        // A miss keeps waiting for another pick and prints no message.
        if (hit == null)
            return CommandResult.Continue;

        // Polyline: DIM chọn đoạn cung theo điểm pick (mỗi cung bulge một kích thước).
        if (hit is CadPolyline pick
            && DoanCungCuaPolyline(pick, point) is { } doan)
        {
            _arc = doan;
            _nguonId = null;
            _phase = DimArcCommand.Phase.DimLine;
            RubberBandFrom = doan.Mid;
            _coTheLeader = CungQuetQua90(doan);
            Prompt = PromptViTriHienTai();
            return CommandResult.Continue;
        }

        // A polyline with no bulged segment also ends up here, because TryGetArc accepts only
        // CadArc.
        if (!TryGetArc(hit, out var arc))
        {
            ctx.Msg("Select arc or polyline arc segment.");
            return CommandResult.Continue;
        }

        _arc = arc;
        _nguonId = arc.Id;
        _phase = DimArcCommand.Phase.DimLine;
        RubberBandFrom = arc.Mid;
        _coTheLeader = CungQuetQua90(arc);
        Prompt = PromptViTriHienTai();
        return CommandResult.Continue;
    }

    /// <summary>
    /// Chooses among three prompts: without a qualifying arc no leader option is shown; otherwise
    /// the prompt offers whichever of Leader or No leader would change the current state.
    /// </summary>
    private string PromptViTriHienTai() =>
        _coTheLeader
            ? (_leader ? PromptViTriBoLeader : PromptViTriCoLeader)
            : PromptViTri;

    private static bool CungQuetQua90(CadArc arc)
    {
        if (!CadDimension.TryArcCircle(arc.Start, arc.Mid, arc.End, out var tam, out _))
            return false;
        // The test is strictly greater than 90° plus 1e-9, so an exact quarter circle gets no
        // leader option.
        return CadDimension.ComputeArcSweepRad(tam, arc.Start, arc.Mid, arc.End) > Math.PI / 2 + 1e-9;
    }

    private CommandResult OnPlaceDimLine(Vec2 point, CommandContext ctx)
    {
        if (_arc == null)
            return CommandResult.Cancelled;

        return ApplyDimArc(ctx, _arc, point, _textOption, _partial, _nguonId, _leader);
    }

    /// <summary>Đoạn cung trên polyline gần điểm pick nhất (bỏ qua đoạn thẳng).</summary>
    public static CadArc? DoanCungCuaPolyline(CadPolyline pl, Vec2 diem)
    {
        // Keeps the bulged segment whose arc midpoint is closest to the pick; on a tie the earlier
        // segment wins, and null comes back when there is no usable arc segment.
        CadArc? tot = null;
        var best = double.MaxValue;
        foreach (var (a, b, bulge) in pl.Segments())
        {
            if (BulgeArc.IsStraight(bulge))
                continue;
            var chord = Vec2.Distance(a, b);
            if (chord < 1e-12)
                continue;
            // Unit vector across the chord. The arc midpoint lies on it at the sagitta, chord/2 ×
            // bulge, from the chord midpoint, and the bulge sign picks the side. E.g. chord 10 and
            // bulge 1 put the midpoint 5 away, a semicircle.
            var dir = ((b - a) * (1.0 / chord)).Perp();
            var mid = (a + b) * 0.5 - dir * (chord / 2 * bulge);
            var d = Vec2.Distance(diem, mid);
            if (d < best)
            {
                best = d;
                // The segment becomes a new CadArc used only for measuring; it takes the
                // polyline's layer and level.
                tot = new CadArc { Start = a, Mid = mid, End = b, LayerId = pl.LayerId, LevelId = pl.LevelId };
            }
        }
        return tot;
    }

    public static bool TryGetArc(Entity? hit, out CadArc arc)
    {
        // On failure arc is left null despite its non-nullable type, so callers must check the
        // return value first.
        arc = null!;
        if (hit is not CadArc candidate)
            return false;

        // Collinear points or a radius below 1e-9 give no usable circle.
        if (!CadDimension.TryArcCircle(candidate.Start, candidate.Mid, candidate.End, out _, out var radius))
            return false;

        if (radius < 1e-9)
            return false;

        arc = candidate;
        return true;
    }

    public static CadDimension BuildArcLengthDimension(
        CadArc arc,
        Vec2 dimLinePoint,
        CommandContext ctx,
        (Vec2 Cung1, Vec2 CungGiua, Vec2 Cung2)? doan = null,
        Guid? nguonId = null,
        bool leader = false)
    {
        // A partial sub-arc replaces the arc's own three points, and only a whole arc keeps the
        // association to its source entity.
        var dim = new CadDimension
        {
            Start = doan?.Cung1 ?? arc.Start,
            ArcMid = doan?.CungGiua ?? arc.Mid,
            End = doan?.Cung2 ?? arc.End,
            DimLinePoint = dimLinePoint,
            IsArcLength = true,
            HasArcLeader = leader,
            IsArcPartial = doan != null,
            // "Đồng": cần khớp song song — dùng điểm cuối cung meet, không Aligned theo chord.
            Aligned = false,
            AssociatedEntityId = doan != null ? null : nguonId,
        };
        // Layer and level come from the DIMLAYER setting and the active level, not from the
        // measured arc.
        dim.LayerId = DimlayerCommand.ResolveDimensionLayerId(ctx);
        dim.LevelId = ctx.Document.ActiveLevelId;
        DimStyleCommand.ApplyCurrentStyle(dim, ctx);
        return dim;
    }

    public static CommandResult ApplyDimArc(CommandContext ctx, CadArc arc, Vec2 dimLinePoint)
        => ApplyDimArc(ctx, arc, dimLinePoint, null, null, arc.Id, false);

    private static CommandResult ApplyDimArc(
        CommandContext ctx,
        CadArc arc,
        Vec2 dimLinePoint,
        DimTextOption? chu,
        (Vec2 Cung1, Vec2 CungGiua, Vec2 Cung2)? doan,
        Guid? nguonId,
        bool leader)
    {
        // Checked again here because the public overload accepts any arc.
        if (!TryGetArc(arc, out _))
        {
            ctx.Msg("DIMARC: arc không hợp lệ (ba điểm thẳng hàng).");
            return CommandResult.Cancelled;
        }

        var dim = DimArcCommand.BuildArcLengthDimension(arc, dimLinePoint, ctx, doan, nguonId, leader);
        // Text overrides are set after BuildArcLengthDimension has applied the current style.
        chu?.ApplyTo(dim);
        ColorCommand.ApplyCurrentColor(dim, ctx);
        LinetypeCommand.ApplyCurrentLinetype(dim, ctx);
        // Added as one undoable step; the reported length is rounded to at most three decimals.
        ctx.AddWithUndo(dim, "DIMARC");
        ctx.Msg($"DIMARC: chiều dài cung = {dim.Measurement:0.###} mm.");
        return CommandResult.Completed;
    }
}
