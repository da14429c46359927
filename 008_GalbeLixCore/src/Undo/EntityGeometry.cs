/*
 * Copies the shape and display settings of one entity onto another so that the target matches the
 * source. CopyAll pairs entities by list position and hands each pair to CopyGeom. CopyGeom first
 * sets the visual properties shared by every kind. It then copies the kind-specific fields through
 * a type switch when both entities are the same listed kind. Any other pair goes to the target's
 * own ApplyGeometryFrom. List and dictionary fields are copied into new collections so that the
 * two entities never hold the same collection object.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Undo;

/// <summary>
/// Chép hình dạng và thuộc tính hiển thị giữa hai entity cùng loại.
/// Loại không được liệt kê ở đây thì giao cho
/// <see cref="Entity.ApplyGeometryFrom"/>.
/// </summary>
public static class EntityGeometry
{
    /// <summary>
    /// Chép hình dạng từng phần tử tương ứng, so khớp theo vị trí trong
    /// hai danh sách; dừng ở danh sách ngắn hơn.
    /// </summary>
    public static void CopyAll(IReadOnlyList<Entity> from, IReadOnlyList<Entity> to)
    {
        // The loop runs to the shorter count: with 3 sources and 2 targets, indexes 0 and 1 are
        // copied and the third source is ignored. An empty list on either side copies nothing.
        for (int i = 0; i < from.Count && i < to.Count; i++)
            CopyGeom(from[i], to[i]);
    }

    /// <summary>Chép hình dạng của 1 entity sang entity khác cùng loại.</summary>
    public static void CopyGeom(Entity from, Entity to)
    {
        // Thuộc tính thị giác chung — không gắn chủng loại, áp mọi nơi.
        to.PhaseName = from.PhaseName;
        // These assignments run before the switch, so every pair gets them, including mismatched
        // kinds that end up in the default branch.
        to.LinetypeName = from.LinetypeName;
        to.ColorIndex = from.ColorIndex;
        to.TrueColorRgb = from.TrueColorRgb;
        to.Transparency = from.Transparency;
        to.TransparencyMode = from.TransparencyMode;

        // Each case matches only when the target is the same kind as the source. A line paired
        // with a circle matches no case and reaches the default branch.
        switch (from) {
            case CadLine   l when to is CadLine   l2:
                // Besides the 2D end points, the separate Z values of both ends are copied, so
                // elevation follows the shape.
                l2.Start = l.Start; l2.End = l.End; l2.StartZ = l.StartZ; l2.EndZ = l.EndZ; break;
            case CadPolyline pl when to is CadPolyline pl2:
                // A new list is built so that later edits to one polyline's vertices or bulges do
                // not change the other polyline.
                pl2.Vertices = new List<Vec2>(pl.Vertices);
                pl2.Bulges   = new List<double>(pl.Bulges);
                pl2.IsClosed = pl.IsClosed; pl2.Width = pl.Width;
                pl2.StartWidths = new List<double>(pl.StartWidths);
                pl2.EndWidths   = new List<double>(pl.EndWidths);
                pl2.LinetypeGen = pl.LinetypeGen;
                break;
            case CadCircle c when to is CadCircle c2:
                c2.Center = c.Center; c2.Radius = c.Radius;
                break;
            case CadEllipse e when to is CadEllipse e2:
                e2.Center = e.Center; e2.MajorAxisEnd = e.MajorAxisEnd;
                e2.MinorRadius = e.MinorRadius; e2.StartParam = e.StartParam; e2.EndParam = e.EndParam;
                break;
            case CadXline x when to is CadXline x2:
                x2.Point = x.Point; x2.Direction = x.Direction;
                break;
            case CadRay r when to is CadRay r2:
                r2.Point = r.Point; r2.Direction = r.Direction;
                break;
            case CadPoint pt when to is CadPoint pt2:
                pt2.Position = pt.Position;
                break;
            case CadSpline s when to is CadSpline s2:
                // The spline's fields are not copied here; the target spline copies itself from
                // the source through its own method.
                s2.ChepHinhTu(s);
                break;
            case CadMline ml when to is CadMline ml2:
                // Vertices get a fresh list, as for polylines, and the width goes with them.
                ml2.Vertices = new List<Vec2>(ml.Vertices); ml2.Width = ml.Width;
                break;
            case CadArc a when to is CadArc a2:
                a2.Start = a.Start; a2.Mid = a.Mid; a2.End = a.End;
                break;
            case CadText t when to is CadText t2:
                t2.Position = t.Position; t2.Content = t.Content; t2.Height = t.Height;
                t2.Justify = t.Justify; t2.VerticalJustify = t.VerticalJustify; t2.RotationDeg = t.RotationDeg;
                t2.IsMultiline = t.IsMultiline; t2.WidthFactor = t.WidthFactor; t2.Mirror = t.Mirror;
                t2.StyleName = t.StyleName; t2.WrapWidthMm = t.WrapWidthMm; t2.LineSpacingFactor = t.LineSpacingFactor;
                t2.ColumnCount = t.ColumnCount; t2.ColumnGutterMm = t.ColumnGutterMm; t2.ColumnHeightMm = t.ColumnHeightMm;
                break;
            case CadAttributeDef ad when to is CadAttributeDef ad2:
                ad2.Position = ad.Position; ad2.Tag = ad.Tag; ad2.Prompt = ad.Prompt;
                ad2.DefaultValue = ad.DefaultValue; ad2.Height = ad.Height;
                ad2.Justify = ad.Justify; ad2.VerticalJustify = ad.VerticalJustify;
                ad2.RotationDeg = ad.RotationDeg; ad2.Mirror = ad.Mirror;
                break;
            case CadField f when to is CadField f2:
                // CachedText đi cùng vật, để trường vẫn có giá trị hiển thị.
                f2.Position = f.Position; f2.Kind = f.Kind; f2.Height = f.Height; f2.Justify = f.Justify;
                // RefreshRevision is copied together with the cached text, so both values on the
                // target come from the same source state.
                f2.CachedText = f.CachedText; f2.RefreshRevision = f.RefreshRevision;
                break;
            case CadTable tbl when to is CadTable tbl2:
                tbl2.Insertion = tbl.Insertion; tbl2.Rows = tbl.Rows; tbl2.Cols = tbl.Cols;
                tbl2.CellWidth = tbl.CellWidth; tbl2.CellHeight = tbl.CellHeight; tbl2.TextHeightMm = tbl.TextHeightMm;
                tbl2.StyleName = tbl.StyleName; tbl2.HasTitleRow = tbl.HasTitleRow; tbl2.HasHeaderRow = tbl.HasHeaderRow;
                // A null style list stays null on the target instead of becoming an empty list.
                tbl2.RowCellStyles = tbl.RowCellStyles is null ? null : new List<string>(tbl.RowCellStyles);
                // Rows and Cols are plain assignments, and the cell list is copied as it stands.
                // The target therefore keeps exactly the source's cell count, with no resizing.
                tbl2.Cells = new List<string>(tbl.Cells);
                break;
            case CadDimension d when to is CadDimension d2:
                d2.Start = d.Start; d2.End = d.End; d2.DimLinePoint = d.DimLinePoint;
                d2.Aligned = d.Aligned; d2.ExtOriginStart = d.ExtOriginStart; d2.ExtOriginEnd = d.ExtOriginEnd;
                d2.JogCenter = d.JogCenter; d2.JogLocation = d.JogLocation;
                // The association fields copy identifiers only, so the target dimension refers to
                // the same host entities and segment as the source.
                d2.AssocHostId = d.AssocHostId; d2.AssocHostSegment = d.AssocHostSegment;
                d2.AssocLast1 = d.AssocLast1; d2.AssocLast2 = d.AssocLast2;
                d2.IsRadius = d.IsRadius; d2.IsDiameter = d.IsDiameter; d2.IsAngular = d.IsAngular;
                d2.IsReflex = d.IsReflex;
                d2.IsOrdinate = d.IsOrdinate; d2.IsOrdinateX = d.IsOrdinateX; d2.OrdinateDatum = d.OrdinateDatum;
                d2.TextPoint = d.TextPoint; d2.TextPosition = d.TextPosition; d2.TextOverride = d.TextOverride;
                d2.HostWallId = d.HostWallId;
                d2.AssociatedEntityId = d.AssociatedEntityId;
                d2.TextHeightMm = d.TextHeightMm; d2.ArrowSizeMm = d.ArrowSizeMm; d2.StyleName = d.StyleName;
                d2.IsArcLength = d.IsArcLength; d2.ArcMid = d.ArcMid;
                d2.HasArcLeader = d.HasArcLeader;
                d2.IsArcPartial = d.IsArcPartial;
                d2.DimBreakEnabled = d.DimBreakEnabled;
                // The break spans get a new list so that adding or removing breaks on one
                // dimension leaves the other unchanged.
                d2.DimBreaks = new List<DimBreakSpan>(d.DimBreaks);
                d2.JogOffsetMm = d.JogOffsetMm;
                d2.InspectEnabled = d.InspectEnabled; d2.InspectLabel = d.InspectLabel;
                // The copy always compares keys case-insensitively, whatever comparer the source
                // uses. If the source holds two keys that differ only in case, this constructor
                // throws an ArgumentException because of the duplicate key.
                d2.StyleOverrides = new Dictionary<string, string>(d.StyleOverrides, StringComparer.OrdinalIgnoreCase);
                break;
            case CadLeader ld when to is CadLeader ld2:
                // The vertex list is copied fresh, while text, arrow and the left, right and
                // underline flags are plain assignments.
                ld2.Vertices = new List<Vec2>(ld.Vertices); ld2.Text = ld.Text; ld2.TextHeight = ld.TextHeight;
                ld2.ArrowKind = ld.ArrowKind;
                ld2.ArrowSizeMm = ld.ArrowSizeMm;
                ld2.GanChuTrai = ld.GanChuTrai;
                ld2.GanChuPhai = ld.GanChuPhai;
                ld2.GachChanDongCuoi = ld.GachChanDongCuoi;
                break;
            case CadMLeader ml when to is CadMLeader ml2:
                // Only the extra arrow points need a new list; the main arrow point and landing
                // values are single values.
                ml2.ArrowPoint = ml.ArrowPoint; ml2.ExtraArrowPoints = new List<Vec2>(ml.ExtraArrowPoints);
                ml2.LandingPoint = ml.LandingPoint; ml2.LandingLength = ml.LandingLength;
                ml2.Text = ml.Text; ml2.TextHeight = ml.TextHeight;
                break;
            case CadTolerance tol when to is CadTolerance tol2:
                tol2.Position = tol.Position; tol2.Content = tol.Content; tol2.TextHeight = tol.TextHeight;
                break;
            case CadPdfUnderlay pdf when to is CadPdfUnderlay pdf2:
                pdf2.Path = pdf.Path; pdf2.Insertion = pdf.Insertion; pdf2.Scale = pdf.Scale;
                pdf2.Page = pdf.Page; pdf2.ClipMin = pdf.ClipMin; pdf2.ClipMax = pdf.ClipMax;
                // Brightness, contrast and fade are copied only for PDF underlays, beside the
                // path, placement, page and clip window.
                pdf2.Brightness = pdf.Brightness; pdf2.Contrast = pdf.Contrast; pdf2.Fade = pdf.Fade;
                break;
            case CadDwfUnderlay dwf when to is CadDwfUnderlay dwf2:
                dwf2.Path = dwf.Path; dwf2.Insertion = dwf.Insertion; dwf2.Scale = dwf.Scale;
                dwf2.Page = dwf.Page; dwf2.ClipMin = dwf.ClipMin; dwf2.ClipMax = dwf.ClipMax;
                break;
            case CadDgnUnderlay dgn when to is CadDgnUnderlay dgn2:
                dgn2.Path = dgn.Path; dgn2.Insertion = dgn.Insertion; dgn2.Scale = dgn.Scale;
                dgn2.ClipMin = dgn.ClipMin; dgn2.ClipMax = dgn.ClipMax;
                break;
            default:
                // Loại khác, hoặc hai loại không khớp: để entity tự chép.
                to.ApplyGeometryFrom(from);
                break;
        }
    }
}
