using System.Globalization;
using System.Windows;
using System.Windows.Media;
using GalbeLix.Core.Geometry;
using GalbeLix.IO.Pdf;

namespace GalbeLix.App;

/// <summary>
/// Vẽ tờ in lên một <see cref="DrawingContext"/> của WPF để gửi máy in Windows: cùng hình mà
/// SkiaPlotSink vẽ ra PDF, đơn vị là đơn vị trang (bên gọi đã đẩy phép co sang DIP).
/// </summary>
public sealed class WpfPlotSink : IPlotSink
{
    private readonly DrawingContext _dc;
    private readonly WpfPlotOptions _options;
    /// <summary>Số lần Push của mỗi nhóm/khung nhìn đang mở, để End… Pop đúng bấy nhiêu.</summary>
    private readonly Stack<int> _soPush = new();

    public WpfPlotSink(DrawingContext dc, WpfPlotOptions? options = null)
    {
        _dc = dc;
        _options = options ?? WpfPlotOptions.Default;
    }

    public void BeginGroup(string? id = null, Vec2? translate = null, PlotPen? defaultPen = null)
    {
        int n = 0;
        if (translate is { } t) { _dc.PushTransform(new TranslateTransform(t.X, t.Y)); n++; }
        _soPush.Push(n);
    }

    public void EndGroup() => PopNhom();

    public void BeginViewport(Vec2 clipMin, double clipWidth, double clipHeight, Vec2 pageCenter, double scale, Vec2 modelCenter)
    {
        // Same order as the PDF sink: clip in page units, then move to the page centre, scale, and
        // move back by the model centre (model Y added, as the page Y axis points down).
        _dc.PushClip(new RectangleGeometry(new Rect(clipMin.X, clipMin.Y, Math.Max(0, clipWidth), Math.Max(0, clipHeight))));
        _dc.PushTransform(new TranslateTransform(pageCenter.X, pageCenter.Y));
        _dc.PushTransform(new ScaleTransform(scale, scale));
        _dc.PushTransform(new TranslateTransform(-modelCenter.X, modelCenter.Y));
        _soPush.Push(4);
    }

    public void EndViewport() => PopNhom();

    private void PopNhom()
    {
        if (_soPush.Count == 0) return;
        for (int i = _soPush.Pop(); i > 0; i--) _dc.Pop();
    }

    public void Line(Vec2 a, Vec2 b, PlotPen pen, PlotNumberFormat coords = PlotNumberFormat.ThreeDecimals)
        => _dc.DrawLine(But(pen), new Point(a.X, a.Y), new Point(b.X, b.Y));

    public void Polyline(IReadOnlyList<Vec2> points, PlotPen pen)
    {
        if (points.Count < 2) return;
        _dc.DrawGeometry(null, But(pen), Hinh(points, close: false));
    }

    public void Polygon(IReadOnlyList<Vec2> points, PlotPen pen, PlotFill fill)
    {
        if (points.Count < 2) return;
        _dc.DrawGeometry(To(fill), But(pen), Hinh(points, close: true));
    }

    public void Ellipse(IReadOnlyList<Vec2> outline, PlotPen pen, PlotFill fill) => Polygon(outline, pen, fill);

    public void Circle(Vec2 center, double radius, PlotPen? pen, PlotFill fill)
    {
        if (fill.Color is null && pen is null) return;
        _dc.DrawEllipse(To(fill), pen is { } p ? But(p) : null, new Point(center.X, center.Y), radius, radius);
    }

    public void Arc(Vec2 start, Vec2 end, double radius, bool largeArc, bool sweepClockwise, PlotPen pen)
    {
        var hinh = new StreamGeometry();
        using (var ctx = hinh.Open())
        {
            ctx.BeginFigure(new Point(start.X, start.Y), false, false);
            ctx.ArcTo(new Point(end.X, end.Y), new Size(radius, radius), 0, largeArc,
                sweepClockwise ? SweepDirection.Clockwise : SweepDirection.Counterclockwise, true, false);
        }
        hinh.Freeze();
        _dc.DrawGeometry(null, But(pen), hinh);
    }

    public void Rect(Vec2 topLeft, double width, double height, PlotPen pen, PlotFill fill,
        PlotNumberFormat coords = PlotNumberFormat.ThreeDecimals)
        => _dc.DrawRectangle(To(fill), But(pen), new Rect(topLeft.X, topLeft.Y, Math.Max(0, width), Math.Max(0, height)));

    public void Text(Vec2 at, string content, PlotTextStyle style)
    {
        if (string.IsNullOrEmpty(content)) return;
        var ten = !string.IsNullOrWhiteSpace(style.FontFamily) ? style.FontFamily
            : !string.IsNullOrWhiteSpace(_options.FontFamily) ? _options.FontFamily : "Arial";
        var kieu = new Typeface(new FontFamily(ten), style.Italic ? FontStyles.Italic : FontStyles.Normal,
            style.Bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal);
        var chu = new FormattedText(content, CultureInfo.InvariantCulture, FlowDirection.LeftToRight, kieu,
            Math.Max(style.FontSize, 0.01), Co(style.Fill ?? PlotColor.Black, style.Opacity), 1.0);
        // Local frame of the text line, origin at the baseline point: rotation (page Y points
        // down, so the counter-clockwise angle changes sign), mirrors, oblique, then width factor.
        int n = 0;
        void Day(Transform t) { _dc.PushTransform(t); n++; }
        Day(new TranslateTransform(at.X, at.Y));
        if (style.RotationDeg != 0) Day(new RotateTransform(-style.RotationDeg));
        if (style.MirrorAxisX is { } lat) { Day(new TranslateTransform(lat, 0)); Day(new ScaleTransform(-1, 1)); }
        if (style.MirrorAxisY is { } mount) { Day(new TranslateTransform(0, mount)); Day(new ScaleTransform(1, -1)); }
        if (style.ObliqueDeg != 0) Day(new SkewTransform(-style.ObliqueDeg, 0));
        if (style.WidthFactor > 0 && style.WidthFactor != 1) Day(new ScaleTransform(style.WidthFactor, 1));
        double x = style.Anchor switch
        {
            PlotTextAnchor.Middle => -chu.WidthIncludingTrailingWhitespace / 2,
            PlotTextAnchor.End => -chu.WidthIncludingTrailingWhitespace,
            _ => 0,
        };
        // FormattedText draws from its top-left corner; moving up by the baseline puts the
        // baseline on the anchor point, as in the PDF sink.
        _dc.DrawText(chu, new Point(x, -chu.Baseline));
        for (; n > 0; n--) _dc.Pop();
    }

    public void Gradient(IReadOnlyList<Vec2> points, PlotPen pen, PlotGradient gradient)
    {
        if (points.Count < 2) return;
        var hinh = Hinh(points, close: true);
        var khung = hinh.Bounds;
        var dau = MauWpf(gradient.Start, gradient.Opacity);
        var cuoi = MauWpf(gradient.End, gradient.Opacity);
        Brush to = gradient.Radial
            ? new RadialGradientBrush(dau, cuoi)
            : new LinearGradientBrush(dau, cuoi,
                gradient.AxisStart is { } s ? new Point(s.X, s.Y) : khung.TopLeft,
                gradient.AxisEnd is { } e ? new Point(e.X, e.Y) : khung.BottomRight)
            { MappingMode = BrushMappingMode.Absolute };
        to.Freeze();
        _dc.DrawGeometry(to, But(pen), hinh);
    }

    private static StreamGeometry Hinh(IReadOnlyList<Vec2> points, bool close)
    {
        var hinh = new StreamGeometry();
        using (var ctx = hinh.Open())
        {
            ctx.BeginFigure(new Point(points[0].X, points[0].Y), close, close);
            for (int i = 1; i < points.Count; i++)
                ctx.LineTo(new Point(points[i].X, points[i].Y), true, false);
        }
        hinh.Freeze();
        return hinh;
    }

    private static Pen But(PlotPen pen)
    {
        double day = pen.Width ?? 1;
        var but = new Pen(Co(pen.Color, pen.Opacity), day)
        {
            StartLineCap = PenLineCap.Flat,
            EndLineCap = PenLineCap.Flat,
            LineJoin = PenLineJoin.Miter,
        };
        if (pen.Dash is { } dash && dash.Intervals.Count >= 2)
        {
            // WPF dash lengths are multiples of the pen width, so page lengths are divided by it;
            // non-positive lengths are raised to a tiny positive one, as in the PDF sink.
            var doan = dash.Intervals.Select(v => Math.Max(v, 0.0001) / Math.Max(day, 1e-9)).ToList();
            if (doan.Count % 2 != 0) doan.AddRange(doan.ToList());
            but.DashStyle = new DashStyle(doan, 0);
        }
        but.Freeze();
        return but;
    }

    private static Brush? To(PlotFill fill) => fill.Color is { } c ? Co(c, fill.Opacity) : null;

    private static SolidColorBrush Co(PlotColor mau, double? opacity)
    {
        var co = new SolidColorBrush(MauWpf(mau, opacity));
        co.Freeze();
        return co;
    }

    private static Color MauWpf(PlotColor mau, double? opacity) =>
        Color.FromArgb(opacity is { } o ? (byte)Math.Clamp(o * 255, 0, 255) : (byte)255, mau.Rgb.R, mau.Rgb.G, mau.Rgb.B);
}
