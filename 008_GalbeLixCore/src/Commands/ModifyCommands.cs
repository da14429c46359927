/*
 * Implements the JOIN and BREAK modify commands and registers modify command names with the
 * engine. Each command is a small state machine driven through Start, OnPoint, OnText and OnEnter,
 * keeping its picks in instance fields. Once enough input is gathered, a static Apply method gets
 * replacement geometry from JoinGeometry or ModifyGeometry, swaps the entities in the document,
 * pushes a LambdaUndo whose redo closure repeats the swap and whose undo closure reverses it, and
 * redraws. The undo closures capture the entity objects themselves, so undo and redo re-add the
 * same instances.
 */
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// JOIN — nối line/polyline thẳng hàng hoặc liên thông thành một đối tượng.
/// </summary>
public sealed class JoinCommand : CadCommandBase
{
    /// <summary>
    /// Entities gathered so far, in pick order. Start fills it from the preselection and OnPoint
    /// adds to it; ApplyJoin reads it.
    /// </summary>
    private readonly List<Entity> _picked = [];

    public override string Name => "JOIN";

    public override void Start(CommandContext ctx)
    {
        // Reset both fields so a restarted instance carries no picks or completion over from an
        // earlier run.
        _picked.Clear();
        _done = false;
        // Only lines and open polylines are taken from the preselection; arcs and closed polylines
        // are skipped without a message, although OnPoint accepts arcs.
        foreach (var e in ctx.Document.SelectedEntities())
            if (e is CadLine or CadPolyline { IsClosed: false })
                _picked.Add(e);

        if (_picked.Count >= 2)
        {
            // A preselection that joins finishes the command at once. _done makes the next Enter
            // return Completed instead of joining again; on failure the picks are cleared so
            // interactive picking starts empty.
            if (ApplyJoin(ctx, _picked) == CommandResult.Completed)
            {
                _done = true;
                Prompt = "";
                return;
            }

            _picked.Clear();
        }

        Prompt = "Chọn line/polyline (Enter kết thúc, cần ≥2):";
        ctx.Msg("JOIN — nối line thẳng hàng hoặc polyline liên thông (MVP)");
    }

    /// <summary>
    /// Set only when Start has already joined the preselection.
    /// </summary>
    private bool _done;

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // Pick tolerance is eight times the camera scale, e.g. a scale of 0.5 gives 4.0.
        var tol = ctx.Camera.Scale * 8.0;
        var hit = PickEntity(ctx, point, tol);
        if (hit == null) return CommandResult.Continue;
        if (hit is not (CadLine or CadArc or CadPolyline { IsClosed: false }))
        {
            ctx.Msg("JOIN chỉ hỗ trợ line, cung hoặc polyline mở.");
            return CommandResult.Continue;
        }

        // Picking the same entity twice is rejected by Id, so the list never holds duplicates.
        if (_picked.Any(e => e.Id == hit.Id))
        {
            ctx.Msg("Đối tượng đã chọn.");
            return CommandResult.Continue;
        }

        _picked.Add(hit);
        PromptPicked();
        return CommandResult.Continue;
    }

    private void PromptPicked()
    {
        // The list pattern matches only when exactly one entity is picked and it is a CadArc; only
        // then is the L option offered.
        if (_picked is [CadArc])
            Prompt = $"Đã chọn {_picked.Count} — thêm, [L=khép thành đường tròn], hoặc Enter kết thúc:";
        else
            Prompt = $"Đã chọn {_picked.Count} — thêm hoặc Enter kết thúc:";
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Null or blank input is treated as Enter.
        var t = (text ?? "").Trim();
        if (t.Length == 0) return OnEnter(ctx);

        if (t.Equals("L", StringComparison.OrdinalIgnoreCase))
        {
            // L is accepted only for a lone arc; with more picks it just prints a message and
            // keeps the command running.
            if (_picked is not [CadArc arc])
            {
                ctx.Msg("JOIN: L chỉ dùng được khi đang chọn đúng một cung.");
                return CommandResult.Continue;
            }

            return CloseArcToCircle(ctx, arc);
        }

        return base.OnText(text, ctx);
    }

    private static CommandResult CloseArcToCircle(CommandContext ctx, CadArc arc)
    {
        // The circle comes from the circumcircle of the arc's points; this fails when they are
        // collinear, and the arc is then left unchanged.
        if (!DimRadiusCommand.TryArcCircumcircle(arc, out var center, out var r))
        {
            ctx.Msg("JOIN: cung này không dựng được đường tròn (ba điểm thẳng hàng).");
            return CommandResult.Continue;
        }

        // The circle copies the arc's layer, level, color, linetype and phase, so only the
        // geometry changes.
        var circle = new CadCircle
        {
            Center = center,
            Radius = r,
            LayerId = arc.LayerId,
            LevelId = arc.LevelId,
            ColorIndex = arc.ColorIndex,
            LinetypeName = arc.LinetypeName,
            PhaseName = arc.PhaseName
        };
        // The arc is removed before the circle is added; the undo closure reverses this and
        // re-adds the same arc object, so its Id is kept.
        ctx.Document.RemoveEntity(arc.Id);
        ctx.Document.AddEntity(circle);
        ctx.Undo.Push(new LambdaUndo("JOIN",
            () =>
            {
                ctx.Document.RemoveEntity(circle.Id);
                ctx.Document.AddEntity(arc);
                ctx.Redraw();
            },
            () =>
            {
                ctx.Document.RemoveEntity(arc.Id);
                ctx.Document.AddEntity(circle);
                ctx.Redraw();
            }));
        ctx.Msg($"JOIN: cung đã khép thành đường tròn r={r:0.###}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // After a join done in Start, Enter only ends the command.
        if (_done) return CommandResult.Completed;
        // Checks run in order: a lone arc is sent to L, any arc in a larger set is rejected, and
        // only then is the count checked.
        if (_picked is [CadArc])
        {
            ctx.Msg("JOIN: một cung thì gõ L để khép thành đường tròn.");
            return CommandResult.Continue;
        }

        if (_picked.Any(e => e is CadArc))
        {
            ctx.Msg("JOIN: nối cung với cung chưa làm — mới khép được một cung thành đường tròn bằng L.");
            return CommandResult.Continue;
        }

        if (_picked.Count < 2)
        {
            ctx.Msg("JOIN: cần ≥2 line/polyline thẳng hàng nối đầu.");
            return CommandResult.Continue;
        }

        return ApplyJoin(ctx, _picked);
    }

    /// <summary>
    /// Joins exactly two given entities through the same path as the interactive command.
    /// </summary>
    public static CommandResult TryJoin(CommandContext ctx, Entity first, Entity second)
    {
        return ApplyJoin(ctx, new[] { first, second });
    }

    public static CommandResult ApplyJoin(CommandContext ctx, IReadOnlyList<Entity> sources)
    {
        // Fewer than two sources cancels instead of continuing, because this is also the entry
        // point for callers outside the command.
        if (sources.Count < 2)
        {
            ctx.Msg("JOIN: cần ≥2 line/polyline.");
            return CommandResult.Cancelled;
        }

        // The join tolerance is a fixed 0.001 and, unlike picking, does not scale with the camera.
        if (!JoinGeometry.TryJoinSelection(sources, out var joined, out var removeEntities, 0.001))
        {
            ctx.Msg("JOIN: các đối tượng không nối được (cần chung điểm đầu + thẳng hàng / liên thông).");
            return CommandResult.Cancelled;
        }

        // Only the entities that TryJoinSelection reports in removeEntities are removed and
        // replaced by the joined result.
        return CommitJoin(ctx, removeEntities, joined);
    }

    private static CommandResult CommitJoin(CommandContext ctx, IReadOnlyList<Entity> remove, Entity add)
    {
        // The joined entity takes its layer and level from the first removed entity; no other
        // properties are copied here.
        add.LayerId = remove[0].LayerId;
        add.LevelId = remove[0].LevelId;
        ctx.Document.RemoveEntities(remove, true);
        ctx.Document.AddEntity(add);
        ctx.Undo.Push(new LambdaUndo("JOIN",
            () =>
            {
                ctx.Document.RemoveEntity(add.Id);
                // Undo re-adds the removed entities in list order after dropping the joined one.
                foreach (var e in remove)
                    ctx.Document.AddEntity(e);
                ctx.Redraw();
            },
            () =>
            {
                ctx.Document.RemoveEntities(remove, true);
                ctx.Document.AddEntity(add);
                ctx.Redraw();
            }));
        ctx.Msg("JOIN hoàn tất.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Returns the last hit-testing entity in ActiveEntities order, skipping hidden or locked
    /// layers; an entity whose layer is not found stays pickable.
    /// </summary>
    private static Entity? PickEntity(CommandContext ctx, Vec2 point, double tol)
    {
        return ctx.Document.ActiveEntities
            .Where(e =>
            {
                var layer = ctx.Document.Layers.FirstOrDefault(l => l.Id == e.LayerId);
                if (layer is { IsVisible: false }) return false;
                if (layer is { IsLocked: true }) return false;
                return e.HitTest(point, tol);
            })
            .LastOrDefault();
    }
}

/// <summary>
/// BREAK — cắt line/polyline mở hoặc đường tròn tại 1 hoặc 2 điểm.
/// </summary>
public sealed class BreakCommand : CadCommandBase
{
    /// <summary>
    /// Entity chosen by the first click; null means nothing has been chosen yet.
    /// </summary>
    private Entity? _target;
    /// <summary>
    /// First break point; set by the same click that picks the target and replaced after F.
    /// </summary>
    private Vec2? _firstBreak;
    /// <summary>
    /// True after F, while the next point is taken as a new first break point.
    /// </summary>
    private bool _askingFirst;

    public override string Name => "BREAK";

    public override void Start(CommandContext ctx)
    {
        _target = null;
        _firstBreak = null;
        _askingFirst = false;
        Prompt = "Chọn line/polyline cần break:";
        ctx.Msg("BREAK — chỗ bấm chọn là điểm cắt thứ nhất; @ để cắt tại một điểm, F để đặt lại điểm đó");
    }

    private void PromptSecond()
    {
        _askingFirst = false;
        Prompt = "Chỉ điểm cắt thứ hai hoặc [F=đặt lại điểm thứ nhất/@=cắt tại một điểm]:";
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        var tol = ctx.Camera.Scale * 8.0;
        if (_target is null)
        {
            // A single click both chooses the target and supplies the first break point.
            _target = PickBreakTarget(ctx, point);
            if (_target is null)
            {
                ctx.Msg("Không tìm thấy line hoặc polyline mở.");
                // With no eligible entity, the command ends instead of waiting for another click.
                return CommandResult.Cancelled;
            }

            _firstBreak = point;
            // A polyline breaks at once at the pick point; it never asks for a second point.
            if (_target is CadPolyline pl)
                return ApplyBreakPolyline(ctx, pl, point, tol);

            // Rubber band starts at the first break point while the second is awaited.
            RubberBandFrom = point;
            PromptSecond();
            return CommandResult.Continue;
        }

        // After F, the next point replaces the first break point and the command asks for the
        // second point again.
        if (_askingFirst)
        {
            _firstBreak = point;
            RubberBandFrom = point;
            PromptSecond();
            return CommandResult.Continue;
        }

        // A line with two points breaks across the span between them; a circle becomes the arc
        // that remains.
        if (_target is CadLine line)
            return ApplyBreak(ctx, line, _firstBreak!.Value, point, tol);

        if (_target is CadCircle circle)
            return ApplyBreakCircle(ctx, circle, _firstBreak!.Value, point);

        // Any other target type ignores further points.
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = (text ?? "").Trim();
        if (t.Length == 0) return OnEnter(ctx);
        // Options apply only once a target and a first point exist; before that, text goes to the
        // base handler.
        if (_target is null || _firstBreak is null) return base.OnText(text, ctx);
        if (t.Equals("F", StringComparison.OrdinalIgnoreCase))
        {
            _askingFirst = true;
            Prompt = "Chỉ điểm cắt thứ nhất:";
            return CommandResult.Continue;
        }

        // @ breaks at the single first point, the same as Enter, but not while F is waiting for a
        // point; then it falls to the base handler.
        if (t == "@" && !_askingFirst)
            return OnEnter(ctx);

        return base.OnText(text, ctx);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_target is null || _firstBreak is null) return CommandResult.Cancelled;
        var tol = ctx.Camera.Scale * 8.0;
        // Enter on a circle cancels, because a circle needs two points to become an arc.
        return _target switch
        {
            CadLine line => ApplyBreak(ctx, line, _firstBreak.Value, null, tol),
            CadPolyline pl => ApplyBreakPolyline(ctx, pl, _firstBreak.Value, tol),
            _ => CommandResult.Cancelled
        };
    }

    public static CommandResult ApplyBreak(CommandContext ctx, CadLine line, Vec2 pickA, Vec2? pickB, double tol)
    {
        Entity? add1;
        Entity? add2;
        if (pickB == null)
        {
            // A one-point break splits the line at pickA; it fails when the point is off the line
            // or at an end.
            if (!ModifyGeometry.TryBreakLine(line, pickA, out var l1, out var l2, tol))
            {
                ctx.Msg("Điểm break không hợp lệ (phải nằm trên line, không phải đầu mut).");
                return CommandResult.Cancelled;
            }

            add1 = l1;
            add2 = l2;
        }
        else
        {
            if (!ModifyGeometry.TryBreakLineTwoPoint(line, pickA, pickB.Value, out var l1, out var l2, tol))
            {
                ctx.Msg("Hai điểm break không hợp lệ.");
                return CommandResult.Cancelled;
            }

            add1 = l1;
            add2 = l2;
        }

        // Alias captured by the undo closures, so undo re-adds the original line object with its
        // Id.
        var removed = line;
        ctx.Document.RemoveEntity(removed.Id);
        ctx.Document.AddEntity(add1);
        ctx.Document.AddEntity(add2);
        ctx.Undo.Push(new LambdaUndo("BREAK",
            () =>
            {
                ctx.Document.RemoveEntities(new[] { add1, add2 }, true);
                ctx.Document.AddEntity(removed);
                ctx.Redraw();
            },
            () =>
            {
                ctx.Document.RemoveEntity(removed.Id);
                ctx.Document.AddEntity(add1);
                ctx.Document.AddEntity(add2);
                ctx.Redraw();
            }));
        ctx.Msg("BREAK hoàn tất.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult ApplyBreakCircle(CommandContext ctx, CadCircle circle, Vec2 pickA, Vec2 pickB)
    {
        // Angles of both picks about the center, in radians; only the direction matters, so picks
        // off the circle still work.
        var a1 = Math.Atan2(pickA.Y - circle.Center.Y, pickA.X - circle.Center.X);
        var a2 = Math.Atan2(pickB.Y - circle.Center.Y, pickB.X - circle.Center.X);
        // Sweep is the counterclockwise angle from the second pick to the first, folded into [0,
        // 2π). E.g. a1 = 0 and a2 = π/2 give -π/2, then 3π/2, so the arc runs from 90° through
        // 225° to 0° and the quarter from 0° to 90° is removed.
        var sweep = (a1 - a2) % (2 * Math.PI);
        if (sweep < 0) sweep += 2 * Math.PI;
        // Picks at the same angle give a sweep near 0 or 2π and are rejected.
        if (sweep < 1e-9 || sweep > 2 * Math.PI - 1e-9)
        {
            ctx.Msg("Hai điểm break không hợp lệ.");
            return CommandResult.Cancelled;
        }

        Vec2 PointAt(double angle) => new(
            circle.Center.X + circle.Radius * Math.Cos(angle),
            circle.Center.Y + circle.Radius * Math.Sin(angle));

        // Start, mid and end are placed on the circle, with the mid at half the sweep, so the
        // three points fix the arc's direction.
        var arc = new CadArc
        {
            Start = PointAt(a2),
            Mid = PointAt(a2 + sweep / 2),
            End = PointAt(a1)
        };
        circle.ChepThuocTinhChungSang(arc);
        var removed = circle;
        ctx.Document.RemoveEntity(removed.Id);
        ctx.Document.AddEntity(arc);
        ctx.Undo.Push(new LambdaUndo("BREAK",
            () =>
            {
                ctx.Document.RemoveEntities(new[] { arc }, true);
                ctx.Document.AddEntity(removed);
                ctx.Redraw();
            },
            () =>
            {
                ctx.Document.RemoveEntity(removed.Id);
                ctx.Document.AddEntity(arc);
                ctx.Redraw();
            }));
        ctx.Msg("BREAK hoàn tất.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult ApplyBreakPolyline(CommandContext ctx, CadPolyline pl, Vec2 pick, double tol)
    {
        if (!ModifyGeometry.TryBreakPolyline(pl, pick, out var p1, out var p2, tol))
        {
            ctx.Msg("Điểm break không hợp lệ (phải nằm trên cạnh polyline, không phải đỉnh).");
            return CommandResult.Cancelled;
        }

        var removed = pl;
        ctx.Document.RemoveEntity(removed.Id);
        ctx.Document.AddEntity(p1);
        ctx.Document.AddEntity(p2);
        ctx.Undo.Push(new LambdaUndo("BREAK",
            () =>
            {
                ctx.Document.RemoveEntities(new[] { p1, p2 }, true);
                ctx.Document.AddEntity(removed);
                ctx.Redraw();
            },
            () =>
            {
                ctx.Document.RemoveEntity(removed.Id);
                ctx.Document.AddEntity(p1);
                ctx.Document.AddEntity(p2);
                ctx.Redraw();
            }));
        ctx.Msg("BREAK hoàn tất.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private static Entity? PickBreakTarget(CommandContext ctx, Vec2 point)
    {
        // Chooses the nearest eligible entity with no distance limit; it returns null only when no
        // eligible entity exists. On equal distances the earlier entity wins.
        Entity? best = null;
        var bestD = double.MaxValue;
        foreach (var e in ctx.Document.ActiveEntities)
        {
            var layer = ctx.Document.Layers.FirstOrDefault(l => l.Id == e.LayerId);
            if (layer is { IsVisible: false } or { IsLocked: true }) continue;

            var d = e switch
            {
                CadLine l => CadLine.PointToSegmentDistance(point, l.Start, l.End),
                CadPolyline p when !p.IsClosed && p.Vertices.Count >= 2 => PolylineEdgeDistance(point, p),
                CadCircle c => Math.Abs(Vec2.Distance(point, c.Center) - c.Radius),
                _ => double.MaxValue
            };
            if (d < bestD)
            {
                bestD = d;
                best = e;
            }
        }

        return best;
    }

    private static double PolylineEdgeDistance(Vec2 point, CadPolyline pl)
    {
        var best = double.MaxValue;
        // Only consecutive vertex pairs are measured; no closing edge is checked.
        for (var i = 0; i < pl.Vertices.Count - 1; i++)
        {
            var d = CadLine.PointToSegmentDistance(point, pl.Vertices[i], pl.Vertices[i + 1]);
            if (d < best) best = d;
        }

        return best;
    }
}

/// <summary>
/// Ghi danh MVP STRETCH, JOIN, BREAK, LENGTHEN, PEDIT.
/// </summary>
public static class ModifyCommands
{
    /// <summary>
    /// Each factory builds a new instance per invocation; LEN and PE are aliases that create the
    /// same command types.
    /// </summary>
    public static void Register(CommandEngine engine)
    {
        engine.Register("STRETCH", static () => new StretchCommand());
        engine.Register("JOIN", static () => new JoinCommand());
        engine.Register("BREAK", static () => new BreakCommand());
        engine.Register("LENGTHEN", static () => new LengthenCommand());
        engine.Register("LEN", static () => new LengthenCommand());
        engine.Register("PEDIT", static () => new PeditCommand());
        engine.Register("PE", static () => new PeditCommand());
    }
}
