/*
 * Scales the selected entities about a base point, driven by point, Enter and text callbacks that
 * move a small state machine forward. If nothing is selected yet, picks go to ImpliedSelect until
 * Enter ends selection. Phase.Base then takes the pivot. Phase.Factor takes a number, a point
 * whose distance from the pivot is the factor, or the keywords C or R. R adds a reference length
 * and then a new length, each given as a number or as two points, and the factor is their ratio.
 * Every path ends in ApplyScale, which either adds scaled clones with an undo entry or transforms
 * the originals through HostedDimFollow.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// SCALE: chọn đối tượng → điểm gốc → hệ số (Cad_Command_Catalog A.22).
/// Hỗ trợ R (reference length) và C (copy).
/// </summary>
public sealed class ScaleCommand : CadCommandBase
{
    /// <summary>
    /// Phases run Base, Factor and then, only after R, RefLength and NewLength. The last two both
    /// use _lengthPointA for two-point input.
    /// </summary>
    private enum Phase { Base, Factor, RefLength, NewLength }
    private Phase _phase = Phase.Base;
    private Vec2? _base;
    private Vec2? _lengthPointA;
    private Vec2? _boxStart;
    /// <summary>
    /// Set only by BeginNewLength, after it checks that the value is greater than 0.
    /// </summary>
    private double? _refLength;
    private bool _selecting;
    private bool _copyMode;

    public override bool NhaTapChonSauKhiXong => true;

    // Fence cũng là ImpliedSelect.ConsumesBoxPoint.
    public override bool ChonQuaImpliedSelect => true;

    public override string Name => "SCALE";

    public override IReadOnlyList<Entity> PreviewAt(Vec2 cursor, CommandContext ctx)
    {
        // Ghosts appear only while the factor is being asked. They use the same rule as a picked
        // point: the factor is the cursor's distance from the pivot.
        if (_selecting || _phase != Phase.Factor ||
            _base is not { } goc)
            return [];
        var factor = Vec2.Distance(goc, cursor);
        if (factor < 1e-9) return [];
        var sources = ctx.Document.SelectedEntities().ToList();
        if (sources.Count == 0) return [];
        return sources.Select(e =>
        {
            var ghost = e.CloneEntity();
            // Each point moves along its ray from the pivot. With pivot (0,0), point (3,4) and
            // factor 2 it lands on (6,8).
            ghost.Transform(p => goc + (p - goc) * factor);
            return ghost;
        }).ToList();
    }

    /// <summary>
    /// Every field is reset so a rerun does not inherit the last phase, copy flag or reference
    /// length.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        _phase = Phase.Base;
        _base = _lengthPointA = null;
        _boxStart = null;
        _refLength = null;
        _copyMode = false;
        ExpectsNumericText = false;
        // An existing selection skips the "Chọn đối tượng:" step and goes straight to the pivot.
        if (ImpliedSelect.HasSelection(ctx))
        {
            _selecting = false;
            Prompt = "Chỉ điểm gốc:";
            ctx.Msg("SCALE — R=reference length (MVP)");
        }
        else
        {
            _selecting = true;
            Prompt = "Chọn đối tượng:";
            ctx.Msg("SCALE");
        }
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // ImpliedSelect handles picks and box corners. The callback anchors the rubber band at a
        // box's first corner.
        if (_selecting)
            return ImpliedSelect.OnPoint(ctx, point, ref _boxStart,
                p => RubberBandFrom = p);

        switch (_phase)
        {
            case Phase.Base:
                _base = point;
                _phase = Phase.Factor;
                RubberBandFrom = point;
                ExpectsNumericText = true;
                Prompt = "Hệ số tỷ lệ hoặc [C=copy/R=tham chiếu] <1>:";
                return CommandResult.Continue;

            case Phase.Factor:
                if (_base is null) return CommandResult.Cancelled;
                // Picking the pivot itself gives factor 0, which ApplyScale rejects by cancelling
                // the command.
                return ApplyScale(ctx, _base.Value, Vec2.Distance(_base.Value, point), _copyMode);

            case Phase.RefLength:
                // Điểm chọn đo chiều dài tham chiếu đọng lại
                // trên màn hình khi lệnh chạy tiếp.
                if (_lengthPointA is null)
                {
                    _lengthPointA = point;
                    RubberBandFrom = point;
                    ExpectsNumericText = false;
                    Prompt = "Chiều dài tham chiếu — điểm 2:";
                    return CommandResult.Continue;
                }
                // If both points coincide the length is 0. BeginNewLength then keeps the phase and
                // point A, so the next pick measures again from A.
                return BeginNewLength(ctx,
                    Vec2.Distance(_lengthPointA.Value, point));

            case Phase.NewLength:
                if (_base is null || _refLength is null)
                    return CommandResult.Cancelled;
                if (_lengthPointA is null)
                {
                    _lengthPointA = point;
                    RubberBandFrom = point;
                    ExpectsNumericText = false;
                    Prompt = "Chiều dài mới — điểm 2:";
                    return CommandResult.Continue;
                }
                // Reference 4 and new length 10 give factor 10 / 4 = 2.5.
                return ApplyReferenceScale(ctx, _base.Value, _refLength.Value,
                    Vec2.Distance(_lengthPointA.Value, point), _copyMode);

            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Outside selection, Enter leaves the command waiting in its current phase.
        if (!_selecting) return CommandResult.Continue;
        return ImpliedSelect.OnEnter(ctx, () =>
        {
            _selecting = false;
            _boxStart = null;
            RubberBandFrom = null;
            Prompt = "Chỉ điểm gốc:";
            ctx.Msg("SCALE — R=reference length (MVP)");
        });
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_selecting) return CommandResult.Continue;
        var input = text.Trim();
        // Blank text is ignored here and not forwarded to OnEnter.
        if (string.IsNullOrEmpty(input)) return CommandResult.Continue;

        // Text typed during Phase.Base falls to default and is ignored, because the pivot must be
        // a point.
        switch (_phase)
        {
            case Phase.Factor:
                if (IsReferenceKeyword(input))
                {
                    _phase = Phase.RefLength;
                    ExpectsNumericText = true;
                    _lengthPointA = null;
                    RubberBandFrom = null;   // Đoạn preview cũ nối sai
                    Prompt = "Chiều dài tham chiếu <số hoặc 2 điểm>:";
                    return CommandResult.Continue;
                }

                // Uses ROTATE's keyword test, so C or COPY in any case. The flag stays on until
                // Start, so C can come before R.
                if (RotateCommand.IsCopyKeyword(input))
                {
                    _copyMode = true;
                    ctx.Msg("SCALE: copy — giữ hình gốc.");
                    return CommandResult.Continue;
                }

                // Zero and negative factors are refused, and the command keeps asking.
                if (_base is null ||
                    !NumberInput.TryParse(input, out var factor) ||
                    factor <= 0)
                {
                    ctx.Msg("SCALE: hệ số phải là số dương khác 0, hoặc C / R.");
                    return CommandResult.Continue;
                }

                return ApplyScale(ctx, _base.Value, factor, _copyMode);

            case Phase.RefLength:
                // A typed number is accepted even after a first point, and it replaces the
                // half-measured length.
                if (!NumberInput.TryParse(input, out var refLen) || refLen <= 0)
                {
                    ctx.Msg("SCALE: chiều dài tham chiếu > 0.");
                    return CommandResult.Continue;
                }

                return BeginNewLength(ctx, refLen);

            case Phase.NewLength:
                if (_base is null || _refLength is null ||
                    !NumberInput.TryParse(input, out var newLen) || newLen <= 0)
                {
                    ctx.Msg("SCALE: chiều dài mới > 0.");
                    return CommandResult.Continue;
                }

                return ApplyReferenceScale(ctx, _base.Value, _refLength.Value, newLen, _copyMode);

            default:
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// Both the text path and the two-point path of RefLength end here. Clearing point A and the
    /// rubber band makes the new length start from fresh points.
    /// </summary>
    private CommandResult BeginNewLength(CommandContext ctx, double refLength)
    {
        if (refLength <= 0)
        {
            ctx.Msg("SCALE: chiều dài tham chiếu > 0.");
            return CommandResult.Continue;
        }

        _refLength = refLength;
        _phase = Phase.NewLength;
        _lengthPointA = null;
        RubberBandFrom = null;
        ExpectsNumericText = true;
        Prompt = "Chiều dài mới <số hoặc 2 điểm>:";
        return CommandResult.Continue;
    }

    /// <summary>
    /// Checks are case-insensitive, so "r", "Ref" and "REFERENCE" all match.
    /// </summary>
    public static bool IsReferenceKeyword(string input)
    {
        return input.Equals("R", StringComparison.OrdinalIgnoreCase) ||
               input.Equals("REFERENCE", StringComparison.OrdinalIgnoreCase) ||
               input.Equals("REF", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// No zero check is made here. ApplyReferenceScale checks both lengths before it calls this.
    /// </summary>
    public static double ComputeReferenceFactor(double referenceLength, double newLength)
        => newLength / referenceLength;

    /// <summary>
    /// The non-copy overload, which changes the originals in place.
    /// </summary>
    public static CommandResult ApplyScale(CommandContext ctx, Vec2 origin, double factor)
        => ApplyScale(ctx, origin, factor, copy: false);

    public static CommandResult ApplyScale(
        CommandContext ctx,
        Vec2 origin,
        double factor,
        bool copy)
    {
        if (factor <= 0)
        {
            ctx.Msg("SCALE: hệ số khác 0.");
            return CommandResult.Cancelled;
        }

        // Scales whatever the document has selected when called, not a list passed in.
        var sel = ctx.Document.SelectedEntities().ToList();
        if (sel.Count == 0)
        {
            ctx.Msg("SCALE: không có đối tượng.");
            return CommandResult.Cancelled;
        }

        if (copy)
        {
            // The clones are scaled and added before the undo entry exists, so the originals stay
            // untouched.
            var created = Entity.CloneSet(sel);
            foreach (var entity in created)
            {
                entity.Transform(p => origin + (p - origin) * factor);
                ctx.Document.AddEntity(entity);
            }

            // Throws InvalidOperationException when no construct is active. At that point the
            // copies are already in the document.
            var construct = ctx.Document.ActiveConstruct
                ?? throw new InvalidOperationException("Không có construct active.");
            // The first delegate removes the copies and stores what RemoveEntitiesIn returns. The
            // second restores them and then calls Undo on that stored value, so it depends on the
            // first having run.
            var goBanPhong = Undo.ReferenceDetach.Empty;
            ctx.Undo.Push(new Undo.LambdaUndo("SCALE-COPY",
                () =>
                {
                    goBanPhong = ctx.Document.RemoveEntitiesIn(construct, created, false);
                    ctx.Redraw();
                },
                () =>
                {
                    ctx.Document.RestoreEntities(construct, created);
                    goBanPhong.Undo();
                    ctx.Redraw();
                }));
            ctx.Msg($"SCALE: hệ số {factor:0.###} — copy, giữ hình gốc.");
            ctx.Redraw();
            return CommandResult.Completed;
        }

        // R3.3 — scale object có DimAssoc → DIMCLPROJ điều chỉnh definition point.
        HostedDimFollow.Apply(ctx, sel, () =>
        {
            foreach (var entity in sel)
                entity.Transform(p => origin + (p - origin) * factor);
        }, "SCALE");
        ctx.Msg($"SCALE: hệ số {factor:0.###}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult ApplyReferenceScale(
        CommandContext ctx,
        Vec2 origin,
        double referenceLength,
        double newLength,
        bool copy = false)
    {
        // Both lengths must be positive, so the ratio is finite and greater than 0 before
        // ApplyScale sees it.
        if (referenceLength <= 0 || newLength <= 0)
        {
            ctx.Msg("SCALE: chiều dài tham chiếu và mới > 0.");
            return CommandResult.Cancelled;
        }

        return ApplyScale(ctx, origin, ComputeReferenceFactor(referenceLength, newLength), copy);
    }
}
