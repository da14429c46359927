/*
 * Scales the text height of selected text-bearing entities by a typed factor or by a reference
 * pair of old and new heights. A small state machine in _step drives input: Select collects picks
 * into the document selection, and Factor takes a number or the reference keyword. RefOldHeight
 * and then RefNewHeight each take a typed value or the distance between two picked points. Every
 * successful path ends in ApplyScaleText, which rescales the selected TEXT, ATTDEF, FIELD and
 * LEADER entities and pushes one undo record holding before and after snapshots. Selection lives
 * on the entities' IsSelected flag, so entities chosen before the command starts are used too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// SCALETEXT — scale text heights of TEXT/ATTDEF/FIELD/LEADER by a factor.
/// <list type="bullet">
///   <item>Select objects by picking (other entity types are rejected); Enter moves on to the factor prompt.</item>
///   <item>Reference: old height then new height, each typed or given by 2 points.</item>
///   <item>Immediate execute. One undo step per invocation.</item>
/// </list>
/// </summary>
public sealed class ScaleTextCommand : CadCommandBase
{
    /// <summary>
    /// The current input stage; it is reset in Start so a reused instance starts over.
    /// </summary>
    private Step _step = Step.Select;
    /// <summary>
    /// The first point of a two-point height measurement; null means the next point starts a new
    /// measurement.
    /// </summary>
    private Vec2? _lengthPointA;
    /// <summary>
    /// The old height captured in RefOldHeight, needed to derive the factor once the new height
    /// arrives.
    /// </summary>
    private double? _refOldHeight;

    public override string Name => "SCALETEXT";

    public override void Start(CommandContext ctx)
    {
        _step = Step.Select;
        _lengthPointA = null;
        _refOldHeight = null;
        RubberBandFrom = null;

        // An existing scalable selection skips the Select stage entirely.
        if (GetScalableSelected(ctx).Count > 0)
        {
            _step = Step.Factor;
            Prompt = "Hệ số tỷ lệ chiều cao hoặc [Reference]:";
        }
        else
            Prompt = "Chọn TEXT/ATTDEF/FIELD/LEADER (Enter khi xong):";

        ctx.Msg("SCALETEXT — nhân chiều cao text theo hệ số (R=reference 2 điểm cũ → 2 điểm mới)");
    }

    /// <summary>Handles selection picks and two-point reference heights.</summary>
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_step)
        {
            case Step.Select:
                return OnSelectPoint(point, ctx);
            case Step.Factor:
                return CommandResult.Continue;
            case Step.RefOldHeight:
            {
                // The first click only anchors the rubber band; the second click's distance
                // becomes the old height.
                if (_lengthPointA == null)
                {
                    _lengthPointA = point;
                    RubberBandFrom = point;
                    Prompt = "Chiều cao cũ — điểm 2:";
                    return CommandResult.Continue;
                }
                // Coincident points give a distance of 0, which BeginRefNewHeight rejects while
                // keeping the first point, so the next click is measured from it again.
                return BeginRefNewHeight(ctx, Vec2.Distance(_lengthPointA.Value, point));
            }
            case Step.RefNewHeight:
            {
                if (_lengthPointA == null)
                {
                    _lengthPointA = point;
                    RubberBandFrom = point;
                    Prompt = "Chiều cao mới — điểm 2:";
                    return CommandResult.Continue;
                }
                // Without an old height no factor can be derived, so the command is cancelled.
                if (_refOldHeight == null)
                    return CommandResult.Cancelled;
                double newHeight = Vec2.Distance(_lengthPointA.Value, point);
                return ApplyReferenceScale(ctx, _refOldHeight.Value, newHeight);
            }
            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_step)
        {
            // Enter ends selection; with nothing scalable selected, the whole command is cancelled
            // rather than reprompting.
            case Step.Select:
                var entities = GetScalableSelected(ctx);
                if (entities.Count == 0)
                {
                    ctx.Msg("SCALETEXT: chọn ít nhất một TEXT/ATTDEF/FIELD/LEADER.");
                    return CommandResult.Cancelled;
                }
                _step = Step.Factor;
                Prompt = "Hệ số tỷ lệ chiều cao hoặc [Reference]:";
                return CommandResult.Continue;
            // There is no default factor, so Enter is ignored in the later stages and a value must
            // be typed or picked.
            case Step.Factor:
                return CommandResult.Continue;
            case Step.RefOldHeight:
            case Step.RefNewHeight:
                return CommandResult.Continue;
            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string t = text.Trim();
        if (string.IsNullOrEmpty(t))
            return CommandResult.Continue;

        switch (_step)
        {
            case Step.Factor:
            {
                // The reference keyword is checked before numeric parsing, and choosing it clears
                // any measurement left from an earlier attempt.
                if (ScaleCommand.IsReferenceKeyword(t))
                {
                    _step = Step.RefOldHeight;
                    _lengthPointA = null;
                    _refOldHeight = null;
                    RubberBandFrom = null;
                    Prompt = "Chiều cao cũ <số hoặc 2 điểm>:";
                    return CommandResult.Continue;
                }

                // Zero and negative factors are rejected with a reprompt; a factor of 1 is
                // accepted and still records an undo step.
                if (!NumberInput.TryParse(t, out double factor) || factor <= 0)
                {
                    ctx.Msg("SCALETEXT: hệ số phải là số dương khác 0, hoặc R=reference.");
                    return CommandResult.Continue;
                }

                // The selection is read again at apply time, so it reflects the document's current
                // IsSelected flags.
                var entities = GetScalableSelected(ctx);
                return ApplyScaleText(ctx, entities, factor);
            }
            case Step.RefOldHeight:
            {
                if (!NumberInput.TryParse(t, out double oldH) || oldH <= 0)
                {
                    ctx.Msg("SCALETEXT: chiều cao cũ > 0.");
                    return CommandResult.Continue;
                }
                return BeginRefNewHeight(ctx, oldH);
            }
            case Step.RefNewHeight:
            {
                if (_refOldHeight == null || !NumberInput.TryParse(t, out double newH) || newH <= 0)
                {
                    ctx.Msg("SCALETEXT: chiều cao mới > 0.");
                    return CommandResult.Continue;
                }
                return ApplyReferenceScale(ctx, _refOldHeight.Value, newH);
            }
            // Typed text in the Select stage falls here and is ignored.
            default:
                return CommandResult.Continue;
        }
    }

    private CommandResult OnSelectPoint(Vec2 point, CommandContext ctx)
    {
        Entity? entity = TryPickScalableEntity(point, ctx, out bool rejected);
        if (entity == null)
            return CommandResult.Continue;

        // Marks the entity in the document selection, which GetScalableSelected later reads;
        // picking an already selected entity changes nothing.
        entity.IsSelected = true;
        return CommandResult.Continue;
    }

    /// <summary>
    /// Shared by typed and picked old heights. It stores the value, moves to RefNewHeight and
    /// clears the point anchor, so the new height is measured from a fresh first click.
    /// </summary>
    private CommandResult BeginRefNewHeight(CommandContext ctx, double oldHeight)
    {
        if (oldHeight <= 0)
        {
            ctx.Msg("SCALETEXT: chiều cao cũ > 0.");
            return CommandResult.Continue;
        }
        _refOldHeight = oldHeight;
        _step = Step.RefNewHeight;
        _lengthPointA = null;
        RubberBandFrom = null;
        Prompt = "Chiều cao mới <số hoặc 2 điểm>:";
        return CommandResult.Continue;
    }

    private CommandResult ApplyReferenceScale(CommandContext ctx, double oldHeight, double newHeight)
    {
        // Unlike a bad old height, a non-positive new height, such as one from two coincident
        // picks, cancels the command.
        if (oldHeight <= 0 || newHeight <= 0)
        {
            ctx.Msg("SCALETEXT: chiều cao cũ và mới > 0.");
            return CommandResult.Cancelled;
        }
        // For example, an old height of 2.5 and a new height of 5 go through
        // ScaleCommand.ComputeReferenceFactor to produce the multiplier applied to every selected
        // entity.
        return ApplyScaleText(ctx, GetScalableSelected(ctx), ScaleCommand.ComputeReferenceFactor(oldHeight, newHeight));
    }

    public static bool IsScalableEntity(Entity entity)
        => entity is CadText or CadAttributeDef or CadField or CadLeader;

    public static IReadOnlyList<Entity> GetScalableSelected(CommandContext ctx)
        => ctx.Document.SelectedEntities().Where(IsScalableEntity).ToList();

    /// <summary>Pick via the selection service, then enforce TEXT/ATTDEF/FIELD/LEADER.</summary>
    public static Entity? TryPickScalableEntity(Vec2 point, CommandContext ctx, out bool rejected)
    {
        rejected = false;
        // Pick tolerance grows with camera scale; for example, a Camera.Scale of 0.5 gives 0.5 × 8
        // = 4.
        double tol = ctx.Camera.Scale * 8;
        Entity? entity = SelectionService.PickEntity(
            ctx.Document, point, tol, ctx.Settings,
            false,
            false,
            false);

        if (entity == null)
            return null;

        // A hit on any other type counts as rejected and is not selected, leaving the selection as
        // it was.
        if (IsScalableEntity(entity))
            return entity;

        ctx.Msg("SCALETEXT: chọn CadText, CadAttributeDef, CadField hoặc CadLeader.");
        rejected = true;
        return null;
    }

    /// <summary>
    /// Leaders keep their height in TextHeight; any other type reads as 0.
    /// </summary>
    public static double GetTextHeight(Entity entity) => entity switch
    {
        CadText t => t.Height,
        CadAttributeDef a => a.Height,
        CadField f => f.Height,
        CadLeader l => l.TextHeight,
        _ => 0,
    };

    /// <summary>
    /// Types outside the four scalable ones are left untouched.
    /// </summary>
    public static void SetTextHeight(Entity entity, double height)
    {
        switch (entity)
        {
            case CadText t:
                t.Height = height;
                break;
            case CadAttributeDef a:
                a.Height = height;
                break;
            case CadField f:
                f.Height = height;
                break;
            case CadLeader l:
                l.TextHeight = height;
                break;
        }
    }

    /// <summary>
    /// Heights are shown with at most three decimals; for example, 1.23456 prints as 1.235 and 2.5
    /// prints as 2.5.
    /// </summary>
    public static string DescribeEntity(Entity entity) => entity switch
    {
        CadText t => $"TEXT h={t.Height:0.###}",
        CadAttributeDef a => $"ATTDEF tag {a.Tag}, h={a.Height:0.###}",
        CadField f => $"FIELD h={f.Height:0.###}",
        CadLeader l => $"LEADER h={l.TextHeight:0.###}",
        _ => "?",
    };

    public static CommandResult ApplyScaleText(CommandContext ctx, IReadOnlyList<Entity> entities, double factor)
    {
        // Rechecked here because this public method can be called without the prompt's validation.
        if (factor <= 0)
        {
            ctx.Msg("SCALETEXT: hệ số phải là số dương khác 0.");
            return CommandResult.Cancelled;
        }

        // Filters again so callers can pass any entity list.
        var targets = entities.Where(IsScalableEntity).ToList();
        if (targets.Count == 0)
        {
            ctx.Msg("SCALETEXT: không có đối tượng text hợp lệ.");
            return CommandResult.Cancelled;
        }

        // Snapshots are cloned before and after the change, so undo and redo can copy whole entity
        // states back onto the same live objects in targets.
        var before = targets.Select(e => e.CloneEntity()).ToList();
        // Multiplies each height; for example, 2.5 × factor 2 becomes 5.
        foreach (var e in targets)
            SetTextHeight(e, GetTextHeight(e) * factor);

        var after = targets.Select(e => e.CloneEntity()).ToList();
        // All targets share one undo record, so a single undo restores every scaled entity
        // together.
        ctx.Undo.Push(new LambdaUndo(
            "SCALETEXT",
            () =>
            {
                EntityGeometry.CopyAll(before, targets);
                ctx.Redraw();
            },
            () =>
            {
                EntityGeometry.CopyAll(after, targets);
                ctx.Redraw();
            }));

        ctx.Msg($"SCALETEXT: {targets.Count} đối tượng × {factor:0.###}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Stages in order. Start may skip Select, and the two Ref stages are entered only through the
    /// reference keyword.
    /// </summary>
    private enum Step
    {
        Select,
        Factor,
        RefOldHeight,
        RefNewHeight,
    }
}
