/*
 * Wraps another IPlotSink and multiplies the opacity of pens, coloured fills, text, Anh images and
 * gradients by `_mo` before forwarding each call. Shape geometry, groups and viewports pass
 * through unchanged. A missing pen, fill or text opacity counts as 1.0, so with `_mo` = 0.5 a pen
 * without opacity ends at 0.5 and a pen at 0.4 ends at 0.2. When wrappers are stacked, their
 * factors multiply.
 */
using GalbeLix.Core.Geometry;

namespace GalbeLix.IO.Pdf;

/// <summary>Sink bao nhân hệ số mờ vào nét/tô/chữ/ảnh/gradient trước khi chuyển xuống sink trong.
/// Tô không màu giữ nguyên.</summary>
internal sealed class TransparentPlotSink : IPlotSink
{
    private readonly IPlotSink _inner;
    /// <summary>
    /// The opacity multiplier taken from the constructor; it is applied as given, with no clamping
    /// here.
    /// </summary>
    private readonly double _mo;

    public TransparentPlotSink(IPlotSink inner, double opacity)
    {
        _inner = inner;
        _mo = opacity;
    }

    /// <summary>
    /// A null Opacity is treated as fully opaque before scaling; for example, null × 0.3 gives 0.3.
    /// </summary>
    private PlotPen Pen(PlotPen p) => p with { Opacity = (p.Opacity ?? 1.0) * _mo };
    /// <summary>
    /// A null pen stays null, so no stroke is created where none was requested.
    /// </summary>
    private PlotPen? Pen(PlotPen? p) => p.HasValue ? Pen(p.Value) : null;
    /// <summary>
    /// Fills without a colour are left alone, since there is nothing visible to fade.
    /// </summary>
    private PlotFill Fill(PlotFill f) => f.Color is null ? f : f with { Opacity = (f.Opacity ?? 1.0) * _mo };
    private PlotTextStyle Text(PlotTextStyle t) => t with { Opacity = (t.Opacity ?? 1.0) * _mo };

    public void BeginGroup(string? id = null, Vec2? translate = null, PlotPen? defaultPen = null) => _inner.BeginGroup(id, translate, Pen(defaultPen));
    public void EndGroup() => _inner.EndGroup();
    public bool VeDuocAnh => _inner.VeDuocAnh;
    /// <summary>
    /// DoDuc is multiplied directly with no null fallback, so an image at 0.8 with `_mo` = 0.5 is
    /// drawn at 0.4.
    /// </summary>
    public void Anh(PlotAnh anh) => _inner.Anh(anh with { DoDuc = anh.DoDuc * _mo });
    public void BeginViewport(Vec2 clipMin, double clipWidth, double clipHeight, Vec2 pageCenter, double scale, Vec2 modelCenter) => _inner.BeginViewport(clipMin, clipWidth, clipHeight, pageCenter, scale, modelCenter);
    public void EndViewport() => _inner.EndViewport();
    public void Line(Vec2 a, Vec2 b, PlotPen pen, PlotNumberFormat coords = PlotNumberFormat.ThreeDecimals) => _inner.Line(a, b, Pen(pen), coords);
    public void Polyline(IReadOnlyList<Vec2> points, PlotPen pen) => _inner.Polyline(points, Pen(pen));
    public void Polygon(IReadOnlyList<Vec2> points, PlotPen pen, PlotFill fill) => _inner.Polygon(points, Pen(pen), Fill(fill));
    public void Ellipse(IReadOnlyList<Vec2> outline, PlotPen pen, PlotFill fill) => _inner.Ellipse(outline, Pen(pen), Fill(fill));
    public void Circle(Vec2 center, double radius, PlotPen? pen, PlotFill fill) => _inner.Circle(center, radius, Pen(pen), Fill(fill));
    public void Arc(Vec2 start, Vec2 end, double radius, bool largeArc, bool sweepClockwise, PlotPen pen) => _inner.Arc(start, end, radius, largeArc, sweepClockwise, Pen(pen));
    public void Rect(Vec2 topLeft, double width, double height, PlotPen pen, PlotFill fill, PlotNumberFormat coords = PlotNumberFormat.ThreeDecimals) => _inner.Rect(topLeft, width, height, Pen(pen), Fill(fill), coords);
    public void Text(Vec2 at, string content, PlotTextStyle style) => _inner.Text(at, content, Text(style));
    /// <summary>
    /// The gradient's Opacity is scaled directly, and the pen is faded like every other stroke.
    /// </summary>
    public void Gradient(IReadOnlyList<Vec2> points, PlotPen pen, PlotGradient gradient)
        => _inner.Gradient(points, Pen(pen), gradient with { Opacity = gradient.Opacity * _mo });
}
