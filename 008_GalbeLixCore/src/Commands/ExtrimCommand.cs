/*
 * EXTRIM runs as a two-step interactive command: the first picked entity becomes the cutter, the
 * next point chooses the side to discard, and the static ApplyExtrim does the work. ApplyExtrim
 * sorts the editable entities of the active construct, other than the cutter, into lines and
 * everything else. Lines are cut by TrimLine at the crossings ExtrimGeometry finds. Any other
 * entity is erased only when all its snap points fall on the discard side. Lines are changed in
 * place, split tails are added and erased entities removed, and one undo entry restores both the
 * entity list and the geometry of each changed line.
 */
using System.Linq;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Outcome counts for a batch EXTRIM, for the caller to report.
/// </summary>
public readonly record struct ExtrimOutcome(int Erased, int Trimmed, int Split)
{
    /// <summary>
    /// ApplyExtrim treats a zero total as nothing to do and cancels before touching the document.
    /// </summary>
    public int Total => Erased + Trimmed + Split;
}

/// <summary>
/// EXTRIM: cuts every editable entity at a cutter and removes what lies on the side the user
/// points at. A line cutter is treated as an infinite line.
/// </summary>
public sealed class ExtrimCommand : CadCommandBase
{
    /// <summary>
    /// Start resets this to Cutter, and only a valid cutter pick advances it to Side.
    /// </summary>
    private Phase _phase;
    /// <summary>
    /// Cutter chosen in the first step; OnPickSide cancels if it is still null.
    /// </summary>
    private GalbeLix.Core.Entities.Entity? _cutter;

    public override string Name => "EXTRIM";

    public override void Start(CommandContext ctx)
    {
        // Both fields are cleared so a restarted command never reuses an earlier cutter.
        _phase = Phase.Cutter;
        _cutter = null;
        RubberBandFrom = null;
        Prompt = "Chọn đối tượng làm dao cắt (line/polyline/rect/circle/arc):";
        ctx.Msg("EXTRIM — cắt xuyên qua theo đường bao, bỏ toàn bộ một phía");
    }

    /// <summary>
    /// An unexpected phase value cancels instead of guessing which step is meant.
    /// </summary>
    public override CommandResult OnPoint(GalbeLix.Core.Geometry.Vec2 point, CommandContext ctx) => _phase switch
    {
        Phase.Cutter => OnPickCutter(point, ctx),
        Phase.Side => OnPickSide(point, ctx),
        _ => CommandResult.Cancelled,
    };

    public override CommandResult OnEnter(CommandContext ctx)
    {
        ctx.Msg(_phase == Phase.Cutter
            ? "EXTRIM: cần chọn một đối tượng làm dao cắt."
            : "EXTRIM: cần chỉ điểm về phía cần bỏ.");
        // In either step Enter ends the command without applying anything, after saying what input
        // was still expected.
        return CommandResult.Cancelled;
    }

    private CommandResult OnPickCutter(GalbeLix.Core.Geometry.Vec2 point, CommandContext ctx)
    {
        // A miss returns Continue, so the command stays in the cutter step and the user can pick
        // again.
        var hit = ExpressToolSupport.Pick(ctx, point);
        if (hit is null)
        {
            return CommandResult.Continue;
        }

        // A zero-radius circle, an arc whose three points give no circle, or a polyline with fewer
        // than two vertices is refused, but the command keeps waiting for a pick.
        if (!ExtrimGeometry.IsSupportedCutter(hit))
        {
            ctx.Msg("EXTRIM: dao cắt phải là line, polyline, rectangle, circle hoặc arc.");
            return CommandResult.Continue;
        }

        _cutter = hit;
        _phase = Phase.Side;
        RubberBandFrom = null;
        Prompt = "Chỉ một điểm về phía cần bỏ:";
        return CommandResult.Continue;
    }

    private CommandResult OnPickSide(GalbeLix.Core.Geometry.Vec2 point, CommandContext ctx)
    {
        if (_cutter is null)
        {
            return CommandResult.Cancelled;
        }

        return ApplyExtrim(ctx, _cutter, point);
    }

    /// <summary>
    /// Applies EXTRIM and pushes one undo entry.
    /// </summary>
    public static CommandResult ApplyExtrim(
        CommandContext ctx,
        GalbeLix.Core.Entities.Entity cutter,
        GalbeLix.Core.Geometry.Vec2 sidePoint) =>
        ApplyExtrim(ctx, cutter, sidePoint, out _);

    /// <summary>
    /// Applies EXTRIM, pushes one undo entry and reports how many entities were erased,
    /// trimmed and split.
    /// </summary>
    public static CommandResult ApplyExtrim(
        CommandContext ctx,
        GalbeLix.Core.Entities.Entity cutter,
        GalbeLix.Core.Geometry.Vec2 sidePoint,
        out ExtrimOutcome outcome)
    {
        // Zeroed first so every cancelled path reports no changes.
        outcome = default;
        var construct = ctx.Document.ActiveConstruct;
        if (construct is null)
        {
            ctx.Msg("EXTRIM: không có construct active.");
            return CommandResult.Cancelled;
        }

        // Checked again because this public method can be called with a cutter that never went
        // through OnPickCutter.
        if (!ExtrimGeometry.IsSupportedCutter(cutter))
        {
            ctx.Msg("EXTRIM: dao cắt phải là line, polyline, rectangle, circle hoặc arc.");
            return CommandResult.Cancelled;
        }

        // Only a line cutter can be ambiguous; closed cutters classify the point by
        // point-in-polygon, which always answers inside or outside.
        if (ExtrimGeometry.IsSideAmbiguous(cutter, sidePoint))
        {
            ctx.Msg("EXTRIM: điểm chỉ phía nằm ngay trên dao cắt, chỉ lệch sang một bên.");
            return CommandResult.Cancelled;
        }

        // Full entity order before any change, which undo uses to rebuild the list exactly.
        var before = construct.Entities.ToList();
        // The cutter is excluded by reference so it is never cut by itself.
        var targets = before
            .Where(e => !ReferenceEquals(e, cutter) && ExpressToolSupport.IsEditable(ctx.Document, e))
            .ToList();

        // modified and modifiedBefore are parallel lists: index i holds a changed line and its
        // clone from before the change, which CopyAll pairs by position.
        var modified = new System.Collections.Generic.List<GalbeLix.Core.Entities.Entity>();
        var modifiedBefore = new System.Collections.Generic.List<GalbeLix.Core.Entities.Entity>();
        var erase = new System.Collections.Generic.List<GalbeLix.Core.Entities.Entity>();
        var added = new System.Collections.Generic.List<GalbeLix.Core.Entities.Entity>();
        var split = 0;
        var trimmed = 0;

        foreach (var target in targets)
        {
            if (target is GalbeLix.Core.Entities.CadLine line)
            {
                // TrimLine changes the line directly; snapshot is set for Trim and Split, and tail
                // only for Split.
                switch (TrimLine(cutter, sidePoint, line, out var snapshot, out var tail))
                {
                    case LineAction.Erase:
                        erase.Add(line);
                        break;
                    case LineAction.Trim:
                        modified.Add(line);
                        modifiedBefore.Add(snapshot!);
                        trimmed++;
                        break;
                    case LineAction.Split:
                        modified.Add(line);
                        modifiedBefore.Add(snapshot!);
                        added.Add(tail!);
                        split++;
                        break;
                }

                // Lines never reach the whole-entity test, so an uncrossed line is erased only by
                // TrimLine's own rule.
                continue;
            }

            // Any other entity is erased whole when all of its snap points lie on the
            // discarded side.
            if (IsWhollyDiscarded(cutter, sidePoint, target))
            {
                erase.Add(target);
            }
        }

        outcome = new ExtrimOutcome(erase.Count, trimmed, split);
        if (outcome.Total == 0)
        {
            ctx.Msg("EXTRIM: không có đối tượng nào nằm về phía cần bỏ.");
            return CommandResult.Cancelled;
        }

        // Document changes begin only after every target has been classified, so a zero total
        // leaves the construct untouched.
        foreach (var target in erase)
        {
            construct.Entities.Remove(target);
        }

        foreach (var target in added)
        {
            construct.Entities.Add(target);
        }

        ctx.Document.InvalidateSpatialIndex();
        var after = construct.Entities.ToList();
        // Clones of the changed lines in their final state, so redo can copy that geometry back
        // onto the same line objects after undo has reverted them.
        var modifiedAfter = modified.Select(e => e.CloneEntity()).ToList();

        // Each direction first restores the entity list and then copies geometry onto the same
        // line instances, so one entry covers erased, split and trimmed entities together.
        ctx.Undo.Push(new GalbeLix.Core.Undo.LambdaUndo(
            "EXTRIM",
            () =>
            {
                RestoreEntities(ctx, construct, before);
                GalbeLix.Core.Undo.EntityGeometry.CopyAll(modifiedBefore, modified);
                ctx.Redraw();
            },
            () =>
            {
                RestoreEntities(ctx, construct, after);
                GalbeLix.Core.Undo.EntityGeometry.CopyAll(modifiedAfter, modified);
                ctx.Redraw();
            }));

        ctx.Msg($"EXTRIM: xoá {outcome.Erased}, cắt {outcome.Trimmed}, tách {outcome.Split}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Trims one line's discarded portion at the first and last crossing with the cutter.
    /// </summary>
    private static LineAction TrimLine(
        GalbeLix.Core.Entities.Entity cutter,
        GalbeLix.Core.Geometry.Vec2 sidePoint,
        GalbeLix.Core.Entities.CadLine line,
        out GalbeLix.Core.Entities.Entity? snapshot,
        out GalbeLix.Core.Entities.CadLine? tail)
    {
        snapshot = null;
        tail = null;

        // Crossings come back sorted and strictly inside the line, so ts[0] is the one nearest
        // Start and ts[^1] the one nearest End.
        var ts = ExtrimGeometry.IntersectionParams(line, cutter);
        var startOnDiscard = ExtrimGeometry.IsOnDiscardSide(cutter, sidePoint, line.Start);
        var endOnDiscard = ExtrimGeometry.IsOnDiscardSide(cutter, sidePoint, line.End);

        // No crossing: the line goes only when it lies wholly on the discard side.
        if (ts.Count == 0)
        {
            // The midpoint is a third sample: a line is erased only if its start, end and middle
            // all classify as discarded.
            var middle = (line.Start + line.End) * 0.5;
            return startOnDiscard && endOnDiscard && ExtrimGeometry.IsOnDiscardSide(cutter, sidePoint, middle)
                ? LineAction.Erase
                : LineAction.None;
        }

        // With both ends discarded and one crossing, the whole line goes; with two or more, the
        // piece between the first and last crossing stays.
        if (startOnDiscard && endOnDiscard)
        {
            if (ts.Count < 2)
            {
                return LineAction.Erase;
            }

            snapshot = line.CloneEntity();
            var first = ExtrimGeometry.PointAt(line, ts[0]);
            var last = ExtrimGeometry.PointAt(line, ts[^1]);
            // first and last are computed before either endpoint is overwritten, because PointAt
            // reads Start and End.
            line.Start = first;
            line.End = last;
            return LineAction.Trim;
        }

        if (startOnDiscard)
        {
            snapshot = line.CloneEntity();
            // Only the start is discarded, so the line now begins at the crossing nearest its
            // start.
            line.Start = ExtrimGeometry.PointAt(line, ts[0]);
            return LineAction.Trim;
        }

        if (endOnDiscard)
        {
            snapshot = line.CloneEntity();
            line.End = ExtrimGeometry.PointAt(line, ts[^1]);
            return LineAction.Trim;
        }

        // Neither end is discarded, and with one crossing there is no enclosed piece to remove.
        if (ts.Count < 2)
        {
            return LineAction.None;
        }

        // The middle of the span between the outer crossings decides whether that inner piece is
        // on the discard side, for example a line passing through a circle when the user pointed
        // inside it.
        var mid = ExtrimGeometry.PointAt(line, (ts[0] + ts[^1]) * 0.5);
        if (!ExtrimGeometry.IsOnDiscardSide(cutter, sidePoint, mid))
        {
            return LineAction.None;
        }

        // Example: a line from (0,0) to (10,0) crossing at t = 0.3 and 0.7 keeps (0,0)-(3,0), and
        // the tail becomes (7,0)-(10,0).
        snapshot = line.CloneEntity();
        var start = ExtrimGeometry.PointAt(line, ts[0]);
        var end = ExtrimGeometry.PointAt(line, ts[^1]);
        tail = (GalbeLix.Core.Entities.CadLine)line.CloneEntity();
        tail.Start = end;
        // tail.End is taken from line.End before the next line shortens the original.
        tail.End = line.End;
        line.End = start;
        return LineAction.Split;
    }

    /// <summary>
    /// Erased only when at least one point exists and every one lies on the discard side.
    /// </summary>
    public static bool IsWhollyDiscarded(
        GalbeLix.Core.Entities.Entity cutter,
        GalbeLix.Core.Geometry.Vec2 sidePoint,
        GalbeLix.Core.Entities.Entity target)
    {
        // An entity with no snap points stays false here and is never erased.
        bool hasPoint = false;
        foreach (var point in target.GetSnapPoints())
        {
            hasPoint = true;
            if (!ExtrimGeometry.IsOnDiscardSide(cutter, sidePoint, point))
            {
                return false;
            }
        }

        return hasPoint;
    }

    private static void RestoreEntities(
        CommandContext ctx,
        GalbeLix.Core.Document.Construct construct,
        System.Collections.Generic.IReadOnlyList<GalbeLix.Core.Entities.Entity> order)
    {
        // Clearing and refilling makes both membership and order match the saved list; the spatial
        // index is invalidated because the set changed.
        construct.Entities.Clear();
        construct.Entities.AddRange(order);
        ctx.Document.InvalidateSpatialIndex();
    }

    /// <summary>
    /// None means the line is neither changed nor recorded for undo.
    /// </summary>
    private enum LineAction
    {
        None,
        Erase,
        Trim,
        Split,
    }

    private enum Phase
    {
        Cutter,
        Side,
    }
}
