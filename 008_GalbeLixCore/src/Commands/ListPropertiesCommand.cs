/*
 * Prints an entity's full property list to the message line as an Express Tools command. Start
 * dumps any pre-selected entities at once; otherwise each OnPoint picks the entity under the
 * cursor and dumps it, and Enter ends the command. Describe builds the lines shared by every
 * entity (layer, color, linetype, lineweight, transparency, phase, hyperlink, XData count) and
 * then appends DescribeGeometry's lines, chosen by the entity's runtime type. Both builders are
 * static and only return strings, so they can run without a command instance or UI.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// LISTPROPERTIES — lệnh Express Tools. Dump đầy đủ thuộc tính của đối tượng:
/// layer, color/linetype/lineweight/transparency, phase, hyperlink, số mục XData, và geometry
/// riêng theo loại (line, circle, arc, polyline, text, block reference, leader, mleader).
/// → ctx.Msg().
/// </summary>
public sealed class ListPropertiesCommand : CadCommandBase
{
    /// <summary>
    /// Caps the polyline vertex listing; a polyline with 35 vertices prints 20 vertex lines plus
    /// one "… còn 15 đỉnh nữa" line.
    /// </summary>
    public const int MaxVertexLines = 20;
    public override string Name => "LISTPROPERTIES";

    public override void Start(CommandContext ctx)
    {
        // Đối tượng đã chọn trước (noun-verb) được dump ngay; không có thì chuyển sang chọn từng cái.
        var preSelected = ctx.Document.SelectedEntities().ToList();
        // The command is not completed here; after dumping the pre-selection it stays active so
        // OnPoint can list further picks.
        if (preSelected.Count > 0)
        {
            Dump(ctx, preSelected);
            Prompt = "Chọn đối tượng khác (Enter kết thúc):";
            return;
        }
        Prompt = "Chọn đối tượng để xem thuộc tính:";
        ctx.Msg("LISTPROPERTIES — dump thuộc tính đầy đủ (Enter kết thúc)");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // The pick radius scales with the camera, so at Scale 0.5 a click reaches entities within
        // 4 units.
        var hit = ExpressToolSupport.Pick(ctx, point);
        if (hit is null)
        {
            ctx.Msg("LISTPROPERTIES: không có đối tượng tại điểm vừa chỉ.");
            // A miss keeps the command running so the user can click again.
            return CommandResult.Continue;
        }
        Dump(ctx, new[] { hit });
        Prompt = "Chọn đối tượng khác (Enter kết thúc):";
        return CommandResult.Continue;
    }

    /// <summary>
    /// OnPoint always returns Continue, so the pick loop runs until Enter.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>
    /// Entities are printed in the order given, then one footer with the count passed in (1 for a
    /// single pick).
    /// </summary>
    private static void Dump(CommandContext ctx, IReadOnlyList<Entity> entities)
    {
        foreach (var entity in entities)
        {
            foreach (var line in Describe(entity, ctx.Document))
                ctx.Msg(line);
        }
        ctx.Msg($"LISTPROPERTIES: {entities.Count} đối tượng.");
    }

    /// <summary>Sinh các dòng thuộc tính của một đối tượng. Public để kiểm thử độc lập UI.</summary>
    public static IReadOnlyList<string> Describe(Entity entity, ProjectDocument doc)
    {
        // The layer is matched by id; when none matches, the Layer line reads "(không rõ)" and no
        // lock marker is added.
        Layer? layer = doc.Layers.FirstOrDefault(l => l.Id == entity.LayerId);
        // The handle shown is the first 8 characters of the Id's string form, not the full id.
        List<string> lines = new()
        {
            $"--- {entity.EntityType}  handle={entity.Id.ToString()[..8]} ---",
            "  Layer        = " + (layer?.Name ?? "(không rõ)") + (layer?.IsLocked == true ? " (khoá)" : ""),
            "  Color        = " + AciColor.Describe(entity.ColorIndex),
            "  Linetype     = " + entity.LinetypeName,
            "  Lineweight   = " + FormatLineweight(entity.LineweightMm),
            $"  Transparency = {entity.Transparency}%",
            "  Phase        = " + entity.PhaseName + (entity.IsHidden ? " (đang ẩn)" : ""),
        };
        if (!string.IsNullOrWhiteSpace(entity.Hyperlink)) lines.Add("  Hyperlink    = " + entity.Hyperlink);
        // Only the count of XData entries is printed, and the line is left out when there are
        // none.
        var xdata = ExpressXDataStore.Entries(entity.Id);
        if (xdata.Count > 0) lines.Add($"  XData        = {xdata.Count} mục (xem XDLIST)");
        lines.AddRange(DescribeGeometry(entity));
        return lines;
    }

    /// <summary>Lineweight ≤ 0 → BYLAYER (0); khác → mm.</summary>
    public static string FormatLineweight(double mm)
        => mm <= 0 ? "BYLAYER (0)" : $"{mm:0.##} mm";

    /// <summary>Sinh phần thuộc tính geometry theo loại đối tượng. Pure-public để test.</summary>
public static IReadOnlyList<string> DescribeGeometry(Entity entity)
    {
        // The first case whose type matches wins; any type not listed falls to the snap-point
        // default.
        switch (entity)
        {
            case CadLine line:
            {
                // Angle is atan2 of the delta, normalized to [0, 360); Start (0,0) and End (-1,-1)
                // give -135°, printed as 225°, with Length 1.414.
                Vec2 d = line.End - line.Start;
                return new[]
                {
                    "  Start        = " + ExpressToolSupport.FormatPoint(line.Start),
                    "  End          = " + ExpressToolSupport.FormatPoint(line.End),
                    $"  Delta        = dX={d.X:0.###}  dY={d.Y:0.###}",
                    $"  Length       = {d.Length:0.###} mm",
                    $"  Angle        = {ExpressToolSupport.NormalizeDegrees(Math.Atan2(d.Y, d.X) * 180.0 / Math.PI):0.###}°",
                };
            }
            // Values derive from the radius alone: radius 10 gives diameter 20, circumference
            // 62.832 and area 314.159.
            case CadCircle circle:
                return new[]
                {
                    "  Center       = " + ExpressToolSupport.FormatPoint(circle.Center),
                    $"  Radius       = {circle.Radius:0.###} mm",
                    $"  Diameter     = {circle.Radius * 2.0:0.###} mm",
                    $"  Chu vi       = {Math.PI * 2.0 * circle.Radius:0.###} mm",
                    $"  Area         = {Math.PI * circle.Radius * circle.Radius:0.###} mm²",
                };
            case CadArc arc:
            {
                List<string> lines = new()
                {
                    "  Start        = " + ExpressToolSupport.FormatPoint(arc.Start),
                    "  Mid          = " + ExpressToolSupport.FormatPoint(arc.Mid),
                    "  End          = " + ExpressToolSupport.FormatPoint(arc.End),
                };
                // When no circle through the three points can be found, only Start, Mid and End
                // are printed.
                if (DimRadiusCommand.TryArcCircumcircle(arc, out Vec2 center, out double radius))
                {
                    // Sweep is signed and is printed as its absolute value plus a direction; with
                    // center (0,0), Start (1,0), Mid (0,1), End (-1,0) it is π, shown as 180° CCW
                    // and length 3.142, while Mid (0,-1) yields -π, shown as 180° CW.
                    double sweep = ExpressToolSupport.ArcSweepRad(arc, center);
                    lines.Add("  Center       = " + ExpressToolSupport.FormatPoint(center));
                    lines.Add($"  Radius       = {radius:0.###} mm");
                    lines.Add($"  Góc quét     = {Math.Abs(sweep) * 180.0 / Math.PI:0.###}° ({(sweep >= 0 ? "CCW" : "CW")})");
                    lines.Add($"  Chiều dài    = {Math.Abs(sweep) * radius:0.###} mm");
                }
                else
                {
                    lines.Add("  Center/Radius= không xác định (3 điểm thẳng hàng)");
                }
                return lines;
            }
            case CadPolyline pl:
            {
                List<string> lines = new()
                {
                    $"  Vertices     = {pl.Vertices.Count}",
                    "  Closed       = " + (pl.IsClosed ? "Yes" : "No"),
                    $"  Width        = {pl.Width:0.###} mm",
                    $"  Tổng chiều dài = {ExpressToolSupport.PolylineLength(pl):0.###} mm",
                };
                // Area is shown only for closed outlines of at least three vertices, or two joined
                // by arcs; it counts each arc's bulge and hides the winding direction.
                if (pl.IsClosed && (pl.Vertices.Count >= 3 || (pl.Vertices.Count == 2 && pl.HasArcs)))
                    lines.Add($"  Area         = {PolylinePathGeometry.ComputeArea(pl):0.###} mm²");
                // n is the smaller of the vertex count and MaxVertexLines, so short polylines list
                // every vertex.
                int n = Math.Min(pl.Vertices.Count, MaxVertexLines);
                for (int i = 0; i < n; i++)
                    lines.Add($"    [{i}] {ExpressToolSupport.FormatPoint(pl.Vertices[i])}");
                // The overflow line appears only when vertices were cut off by the cap.
                if (pl.Vertices.Count > n)
                    lines.Add($"    … còn {pl.Vertices.Count - n} đỉnh nữa");
                return lines;
            }
            // Rotation is normalized, so a stored -90 prints as 270°.
            case CadText text:
                return new[]
                {
                    "  Position     = " + ExpressToolSupport.FormatPoint(text.Position),
                    $"  Height       = {text.Height:0.###} mm",
                    $"  Rotation     = {ExpressToolSupport.NormalizeDegrees(text.RotationDeg):0.###}°",
                    $"  Justify      = {text.Justify}",
                    "  Multiline    = " + (text.IsMultiline ? $"Yes ({text.LineCount} dòng)" : "No"),
                    "  Content      = \"" + text.Content + "\"",
                };
            // RotationRad is converted to degrees before normalizing into [0, 360).
            case CadBlockReference block:
                return new[]
                {
                    "  Block name   = " + block.BlockName,
                    "  Insertion    = " + ExpressToolSupport.FormatPoint(block.Insertion),
                    $"  Scale        = {block.Scale:0.###}",
                    $"  Rotation     = {ExpressToolSupport.NormalizeDegrees(block.RotationRad * 180.0 / Math.PI):0.###}°",
                    $"  Attributes   = {block.AttributeValues.Count}",
                };
            // The arrow tip is taken as the first vertex; a leader with no vertices shows X=0 Y=0
            // instead of failing.
            case CadLeader leader:
                return new[]
                {
                    $"  Vertices     = {leader.Vertices.Count}",
                    "  Arrow tip    = " + ExpressToolSupport.FormatPoint(leader.Vertices.Count > 0 ? leader.Vertices[0] : Vec2.Zero),
                    "  Text anchor  = " + ExpressToolSupport.FormatPoint(leader.TextPosition),
                    $"  Text         = \"{leader.Text}\" (h={leader.TextHeight:0.###} mm)",
                };
            case CadMLeader mleader:
                return new[]
                {
                    "  Arrow point  = " + ExpressToolSupport.FormatPoint(mleader.ArrowPoint),
                    $"  Landing      = {ExpressToolSupport.FormatPoint(mleader.LandingPoint)} (dài {mleader.LandingLength:0.###} mm)",
                    $"  Text         = \"{mleader.Text}\" (h={mleader.TextHeight:0.###} mm)",
                };
            // For any other type only the snap-point count and the first and last snap points are
            // shown; with one snap point both lines show the same point.
            default:
                {
                    // Loại khác: liệt kê snap points.
                    var snaps = entity.GetSnapPoints().ToList();
                    List<string> lines = new() { $"  Snap points  = {snaps.Count}" };
                    if (snaps.Count > 0)
                    {
                        lines.Add("  Điểm đầu     = " + ExpressToolSupport.FormatPoint(snaps[0]));
                        lines.Add("  Điểm cuối    = " + ExpressToolSupport.FormatPoint(snaps[^1]));
                    }
                    return lines;
                }
        }
    }

}
