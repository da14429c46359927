/*
 * Runs the ELLIPSE command as a phase machine. OnPoint, OnText and OnEnter each switch on _phase,
 * store picks in _first, _center and _axisEnd, and move on by setting a new Prompt. The first axis
 * comes either from two end points, with the center at their midpoint, or from a center and one
 * end. The second semi-axis comes from a pick, a typed length or a rotation angle. In full-ellipse
 * mode the result goes straight to Commit; in arc mode the full ellipse waits in _hinh until the
 * angle, parameter or sweep prompts fill StartParam and EndParam, and then it is committed.
 * PreviewAt reads the same state to draw the rubber-band shape.
 */
using GalbeLix.Core.Entities;
using System;
using System.Collections.Generic;
using GalbeLix.Core.Geometry;
namespace GalbeLix.Core.Commands;
/// <summary>
/// AutoCAD <c>ELLIPSE</c>: trục → trục còn lại. <c>A</c> at the first prompt switches to an elliptic arc, and
/// <c>C</c> starts from the center. The second semi-axis can be picked, entered numerically, or derived with
/// <c>R</c> from AutoCAD's rotation model. Elliptic-arc prompts ask for the start angle, then the end angle or
/// the included angle (<c>I</c>); <c>P</c> switches both prompts to parameters.
/// </summary>
public sealed class EllipseCommand : CadCommandBase
{
    /// <summary>
    /// Rotation angles, taken modulo 180°, that fall inside or on these bounds are rejected. There
    /// |cos| is at most about 0.0105, so a first half-axis of 100 would give a second half-axis of
    /// about 1.05 or less.
    /// </summary>
    private const double RotationDeadLow = 89.4;
    private const double RotationDeadHigh = 90.6;

    /// <summary>
    /// Steps of the prompt sequence. GocDau through GocQuet are reached only in arc mode, after
    /// _hinh holds the full ellipse.
    /// </summary>
    private enum Phase
    {
        First, CenterPoint, SecondPoint, OtherAxis, Rotation,
        GocDau, ThamSoDau, GocCuoi, ThamSoCuoi, GocQuet
    }

    private Phase _phase;
    /// <summary>
    /// True when C was typed at the first prompt; TakeSecondPoint then uses the stored _center
    /// instead of the midpoint of two picks.
    /// </summary>
    private bool _centerMode;
    /// <summary>
    /// Set by A at the first prompt. Once the second axis is known, it sends the ellipse to
    /// HoiGocDau instead of committing it.
    /// </summary>
    private bool _cung;
    /// <summary>
    /// Set by P and cleared by A. HoiCuoi reads it to choose between the parameter and angle end
    /// prompts.
    /// </summary>
    private bool _theoThamSo;
    /// <summary>
    /// _first is the first end in two-point mode. _center and _axisEnd are set by TakeSecondPoint
    /// and read by every later phase and by PreviewAt.
    /// </summary>
    private Vec2? _first, _center, _axisEnd;
    /// <summary>
    /// The arc's full ellipse, stored by HoiGocDau. Its StartParam and EndParam are written as the
    /// prompts are answered, and this same object is what Commit adds.
    /// </summary>
    private CadEllipse? _hinh;
    public override bool BoTapChonSanKhiBatDau => true;
    public override string Name => "ELLIPSE";

    /// <summary>
    /// Resets all per-run state, so the phase machine begins at First with no stored points, no arc
    /// flags and no preview anchor.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        _phase = Phase.First;
        _centerMode = false;
        _cung = false;
        _theoThamSo = false;
        _hinh = null;
        _first = _center = _axisEnd = null;
        RubberBandFrom = null;
        ExpectsNumericText = false;
        Prompt = "Chỉ đầu trục ellipse hoặc [A=cung/C=tâm]:";
        ctx.Msg("ELLIPSE");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_phase)
        {
            // Two-point mode: remember one end of the first axis; the center is worked out later
            // from both ends.
            case Phase.First:
                _first = point;
                RubberBandFrom = point;
                _phase = Phase.SecondPoint;
                Prompt = "Chỉ đầu kia của trục:";
                return CommandResult.Continue;
            // Center mode: this pick is the center, and the next pick is one end of the first
            // axis.
            case Phase.CenterPoint:
                _center = point;
                RubberBandFrom = point;
                _phase = Phase.SecondPoint;
                Prompt = "Chỉ đầu trục:";
                return CommandResult.Continue;
            case Phase.SecondPoint:
                return TakeSecondPoint(point, ctx);
            case Phase.OtherAxis:
            {
                // A pick here sets the second semi-axis through CadEllipse.ComputeMinorRadius. In
                // arc mode a failed TryCreate cancels the whole command rather than prompting
                // again.
                if (_center is not { } c1 || _axisEnd is not { } e1) return CommandResult.Cancelled;
                if (_cung)
                {
                    if (!TryCreate(c1, e1, point, out var cung, out var msg))
                    { ctx.Msg(msg); return CommandResult.Cancelled; }
                    return HoiGocDau(cung);
                }
                return ApplyEllipse(ctx, c1, e1, point, ctx.Document.CurrentLayerId, ctx.Document.ActiveLevelId);
            }
            case Phase.Rotation:
                if (_center is not { } center2 || _axisEnd is not { } axisEnd2) return CommandResult.Cancelled;
                // A picked point is turned into its angle from the first axis, so the rotation
                // equals the cursor's angle in degrees.
                return TakeRotation(AngleFromAxis(center2, axisEnd2, point), ctx);
            // A pick in either start phase is read as an angle from the first axis, even after P
            // switched typed input to parameters.
            case Phase.GocDau:
            case Phase.ThamSoDau:
                if (_hinh is null || _center is not { } c3 || _axisEnd is not { } e3) return CommandResult.Cancelled;
                return NhanGocDau(AngleFromAxis(c3, e3, point), ctx);
            // The same holds at the end and sweep prompts: a pick is an end angle, not a sweep.
            case Phase.GocCuoi:
            case Phase.ThamSoCuoi:
            case Phase.GocQuet:
                if (_hinh is null || _center is not { } c4 || _axisEnd is not { } e4) return CommandResult.Cancelled;
                return NhanGocCuoi(AngleFromAxis(c4, e4, point), ctx);
            default:
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// Stores the arc's ellipse and opens the start-angle prompt. Both a picked second axis and
    /// HinhTuNuaTruc lead here.
    /// </summary>
    private CommandResult HoiGocDau(CadEllipse hinh)
    {
        _hinh = hinh; _phase = Phase.GocDau; ExpectsNumericText = true;
        Prompt = "Góc đầu hoặc [P=tham số]:";
        return CommandResult.Continue;
    }
    /// <summary>
    /// Converts degrees to radians, then to a parameter through CadEllipse.ParamFromAngle. Typed
    /// parameters skip ParamFromAngle and enter NhanThamSoDau directly.
    /// </summary>
    private CommandResult NhanGocDau(double goc, CommandContext ctx) => NhanThamSoDau(_hinh!.ParamFromAngle(goc * Math.PI / 180.0), ctx);
    private CommandResult NhanThamSoDau(double t, CommandContext ctx)
    { _hinh!.StartParam = ChuanHoa(t); ExpectsNumericText = true; return HoiCuoi(); }
    /// <summary>
    /// Chooses the end prompt from _theoThamSo. It is also used to ask again after a zero-length
    /// arc, which moves the phase out of GocQuet.
    /// </summary>
    private CommandResult HoiCuoi()
    {
        if (_theoThamSo) { _phase = Phase.ThamSoCuoi; Prompt = "Tham số cuối hoặc [A=góc/I=góc quét]:"; }
        else { _phase = Phase.GocCuoi; Prompt = "Góc cuối hoặc [P=tham số/I=góc quét]:"; }
        return CommandResult.Continue;
    }
    private CommandResult NhanGocCuoi(double goc, CommandContext ctx) => NhanThamSoCuoi(_hinh!.ParamFromAngle(goc * Math.PI / 180.0), ctx);
    private CommandResult NhanThamSoCuoi(double t, CommandContext ctx)
    {
        var hinh = _hinh!; var end = ChuanHoa(t);
        // Both values are already wrapped into [0, 2π), so an end within 1e-9 of the start would
        // give an empty arc; the user is asked again instead.
        if (Math.Abs(end - hinh.StartParam) < 1e-9)
        { ctx.Msg("ELLIPSE: góc cuối trùng góc đầu — cung không có độ dài."); return HoiCuoi(); }
        hinh.EndParam = end;
        return Commit(ctx, hinh, ctx.Document.CurrentLayerId, ctx.Document.ActiveLevelId);
    }
    /// <summary>
    /// Wraps a parameter into [0, 2π). For example, −π/2 becomes 3π/2 and 5π becomes π.
    /// </summary>
    private static double ChuanHoa(double t)
    {
        t %= 2.0 * Math.PI; if (t < 0) t += 2.0 * Math.PI; return t;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null or blank text behaves exactly like Enter.
        var s = (text ?? "").Trim();
        if (s.Length == 0) return OnEnter(ctx);

        switch (_phase)
        {
            case Phase.First:
                if (s.Equals("C", StringComparison.OrdinalIgnoreCase))
                {
                    _centerMode = true;
                    _phase = Phase.CenterPoint;
                    Prompt = "Chỉ tâm ellipse:";
                    return CommandResult.Continue;
                }
                // A only sets the arc flag and leaves the phase at First, so the next pick or C
                // continues as usual.
                if (s.Equals("A", StringComparison.OrdinalIgnoreCase))
                {
                    _cung = true;
                    Prompt = "Chỉ đầu trục của cung ellipse hoặc [C=tâm]:";
                    return CommandResult.Continue;
                }
                // Any other text at First is refused. Once arc mode is on, the hint no longer
                // offers A.
                ctx.Msg(_cung
                    ? "ELLIPSE: chỉ một điểm trên trục, hoặc C."
                    : "ELLIPSE: chỉ một điểm trên trục, hoặc A / C.");
                return CommandResult.Continue;
            case Phase.OtherAxis:
                // R hands the second axis over to the rotation model in TryRotationHalfAxis.
                if (s.Equals("R", StringComparison.OrdinalIgnoreCase))
                {
                    _phase = Phase.Rotation;
                    ExpectsNumericText = true;
                    Prompt = "Góc xoay quanh trục thứ nhất:";
                    return CommandResult.Continue;
                }
                // A typed number is the second semi-axis length. HinhTuNuaTruc or
                // ApplyEllipseHalfAxis checks that it is finite and positive, and both keep the
                // prompt open on a bad value.
                if (!NumberInput.TryParse(s, out var halfOtherAxis))
                {
                    ctx.Msg("ELLIPSE: cần một số cho nửa trục còn lại, một điểm, hoặc R.");
                    return CommandResult.Continue;
                }
                if (_center is not { } c3 || _axisEnd is not { } e3) return CommandResult.Cancelled;
                if (_cung) return HinhTuNuaTruc(ctx, halfOtherAxis);
                return ApplyEllipseHalfAxis(ctx, c3, e3, halfOtherAxis,
                    ctx.Document.CurrentLayerId, ctx.Document.ActiveLevelId);
            case Phase.Rotation:
                if (!NumberInput.TryParse(s, out var degrees))
                {
                    ctx.Msg("ELLIPSE: góc xoay phải là một số (độ).");
                    return CommandResult.Continue;
                }
                return TakeRotation(degrees, ctx);

            case Phase.GocDau:
                if (s.Equals("P", StringComparison.OrdinalIgnoreCase))
                {
                    // P switches both the start and end prompts to parameters in degrees; A at
                    // ThamSoDau switches back.
                    _theoThamSo = true; _phase = Phase.ThamSoDau;
                    Prompt = "Tham số đầu (độ) hoặc [A=góc]:";
                    return CommandResult.Continue;
                }
                // DocSoHuuHan adds a finiteness check on top of NumberInput.TryParse, so NaN or
                // infinity never reaches the parameter math.
                if (!DocSoHuuHan(s, out var g1)) { ctx.Msg("ELLIPSE: góc đầu phải là một số (độ), một điểm, hoặc P."); return CommandResult.Continue; }
                return NhanGocDau(g1, ctx);

            case Phase.ThamSoDau:
                if (s.Equals("A", StringComparison.OrdinalIgnoreCase))
                {
                    _theoThamSo = false; _phase = Phase.GocDau;
                    Prompt = "Góc đầu hoặc [P=tham số]:";
                    return CommandResult.Continue;
                }
                if (!DocSoHuuHan(s, out var p1)) { ctx.Msg("ELLIPSE: tham số đầu phải là một số (độ)."); return CommandResult.Continue; }
                // A typed parameter is read in degrees and converted to radians but not passed
                // through ParamFromAngle, so 90 means t = π/2.
                return NhanThamSoDau(p1 * Math.PI / 180.0, ctx);

            case Phase.GocCuoi:
                if (s.Equals("P", StringComparison.OrdinalIgnoreCase))
                { _theoThamSo = true; return HoiCuoi(); }
                if (s.Equals("I", StringComparison.OrdinalIgnoreCase))
                {
                    _phase = Phase.GocQuet;
                    Prompt = "Góc quét <180>:";
                    return CommandResult.Continue;
                }
                if (!DocSoHuuHan(s, out var g2)) { ctx.Msg("ELLIPSE: góc cuối phải là một số (độ), một điểm, P hoặc I."); return CommandResult.Continue; }
                return NhanGocCuoi(g2, ctx);

            case Phase.ThamSoCuoi:
                if (s.Equals("A", StringComparison.OrdinalIgnoreCase)) { _theoThamSo = false; return HoiCuoi(); }
                if (s.Equals("I", StringComparison.OrdinalIgnoreCase))
                {
                    _phase = Phase.GocQuet;
                    Prompt = "Góc quét <180>:";
                    return CommandResult.Continue;
                }
                if (!DocSoHuuHan(s, out var p2)) { ctx.Msg("ELLIPSE: tham số cuối phải là một số (độ)."); return CommandResult.Continue; }
                return NhanThamSoCuoi(p2 * Math.PI / 180.0, ctx);

            case Phase.GocQuet:
                if (!DocSoHuuHan(s, out var q)) { ctx.Msg("ELLIPSE: góc quét phải là một số (độ)."); return CommandResult.Continue; }
                return NhanGocQuet(q, ctx);

            default:
                ctx.Msg("ELLIPSE: bước này cần một điểm.");
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// Turns a sweep in degrees into an end angle. GocThatCuaThamSo first turns the start parameter
    /// back into its true angle, the sweep is added, and the sum goes through NhanGocCuoi in
    /// degrees. With StartParam 0, a sweep of 90 gives an end angle of 90°; a sweep of −90 gives
    /// −90°, which ChuanHoa later wraps.
    /// </summary>
    private CommandResult NhanGocQuet(double quet, CommandContext ctx)
    {
        var hinh = _hinh!;
        // A sweep of a full turn, of either sign, gives a closed ellipse. EndParam is set to
        // StartParam + 2π without wrapping, because a wrapped value would equal the start and be
        // refused by NhanThamSoCuoi.
        if (Math.Abs(quet) >= 359.999999999)
        {
            hinh.EndParam = hinh.StartParam + 2.0 * Math.PI;
            return Commit(ctx, hinh, ctx.Document.CurrentLayerId, ctx.Document.ActiveLevelId);
        }
        double start = GocThatCuaThamSo(hinh, hinh.StartParam);
        return NhanGocCuoi((start + quet * Math.PI / 180.0) * 180.0 / Math.PI, ctx);
    }

    private static bool DocSoHuuHan(string s, out double v)
        => NumberInput.TryParse(s, out v) && double.IsFinite(v);
    /// <summary>
    /// Gives the polar angle, in radians from the major axis, of the point (a·cos t, b·sin t). With
    /// a = 2, b = 1 and t = 45° it returns atan2(0.707, 1.414) ≈ 26.57°.
    /// </summary>
    private static double GocThatCuaThamSo(CadEllipse hinh, double t)
        => Math.Atan2(hinh.MinorRadius * Math.Sin(t), hinh.MajorRadius * Math.Cos(t));

    /// <summary>Build the arc's full ellipse from a typed or rotation-derived semi-axis, then ask for the start angle.</summary>
    private CommandResult HinhTuNuaTruc(CommandContext ctx, double halfOtherAxis)
    {
        // A bad length returns Continue, so the command stays in its current phase and the value
        // can be entered again.
        if (!double.IsFinite(halfOtherAxis) || halfOtherAxis <= 1e-9)
        {
            ctx.Msg("ELLIPSE: nửa trục còn lại phải là số dương.");
            return CommandResult.Continue;
        }
        // LayerId and LevelId are not set here; Commit assigns them once the arc's parameters are
        // known.
        return HoiGocDau(new CadEllipse
        {
            Center = _center!.Value,
            MajorAxisEnd = _axisEnd!.Value,
            MinorRadius = halfOtherAxis,
        });
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter accepts a default only at the sweep prompt, where it means 180°. In every other
        // phase it ends the command as Cancelled.
        if (_phase == Phase.GocQuet && _hinh is not null)
            return NhanGocQuet(180.0, ctx);
        ctx.Msg("ELLIPSE: đã thoát.");
        return CommandResult.Cancelled;
    }

    /// <summary>
    /// Fixes the first axis. In two-point mode the center is the midpoint: picks (0,0) and (10,0)
    /// give center (5,0) and axis end (10,0). In center mode the stored center is used and the pick
    /// becomes the axis end.
    /// </summary>
    private CommandResult TakeSecondPoint(Vec2 point, CommandContext ctx)
    {
        Vec2 center;
        if (_centerMode)
        {
            if (_first is null && _center is null)
                return CommandResult.Cancelled;
            center = _center!.Value;
        }
        else
        {
            if (_first is not { } firstPoint)
                return CommandResult.Cancelled;
            center = new Vec2(
                (firstPoint.X + point.X) / 2.0,
                (firstPoint.Y + point.Y) / 2.0);
        }

        // A zero-length first axis leaves the phase at SecondPoint, so another point can be
        // picked.
        if (Vec2.Distance(center, point) < 1e-9)
        {
            ctx.Msg("ELLIPSE: trục thứ nhất phải có độ dài > 0.");
            return CommandResult.Continue;
        }

        _center = center;
        _axisEnd = point;
        _phase = Phase.OtherAxis;
        // From here the rubber band runs from the center, and numeric text is accepted for the
        // second semi-axis.
        RubberBandFrom = center;
        ExpectsNumericText = true;
        Prompt = "Chỉ nửa trục còn lại hoặc [R=xoay]:";
        return CommandResult.Continue;
    }

    /// <inheritdoc />
    /// <remarks>
    /// In the other-axis phase the preview is the full ellipse whose second semi-axis follows the cursor.
    /// Once an arc's ellipse exists, the end-angle phases preview the arc up to the cursor's angle and the
    /// other arc phases show the whole ellipse. The rotation phase has no preview.
    /// </remarks>
    public override IReadOnlyList<Entity> PreviewAt(Vec2 cursor, CommandContext ctx)
    {
        if (_hinh is not null && _center is { } center && _axisEnd is { } axisEnd)
        {
            // In the arc phases the end parameters are written to the object CloneEntity returns,
            // not to _hinh itself.
            var preview = (CadEllipse)_hinh.CloneEntity();
            if (_phase is Phase.GocCuoi or Phase.ThamSoCuoi or Phase.GocQuet)
            {
                // The cursor angle goes through the same ParamFromAngle conversion as a picked end
                // angle. A cursor at the start parameter shows nothing.
                double t = _hinh.ParamFromAngle(AngleFromAxis(center, axisEnd, cursor) * Math.PI / 180.0);
                if (Math.Abs(t - _hinh.StartParam) < 1e-9)
                    return Array.Empty<Entity>();
                preview.EndParam = t;
            }
            else
            {
                preview.StartParam = 0;
                preview.EndParam = 2.0 * Math.PI;
            }
            return new[] { preview };
        }
        if (_phase != Phase.OtherAxis || _center is not { } c || _axisEnd is not { } e)
            return Array.Empty<Entity>();
        // ComputeMinorRadius is the same helper TryCreate uses, so the preview matches what a pick
        // at this cursor would create.
        double minor = CadEllipse.ComputeMinorRadius(c, e, cursor);
        if (minor < 1e-9) return Array.Empty<Entity>();
        return new[]
        {
            new CadEllipse
            {
                Center = c,
                MajorAxisEnd = e,
                MinorRadius = minor,
                LayerId = ctx.Document.CurrentLayerId,
                LevelId = ctx.Document.ActiveLevelId,
            },
        };
    }

    /// <summary>
    /// Shared by typed and picked rotations, with the center-to-end distance as the first
    /// half-axis. Inside the excluded band the command stays at Rotation and shows a message.
    /// </summary>
    private CommandResult TakeRotation(double degrees, CommandContext ctx)
    {
        if (_center is not { } c || _axisEnd is not { } e) return CommandResult.Cancelled;
        if (!TryRotationHalfAxis(Vec2.Distance(c, e), degrees, out var halfOtherAxis))
        {
            ctx.Msg($"ELLIPSE: góc xoay {degrees:0.###}° làm hình dẹt thành đoạn thẳng — tránh khoảng {RotationDeadLow}–{RotationDeadHigh}°.");
            return CommandResult.Continue;
        }
        // In arc mode the derived semi-axis builds _hinh and moves on to the start angle;
        // otherwise the ellipse is committed at once.
        if (_cung) return HinhTuNuaTruc(ctx, halfOtherAxis);
        return ApplyEllipseHalfAxis(ctx, c, e, halfOtherAxis,
            ctx.Document.CurrentLayerId, ctx.Document.ActiveLevelId);
    }

    /// <summary>
    /// Returns the signed angle in degrees from the first-axis direction to the point, both
    /// measured from the center. Because two atan2 values are subtracted, the result lies between
    /// −360 and 360. For center (0,0), axis end (0,5) and point (−3,0) it gives 180 − 90 = 90. A
    /// point on the center returns 0.
    /// </summary>
    private static double AngleFromAxis(Vec2 center, Vec2 axisEnd, Vec2 point)
    {
        Vec2 a = axisEnd - center, p = point - center;
        if (p.X * p.X + p.Y * p.Y < 1e-18) return 0;
        double base0 = Math.Atan2(a.Y, a.X);
        return (Math.Atan2(p.Y, p.X) - base0) * 180.0 / Math.PI;
    }

    /// <summary>
    /// The AutoCAD rotation model: a circle is viewed from above, tilted by <paramref name="degrees"/>
    /// about the first axis. The other semi-axis is therefore the circle radius multiplied by
    /// <c>|cos(degrees)|</c>. Angles (modulo 180°) within 89.4°–90.6°, bounds included, are rejected.
    /// </summary>
    public static bool TryRotationHalfAxis(
        double halfFirstAxis,
        double degrees,
        out double halfOtherAxis)
    {
        // Worked example: a first half-axis of 5 at 60° gives 5·|cos 60°| = 2.5. −30° normalizes
        // to 150° and gives about 4.33. 0° gives 5, the same as the first half-axis.
        halfOtherAxis = 0;
        if (!double.IsFinite(degrees) || !double.IsFinite(halfFirstAxis) || halfFirstAxis <= 0)
            return false;

        // Folding into [0, 180) is enough, because |cos| repeats every 180°.
        double normalized = degrees % 180.0;
        if (normalized < 0) normalized += 180.0;
        if (normalized > RotationDeadLow && normalized < RotationDeadHigh)
            return false;
        // The comparison above is strict, so this check is needed to reject values within 1e-9 of
        // either bound as well.
        if (Math.Abs(normalized - RotationDeadLow) < 1e-9
            || Math.Abs(normalized - RotationDeadHigh) < 1e-9)
            return false;

        halfOtherAxis = halfFirstAxis * Math.Abs(Math.Cos(normalized * Math.PI / 180.0));
        // Also refuses a near-zero result from a tiny first axis, even outside the excluded band.
        return halfOtherAxis > 1e-9;
    }

    /// <summary>Build an ellipse from center, axis end and a pick for the other semi-axis, checking both axes are non-zero.</summary>
    public static bool TryCreate(
        Vec2 center,
        Vec2 majorAxisEnd,
        Vec2 minorPick,
        out CadEllipse ellipse,
        out string message)
    {
        // On failure, ellipse is null and message holds the reason, so callers must check the
        // return value before using ellipse.
        ellipse = null!;
        message = "";
        if (Vec2.Distance(center, majorAxisEnd) < 1e-9)
        {
            message = "ELLIPSE: trục lớn phải > 0.";
            return false;
        }
        // The second semi-axis is whatever ComputeMinorRadius derives from the pick; a result
        // below 1e-9 is refused.
        var minor = CadEllipse.ComputeMinorRadius(center, majorAxisEnd, minorPick);
        if (minor < 1e-9)
        {
            message = "ELLIPSE: trục nhỏ phải > 0.";
            return false;
        }
        ellipse = new CadEllipse
        {
            Center = center,
            MajorAxisEnd = majorAxisEnd,
            MinorRadius = minor,
        };
        return true;
    }

    /// <summary>
    /// Builds an ellipse from three points and commits it with the given layer and level. A failed
    /// build reports its message and returns Cancelled.
    /// </summary>
    public static CommandResult ApplyEllipse(
        CommandContext ctx,
        Vec2 center,
        Vec2 majorAxisEnd,
        Vec2 minorPick,
        Guid layerId,
        Guid levelId)
    {
        if (!TryCreate(center, majorAxisEnd, minorPick, out var ellipse, out var message))
        {
            ctx.Msg(message);
            return CommandResult.Cancelled;
        }
        return Commit(ctx, ellipse, layerId, levelId);
    }

    /// <summary>
    /// Commits an ellipse from a typed semi-axis. A zero first axis cancels, while a bad semi-axis
    /// returns Continue so the caller's prompt stays open.
    /// </summary>
    public static CommandResult ApplyEllipseHalfAxis(
        CommandContext ctx,
        Vec2 center,
        Vec2 axisEnd,
        double halfOtherAxis,
        Guid layerId,
        Guid levelId)
    {
        if (Vec2.Distance(center, axisEnd) < 1e-9)
        {
            ctx.Msg("ELLIPSE: trục thứ nhất phải có độ dài > 0.");
            return CommandResult.Cancelled;
        }
        if (!double.IsFinite(halfOtherAxis) || halfOtherAxis <= 1e-9)
        {
            ctx.Msg("ELLIPSE: nửa trục còn lại phải là số dương.");
            return CommandResult.Continue;
        }
        return Commit(ctx, new CadEllipse
        {
            Center = center,
            MajorAxisEnd = axisEnd,
            MinorRadius = halfOtherAxis,
        }, layerId, levelId);
    }

    /// <summary>
    /// Final step of every path. Layer, level, current color and linetype are set before
    /// AddWithUndo so the stored entity carries them; then a and b are reported to three decimals
    /// and the command completes.
    /// </summary>
    private static CommandResult Commit(
        CommandContext ctx,
        CadEllipse ellipse,
        Guid layerId,
        Guid levelId)
    {
        ellipse.LayerId = layerId;
        ellipse.LevelId = levelId;
        ColorCommand.ApplyCurrentColor(ellipse, ctx);
        LinetypeCommand.ApplyCurrentLinetype(ellipse, ctx);
        ctx.AddWithUndo(ellipse, "ELLIPSE");
        ctx.Msg($"ELLIPSE: a={ellipse.MajorRadius:0.###}, b={ellipse.MinorRadius:0.###}.");
        return CommandResult.Completed;
    }
}
