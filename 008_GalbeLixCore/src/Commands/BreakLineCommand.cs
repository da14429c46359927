/*
 * Draws a break line as a six-vertex open polyline. The line runs straight from the start point to
 * just before a break position, zigzags across the axis, then runs straight to the end point. The
 * instance walks three prompts (start, end, symbol position) tracked in _step, _start and _end,
 * and Enter at the last prompt centres the zigzag. The static TryBuildVertices builds the geometry
 * and TryCreate wraps it into a CadPolyline. ApplyBreakLine then adds it with undo, using the
 * current layer, level, color and linetype.
 */
using System;
using System.Collections.Generic;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// **BREAKLINE** — đường đứt gãy tay (polyline zigzag) với ký hiệu break tại giữa đoạn.
public sealed class BreakLineCommand : CadCommandBase
{
    /// <summary>
    /// Without an explicit size, the symbol is 10% of the segment length but never less than 50 mm.
    /// A 1000 mm segment gives 100, and a 300 mm segment gives 50.
    /// </summary>
    public const double DefaultSymbolSizeFraction = 0.10;
    public const double MinSymbolSizeMm = 50.0;
    /// <summary>
    /// Points closer than this count as the same point. The value also nudges the clamp limits for
    /// the break position inward.
    /// </summary>
    public const double CoincidentTol = 1e-6;

    private enum Step { First, Second, Symbol }

    private Step _step;
    private Vec2? _start;
    private Vec2? _end;

    public override string Name => "BREAKLINE";

    public override void Start(CommandContext ctx)
    {
        _step = Step.First;
        _start = null;
        _end = null;
        RubberBandFrom = null;
        RubberBandTo = null;
        Prompt = "Chỉ điểm đầu breakline:";
        ctx.Msg("BREAKLINE — đường đứt gãy (zigzag) giữa hai điểm");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_step)
        {
            case Step.First:
                _start = point;
                _step = Step.Second;
                RubberBandFrom = point;
                Prompt = "Chỉ điểm cuối breakline:";
                return CommandResult.Continue;

            case Step.Second:
                if (_start is null)
                    return CommandResult.Cancelled;
                // A coincident end point leaves the step on Second, so the user can pick again
                // instead of cancelling.
                if (Vec2.Distance(_start.Value, point) <= CoincidentTol)
                {
                    ctx.Msg("BREAKLINE: hai điểm trùng nhau — chỉ điểm cuối khác.");
                    return CommandResult.Continue;
                }

                _end = point;
                _step = Step.Symbol;
                // The rubber band now starts at the midpoint, which is where Enter would put the
                // symbol.
                RubberBandFrom = Midpoint(_start.Value, point);
                Prompt = "Chỉ vị trí ký hiệu break (Enter = giữa đoạn):";
                ctx.Msg("BREAKLINE — Enter = đặt zigzag tại giữa đoạn.");
                return CommandResult.Continue;

            case Step.Symbol:
                if (_start is null || _end is null)
                    return CommandResult.Cancelled;
                return ApplyBreakLine(ctx, _start.Value, _end.Value, point);

            default:
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        switch (_step)
        {
            case Step.First:
                return CommandResult.Cancelled;
            case Step.Second:
                ctx.Msg("BREAKLINE: cần điểm cuối.");
                return CommandResult.Cancelled;
            case Step.Symbol:
                if (_start is null || _end is null)
                    return CommandResult.Cancelled;
                // A null hint makes TryBuildVertices fall back to the midpoint.
                return ApplyBreakLine(ctx, _start.Value, _end.Value, null);
            default:
                return CommandResult.Cancelled;
        }
    }

    public static Vec2 Midpoint(Vec2 a, Vec2 b) =>
        new((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0);

    public static double ResolveSymbolSize(double lengthMm, double? symbolSizeMm = null)
    {
        if (symbolSizeMm is > 0)
            return symbolSizeMm.Value;
        return Math.Max(lengthMm * DefaultSymbolSizeFraction, MinSymbolSizeMm);
    }

    public static bool TryBuildVertices(
        Vec2 start,
        Vec2 end,
        Vec2? breakHint,
        out List<Vec2> vertices,
        out string message,
        double? symbolSizeMm = null)
    {
        vertices = new List<Vec2>();
        message = "";

        double len = Vec2.Distance(start, end);
        if (len <= CoincidentTol)
        {
            message = "BREAKLINE: hai điểm trùng nhau.";
            return false;
        }

        // Segments shorter than 50 mm are refused even when a smaller symbolSizeMm is passed in.
        if (len < MinSymbolSizeMm)
        {
            message = "BREAKLINE: đoạn quá ngắn cho ký hiệu break.";
            return false;
        }

        Vec2 axis = (end - start) * (1.0 / len);
        Vec2 perp = axis.Perp();
        Vec2 hint = breakHint ?? Midpoint(start, end);
        // axisT is the hint projected onto the axis, measured from start. A hint beyond either end
        // is pulled back by the clamp below.
        double axisT = Vec2.Dot(hint - start, axis);
        double symbol = ResolveSymbolSize(len, symbolSizeMm);
        double half = symbol * 0.5;
        // pad is half the symbol but at most 35% of the length, so the zigzag and its lead-ins
        // span at most 70% of the segment. For 1000 mm and the default symbol, pad is 50 and axisT
        // is clamped to roughly 50..950.
        double pad = Math.Min(half, len * 0.35);
        double lo = pad + CoincidentTol;
        double hi = len - pad - CoincidentTol;
        if (lo >= hi)
        {
            message = "BREAKLINE: đoạn quá ngắn cho ký hiệu break.";
            return false;
        }

        axisT = Math.Clamp(axisT, lo, hi);
        Vec2 center = start + axis * axisT;
        // The first zigzag peak goes toward the side of the axis where the hint lies, judged by
        // the sign of Vec2.Cross. A hint on the axis, such as the default midpoint, gives 0 and
        // uses perp.
        Vec2 offsetDir = Vec2.Cross(axis, hint - start) < -1e-9 ? -perp : perp;
        // Amplitude follows the full symbol size rather than pad. On a 100 mm segment with
        // symbolSizeMm 300, pad is 35 but each peak sits 150 off the axis.
        double amp = symbol * 0.5;

        // Tracing 0,0 to 1000,0 with the midpoint: p1 is 450,0, p2 is at 487.5 along the axis plus
        // 50 toward offsetDir, p3 is at 512.5 minus 50, and p4 is 550,0.
        Vec2 p0 = start;
        Vec2 p1 = center - axis * pad;
        Vec2 p2 = center - axis * (pad * 0.25) + offsetDir * amp;
        Vec2 p3 = center + axis * (pad * 0.25) - offsetDir * amp;
        Vec2 p4 = center + axis * pad;
        Vec2 p5 = end;

        vertices = new List<Vec2>(6) { p0, p1, p2, p3, p4, p5 };
        return true;
    }

    public static bool TryCreate(
        Vec2 start,
        Vec2 end,
        Vec2? breakHint,
        Guid layerId,
        Guid levelId,
        out CadPolyline polyline,
        out string message,
        double? symbolSizeMm = null)
    {
        // polyline stays null on failure, so callers must check the return value before using it.
        polyline = null!;
        if (!TryBuildVertices(start, end, breakHint, out var vertices, out message, symbolSizeMm))
            return false;

        polyline = new CadPolyline
        {
            Vertices = vertices,
            IsClosed = false,
            LayerId = layerId,
            LevelId = levelId,
        };
        return true;
    }

    public static CommandResult ApplyBreakLine(
        CommandContext ctx,
        Vec2 start,
        Vec2 end,
        Vec2? breakHint,
        double? symbolSizeMm = null)
    {
        if (!TryCreate(
                start,
                end,
                breakHint,
                ctx.Document.CurrentLayerId,
                ctx.Document.ActiveLevelId,
                out var polyline,
                out var msg,
                symbolSizeMm))
        {
            ctx.Msg(msg);
            // A geometry failure shows its reason and cancels the command.
            return CommandResult.Cancelled;
        }

        // Color and linetype are applied before the undoable add, so the added entity already
        // carries them.
        ColorCommand.ApplyCurrentColor(polyline, ctx);
        LinetypeCommand.ApplyCurrentLinetype(polyline, ctx);
        ctx.AddWithUndo(polyline, "BREAKLINE");
        ctx.Msg($"BREAKLINE: polyline {polyline.Vertices.Count} đỉnh (zigzag).");
        return CommandResult.Completed;
    }
}
