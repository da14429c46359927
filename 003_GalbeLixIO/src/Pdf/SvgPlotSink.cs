/*
 * Writes vector drawing calls as SVG markup, one element per call, each on its own line of the
 * wrapped StreamWriter. BeginGroup/EndGroup and BeginViewport/EndViewport open and close nested g
 * elements, so callers must pair them in order; a viewport opens two groups and its end closes
 * two. Two counters give each clip path and gradient an id unique within this sink instance. Shape
 * methods share AppendFill, AppendStroke and AppendOpacity for styling, and numbers are formatted
 * through N, F4 or F6. Raster images are redrawn with SkiaSharp and embedded inline as PNG data
 * URIs.
 */
using System.Globalization;
using System.Linq;
using System.Text;
using GalbeLix.Core.Geometry;
using SkiaSharp;

namespace GalbeLix.IO.Pdf;

/// <summary>
/// Implementation of <see cref="IPlotSink"/> that writes SVG markup.
/// </summary>
public sealed class SvgPlotSink(StreamWriter writer) : IPlotSink
{
    private readonly StreamWriter _sw = writer;
    /// <summary>
    /// Incremented before use, so the first gradient id ends in 1; ids repeat across separate sink
    /// instances.
    /// </summary>
    private int _gradientSeq;
    private int _viewportSeq;
    /// <summary>
    /// Upper bound in pixels for either side of an embedded raster, applied in Anh.
    /// </summary>
    private const int CanhNhungToiDa = 2048;

    /// <summary>
    /// Only colour, width and opacity of the default pen are written here; children that write
    /// their own stroke attributes override them. Must be matched by EndGroup.
    /// </summary>
    public void BeginGroup(string? id = null, Vec2? translate = null, PlotPen? defaultPen = null)
    {
        var extra = new StringBuilder("<g");
        if (id is not null) extra.Append($" id=\"{id}\"");
        if (translate is { } t) extra.Append($" transform=\"translate({N(t.X, PlotNumberFormat.ThreeDecimals)},{N(t.Y, PlotNumberFormat.ThreeDecimals)})\"");
        if (defaultPen is { } pen)
        {
            extra.Append($" stroke=\"{pen.Color.Svg}\"");
            if (pen.Width is { } width) extra.Append($" stroke-width=\"{N(width, PlotNumberFormat.ThreeDecimals)}\"");
            AppendOpacity(extra, "stroke-opacity", pen.Opacity);
        }
        extra.Append('>');
        _sw.WriteLine(extra.ToString());
    }

    public void EndGroup() => _sw.WriteLine("</g>");

    public void BeginViewport(Vec2 clipMin, double clipWidth, double clipHeight, Vec2 pageCenter, double scale, Vec2 modelCenter)
    {
        // The viewport occupies clipWidth×clipHeight mm on the page;
        // anything outside it is clipped.
        var clipId = $"vpclip{++_viewportSeq}";
        // The clip rectangle is in page coordinates and is written before the group that refers to
        // it by url(#id).
        _sw.WriteLine($"<clipPath id=\"{clipId}\"><rect x=\"{N(clipMin.X, PlotNumberFormat.ThreeDecimals)}\" y=\"{N(clipMin.Y, PlotNumberFormat.ThreeDecimals)}\" width=\"{N(clipWidth, PlotNumberFormat.ThreeDecimals)}\" height=\"{N(clipHeight, PlotNumberFormat.ThreeDecimals)}\"/></clipPath>");
        _sw.WriteLine($"<g clip-path=\"url(#{clipId})\">");
        // SVG applies the rightmost transform first: the point is shifted by (-modelCenter.X,
        // +modelCenter.Y), scaled, then moved by pageCenter. E.g. modelCenter.X 10, scale 2,
        // pageCenter.X 100: model x 12 lands at 100 + 2·2 = 104. F6 keeps small scales precise.
        _sw.WriteLine($"<g transform=\"translate({F4(pageCenter.X)},{F4(pageCenter.Y)}) scale({F6(scale)}) translate({F4(-modelCenter.X)},{F4(modelCenter.Y)})\">");
    }

    /// <summary>
    /// Closes the transform group and then the clip group opened by BeginViewport; the clipPath
    /// element was already self-closed.
    /// </summary>
    public void EndViewport()
    {
        _sw.WriteLine("</g>");
        _sw.WriteLine("</g>");
    }

    /// <summary>
    /// coords sets the precision of the endpoints only; stroke width is always written at three
    /// decimals.
    /// </summary>
    public void Line(Vec2 a, Vec2 b, PlotPen pen, PlotNumberFormat coords = PlotNumberFormat.ThreeDecimals)
    {
        var sb = new StringBuilder($"<line x1=\"{N(a.X, coords)}\" y1=\"{N(a.Y, coords)}\" x2=\"{N(b.X, coords)}\" y2=\"{N(b.Y, coords)}\"");
        AppendStroke(sb, pen);
        sb.Append("/>");
        _sw.WriteLine(sb.ToString());
    }

    public void Polyline(IReadOnlyList<Vec2> points, PlotPen pen)
    {
        // fill is set to none because SVG fills an open polyline black by default.
        var sb = new StringBuilder($"<polyline points=\"{Points(points)}\" fill=\"none\"");
        AppendStroke(sb, pen);
        sb.Append("/>");
        _sw.WriteLine(sb.ToString());
    }

    public void Polygon(IReadOnlyList<Vec2> points, PlotPen pen, PlotFill fill)
    {
        var sb = new StringBuilder($"<polygon points=\"{Points(points)}\"");
        AppendFill(sb, fill);
        AppendStroke(sb, pen);
        sb.Append("/>");
        _sw.WriteLine(sb.ToString());
    }

    /// <summary>
    /// The outline is already tessellated by the caller, so it is written as a polygon.
    /// </summary>
    public void Ellipse(IReadOnlyList<Vec2> outline, PlotPen pen, PlotFill fill) => Polygon(outline, pen, fill);

    /// <summary>
    /// With no pen no stroke attribute is written, leaving SVG's default of no stroke.
    /// </summary>
    public void Circle(Vec2 center, double radius, PlotPen? pen, PlotFill fill)
    {
        var sb = new StringBuilder($"<circle cx=\"{N(center.X, PlotNumberFormat.ThreeDecimals)}\" cy=\"{N(center.Y, PlotNumberFormat.ThreeDecimals)}\" r=\"{N(radius, PlotNumberFormat.ThreeDecimals)}\"");
        AppendFill(sb, fill);
        if (pen is { } p)
        {
            AppendStroke(sb, p);
        }
        sb.Append("/>");
        _sw.WriteLine(sb.ToString());
    }

    /// <summary>
    /// Emits an SVG arc command with equal radii and zero x-axis rotation; if radius is too small
    /// for the chord, SVG renderers enlarge it to fit.
    /// </summary>
    public void Arc(Vec2 start, Vec2 end, double radius, bool largeArc, bool sweepClockwise, PlotPen pen)
    {
        int largeFlag = largeArc ? 1 : 0;
        int sweepFlag = sweepClockwise ? 1 : 0;
        var sb = new StringBuilder(
            $"<path d=\"M {N(start.X, PlotNumberFormat.ThreeDecimals)} {N(start.Y, PlotNumberFormat.ThreeDecimals)} A {N(radius, PlotNumberFormat.ThreeDecimals)} {N(radius, PlotNumberFormat.ThreeDecimals)} 0 {largeFlag} {sweepFlag} {N(end.X, PlotNumberFormat.ThreeDecimals)} {N(end.Y, PlotNumberFormat.ThreeDecimals)}\" fill=\"none\"");
        AppendStroke(sb, pen);
        sb.Append("/>");
        _sw.WriteLine(sb.ToString());
    }

    public void Rect(Vec2 topLeft, double width, double height, PlotPen pen, PlotFill fill,
        PlotNumberFormat coords = PlotNumberFormat.ThreeDecimals)
    {
        // Axis-aligned shapes (frame, section bands) may use their own coordinate precision.
        var sb = new StringBuilder(
            $"<rect x=\"{N(topLeft.X, coords)}\" y=\"{N(topLeft.Y, coords)}\" width=\"{N(width, coords)}\" height=\"{N(height, coords)}\"");
        AppendFill(sb, fill);
        AppendStroke(sb, pen);
        sb.Append("/>");
        _sw.WriteLine(sb.ToString());
    }

    public void Text(Vec2 at, string content, PlotTextStyle style)
    {
        // Empty or null content writes nothing at all.
        if (string.IsNullOrEmpty(content)) return;
        // Page y runs down: the CCW rotation is negated; mirror, oblique and width factor act in
        // the text's own frame, whose origin is the baseline start.
        var tf = new StringBuilder($"translate({N(at.X, style.PositionFormat)},{N(at.Y, style.PositionFormat)})");
        // Transforms apply right to left: width factor, oblique, mirrors, rotation, then the move
        // to the baseline start.
        if (style.RotationDeg != 0) tf.Append($" rotate({F4(-style.RotationDeg)})");
        // Maps x to lat − x, a mirror about x = lat/2; with lat 20, x 5 becomes 15.
        if (style.MirrorAxisX is { } lat) tf.Append($" translate({F4(lat)},0) scale(-1,1)");
        if (style.MirrorAxisY is { } mount) tf.Append($" translate(0,{F4(mount)}) scale(1,-1)");
        if (style.ObliqueDeg != 0) tf.Append($" skewX({F4(-style.ObliqueDeg)})");
        // A width factor of zero, below zero or exactly 1 writes no scale.
        if (style.WidthFactor > 0 && style.WidthFactor != 1) tf.Append($" scale({F4(style.WidthFactor)},1)");
        var sb = new StringBuilder($"<text transform=\"{tf}\" font-size=\"{N(style.FontSize, style.SizeFormat)}\"");
        sb.Append($" fill=\"{(style.Fill ?? PlotColor.Black).Svg}\"");
        AppendOpacity(sb, "fill-opacity", style.Opacity);
        if (style.Anchor != PlotTextAnchor.Start)
            sb.Append(style.Anchor == PlotTextAnchor.Middle ? " text-anchor=\"middle\"" : " text-anchor=\"end\"");
        if (!string.IsNullOrWhiteSpace(style.FontFamily)) sb.Append($" font-family=\"{Escape(style.FontFamily)}\"");
        if (style.Bold) sb.Append(" font-weight=\"bold\"");
        if (style.Italic) sb.Append(" font-style=\"italic\"");
        // xml:space keeps runs of spaces in the escaped content.
        sb.Append(" xml:space=\"preserve\">").Append(Escape(content)).Append("</text>");
        _sw.WriteLine(sb.ToString());
    }

    /// <summary>The SVG output supports raster images: they are embedded as PNG data URIs.</summary>
    public bool VeDuocAnh => true;

    public void Anh(PlotAnh anh)
    {
        // A null result from AnhRasterBoNho.Lay skips the image without writing anything.
        var raster = AnhRasterBoNho.Lay(anh.DuongDan);
        if (raster is null)
        {
            return; // File unreadable: skip the image.
        }

        // At most CanhNhungToiDa pixels per axis; opacity goes on the element
        // attribute instead of being baked into the pixels.
        double sh = Math.Max(1, (anh.U1 - anh.U0) * raster.Width);
        double sv = Math.Max(1, (anh.V1 - anh.V0) * raster.Height);
        double kt = Math.Min(1d, CanhNhungToiDa / Math.Max(sh, sv));
        int sw = Math.Max(1, (int)Math.Round(sh * kt));
        int sh2 = Math.Max(1, (int)Math.Round(sv * kt));
        using var bitmap = new SKBitmap(sw, sh2, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var surface = new SKCanvas(bitmap))
        {
            surface.Clear(SKColors.Transparent);
            // Opacity 1 is passed so the pixels stay opaque; anh.DoSang and anh.TuongPhan are
            // handed on to AnhRasterBoNho.Ve unchanged.
            AnhRasterBoNho.Ve(surface, raster, anh.U0, anh.V0, anh.U1, anh.V1,
                SKRect.Create(0, 0, sw, sh2), 1d, anh.DoSang, anh.TuongPhan);
        }
        using var image = SKImage.FromBitmap(bitmap);
        using var data = image.Encode(SKEncodedImageFormat.Png, 100);
        var el = new StringBuilder(
            $"<image x=\"{N(anh.TopLeft.X, PlotNumberFormat.ThreeDecimals)}\" y=\"{N(anh.TopLeft.Y, PlotNumberFormat.ThreeDecimals)}\" width=\"{N(anh.Rong, PlotNumberFormat.ThreeDecimals)}\" height=\"{N(anh.Cao, PlotNumberFormat.ThreeDecimals)}\" preserveAspectRatio=\"none\"");
        // Only values below 1 write an opacity attribute.
        if (anh.DoDuc < 1)
        {
            el.Append($" opacity=\"{anh.DoDuc.ToString("0.###", CultureInfo.InvariantCulture)}\"");
        }
        // The PNG bytes are inlined as base64, so output grows by about four thirds of the encoded
        // image size.
        el.Append($" href=\"data:image/png;base64,{Convert.ToBase64String(data.ToArray())}\"/>");
        _sw.WriteLine(el.ToString());
    }

    public void Gradient(IReadOnlyList<Vec2> points, PlotPen pen, PlotGradient gradient)
    {
        // Each call emits its own defs block with a fresh id, then the polygon that references it.
        var id = $"rennobex-grad-{++_gradientSeq}";
        var op = N(gradient.Opacity, PlotNumberFormat.ThreeDecimals);
        // Linear: along the given axis, otherwise diagonal; radial: centred on the shape.
        var gradEl = gradient.Radial ? "radialGradient" : "linearGradient";
        string geom;
        // Given both axis points, the linear gradient uses absolute user-space coordinates, the
        // same space as the polygon points.
        if (!gradient.Radial && gradient.AxisStart is { } gs && gradient.AxisEnd is { } ge)
        {
            geom = $"gradientUnits=\"userSpaceOnUse\" x1=\"{N(gs.X, PlotNumberFormat.ThreeDecimals)}\" y1=\"{N(gs.Y, PlotNumberFormat.ThreeDecimals)}\" x2=\"{N(ge.X, PlotNumberFormat.ThreeDecimals)}\" y2=\"{N(ge.Y, PlotNumberFormat.ThreeDecimals)}\"";
        }
        else
        {
            // Without an axis the default bounding-box units apply: diagonal from top-left to
            // bottom-right of the shape, or radial centred with radius half the box.
            geom = gradient.Radial ? "cx=\"50%\" cy=\"50%\" r=\"50%\"" : "x1=\"0%\" y1=\"0%\" x2=\"100%\" y2=\"100%\"";
        }
        // Both stops share gradient.Opacity; only the colour changes along the gradient.
        _sw.WriteLine($"<defs><{gradEl} id=\"{id}\" {geom}>" +
                      $"<stop offset=\"0\" stop-color=\"{gradient.Start.Svg}\" stop-opacity=\"{op}\"/>" +
                      $"<stop offset=\"1\" stop-color=\"{gradient.End.Svg}\" stop-opacity=\"{op}\"/>" +
                      $"</{gradEl}></defs>");
        var sb = new StringBuilder($"<polygon points=\"{Points(points)}\" fill=\"url(#{id})\"");
        AppendStroke(sb, pen);
        sb.Append("/>");
        _sw.WriteLine(sb.ToString());
    }

    private static void AppendFill(StringBuilder sb, PlotFill fill)
    {
        // A null colour writes fill none; fill-opacity appears only when set.
        sb.Append($" fill=\"{fill.Color?.Svg ?? "none"}\"");
        AppendOpacity(sb, "fill-opacity", fill.Opacity);
    }

    private static void AppendStroke(StringBuilder sb, PlotPen pen)
    {
        sb.Append($" stroke=\"{pen.Color.Svg}\"");
        if (pen.Width is { } width) sb.Append($" stroke-width=\"{N(width, PlotNumberFormat.ThreeDecimals)}\"");
        // Dash intervals are joined with commas in the order given.
        if (pen.Dash is { } dash)
            sb.Append($" stroke-dasharray=\"{string.Join(',', dash.Intervals.Select(v => N(v, PlotNumberFormat.ThreeDecimals)))}\"");
        AppendOpacity(sb, "stroke-opacity", pen.Opacity);
    }

    private static void AppendOpacity(StringBuilder sb, string name, double? opacity)
    {
        // A null opacity writes nothing, leaving the SVG default of fully opaque.
        if (opacity is not { } v) return;
        sb.Append($" {name}=\"{N(v, PlotNumberFormat.ThreeDecimals)}\"");
    }

    /// <summary>
    /// Writes space-separated "x,y" pairs; an empty list yields an empty points attribute.
    /// </summary>
    private static string Points(IReadOnlyList<Vec2> points)
        => string.Join(' ', points.Select(p => $"{N(p.X, PlotNumberFormat.ThreeDecimals)},{N(p.Y, PlotNumberFormat.ThreeDecimals)}"));

    private static string N(double value, PlotNumberFormat format = PlotNumberFormat.ThreeDecimals)
        => PlotNumbers.Format(value, format);

    /// <summary>Number in culture invariant format with up to four decimals.</summary>
    private static string F4(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// Invariant culture with up to six decimals, trailing zeros dropped; used for the viewport
    /// scale.
    /// </summary>
    private static string F6(double value) => value.ToString("0.######", CultureInfo.InvariantCulture);

    /// <summary>
    /// Null becomes empty; SecurityElement.Escape replaces the five XML special characters.
    /// </summary>
    private static string Escape(string? text) => System.Security.SecurityElement.Escape(text ?? "") ?? "";
}
