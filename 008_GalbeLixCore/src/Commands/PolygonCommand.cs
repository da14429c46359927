/*
 * Runs an interactive regular-polygon command as a phase machine. Typed text goes to OnText,
 * picked points to OnPoint and empty input to OnEnter; each branches on _phase and moves it
 * forward while filling in the side count, center, inscribed/circumscribed flag or first edge
 * point. A typed side count is also written to the shared drafting settings, where it becomes the
 * next default. A finished polygon comes from CreateVertices (radius path) or an edge walk (two
 * points). It gets the current color and linetype and is added with undo. PreviewAt draws the
 * radius shape live once a center exists, and static helpers parse input and build vertices for
 * scripts.
 */
using System.Globalization;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// POLYGON — a regular polygon produced as a closed <see cref="CadPolyline"/>.
/// Flow: number of sides, center, then Inscribed/Circumscribed and radius; or
/// number of sides, Edge, then two edge points.
/// </summary>
public sealed class PolygonCommand : CadCommandBase
{
    public override string Name => "POLYGON";
    public override bool BoTapChonSanKhiBatDau => true;

    /// <summary>
    /// Order of the prompt steps: the radius path is Sides, Center, Mode, Radius; typing E at
    /// Center switches to the edge path Sides, Center, EdgeFirst, EdgeSecond.
    /// </summary>
    private enum Phase { Sides, Center, Mode, Radius, EdgeFirst, EdgeSecond }

    private Phase _phase;
    /// <summary>
    /// Null until a count is typed or the default is accepted; the Radius and EdgeSecond branches
    /// end as cancelled if it is still null.
    /// </summary>
    private int? _sides;
    private Vec2? _center;
    /// <summary>
    /// False means the radius reaches the vertices (inscribed); true means it reaches the edge
    /// midpoints (circumscribed).
    /// </summary>
    private bool _circumscribed;
    /// <summary>
    /// Set only on the edge path, where _center stays null, so PreviewAt and the radius branches
    /// never act on an edge polygon.
    /// </summary>
    private Vec2? _edgeFirst;

    public override void Start(CommandContext ctx)
    {
        // Every field is reset so a reused instance starts again at the side-count prompt with
        // nothing kept from an earlier run.
        _phase = Phase.Sides;
        _sides = null;
        _center = null;
        _circumscribed = false;
        _edgeFirst = null;
        RubberBandFrom = null;
        // Numeric text is expected only from the Radius phase on; TakeMode and the I/C branches
        // turn it on.
        ExpectsNumericText = false;
        // The bracketed value is what Enter accepts through AcceptDefaultSides.
        Prompt = $"Số cạnh <{ctx.Settings.PolysidesCount}>:";
        ctx.Msg("POLYGON — đa giác đều (CadPolyline đóng)");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var t = text.Trim();
        // Blank or all-space input acts as Enter: it takes the default in the Sides and Mode
        // phases and cancels in the others.
        if (string.IsNullOrEmpty(t)) return OnEnter(ctx);

        switch (_phase)
        {
            case Phase.Sides:
                // On rejection the phase stays Sides, so the user can type the count again.
                if (!TryParseSideCount(t, out var sides))
                {
                    ctx.Msg("POLYGON: số cạnh phải là số nguyên từ 3 đến 1024.");
                    return CommandResult.Continue;
                }
                _sides = sides;
                // Storing the count makes it the default shown by the next POLYGON and the value
                // POLYSIDES reports.
                ctx.Settings.PolysidesCount = sides;
                _phase = Phase.Center;
                Prompt = "Chỉ tâm polygon hoặc [E=cạnh]:";
                return CommandResult.Continue;

            case Phase.Center:
                // Only E is accepted as text here; the center itself has to arrive as a point
                // through OnPoint.
                if (t.Equals("E", StringComparison.OrdinalIgnoreCase))
                {
                    _phase = Phase.EdgeFirst;
                    Prompt = "Chỉ điểm đầu của cạnh:";
                    return CommandResult.Continue;
                }
                ctx.Msg("POLYGON: chỉ một điểm cho tâm, hoặc E.");
                return CommandResult.Continue;

            case Phase.Mode:
                if (t.Equals("I", StringComparison.OrdinalIgnoreCase))
                {
                    _circumscribed = false;
                    _phase = Phase.Radius;
                    ExpectsNumericText = true;
                    PromptRadius(ctx);
                    return CommandResult.Continue;
                }

                if (t.Equals("C", StringComparison.OrdinalIgnoreCase))
                {
                    _circumscribed = true;
                    _phase = Phase.Radius;
                    ExpectsNumericText = true;
                    PromptRadius(ctx);
                    return CommandResult.Continue;
                }

                ctx.Msg("POLYGON: chỉ nhận I (nội tiếp) hoặc C (ngoại tiếp).");
                return CommandResult.Continue;

            case Phase.Radius:
                // Pattern matching copies the nullable fields into c and n; if either is missing
                // the command ends as cancelled.
                if (_center is not { } c || _sides is not { } n) return CommandResult.Cancelled;
                if (!TryParseRadius(t, out var r))
                {
                    ctx.Msg("POLYGON: bán kính phải > 0.");
                    return CommandResult.Continue;
                }
                // A typed radius has no direction, so the polygon gets a flat bottom edge; a
                // picked radius in OnPoint uses the pick direction instead.
                return CreateFromRadius(ctx, r, FlatBottomRotation(n));

            // Covers EdgeFirst and EdgeSecond, which only take points.
            default:
                ctx.Msg("POLYGON: bước này cần một điểm.");
                return CommandResult.Continue;
        }
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        switch (_phase)
        {
            case Phase.Center:
                _center = point;
                // Anchoring the rubber band at the center makes the cursor distance read as the
                // radius.
                RubberBandFrom = point;
                _phase = Phase.Mode;
                Prompt = "Nội tiếp hay ngoại tiếp đường tròn [I=nội tiếp/C=ngoại tiếp] <I>:";
                return CommandResult.Continue;

            // A picked point is rejected here; the mode must be typed, or Enter pressed for I.
            case Phase.Mode:
                ctx.Msg("POLYGON: chỉ nhận I (nội tiếp) hoặc C (ngoại tiếp).");
                return CommandResult.Continue;

            case Phase.Radius:
                if (_center is not { } c2 || _sides is not { } n2) return CommandResult.Cancelled;
                // The pick distance is the radius: to a vertex when inscribed, to an edge midpoint
                // when circumscribed.
                var dist = Vec2.Distance(c2, point);
                if (dist <= 0) { ctx.Msg("POLYGON: bán kính phải > 0."); return CommandResult.Continue; }
                // Inscribed: vertex 0 sits at the pick angle. Circumscribed: turning back by π/n
                // puts the midpoint of the edge from vertex 0 to vertex 1 at the pick angle. For
                // example, n = 4 with a pick straight up (π/2) gives rot = π/4, vertices at 45°,
                // 135°, 225° and 315°, and the top edge's midpoint straight up at distance dist.
                var pickAngle = Math.Atan2(point.Y - c2.Y, point.X - c2.X);
                var rot = _circumscribed
                    ? pickAngle - Math.PI / n2
                    : pickAngle;
                return CreateFromRadius(ctx, dist, rot);

            case Phase.EdgeFirst:
                _edgeFirst = point;
                RubberBandFrom = point;
                _phase = Phase.EdgeSecond;
                Prompt = "Chỉ điểm cuối của cạnh:";
                return CommandResult.Continue;

            case Phase.EdgeSecond:
                if (_edgeFirst is not { } f || _sides is not { } n3) return CommandResult.Cancelled;
                // Layer and level are read from the document at the moment of the second pick.
                return CreateFromEdge(ctx, f, point, n3, ctx.Document.CurrentLayerId, ctx.Document.ActiveLevelId);

            // Points in the Sides phase are ignored and the command keeps waiting.
            default:
                return CommandResult.Continue;
        }
    }

    /// <summary>
    /// Enter accepts the bracketed defaults in Sides (stored count) and Mode (inscribed); in every
    /// phase that needs a point or a radius it cancels with a message.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) =>
        _phase switch
        {
            Phase.Sides => AcceptDefaultSides(ctx),
            Phase.Center => Cancel(ctx, "POLYGON: cần chỉ tâm."),
            Phase.Mode => TakeMode(ctx, false),
            Phase.Radius => Cancel(ctx, "POLYGON: cần bán kính."),
            Phase.EdgeFirst => Cancel(ctx, "POLYGON: cần chỉ điểm đầu của cạnh."),
            Phase.EdgeSecond => Cancel(ctx, "POLYGON: cần chỉ điểm cuối của cạnh."),
            _ => CommandResult.Cancelled
        };

    private CommandResult AcceptDefaultSides(CommandContext ctx)
    {
        // Takes the stored count as it stands; no range check is made here.
        _sides = ctx.Settings.PolysidesCount;
        _phase = Phase.Center;
        Prompt = "Chỉ tâm polygon hoặc [E=cạnh]:";
        return CommandResult.Continue;
    }

    private CommandResult TakeMode(CommandContext ctx, bool circumscribed)
    {
        _circumscribed = circumscribed;
        _phase = Phase.Radius;
        ExpectsNumericText = true;
        PromptRadius(ctx);
        return CommandResult.Continue;
    }

    /// <summary>
    /// The wording tells whether the radius is measured to a vertex or to an edge midpoint.
    /// </summary>
    private void PromptRadius(CommandContext ctx)
    {
        Prompt = _circumscribed
            ? "Bán kính đường tròn (tới giữa cạnh):"
            : "Bán kính đường tròn (tới đỉnh):";
    }

    private static CommandResult Cancel(CommandContext ctx, string message)
    {
        ctx.Msg(message);
        return CommandResult.Cancelled;
    }

    /// <summary>
    /// Parses a side count from the command line. Returns false when the input
    /// is not an integer in the inclusive 3..1024 range.
    /// </summary>
    public static bool TryParseSideCount(string input, out int sides)
    {
        sides = 0;
        // On a parse failure sides is 0; an integer outside 3..1024 is still written to sides but
        // false is returned, e.g. "2" gives sides = 2 and false.
        if (!int.TryParse(input.Trim(), out sides)) return false;
        return sides is >= 3 and <= 1024;
    }

    /// <summary>
    /// Parses a positive radius from the command line. Accepts an optional
    /// leading "R" label (e.g. typing <c>R2.5</c>) and both an
    /// invariant and the current culture's decimal separator.
    /// </summary>
    public static bool TryParseRadius(string input, out double radius)
    {
        radius = 0;
        var trimmed = input.Trim();
        if (string.IsNullOrEmpty(trimmed)) return false;

        // One leading R or r is removed and the rest is trimmed again, so "R 2.5" and "r2.5" both
        // give 2.5; a lone "R" leaves an empty string that fails to parse.
        if (trimmed.StartsWith('R') || trimmed.StartsWith('r'))
            trimmed = trimmed[1..].Trim();

        // The invariant culture is tried first; NumberStyles.Float allows no thousands separator,
        // so "2,5" fails there and is then read with the current culture, giving 2.5 where the
        // comma is the decimal mark.
        if (!double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out radius) &&
            !double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out radius))
        {
            return false;
        }

        // Zero and negative numbers parse but still return false.
        return radius > 0;
    }

    /// <summary>
    /// Vertices of a regular polygon inscribed in a circle of <paramref name="radius"/>
    /// centred on <paramref name="center"/>, starting at angle <paramref name="rotation"/>
    /// (radians, counter-clockwise from +X) and stepping the remaining vertices
    /// evenly around the circle.
    /// </summary>
    public static List<Vec2> CreateVertices(Vec2 center, double radius, int sides, double rotation = 0)
    {
        var verts = new List<Vec2>(sides);
        for (int i = 0; i < sides; i++)
        {
            // Vertex i sits at rotation + 2πi/n, so rotation 0 and n = 4 give angles 0, π/2, π and
            // 3π/2, running counter-clockwise from +X.
            double a = rotation + 2.0 * Math.PI * i / sides;
            verts.Add(center + new Vec2(radius * Math.Cos(a), radius * Math.Sin(a)));
        }
        return verts;
    }

    /// <summary>
    /// Vertices of a regular polygon circumscribed about a circle of
    /// <paramref name="apothem"/> — i.e. the polygon's edges touch the circle
    /// instead of its vertices. The apothem is the distance from the centre to
    /// each edge's midpoint, so the circumradius used to build the vertices is
    /// <c>apothem / cos(π / sides)</c>.
    /// </summary>
    public static List<Vec2> CreateVerticesCircumscribed(Vec2 center, double apothem, int sides, double rotation = 0)
    {
        // For n = 6 and apothem 1, cos(π/6) ≈ 0.866 gives a circumradius of about 1.1547.
        double circumradius = apothem / Math.Cos(Math.PI / sides);
        return CreateVertices(center, circumradius, sides, rotation);
    }

    /// <summary>
    /// Rotation that puts a flat edge on the bottom of the polygon.
    /// </summary>
    public static double FlatBottomRotation(int sides) => -Math.PI / 2 + Math.PI / sides;

    /// <summary>
    /// Closed <see cref="CadPolyline"/> with the given side count on an
    /// inscribed circle of <paramref name="radius"/>.
    /// </summary>
    public static CadPolyline CreatePolyline(Vec2 center, double radius, int sides, Guid layerId, Guid levelId)
        => new()
        {
            IsClosed = true,
            LayerId = layerId,
            LevelId = levelId,
            Vertices = CreateVertices(center, radius, sides)
        };

    public override IReadOnlyList<Entity> PreviewAt(Vec2 cursor, CommandContext ctx)
    {
        // There is no preview before a center is picked, and none on the edge path.
        if (_center is not { } c || _sides is not { } n)
            return Array.Empty<Entity>();
        double r = Vec2.Distance(c, cursor);
        // A cursor on the center would give zero-size geometry, so nothing is drawn.
        if (r < 1e-9) return Array.Empty<Entity>();

        // -π/2 + π/n puts vertices 0 and n-1 symmetric about straight down; for n = 4 it is -π/4,
        // giving vertices at -45°, 45°, 135° and 225°, so the edge from 225° to 315° is horizontal
        // at the bottom.
        double rot = FlatBottomRotation(n);
        // The preview uses only the cursor distance; its orientation stays flat-bottomed whatever
        // the cursor direction.
        var verts = _circumscribed ? CreateVerticesCircumscribed(c, r, n, rot) : CreateVertices(c, r, n, rot);
        // The entity is returned for drawing only; this method does not add it to the document.
        return new[]
        {
            new CadPolyline
            {
                Vertices = verts,
                IsClosed = true,
                LayerId = ctx.Document.CurrentLayerId,
                LevelId = ctx.Document.ActiveLevelId
            }
        };
    }

    private CommandResult CreateFromRadius(CommandContext ctx, double radius, double rotation)
    {
        // The fields are read again here because this method builds the vertices itself.
        if (_center is not { } c || _sides is not { } n) return CommandResult.Cancelled;
        var verts = _circumscribed
            ? CreateVerticesCircumscribed(c, radius, n, rotation)
            : CreateVertices(c, radius, n, rotation);
        // Commit builds and stores the polyline; the radius is passed only for the message.
        return Commit(ctx, verts, n, radius);
    }

    private static CommandResult CreateFromEdge(CommandContext ctx, Vec2 first, Vec2 second, int sides,
        Guid layerId, Guid levelId)
    {
        // Coincident points return Continue, so the phase stays EdgeSecond with the first point
        // kept and another end point can be picked.
        if (Vec2.Distance(first, second) < 1e-9)
        {
            ctx.Msg("POLYGON: hai điểm của cạnh phải khác nhau.");
            return CommandResult.Continue;
        }

        double edge = Vec2.Distance(first, second);
        var verts = new List<Vec2> { first, second };
        double stepTurn = 2.0 * Math.PI / sides; // exterior angle, always left (CCW)

        var baseDir = second - first;
        double heading = Math.Atan2(baseDir.Y, baseDir.X);
        var current = second;
        // Walks on from the second point, turning left by the exterior angle at each step, to add
        // n-2 more vertices; IsClosed supplies the edge back to the first point. For n = 4 from
        // (0,0) to (1,0), headings π/2 then π give (1,1) and (0,1), so the square lies left of the
        // picked edge.
        for (int i = 2; i < sides; i++)
        {
            heading += stepTurn;
            current = new Vec2(current.X + edge * Math.Cos(heading), current.Y + edge * Math.Sin(heading));
            verts.Add(current);
        }

        var pl = new CadPolyline
        {
            IsClosed = true,
            LayerId = layerId,
            LevelId = levelId,
            Vertices = verts
        };
        // The current color and linetype are applied before AddWithUndo, in the same order as in
        // Commit and ApplyPolygon.
        ColorCommand.ApplyCurrentColor(pl, ctx);
        LinetypeCommand.ApplyCurrentLinetype(pl, ctx);
        ctx.AddWithUndo(pl, "POLYGON");
        ctx.Msg($"POLYGON: {sides} cạnh, cạnh={edge:0.###}.");
        return CommandResult.Completed;
    }

    /// <summary>
    /// Shared finish for both radius paths: layer and level are read from the document at commit
    /// time, and the message reports the inscribed or circumscribed choice.
    /// </summary>
    private CommandResult Commit(CommandContext ctx, List<Vec2> verts, int sides, double radius)
    {
        var pl = new CadPolyline
        {
            IsClosed = true,
            LayerId = ctx.Document.CurrentLayerId,
            LevelId = ctx.Document.ActiveLevelId,
            Vertices = verts
        };
        ColorCommand.ApplyCurrentColor(pl, ctx);
        LinetypeCommand.ApplyCurrentLinetype(pl, ctx);
        ctx.AddWithUndo(pl, "POLYGON");
        ctx.Msg($"POLYGON: {sides} cạnh, {(_circumscribed ? "ngoại tiếp" : "nội tiếp")} r={radius:0.###}.");
        return CommandResult.Completed;
    }

    /// <summary>
    /// Headless POLYGON (script / tests). Always inscribed in a circle of
    /// <paramref name="radius"/> around <paramref name="center"/>.
    /// </summary>
    public static CommandResult ApplyPolygon(CommandContext ctx, Vec2 center, double radius,
        int sides, Guid layerId, Guid levelId)
    {
        // Checks the same 3..1024 range as TryParseSideCount but returns Cancelled, since there is
        // no prompt to retry.
        if (sides < 3 || sides > 1024)
        {
            ctx.Msg("POLYGON: số cạnh phải từ 3 đến 1024.");
            return CommandResult.Cancelled;
        }

        if (radius <= 0)
        {
            ctx.Msg("POLYGON: bán kính phải > 0.");
            return CommandResult.Cancelled;
        }

        // CreatePolyline uses rotation 0, so vertex 0 lies on +X from the center, not in the
        // flat-bottom orientation the interactive text path uses.
        var pl = CreatePolyline(center, radius, sides, layerId, levelId);
        ColorCommand.ApplyCurrentColor(pl, ctx);
        LinetypeCommand.ApplyCurrentLinetype(pl, ctx);
        ctx.AddWithUndo(pl, "POLYGON");
        ctx.Msg($"POLYGON: {sides} cạnh, r={radius:0.###}.");
        return CommandResult.Completed;
    }
}
