/*
 * Checks each drawing command's geometry: line chains, closed and arc polylines, circles by radius
 * and diameter, three-point arcs, rectangles, polygons, ellipses, splines, MEASURE points and
 * REGION conversion.
 */
using GalbeLix.Core.Entities;
using static GalbeLix.Tests.Commands.LenhPhien;

namespace GalbeLix.Tests.Commands;

public class DrawCommandTests
{
    [Fact]
    public void LineChainsSegmentsUntilEnter()
    {
        // Three points give two segments, and the Enter ends the chain.
        var s = new LenhPhien().Run("LINE", P(0, 0), P(100, 0), P(100, 50), "");
        var l = s.All<CadLine>();
        Assert.Equal(2, l.Count);
        Assert.Equal(P(100, 50), l[1].End);
    }

    [Fact]
    public void PlineCloseMakesClosedPolyline()
    {
        // C closes the polyline with three vertices; the closing edge comes from IsClosed, not
        // from a fourth vertex.
        var pl = new LenhPhien().Run("PLINE", P(0, 0), P(100, 0), P(100, 100), "C").One<CadPolyline>();
        Assert.True(pl.IsClosed);
        Assert.Equal(3, pl.Vertices.Count);
    }

    [Fact]
    public void PlineArcFollowsTangentOfPreviousArc()
    {
        // The arc leaves (100,0) heading +X toward (200,100), a 90° counter-clockwise sweep, so
        // bulge = tan(90°/4) = tan(π/8). The next arc starts heading +Y toward (300,200), a 90°
        // clockwise sweep, giving −tan(π/8).
        var pl = new LenhPhien().Run("PLINE", P(0, 0), P(100, 0), "A", P(200, 100), P(300, 200), "").One<CadPolyline>();
        Assert.Equal(Math.Tan(Math.PI / 8), pl.Bulges[1], 6);
        Assert.Equal(-Math.Tan(Math.PI / 8), pl.Bulges[2], 6);
    }

    [Fact]
    public void CircleCenterRadiusAndDiameter()
    {
        // "D" switches to diameter, so 40 gives a radius of 20.
        var s = new LenhPhien().Run("CIRCLE", P(10, 10), "25").Run("CIRCLE", P(0, 0), "D", "40");
        var c = s.All<CadCircle>();
        Assert.Equal(25, c[0].Radius, 6);
        Assert.Equal(20, c[1].Radius, 6);
    }

    [Fact]
    public void CircleDiameterByPickedPoint()
    {
        // The picked point sets the diameter as the distance from the centre, 40, so the radius is
        // 20.
        var c = new LenhPhien().Run("CIRCLE", P(0, 0), "D", P(40, 0)).One<CadCircle>();
        Assert.Equal(20, c.Radius, 6);
    }

    [Fact]
    public void ArcThroughThreePoints()
    {
        var a = new LenhPhien().Run("ARC", P(0, 0), P(50, 50), P(100, 0)).One<CadArc>();
        Assert.Equal(P(100, 0), a.End);
    }

    [Fact]
    public void RectangFromTwoCorners()
    {
        var pl = new LenhPhien().Run("RECTANG", P(0, 0), P(200, 100)).One<CadPolyline>();
        Assert.True(pl.IsClosed);
        Assert.Equal(4, pl.Vertices.Count);
        Assert.Contains(P(200, 100), pl.Vertices);
    }

    [Fact]
    public void PolygonInscribedHexagon()
    {
        // Inscribed with radius 50 puts each vertex 50 from the origin centre, which is each
        // vertex vector's Length.
        var pl = new LenhPhien().Run("POLYGON", "6", P(0, 0), "I", "50").One<CadPolyline>();
        Assert.Equal(6, pl.Vertices.Count);
        Assert.All(pl.Vertices, v => Assert.Equal(50, v.Length, 6));
    }

    [Fact]
    public void EllipseFromAxisEndpoints()
    {
        // The axis endpoints put the centre at their midpoint (50,0), and the third point's
        // distance of 20 from that axis is the minor radius.
        var e = new LenhPhien().Run("ELLIPSE", P(0, 0), P(100, 0), P(50, 20)).One<CadEllipse>();
        Assert.Equal(P(50, 0), e.Center);
        Assert.Equal(20, e.MinorRadius, 6);
    }

    [Fact]
    public void SplineThroughFitPoints()
    {
        var sp = new LenhPhien().Run("SPLINE", P(0, 0), P(50, 40), P(100, 0), P(150, 40), "").One<CadSpline>();
        // Only a lower bound on the control points is checked.
        Assert.True(sp.ControlPoints.Count >= 4);
    }

    [Fact]
    public void MeasurePlacesPointsAtIntervals()
    {
        var s = new LenhPhien().Run("LINE", P(0, 0), P(100, 0), "").Run("MEASURE", P(50, 0), "30");
        Assert.Equal(new[] { 30.0, 60, 90 }, s.All<CadPoint>().Select(p => Math.Round(p.Position.X, 6)));
    }

    [Fact]
    public void RegionReplacesClosedPolyline()
    {
        // REGION replaces the rectangle with a hatch flagged as a region whose boundary has the
        // rectangle's 4 vertices.
        var s = new LenhPhien().Run("RECTANG", P(0, 0), P(200, 100)).Run("REGION", "ALL", "");
        Assert.Empty(s.All<CadPolyline>());
        var r = s.One<CadHatch>();
        Assert.True(r.IsRegion);
        Assert.Equal(4, r.Boundary.Count);
    }
}
