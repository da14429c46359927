/*
 * Converts one internal dimension into ACadSharp entities for DWG export. It picks the entity kind
 * by testing the dimension's flags in a fixed order: reflex angular, angular, radius, diameter,
 * ordinate, arc length, aligned, and finally linear. Each branch yields and then stops, so when
 * several flags are set the first match wins. The angular and arc-length branches fall back to
 * simpler geometry when the richer entity cannot be built.
 */
using ACadSharp.Entities;
using CSMath;

namespace GalbeLix.IO.Dwg;

public sealed partial class ACadSharpDwgExchange : IDwgExporter, IDwgImporter
{
    /// <summary>
    /// Iterator: nothing is built until the caller enumerates it. Every branch yields one entity,
    /// except the angular fallback, which yields three.
    /// </summary>
    private static IEnumerable<ACadSharp.Entities.Entity> Lap(GalbeLix.Core.Entities.CadDimension dim, GalbeLix.Core.Document.DimStyleLibrary dimStyles)
    {
        // Reflex is tested before plain angular because it also requires IsAngular. Start is the
        // vertex, End and DimLinePoint are the arm points, and TextPoint becomes the definition
        // point.
        if (dim.IsAngular && dim.IsReflex)
        {
            yield return new DimensionAngular3Pt { AngleVertex = new CSMath.XYZ(dim.Start.X, dim.Start.Y, 0), FirstPoint = new CSMath.XYZ(dim.End.X, dim.End.Y, 0), SecondPoint = new CSMath.XYZ(dim.DimLinePoint.X, dim.DimLinePoint.Y, 0), DefinitionPoint = new CSMath.XYZ(dim.TextPoint.X, dim.TextPoint.Y, 0) };
            yield break;
        }
        if (dim.IsAngular)
        {
            var cat = new CSMath.XYZ(dim.Start.X, dim.Start.Y, 0);
            var lsDim = new DimensionAngular2Line { FirstPoint = cat, SecondPoint = new CSMath.XYZ(dim.End.X, dim.End.Y, 0), AngleVertex = cat, DefinitionPoint = new CSMath.XYZ(dim.DimLinePoint.X, dim.DimLinePoint.Y, 0), DimensionArc = DiemCungTrongGoc(dim) };
            bool ok = false;
            // Reading Measurement probes whether the entity can compute its angle. A yield cannot
            // sit inside a try with a catch, so the result is kept in a flag and the yield happens
            // afterwards.
            try { _ = lsDim.Measurement; ok = true; }
            catch { ok = false; }
            if (ok)
            {
                yield return lsDim;
                yield break;
            }
            // Fallback: both arms are drawn as lines from the vertex, plus a text label.
            yield return new Line(cat, new CSMath.XYZ(dim.End.X, dim.End.Y, 0));
            yield return new Line(cat, new CSMath.XYZ(dim.DimLinePoint.X, dim.DimLinePoint.Y, 0));
            // Uses the dimension's own text height when it is positive, otherwise CaoChuCoDien.
            yield return new TextEntity
            {
                InsertPoint = new CSMath.XYZ(dim.TextPoint.X, dim.TextPoint.Y, 0),
                Value = GalbeLix.Core.Geometry.DimInspectGeometry.LabelText(dim, dimStyles, 0),
                Height = dim.TextHeightMm > 0 ? dim.TextHeightMm : CaoChuCoDien,
            };
            yield break;
        }
        // End is the centre and Start is the point on the arc. LeaderLength is the distance from
        // the centre to the dimension line point, for example 5 for (0,0) to (3,4).
        if (dim.IsRadius) { yield return new DimensionRadius { AngleVertex = new CSMath.XYZ(dim.End.X, dim.End.Y, 0), DefinitionPoint = new CSMath.XYZ(dim.Start.X, dim.Start.Y, 0), TextMiddlePoint = new CSMath.XYZ(dim.DimLinePoint.X, dim.DimLinePoint.Y, 0), IsTextUserDefinedLocation = true, LeaderLength = GalbeLix.Core.Geometry.Vec2.Distance(dim.End, dim.DimLinePoint) }; yield break; }
        if (dim.IsDiameter) { yield return new DimensionDiameter { AngleVertex = new CSMath.XYZ(dim.End.X, dim.End.Y, 0), DefinitionPoint = new CSMath.XYZ(dim.Start.X, dim.Start.Y, 0), TextMiddlePoint = new CSMath.XYZ(dim.DimLinePoint.X, dim.DimLinePoint.Y, 0), IsTextUserDefinedLocation = true }; yield break; }
        if (dim.IsOrdinate) { yield return new DimensionOrdinate { FeatureLocation = new CSMath.XYZ(dim.Start.X, dim.Start.Y, 0), LeaderEndpoint = new CSMath.XYZ(dim.DimLinePoint.X, dim.DimLinePoint.Y, 0), IsOrdinateTypeX = dim.IsOrdinateX, DefinitionPoint = new CSMath.XYZ(0, 0, 0) }; yield break; }
        if (dim.IsArcLength)
        {
            // TaoKichThuocCung may return null. In that case an aligned dimension between the
            // endpoints is exported instead, so it measures the straight distance.
            var caoDim = TaoKichThuocCung(dim, dimStyles);
            if (caoDim is not null) { yield return caoDim; yield break; }
            yield return new DimensionAligned(new CSMath.XYZ(dim.Start.X, dim.Start.Y, 0), new CSMath.XYZ(dim.End.X, dim.End.Y, 0)) { DefinitionPoint = new CSMath.XYZ(dim.DimLinePoint.X, dim.DimLinePoint.Y, 0) };
            yield break;
        }
        if (dim.Aligned)
        {
            var al = new DimensionAligned(new CSMath.XYZ(dim.Start.X, dim.Start.Y, 0), new CSMath.XYZ(dim.End.X, dim.End.Y, 0)) { DefinitionPoint = new CSMath.XYZ(dim.DimLinePoint.X, dim.DimLinePoint.Y, 0) };
            if (dim.TextPosition is { } tm) { al.IsTextUserDefinedLocation = true; al.TextMiddlePoint = new CSMath.XYZ(tm.X, tm.Y, 0); }
            yield return al;
            yield break;
        }

        // Rotation follows Start→End: (0,0)→(0,5) gives π/2. Coincident points fail the length
        // guard and get 0.
        var dir = (dim.End - dim.Start).Normalized();
        double angle = dir.Length > 1e-9 ? Math.Atan2(dir.Y, dir.X) : 0;

        var (ex1, ex2) = dim.ExtensionOrigins();
        var ld = new DimensionLinear { FirstPoint = new CSMath.XYZ(ex1.X, ex1.Y, 0), SecondPoint = new CSMath.XYZ(ex2.X, ex2.Y, 0) };
        ld.DefinitionPoint = new CSMath.XYZ(dim.DimLinePoint.X, dim.DimLinePoint.Y, 0);
        ld.Rotation = angle;
        // Text is placed explicitly only when TextPosition is set.
        if (dim.TextPosition is { } tp) { ld.IsTextUserDefinedLocation = true; ld.TextMiddlePoint = new CSMath.XYZ(tp.X, tp.Y, 0); }
        yield return ld;
    }
}
