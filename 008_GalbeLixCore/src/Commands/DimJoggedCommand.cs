/*
 * Runs two interactive dimension commands. DimJoggedCommand is a four-phase point state machine
 * (Pick, CenterOverride, Location, Jog) that records an arc or circle's center and radius, a
 * substitute center, a dimension-line point and a jog point, then builds one jogged radius
 * dimension in Create. DimJoglineCommand edits an existing linear dimension instead: a dimension
 * that already has a jog is switched off at once, and one without a jog moves to an offset prompt
 * that Enter, blank text or a positive number completes. Its static helpers let other callers
 * pick, validate and apply the same jog changes with undo.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DIMJOGGED — track AutoCAD: bán kính gấp khúc khi tâm nằm ngoài trang.
/// Chọn Arc/Circle → chỉ tâm giả → chỗ dim → chỗ gấp.
/// </summary>
public sealed class DimJoggedCommand : CadCommandBase
{
    public override string Name => "DIMJOGGED";

    /// <summary>
    /// Holds M/T/A text overrides gathered during the Location phase; Start resets it and Create
    /// copies it onto the new dimension.
    /// </summary>
    private readonly DimTextOption _textOption = new();
    private Phase _phase = Phase.Pick;
    private Vec2 _center;
    private double _radius;
    private Vec2 _centerOverride;
    private Vec2 _location;

    public override void Start(CommandContext ctx)
    {
        _phase = Phase.Pick;
        _textOption.Reset();
        RubberBandFrom = null;
        Prompt = "Chọn cung hoặc đường tròn:";
        ctx.Msg("DIMJOGGED — bán kính gấp khúc, dùng khi tâm nằm quá xa");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Typed options are accepted only while the dimension-line location is being asked for; in
        // other phases text is ignored and the command keeps running.
        if (_phase != Phase.Location)
            return CommandResult.Continue;
        switch (_textOption.Handle(text, ctx, Name, out var prompt))
        {
            case DimOptionResult.AskMore:
                Prompt = prompt;
                return CommandResult.Continue;
            case DimOptionResult.Done:
                PromptLocation();
                return CommandResult.Continue;
        }

        ctx.Msg(Name + ": chỉ một điểm, hoặc M / T / A.");
        return CommandResult.Continue;
    }

    private void PromptLocation()
    {
        Prompt = "Chỉ vị trí đường dim hoặc [M=sửa chữ/T=chữ/A=góc chữ]:";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_phase)
        {
            case Phase.Pick:
            {
                // The pick aperture comes from the camera and settings, so the hit tolerance
                // follows the current view.
                double aperture = KhauDoBatDiem.ChonDoiTuong(ctx.Camera, ctx.Settings);
                var hit = SelectionService.PickEntity(
                    ctx.Document, point, aperture, ctx.Settings,
                    false, false, false);
                // TryGetRadiusCurve fills _center and _radius only for a usable curve; on a miss
                // the phase stays at Pick so the user can click again.
                if (hit == null || !DimRadiusCommand.TryGetRadiusCurve(hit, out _center, out _radius))
                {
                    ctx.Msg("DIMJOGGED: chọn một cung hoặc đường tròn.");
                    return CommandResult.Continue;
                }

                _phase = Phase.CenterOverride;
                // The rubber band follows the phases: from the true center while the substitute
                // center is placed, then from the last picked point.
                RubberBandFrom = _center;
                Prompt = "Chỉ tâm giả (chỗ muốn đặt gốc đường dim):";
                return CommandResult.Continue;
            }
            case Phase.CenterOverride:
                _centerOverride = point;
                _phase = Phase.Location;
                RubberBandFrom = point;
                ctx.Msg("Dimension text = " + _radius.ToString("0.0000", System.Globalization.CultureInfo.InvariantCulture));
                PromptLocation();
                return CommandResult.Continue;
            case Phase.Location:
                _location = point;
                _phase = Phase.Jog;
                RubberBandFrom = point;
                Prompt = "Chỉ chỗ gấp của đường dim:";
                return CommandResult.Continue;
            case Phase.Jog:
                return Create(point, ctx);
            default:
                return CommandResult.Continue;
        }
    }

    private CommandResult Create(Vec2 jog, CommandContext ctx)
    {
        // Direction runs from the true center toward the dimension-line point, so End lies on the
        // curve on that side. If normalization leaves a near-zero vector (location on the center),
        // +X is used so End is still one radius away.
        var direction = (_location - _center).Normalized();
        if (direction.Length < 1e-9)
            direction = new Vec2(1, 0);

        var dim = new CadDimension
        {
            Start = _center,
            End = _center + direction * _radius,
            JogCenter = _centerOverride,
            JogLocation = jog,
            DimLinePoint = _location,
            IsRadius = true,
            Aligned = false,
            LayerId = DimlayerCommand.ResolveDimensionLayerId(ctx),
            LevelId = ctx.Document.ActiveLevelId,
        };

        // The jog offset is the perpendicular distance from the jog point to the line from the
        // substitute center through the location. For example, with substitute center (0,0),
        // location (10,0) and jog (5,3), the unit vector is (1,0), the cross product with (5,3) is
        // 3, and the offset is 3.
        var toCenter = _location - _centerOverride;
        double centerLen = toCenter.Length;
        double jogOffset = centerLen < 1e-9
            ? 0
            : System.Math.Abs(Vec2.Cross(toCenter * (1 / centerLen), jog - _centerOverride));
        // A jog point on that line, or a zero-length line, gives no usable distance, so the style
        // default is used, called with a text height of 0.
        dim.JogOffsetMm = jogOffset > 1e-9
            ? jogOffset
            : CadDimension.DefaultJogOffsetMm(ctx.Document.DimStyles, 0);
        // Text options, dimension style, color and linetype are all applied before the entity is
        // added, and AddWithUndo is called last.
        _textOption.ApplyTo(dim);
        DimStyleCommand.ApplyCurrentStyle(dim, ctx);
        ColorCommand.ApplyCurrentColor(dim, ctx);
        LinetypeCommand.ApplyCurrentLinetype(dim, ctx);
        ctx.AddWithUndo(dim, Name);
        ctx.Msg($"DIMJOGGED — R={_radius:0.##}, gấp {dim.JogOffsetMm:0.##}");
        return CommandResult.Completed;
    }

    private enum Phase
    {
        Pick,
        CenterOverride,
        Location,
        Jog,
    }
}

/// <summary>
/// DIMJOGLINE — bật/bỏ jog trên dim linear.
/// </summary>
public sealed class DimJoglineCommand : CadCommandBase
{
    public override string Name => "DIMJOGLINE";

    private Step _step = Step.Pick;
    private CadDimension? _target;
    /// <summary>
    /// Set when a preselected dimension was already toggled off in Start, so the next Enter only
    /// completes the command.
    /// </summary>
    private bool _done;

    public override void Start(CommandContext ctx)
    {
        _target = null;
        _done = false;

        // A selected linear dimension skips the pick prompt; other selections fall through to
        // picking.
        var preselected = GetPreselectedLinear(ctx.Document.SelectedEntities());
        if (preselected is not null)
        {
            BeginApply(preselected, ctx);
            return;
        }

        _step = Step.Pick;
        Prompt = "Chọn dim linear:";
        ctx.Msg("DIMJOGLINE — thêm/bỏ jog trên đường dim (Enter offset hoặc mặc định 1.5× text height)");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_step != Step.Pick)
            return CommandResult.Continue;

        var dim = TryPickLinearDimension(point, ctx, out _);
        if (dim is null)
            return CommandResult.Continue;
        // Picking a dimension that already has a jog removes the jog and finishes the command,
        // without asking for an offset.
        if (dim.HasJog)
            return ApplyToggleOff(ctx, dim);

        _target = dim;
        _step = Step.Offset;
        double fallback = ResolveDefaultOffset(ctx, dim);
        Prompt = $"Offset jog (mm) <{fallback:0.##}>:";
        ctx.Msg($"DIMJOGLINE — dim linear {dim.Measurement:0.##}; Enter = {fallback:0.##} mm.");
        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_done)
            return CommandResult.Completed;
        switch (_step)
        {
            case Step.Pick:
                return CommandResult.Cancelled;
            case Step.Offset:
                if (_target is null)
                    return CommandResult.Cancelled;
                // Enter at the offset prompt accepts the default shown in brackets.
                return ApplyJogOffset(ctx, _target, ResolveDefaultOffset(ctx, _target));
        }

        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_step != Step.Offset || _target is null)
            return CommandResult.Continue;

        var t = text.Trim();
        if (t.Length == 0)
            return ApplyJogOffset(ctx, _target, ResolveDefaultOffset(ctx, _target));

        // The invariant-culture parse is tried first, then NumberInput as a fallback. A value of
        // zero or below is rejected and the prompt stays open.
        if (!double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var offset)
            && !NumberInput.TryParse(t, out offset))
        {
            ctx.Msg("DIMJOGLINE: nhập offset jog (mm) hợp lệ.");
            return CommandResult.Continue;
        }

        if (offset <= 0)
        {
            ctx.Msg("DIMJOGLINE: offset jog phải > 0.");
            return CommandResult.Continue;
        }

        return ApplyJogOffset(ctx, _target, offset);
    }

    public static CadDimension? GetPreselectedLinear(IEnumerable<Entity> selected)
    {
        var dim = DimEditCommand.GetPreselectedDimension(selected);
        return dim is { IsLinear: true } ? dim : null;
    }

    public static CadDimension? TryPickLinearDimension(Vec2 point, CommandContext ctx, out bool rejected)
    {
        // rejected reports whether a dimension was hit but refused; a non-linear dimension sets it
        // to true and returns null.
        var dim = DimEditCommand.TryPickDimension(point, ctx, out rejected);
        if (dim is null)
            return null;
        if (!dim.IsLinear)
        {
            ctx.MsgTuLenh("chọn dim linear (DIMLINEAR/DIMALIGNED).");
            rejected = true;
            return null;
        }

        return dim;
    }

    public static double ResolveDefaultOffset(CommandContext ctx, CadDimension dim)
        => CadDimension.DefaultJogOffsetMm(ctx.Document.DimStyles, dim.TextHeightMm);

    public static CommandResult ApplyJogOffset(CommandContext ctx, CadDimension dim, double offsetMm)
    {
        if (!dim.IsLinear)
        {
            ctx.Msg("DIMJOGLINE: chỉ dim linear.");
            return CommandResult.Cancelled;
        }

        if (offsetMm <= 0)
        {
            ctx.Msg("DIMJOGLINE: offset jog phải > 0.");
            return CommandResult.Continue;
        }

        // An offset within 1e-6 of the current one is treated as unchanged, so no undo step is
        // pushed.
        if (System.Math.Abs(dim.JogOffsetMm - offsetMm) < 1e-6)
        {
            ctx.Msg($"DIMJOGLINE: jog offset đã là {offsetMm:0.##} mm.");
            return CommandResult.Completed;
        }

        // The before/after clones around the change let undo restore the earlier JogOffsetMm.
        var before = dim.CloneEntity();
        dim.JogOffsetMm = offsetMm;
        var after = dim.CloneEntity();
        ctx.PushGeometryUndo(dim, before, after, "DIMJOGLINE");
        ctx.Msg($"DIMJOGLINE — jog offset {offsetMm:0.##} mm.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult ApplyToggleOff(CommandContext ctx, CadDimension dim)
    {
        if (!dim.HasJog)
        {
            ctx.Msg("DIMJOGLINE: dim chưa có jog.");
            return CommandResult.Completed;
        }

        var before = dim.CloneEntity();
        // An offset of 0 is the value written to remove the jog.
        dim.JogOffsetMm = 0;
        var after = dim.CloneEntity();
        ctx.PushGeometryUndo(dim, before, after, "DIMJOGLINE off");
        ctx.Msg("DIMJOGLINE — đã bỏ jog.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private void BeginApply(CadDimension dim, CommandContext ctx)
    {
        // A jog that is already on is removed at once, and _done is set so the next Enter
        // completes the command.
        if (dim.HasJog)
        {
            ApplyToggleOff(ctx, dim);
            _done = true;
            return;
        }

        _target = dim;
        _step = Step.Offset;
        double fallback = ResolveDefaultOffset(ctx, dim);
        Prompt = $"Offset jog (mm) <{fallback:0.##}>:";
        ctx.Msg($"DIMJOGLINE — dim linear {dim.Measurement:0.##}; Enter = {fallback:0.##} mm.");
    }

    private enum Step
    {
        Pick,
        Offset,
    }
}
