/*
 * Lets the user set an axis-aligned world clip rectangle on one underlay entity. If exactly one
 * underlay is preselected, Start goes straight to corner picking; otherwise it enters a Pick phase
 * in which a click must hit an underlay. The first corner is stored and also set as
 * RubberBandFrom. The second corner passes both points to ApplyClip, which normalizes them,
 * refuses rectangles with no area, writes ClipMin and ClipMax between a before clone and an after
 * clone for undo, then reports and redraws.
 */
using System;
using System.Globalization;
using System.Linq;

using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>Sets <see cref="CadDgnUnderlay.ClipMin"/> / <see cref="CadDgnUnderlay.ClipMax"/> (world axis-aligned rect).</summary>
public sealed class DgnClipCommand : CadCommandBase
{
    private enum Phase
    {
        Pick,
        Corner1,
        Corner2,
    }

    /// <summary>
    /// Phase, target and first corner form the state; the target is set before the phase leaves
    /// Pick.
    /// </summary>
    private Phase _phase;
    private CadDgnUnderlay? _target;
    private Vec2? _corner1;

    public override string Name => "DGNCLIP";

    public override void Start(CommandContext ctx)
    {
        // With exactly one underlay already selected, the pick phase is skipped.
        _target = GetPreselectedDgn(ctx.Document);
        if (_target is not null)
        {
            BeginCornerPick(ctx);
            return;
        }

        _phase = Phase.Pick;
        _corner1 = null;
        RubberBandFrom = null;
        Prompt = "Chọn DGN underlay:";
        ctx.Msg("DGNCLIP — cắt DGN underlay theo hình chữ nhật.");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_phase)
        {
            case Phase.Pick:
                {
                    // A miss, or a hit on another entity type (which also prints a hint), leaves
                    // the phase at Pick so the user can click again.
                    var dgn = TryPickDgn(point, ctx, out _);
                    if (dgn is null)
                        return CommandResult.Continue;

                    _target = dgn;
                    BeginCornerPick(ctx);
                    return CommandResult.Continue;
                }
            case Phase.Corner1:
                _corner1 = point;
                // RubberBandFrom is cleared in Start and BeginCornerPick and set only here, once
                // the first corner exists.
                RubberBandFrom = point;
                _phase = Phase.Corner2;
                Prompt = "Chỉ góc đối diện (clip rect):";
                return CommandResult.Continue;
            case Phase.Corner2:
                // Reaching the second corner without a target or a first corner ends the command
                // as cancelled instead of continuing.
                if (_target is null || _corner1 is null)
                    return CommandResult.Cancelled;
                return ApplyClip(ctx, _target, _corner1.Value, point);
            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter cancels in every phase; once an underlay has been chosen, it first says that two
        // corners are needed.
        if (_phase == Phase.Pick)
            return CommandResult.Cancelled;

        ctx.Msg("DGNCLIP: cần hai góc đối diện.");
        return CommandResult.Cancelled;
    }

    private void BeginCornerPick(CommandContext ctx)
    {
        _phase = Phase.Corner1;
        _corner1 = null;
        RubberBandFrom = null;
        Prompt = "Chỉ góc thứ nhất (clip rect):";
        ctx.Msg($"DGNCLIP — {System.IO.Path.GetFileName(_target!.Path)} — chọn hai góc đối diện.");
    }

    /// <summary>Single selected <see cref="CadDgnUnderlay"/> for DGNCLIP-first flow.</summary>
    public static CadDgnUnderlay? GetPreselectedDgn(ProjectDocument doc)
    {
        // OfType drops other entity types, so one underlay selected together with other entities
        // still counts; zero underlays or several give null.
        var selected = doc.SelectedEntities().OfType<CadDgnUnderlay>().ToList();
        return selected.Count == 1 ? selected[0] : null;
    }

    /// <summary>Pick a single <see cref="CadDgnUnderlay"/> at world point.</summary>
    public static CadDgnUnderlay? TryPickDgn(
        Vec2 point,
        CommandContext ctx,
        out bool rejected)
    {
        rejected = false;
        // Pick tolerance is the camera Scale times 8; all three boolean flags are passed as false.
        var hit = Drafting.SelectionService.PickEntity(
            ctx.Document,
            point,
            ctx.Camera.Scale * 8,
            ctx.Settings,
            false,
            false,
            false);

        if (hit is null)
            return null;

        if (hit is CadDgnUnderlay dgn)
            return dgn;

        ctx.Msg("DGNCLIP: chọn CadDgnUnderlay.");
        // rejected tells a caller that the click hit something other than an underlay, as opposed
        // to hitting nothing.
        rejected = true;
        return null;
    }

    /// <summary>Normalize corner pair to min/max (order independent).</summary>
    public static (Vec2 min, Vec2 max) NormalizeClipRect(Vec2 a, Vec2 b)
    {
        // Example: corners (5,1) and (2,4) give min (2,1) and max (5,4), the same result as
        // picking them in the other order.
        var minX = Math.Min(a.X, b.X);
        var maxX = Math.Max(a.X, b.X);
        var minY = Math.Min(a.Y, b.Y);
        var maxY = Math.Max(a.Y, b.Y);
        return (new Vec2(minX, minY), new Vec2(maxX, maxY));
    }

    /// <summary>Apply clip rect from two world corners (order independent).</summary>
    public static CommandResult ApplyClip(
        CommandContext ctx,
        CadDgnUnderlay dgn,
        Vec2 cornerA,
        Vec2 cornerB)
    {
        var (min, max) = NormalizeClipRect(cornerA, cornerB);
        // Two clicks that share an X or a Y give zero width or height; these are refused and the
        // command is cancelled with no change and no undo entry.
        if (min.X >= max.X || min.Y >= max.Y)
        {
            ctx.Msg("DGNCLIP: vùng clip quá nhỏ.");
            return CommandResult.Cancelled;
        }

        // The before clone must be taken before the assignments and the after clone after them, so
        // the undo record holds both states.
        var before = dgn.CloneEntity();
        dgn.ClipMin = min;
        dgn.ClipMax = max;
        var after = dgn.CloneEntity();
        ctx.PushGeometryUndo(dgn, before, after, "DGNCLIP");

        var w = max.X - min.X;
        var h = max.Y - min.Y;
        ctx.Msg(
            $"DGNCLIP — {System.IO.Path.GetFileName(dgn.Path)}: " +
            $"clip {FormatCoord(min)} → {FormatCoord(max)} " +
            $"({FormatSize(w)}×{FormatSize(h)}).");
        ctx.Redraw();

        return CommandResult.Completed;
    }

    /// <summary>
    /// Up to three decimals with a dot separator in every culture, e.g. 1.23456 prints as 1.235 and
    /// 2.0 prints as 2.
    /// </summary>
    private static string FormatCoord(Vec2 v) =>
        $"({v.X.ToString("0.###", CultureInfo.InvariantCulture)},{v.Y.ToString("0.###", CultureInfo.InvariantCulture)})";

    private static string FormatSize(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);
}
