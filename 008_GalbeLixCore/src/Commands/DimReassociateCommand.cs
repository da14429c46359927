/*
 * Re-attaches an existing linear dimension to a line or one polyline segment in two steps: pick
 * the dimension, or reuse a preselected one, then pick the geometry. OnPoint routes clicks by
 * _step, and _target carries the chosen dimension into the second step. ApplyReassociate moves the
 * dimension's endpoints onto the segment, keeps its signed dimension-line offset, records the
 * geometry's Id and pushes one undo entry holding before and after clones. Both apply methods are
 * public static and use only their arguments, so they work without this command's step state.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

public sealed class DimReassociateCommand : CadCommandBase
{
    private enum Step
    {
        PickDim,
        PickGeometry,
    }

    private Step _step;
    /// <summary>
    /// Dimension chosen in the first step; it stays null until then, and the geometry step cancels
    /// if it is still null.
    /// </summary>
    private CadDimension? _target;
    private bool _done;

    public override string Name => "DIMREASSOCIATE";

    public override void Start(CommandContext ctx)
    {
        _target = null;
        _done = false;
        // A preselected linear dimension skips the dimension pick entirely.
        var preDim = DimJoglineCommand.GetPreselectedLinear(ctx.Document.SelectedEntities());
        if (preDim is not null)
        {
            BeginGeometryPick(preDim, ctx);
            return;
        }

        _step = Step.PickDim;
        Prompt = "Chọn dim linear:";
        ctx.Msg("DIMREASSOCIATE — gắn lại dim vào CadLine hoặc đoạn polyline.");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_step)
        {
            case Step.PickDim:
                var dim = DimJoglineCommand.TryPickLinearDimension(point, ctx, out _);
                // A miss keeps the command in the dimension step so the user can click again.
                if (dim is null)
                {
                    return CommandResult.Continue;
                }

                BeginGeometryPick(dim, ctx);
                return CommandResult.Continue;

            case Step.PickGeometry:
                if (_target is null)
                {
                    return CommandResult.Cancelled;
                }

                return ApplyReassociateAtPick(ctx, _target, point);

            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_done)
        {
            return CommandResult.Completed;
        }

        // Enter while waiting for geometry keeps the command running; only Enter at the dimension
        // step cancels.
        if (_step != Step.PickDim)
        {
            return CommandResult.Continue;
        }

        return CommandResult.Cancelled;
    }

    private void BeginGeometryPick(CadDimension dim, CommandContext ctx)
    {
        _target = dim;
        _step = Step.PickGeometry;
        Prompt = "Chọn CadLine hoặc polyline (đoạn):";
        ctx.Msg(
            $"DIMREASSOCIATE — dim {dim.Measurement:0.##} mm; chọn geometry gắn.");
    }

    public static CommandResult ApplyReassociateAtPick(
        CommandContext ctx,
        CadDimension dim,
        Vec2 pick)
    {
        // Pick radius follows the camera scale, e.g. Scale 0.5 gives a radius of 4.0.
        var pickRgin = ctx.Camera.Scale * 8.0;
        var geom = SelectionService.PickEntity(
            ctx.Document,
            pick,
            pickRgin,
            ctx.Settings,
            false,
            false,
            false);
        // Clicking empty space leaves the command waiting for another geometry pick.
        if (geom is null)
        {
            return CommandResult.Continue;
        }

        return ApplyReassociate(ctx, dim, geom, pick);
    }

    public static CommandResult ApplyReassociate(
        CommandContext ctx,
        CadDimension dim,
        Entity geometry,
        Vec2 pick)
    {
        if (!dim.IsLinear)
        {
            ctx.Msg("DIMREASSOCIATE: chỉ dim linear.");
            return CommandResult.Cancelled;
        }

        if (!QDimCommand.TryResolveSegmentAtPick(geometry, pick, out var s0, out var s1))
        {
            ctx.Msg("DIMREASSOCIATE: chọn CadLine hoặc CadPolyline (đoạn).");
            return CommandResult.Continue;
        }

        // A segment shorter than 1e-9 leaves no direction to offset along, so it is refused and
        // the user may pick again.
        if (Vec2.Distance(s0, s1) < 1e-9)
        {
            ctx.Msg("DIMREASSOCIATE: đoạn có độ dài 0.");
            return CommandResult.Continue;
        }

        // Read the offset before Start and End change, while it is still measured against the old
        // endpoints.
        var signedOffset = dim.SignedDimLineOffset();
        // Clones taken before and after the edits let one undo step restore the whole change.
        var oldSnapshot = dim.CloneEntity();

        dim.Start = s0;
        dim.End = s1;
        dim.DimLinePoint = DimLinePointPreservingOffset(s0, s1, signedOffset);
        dim.AssociatedEntityId = geometry.Id;

        var newSnapshot = dim.CloneEntity();
        ctx.PushGeometryUndo(dim, oldSnapshot, newSnapshot, "DIMREASSOCIATE");

        var kind = geometry is CadLine ? "CadLine" : "CadPolyline";
        ctx.Msg(
            $"DIMREASSOCIATE — {kind}, {dim.Measurement:0.##} mm, AssociatedEntityId={geometry.Id}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    internal static Vec2 DimLinePointPreservingOffset(
        Vec2 start,
        Vec2 end,
        double signedOffsetMm)
    {
        // Places the dimension line at the segment midpoint, shifted along the Perp of the unit
        // axis by the signed offset; e.g. start (0,0), end (10,0) and offset 5 put it 5 units from
        // (5,0) on the side the sign selects. An axis shorter than 1e-9 after normalizing returns
        // the bare midpoint.
        var mid = (start + end) * 0.5;
        var axis = (end - start).Normalized();
        if (axis.Length < 1e-9)
        {
            return mid;
        }

        var normal = axis.Perp().Normalized();
        return mid + normal * signedOffsetMm;
    }
}
