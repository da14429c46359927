/*
 * Builds one gradient-filled CadHatch from a boundary given in one of three ways: clicking a
 * closed polyline (on its outline or inside it), clicking points one by one and closing with Enter
 * or C, or typing R and giving two rectangle corners. The private fields hold the state of the
 * current run. Start resets them all, and typing R resets them again for rect mode. Every route
 * ends in NewGradient, then applies the current colour and linetype and adds the hatch through
 * AddWithUndo. Typing D at any point before finishing switches the style from linear to radial.
 */
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// GRADIENT — tô chuyển màu ACI 5 (xanh) → ACI 2 (vàng) trên hatch boundary.
/// Chọn polyline đóng hoặc chỉ điểm; Enter/C đóng vùng.
/// </summary>
public sealed class GradientCommand : CadCommandBase
{
    /// <summary>
    /// Boundary points clicked so far in point mode; a gradient is made from them only once there
    /// are at least 3.
    /// </summary>
    private readonly List<Vec2> _pts = new();
    /// <summary>
    /// Set after the first click that misses every closed polyline; from then on each click is
    /// taken as a boundary point and no more polylines are picked.
    /// </summary>
    private bool _collectingPoints;
    private bool _rectMode;
    private bool _radial;
    /// <summary>
    /// First rectangle corner; null means the next click in rect mode is the first corner, non-null
    /// means it is the opposite corner.
    /// </summary>
    private Vec2? _rectCorner;

    public override string Name => "GRADIENT";

    public override void Start(CommandContext ctx)
    {
        _pts.Clear();
        _collectingPoints = false;
        _rectMode = false;
        _radial = false;
        _rectCorner = null;
        RubberBandFrom = null;
        Prompt = "Chọn polyline đóng, R=rect, D=radial, hoặc boundary (Enter/C):";
        ctx.Msg("GRADIENT — tuyến tính (mặc định) hoặc D=radial; ACI 5→1");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_rectMode)
        {
            if (_rectCorner is null)
            {
                _rectCorner = point;
                RubberBandFrom = point;
                Prompt = "Chỉ góc đối diện (rect gradient):";
                return CommandResult.Continue;
            }

            // Second corner reached: RectBoundary takes min and max per axis, so the two corners
            // may be given in any order.
            var rectHatch = NewGradient(RectBoundary(_rectCorner.Value, point), ctx.Document.CurrentLayerId,
                                         ctx.Document.ActiveLevelId, _radial ? 1 : 0);
            ColorCommand.ApplyCurrentColor(rectHatch, ctx);
            LinetypeCommand.ApplyCurrentLinetype(rectHatch, ctx);
            ctx.AddWithUndo(rectHatch, "GRADIENT");
            ctx.Msg($"GRADIENT rect — {rectHatch.Boundary.Count} đỉnh.");
            return CommandResult.Completed;
        }

        if (!_collectingPoints)
        {
            // The pick tolerance scales with Camera.Scale; for example, a scale of 0.5 gives a
            // tolerance of 4.
            double tol = ctx.Camera.Scale * 8;
            var pl = PickClosedPolyline(ctx, point, tol);
            if (pl != null)
            {
                return CreateFromPolyline(ctx, pl);
            }

            // No polyline under the click, so this click starts the point boundary and is added
            // below.
            _collectingPoints = true;
        }

        _pts.Add(point);
        RubberBandFrom = point;
        Prompt = "Chỉ điểm tiếp (Enter/C đóng, R=rect):";
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        string s = text.Trim();
        // The radial check runs before the R check, so "RADIAL" sets the style instead of entering
        // rect mode; any other text starting with R enters rect mode.
        if (s.Equals("D", StringComparison.OrdinalIgnoreCase) || s.Equals("RADIAL", StringComparison.OrdinalIgnoreCase))
        {
            _radial = true;
            ctx.Msg("GRADIENT: radial");
            return CommandResult.Continue;
        }

        if (text.StartsWith("R", StringComparison.OrdinalIgnoreCase))
        {
            // Switching to rect mode drops any points already collected.
            _rectMode = true;
            _collectingPoints = false;
            _pts.Clear();
            _rectCorner = null;
            RubberBandFrom = null;
            Prompt = "Chỉ góc thứ nhất (rect gradient):";
            return CommandResult.Continue;
        }

        // C closes the boundary only when there are at least 3 points; with fewer, the text is
        // ignored and the command keeps waiting.
        if (text.StartsWith("C", StringComparison.OrdinalIgnoreCase) && _pts.Count >= 3)
        {
            return FinishFromPoints(ctx);
        }

        return CommandResult.Continue;
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        // Enter before the first rectangle corner cancels the command.
        if (_rectMode && _rectCorner is null)
        {
            ctx.Msg("Chỉ hai góc đối diện (R) hoặc hủy.");
            return CommandResult.Cancelled;
        }

        if (_pts.Count >= 3)
        {
            return FinishFromPoints(ctx);
        }

        // With nothing picked or clicked yet, this cancels with the hint that lists all three ways
        // to give a boundary; any other state with fewer than 3 points cancels with the 3-point
        // message below.
        if (_pts.Count == 0 && !_collectingPoints && !_rectMode)
        {
            ctx.Msg("Chọn polyline đóng, R=rect, hoặc chỉ ít nhất 3 điểm.");
            return CommandResult.Cancelled;
        }

        ctx.Msg("Cần ít nhất 3 điểm để tạo gradient.");
        return CommandResult.Cancelled;
    }

    /// <summary>
    /// Factory: tạo CadHatch gradient từ boundary, gán layer + level hiện tại.
    /// Dùng style=0 (linear, mặc định), style=1 (radial).
    /// </summary>
    public static CadHatch NewGradient(
        IReadOnlyList<Vec2> boundary,
        Guid layerId,
        Guid levelId,
        int style = 0) =>
        new CadHatch
        {
            Boundary = boundary.ToList(),
            Pattern = "GRADIENT", // marker để dialog/properties hiểu đây là gradient hatch
            IsGradient = true,
            GradientStyle = style == 1 ? 1 : 0,
            FillOpacity = 255,
            GradientColorStart = 5,   // ACI Blue
            GradientColorEnd = 2,     // ACI Yellow
            LayerId = layerId,
            LevelId = levelId,
        };

    /// <summary>
    /// The guard repeats the callers' 3-point check. NewGradient copies the points with ToList, so
    /// the hatch does not share the _pts list.
    /// </summary>
    private CommandResult FinishFromPoints(CommandContext ctx)
    {
        if (_pts.Count < 3)
        {
            ctx.Msg("Boundary cần ít nhất 3 điểm.");
            return CommandResult.Cancelled;
        }

        var hatch = NewGradient(_pts, ctx.Document.CurrentLayerId, ctx.Document.ActiveLevelId, _radial ? 1 : 0);
        ColorCommand.ApplyCurrentColor(hatch, ctx);
        LinetypeCommand.ApplyCurrentLinetype(hatch, ctx);
        ctx.AddWithUndo(hatch, "GRADIENT");
        ctx.Msg($"GRADIENT — {hatch.Boundary.Count} đỉnh.");
        return CommandResult.Completed;
    }

    private CommandResult CreateFromPolyline(CommandContext ctx, CadPolyline pl)
    {
        if (pl.Vertices.Count < 3)
        {
            ctx.Msg("Polyline cần ít nhất 3 đỉnh.");
            return CommandResult.Cancelled;
        }

        var hatch = NewGradient(pl.Vertices, ctx.Document.CurrentLayerId,
                                 ctx.Document.ActiveLevelId, _radial ? 1 : 0);
        // The hatch takes the picked polyline's layer instead of the current layer passed to
        // NewGradient; the level stays the active one.
        hatch.LayerId = pl.LayerId;
        ColorCommand.ApplyCurrentColor(hatch, ctx);
        LinetypeCommand.ApplyCurrentLinetype(hatch, ctx);
        ctx.AddWithUndo(hatch, "GRADIENT");
        ctx.Msg($"GRADIENT từ polyline — {hatch.Boundary.Count} đỉnh.");
        return CommandResult.Completed;
    }

    /// <summary>
    /// Returns the four corners counter-clockwise from the lower-left, whatever order the corners
    /// came in: a=(5,1) and b=(2,4) give (2,1), (5,1), (5,4), (2,4).
    /// </summary>
    private static List<Vec2> RectBoundary(Vec2 a, Vec2 b)
    {
        double minX = Math.Min(a.X, b.X);
        double maxX = Math.Max(a.X, b.X);
        double minY = Math.Min(a.Y, b.Y);
        double maxY = Math.Max(a.Y, b.Y);
        return new List<Vec2>
        {
            new(minX, minY),
            new(maxX, minY),
            new(maxX, maxY),
            new(minX, maxY),
        };
    }

    /// <summary>
    /// Candidates are closed polylines with at least 3 vertices, on a layer that is visible and
    /// unlocked or on a layer id that matches no layer. When several are hit, LastOrDefault returns
    /// the last one in ActiveEntities order.
    /// </summary>
    private static CadPolyline? PickClosedPolyline(CommandContext ctx, Vec2 point, double tol) =>
        ctx.Document.ActiveEntities
            .OfType<CadPolyline>()
            .Where(p => p.IsClosed && p.Vertices.Count >= 3)
            .Where(p =>
            {
                var layer = ctx.Document.Layers.FirstOrDefault(l => l.Id == p.LayerId);
                return layer is null || (layer.IsVisible && !layer.IsLocked);
            })
            .Where(p => PolylinePickHit(p, point, tol))
            .LastOrDefault();

    /// <summary>
    /// A click is a hit when HitTest finds it within tol of the outline, or when it lies anywhere
    /// inside the polygon, so clicking the interior of a large region also selects it.
    /// </summary>
    private static bool PolylinePickHit(CadPolyline pl, Vec2 point, double tol)
    {
        if (pl.HitTest(point, tol))
        {
            return true;
        }

        return pl.Vertices.Count >= 3 && PointInPolygon(point, pl.Vertices);
    }

    /// <summary>
    /// Even-odd ray casting: a ray from p toward +X flips inside at each edge it crosses. For the
    /// square (0,0),(2,0),(2,2),(0,2) and p=(1,1), only the edges x=0 and x=2 straddle y=1, and
    /// only the x=2 crossing lies right of p, so one flip gives true.
    /// </summary>
    private static bool PointInPolygon(Vec2 p, IReadOnlyList<Vec2> verts)
    {
        bool inside = false;
        for (int i = 0, j = verts.Count - 1; i < verts.Count; j = i++)
        {
            Vec2 vi = verts[i];
            Vec2 vj = verts[j];
            // The straddle test ensures vi.Y and vj.Y differ whenever the division runs; the
            // quotient term gives the X where the edge meets the line y = p.Y.
            if ((vi.Y > p.Y) != (vj.Y > p.Y) &&
                p.X < (vj.X - vi.X) * (p.Y - vi.Y) / (vj.Y - vi.Y + double.Epsilon) + vi.X)
            {
                inside = !inside;
            }
        }

        return inside;
    }
}
