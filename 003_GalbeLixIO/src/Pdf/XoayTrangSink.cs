/*
 * Wraps another plot sink and rotates every incoming position about a fixed centre before
 * forwarding the call, so the wrapped sink receives already rotated geometry. The angle is turned
 * into cosine and sine once in the constructor. Points go through Xoay, while group offsets, which
 * are displacements, go through Huong without the centre. Rectangles become rotated polygons, text
 * gains the sheet angle, and viewports are refused unless the rotation is zero.
 */
using GalbeLix.Core.Geometry;

namespace GalbeLix.IO.Pdf;

/// <summary>Sink decorator: rotates the entire sheet (header/frame/content/text) about the page center by a given number of degrees.</summary>
/// <remarks>
/// Each coordinate entering the sink is rotated here before it is passed on, so the output holds the rotated geometry directly.
/// <see cref="IPlotSink.BeginViewport"/> is only allowed without rotation, because a rotated clip box stops being axis aligned.
/// </remarks>
public sealed class XoayTrangSink : IPlotSink
{
    private readonly IPlotSink _trong;
    private readonly Vec2 _tam;
    private readonly double _cos;
    private readonly double _sin;
    private readonly double _gocDo;

    public XoayTrangSink(IPlotSink trong, Vec2 tam, double gocDo)
    {
        _trong = trong;
        _tam = tam;
        _gocDo = gocDo;
        double rad = gocDo * Math.PI / 180d;
        _cos = Math.Cos(rad);
        _sin = Math.Sin(rad);
        // Snapping tiny values to zero makes multiples of 90° exact, which the exact comparison in
        // BeginViewport relies on.
        if (Math.Abs(_cos) < 1e-12) _cos = 0d;
        if (Math.Abs(_sin) < 1e-12) _sin = 0d;
    }

    /// <summary>
    /// At 90° (cos 0, sin 1) the vector (1, 0) becomes (0, −1), matching the negated text rotation
    /// applied by the SVG sink with y running down.
    /// </summary>
    private Vec2 Huong(Vec2 v) => new(v.X * _cos + v.Y * _sin, -v.X * _sin + v.Y * _cos);

    public Vec2 Xoay(Vec2 p) => _tam + Huong(p - _tam);

    /// <summary>
    /// Returns a new array; the caller's list is left unchanged.
    /// </summary>
    private IReadOnlyList<Vec2> Xoay(IReadOnlyList<Vec2> pts)
    {
        var ra = new Vec2[pts.Count];
        for (int i = 0; i < pts.Count; i++)
        {
            ra[i] = Xoay(pts[i]);
        }
        return ra;
    }

    public void BeginGroup(string? id = null, Vec2? translate = null, PlotPen? defaultPen = null)
        => _trong.BeginGroup(id, translate.HasValue ? Huong(translate.Value) : null, defaultPen);

    public void EndGroup() => _trong.EndGroup();

    public void BeginViewport(Vec2 clipMin, double clipWidth, double clipHeight, Vec2 pageCenter, double scale, Vec2 modelCenter)
    {
        // The viewport clip must stay axis-aligned, which only holds without rotation.
        if (_cos != 1 || _sin != 0)
        {
            throw new NotSupportedException("Không mở được khung nhìn bên trong một trang in xoay: ô cắt thẳng trục không còn thẳng trục sau khi xoay.");
        }

        _trong.BeginViewport(clipMin, clipWidth, clipHeight, pageCenter, scale, modelCenter);
    }

    public void EndViewport() => _trong.EndViewport();

    public void Line(Vec2 a, Vec2 b, PlotPen pen, PlotNumberFormat coords = PlotNumberFormat.ThreeDecimals)
        => _trong.Line(Xoay(a), Xoay(b), pen, coords);

    public void Polyline(IReadOnlyList<Vec2> points, PlotPen pen)
        => _trong.Polyline(Xoay(points), pen);

    public void Polygon(IReadOnlyList<Vec2> points, PlotPen pen, PlotFill fill)
        => _trong.Polygon(Xoay(points), pen, fill);

    public void Ellipse(IReadOnlyList<Vec2> outline, PlotPen pen, PlotFill fill)
        => _trong.Ellipse(Xoay(outline), pen, fill);

    /// <summary>
    /// Rotation preserves lengths and orientation, so radius and the arc flags pass through
    /// unchanged.
    /// </summary>
    public void Circle(Vec2 center, double radius, PlotPen? pen, PlotFill fill)
        => _trong.Circle(Xoay(center), radius, pen, fill);

    public void Arc(Vec2 start, Vec2 end, double radius, bool largeArc, bool sweepClockwise, PlotPen pen)
        => _trong.Arc(Xoay(start), Xoay(end), radius, largeArc, sweepClockwise, pen);

    public void Rect(Vec2 topLeft, double width, double height, PlotPen pen, PlotFill fill,
        PlotNumberFormat coords = PlotNumberFormat.ThreeDecimals)
        => _trong.Polygon(Xoay(new[]
        {
            topLeft,
            new Vec2(topLeft.X + width, topLeft.Y),
            new Vec2(topLeft.X + width, topLeft.Y + height),
            new Vec2(topLeft.X, topLeft.Y + height),
        }), pen, fill);

    public void Text(Vec2 at, string content, PlotTextStyle style)
        => _trong.Text(Xoay(at), content, style with { RotationDeg = style.RotationDeg + _gocDo });

    public void Gradient(IReadOnlyList<Vec2> points, PlotPen pen, PlotGradient gradient) =>
        _trong.Gradient(Xoay(points), pen,
            gradient with
            {
                AxisStart = gradient.AxisStart is { } gs ? Xoay(gs) : null,
                AxisEnd = gradient.AxisEnd is { } ge ? Xoay(ge) : null,
            });
}
