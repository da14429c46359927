/*
 * Lets the user clip one DWF underlay to an axis-aligned model-space rectangle by walking through
 * three phases. Start either adopts a single preselected underlay and goes straight to corner
 * picking, or waits in the Pick phase for a click that hits an underlay. OnPoint then moves Pick →
 * Corner1 → Corner2: the first corner also becomes the rubber-band origin, and the second hands
 * both corners to ApplyClip. ApplyClip orders the corners into min/max, rejects a rectangle with
 * no area, writes ClipMin/ClipMax, and records an undo step from clones taken before and after the
 * change. The helpers are public static, so they run without this command's phase state.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// DWFCLIP — clip the selected DWF underlay to an axis-aligned rectangle in model space.
/// </summary>
public sealed class DwfClipCommand : CadCommandBase
{
    /// <summary>
    /// Decides what the next point means; _target and _corner1 only carry meaning in the Corner1
    /// and Corner2 phases.
    /// </summary>
    private enum Phase
    {
        Pick,
        Corner1,
        Corner2
    }

    private Phase _phase = Phase.Pick;
    private CadDwfUnderlay? _target;
    private Vec2? _corner1;

    public override string Name => "DWFCLIP";

    public override void Start(CommandContext ctx)
    {
        // Exactly one selected underlay skips the Pick phase; zero or several selected underlays
        // fall back to picking.
        _target = GetPreselectedDwf(ctx.Document);
        if (_target is not null)
        {
            BeginCornerPick(ctx);
            return;
        }

        _phase = Phase.Pick;
        _corner1 = null;
        RubberBandFrom = null;
        Prompt = "Chọn DWF underlay:";
        ctx.Msg("DWFCLIP — cắt DWF underlay theo hình chữ nhật.");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_phase)
        {
            case Phase.Pick:
            {
                // A miss or a non-DWF hit leaves the phase at Pick so the user can click again;
                // the rejected flag is discarded because TryPickDwf has already printed its
                // message.
                var dwf = TryPickDwf(point, ctx, out _);
                if (dwf is null)
                    return CommandResult.Continue;

                _target = dwf;
                BeginCornerPick(ctx);
                return CommandResult.Continue;
            }

            case Phase.Corner1:
                _corner1 = point;
                RubberBandFrom = point;
                _phase = Phase.Corner2;
                Prompt = "Chỉ góc đối diện (clip rect):";
                return CommandResult.Continue;

            case Phase.Corner2:
            {
                // Cancels instead of clipping if Corner2 is reached without a target or first
                // corner.
                if (_target is null || _corner1 is null)
                    return CommandResult.Cancelled;

                // ApplyClip can return Cancelled for a zero-width or zero-height rectangle, which
                // ends the command without a retry.
                return ApplyClip(ctx, _target, _corner1.Value, point);
            }

            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter cancels in every phase; once a target exists it also tells the user that two
        // corners were needed.
        if (_phase == Phase.Pick)
            return CommandResult.Cancelled;

        ctx.Msg("DWFCLIP: cần hai góc đối diện.");
        return CommandResult.Cancelled;
    }

    /// <summary>
    /// Clears any earlier corner so a fresh rectangle starts; _target must already be set because
    /// the message reads its Path.
    /// </summary>
    private void BeginCornerPick(CommandContext ctx)
    {
        _phase = Phase.Corner1;
        _corner1 = null;
        RubberBandFrom = null;
        Prompt = "Chỉ góc thứ nhất (clip rect):";
        ctx.Msg($"DWFCLIP — {Path.GetFileName(_target!.Path)} — chọn hai góc đối diện.");
    }

    public static CadDwfUnderlay? GetPreselectedDwf(Document.ProjectDocument doc)
    {
        // Several selected underlays are treated like none, so the user must pick one explicitly.
        var selected = doc.SelectedEntities().OfType<CadDwfUnderlay>().ToList();
        if (selected.Count != 1)
            return null;

        return selected[0];
    }

    public static CadDwfUnderlay? TryPickDwf(Vec2 point, CommandContext ctx, out bool rejected)
    {
        rejected = false;
        // Tolerance is 8 times the camera scale, e.g. a scale of 0.5 gives 4.
        var tol = ctx.Camera.Scale * 8;
        var hit = Drafting.SelectionService.PickEntity(ctx.Document, point, tol, ctx.Settings);
        // An empty click returns null with rejected false, which lets callers tell it apart from a
        // click on the wrong kind of entity.
        if (hit is null)
            return null;

        if (hit is CadDwfUnderlay dwf)
            return dwf;

        ctx.Msg("DWFCLIP: chọn CadDwfUnderlay.");
        rejected = true;
        return null;
    }

    /// <summary>
    /// Orders each axis separately so the corners can be given in any direction; e.g. (5,1) and
    /// (2,4) give min (2,1) and max (5,4).
    /// </summary>
    public static (Vec2 Min, Vec2 Max) NormalizeClipRect(Vec2 a, Vec2 b)
    {
        var minX = Math.Min(a.X, b.X);
        var maxX = Math.Max(a.X, b.X);
        var minY = Math.Min(a.Y, b.Y);
        var maxY = Math.Max(a.Y, b.Y);
        return (new Vec2(minX, minY), new Vec2(maxX, maxY));
    }

    public static CommandResult ApplyClip(CommandContext ctx, CadDwfUnderlay dwf, Vec2 cornerA, Vec2 cornerB)
    {
        var (min, max) = NormalizeClipRect(cornerA, cornerB);
        // Equal X or equal Y means a line or a point rather than an area, so nothing is changed.
        if (min.X >= max.X || min.Y >= max.Y)
        {
            ctx.Msg("DWFCLIP: vùng clip quá nhỏ.");
            return CommandResult.Cancelled;
        }

        // Both snapshots come from the same instance, so the first clone must be taken before
        // ClipMin/ClipMax are written for the undo entry to hold the old state.
        var before = dwf.CloneEntity();
        dwf.ClipMin = min;
        dwf.ClipMax = max;
        var after = dwf.CloneEntity();

        ctx.PushGeometryUndo(dwf, before, after, "DWFCLIP");

        var w = max.X - min.X;
        var h = max.Y - min.Y;
        ctx.Msg($"DWFCLIP — {Path.GetFileName(dwf.Path)}: clip {FormatCoord(min)} → {FormatCoord(max)} ({FormatSize(w)}×{FormatSize(h)}).");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Invariant culture with at most three decimals keeps output such as (2.5,1) the same whatever
    /// the machine's decimal separator.
    /// </summary>
    private static string FormatCoord(Vec2 v)
        => $"({v.X.ToString("0.###", CultureInfo.InvariantCulture)},{v.Y.ToString("0.###", CultureInfo.InvariantCulture)})";

    private static string FormatSize(double v)
        => v.ToString("0.###", CultureInfo.InvariantCulture);
}
