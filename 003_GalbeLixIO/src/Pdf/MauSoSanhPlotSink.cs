/*
 * Wraps another IPlotSink and forwards every call, swapping in the single colour `_mau` for each
 * pen, each fill that has a colour, the text fill and both gradient stops. Anything without a
 * colour, such as group ids, translations, point lists and viewport geometry, passes through
 * unchanged. BeginViewport and EndViewport are forwarded as-is, so everything drawn between them
 * is recoloured too. Anh calls go down untouched, so only vector output is tinted.
 */
using GalbeLix.Core.Geometry;

namespace GalbeLix.IO.Pdf;

/// <summary>Ghi đè màu của mọi nét/chữ/tô/gradient trong sink bao — ảnh raster giữ nguyên màu chính nó.
/// Khung nhìn chỉ được chuyển tiếp, nên nét bên trong khung nhìn cũng bị nhuốm.</summary>
internal sealed class MauSoSanhPlotSink : IPlotSink
{
    /// <summary>
    /// The one colour substituted everywhere; it is private and assigned only in the constructor.
    /// </summary>
    private PlotColor _mau;
    private readonly IPlotSink _inner;

    public MauSoSanhPlotSink(IPlotSink inner, PlotColor mau)
    {
        _mau = mau;
        _inner = inner;
    }

    /// <summary>
    /// `with` copies the pen and replaces only Color, so width and every other pen field carry over
    /// unchanged.
    /// </summary>
    private PlotPen Pen(PlotPen p) => p with { Color = _mau };
    /// <summary>
    /// A null pen stays null, so a missing default or circle pen does not turn into a coloured
    /// stroke.
    /// </summary>
    private PlotPen? Pen(PlotPen? p) => p.HasValue ? Pen(p.Value) : null;
    /// <summary>
    /// A fill whose Color is null, such as PlotFill.None, is returned as-is so unfilled shapes do
    /// not gain a solid fill.
    /// </summary>
    private PlotFill Fill(PlotFill f) => f.Color is null ? f : f with { Color = _mau };

    public void BeginGroup(string? id = null, Vec2? translate = null, PlotPen? defaultPen = null) => _inner.BeginGroup(id, translate, Pen(defaultPen));
    public void EndGroup() => _inner.EndGroup();
    public bool VeDuocAnh => _inner.VeDuocAnh;
    public void Anh(PlotAnh anh) => _inner.Anh(anh);  // ảnh raster giữ màu gốc — chỉ hình học vectơ bị nhuốm
    public void BeginViewport(Vec2 clipMin, double clipWidth, double clipHeight, Vec2 pageCenter, double scale, Vec2 modelCenter)
        => _inner.BeginViewport(clipMin, clipWidth, clipHeight, pageCenter, scale, modelCenter);
    public void EndViewport() => _inner.EndViewport();
    public void Line(Vec2 a, Vec2 b, PlotPen pen, PlotNumberFormat coords = PlotNumberFormat.ThreeDecimals) => _inner.Line(a, b, Pen(pen), coords);
    public void Polyline(IReadOnlyList<Vec2> points, PlotPen pen) => _inner.Polyline(points, Pen(pen));
    public void Polygon(IReadOnlyList<Vec2> points, PlotPen pen, PlotFill fill) => _inner.Polygon(points, Pen(pen), Fill(fill));
    public void Ellipse(IReadOnlyList<Vec2> outline, PlotPen pen, PlotFill fill) => _inner.Ellipse(outline, Pen(pen), Fill(fill));
    public void Circle(Vec2 center, double radius, PlotPen? pen, PlotFill fill) => _inner.Circle(center, radius, Pen(pen), Fill(fill));
    public void Arc(Vec2 start, Vec2 end, double radius, bool largeArc, bool sweepClockwise, PlotPen pen)
        => _inner.Arc(start, end, radius, largeArc, sweepClockwise, Pen(pen));
    public void Rect(Vec2 topLeft, double width, double height, PlotPen pen, PlotFill fill, PlotNumberFormat coords = PlotNumberFormat.ThreeDecimals)
        => _inner.Rect(topLeft, width, height, Pen(pen), Fill(fill), coords);
    /// <summary>
    /// Text keeps its size and other style fields; only Fill is replaced with `_mau`.
    /// </summary>
    public void Text(Vec2 at, string content, PlotTextStyle style) => _inner.Text(at, content, style with { Fill = _mau });
    /// <summary>
    /// Setting both Start and End to `_mau` turns any gradient into a flat area of that one colour.
    /// </summary>
    public void Gradient(IReadOnlyList<Vec2> points, PlotPen pen, PlotGradient gradient)
        => _inner.Gradient(points, Pen(pen), gradient with { Start = _mau, End = _mau });
}
