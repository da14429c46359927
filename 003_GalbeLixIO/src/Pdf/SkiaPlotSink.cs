/*
 * Draws plot output onto a SkiaSharp canvas that the caller owns. Groups and viewports push canvas
 * state with Save and pop it with Restore, so every Begin call must be paired with its End call,
 * in nested order. Shapes are built as SKPath objects and drawn with short-lived SKPaint objects:
 * the fill goes down first and the stroke on top. Text resolves a typeface per style from a cache,
 * applies its local transforms, and draws either glyphs or outline paths, depending on the
 * options. The base typeface is chosen at construction by testing Vietnamese glyph coverage, and
 * Dispose releases it along with the cached extra typefaces.
 */
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Text;
using SkiaSharp;

namespace GalbeLix.IO.Pdf;

/// <summary>
/// Vẽ bản in lên một <see cref="SKCanvas"/> của SkiaSharp.
/// </summary>
public sealed class SkiaPlotSink : IPlotSink, IDisposable
{
    private readonly SKCanvas _canvas;
    private readonly SkiaPlotOptions _options;
    private readonly SKTypeface _typeface;
    /// <summary>
    /// True when ResolveTypeface returned a typeface it created, from a family lookup or the font
    /// manager; false for SKTypeface.Default, which Dispose leaves alone.
    /// </summary>
    private readonly bool _ownsTypeface;

    /// <summary>
    /// Phông phụ theo từng kiểu chữ — giữ lại để khỏi tạo SKTypeface mới mỗi lần.
    /// </summary>
    private readonly Dictionary<(string Family, bool Bold, bool Italic), SKTypeface> _phongPhu = new();

    /// <summary>
    /// The canvas is not disposed by this sink. A null options argument takes the shared Default,
    /// which has no preferred font, so a font with Vietnamese coverage is picked automatically.
    /// </summary>
    public SkiaPlotSink(SKCanvas canvas, SkiaPlotOptions? options = null)
    {
        _canvas = canvas;
        _options = options ?? SkiaPlotOptions.Default;
        _typeface = ResolveTypeface(_options.FontFamily, out _ownsTypeface);
    }

    /// <summary>Phông đang được dùng, để ngoài in lại cho khớp chữ.</summary>
    public SKTypeface Typeface => _typeface;

    public void BeginGroup(string? id = null, Vec2? translate = null, PlotPen? defaultPen = null)
    {
        // Only the translation is applied here. Any state change made inside the group is undone
        // by the Restore in EndGroup.
        _canvas.Save();
        if (translate is { } t) _canvas.Translate((float)t.X, (float)t.Y);
    }

    public void EndGroup() => _canvas.Restore();

    public void BeginViewport(Vec2 clipMin, double clipWidth, double clipHeight,
        Vec2 pageCenter, double scale, Vec2 modelCenter)
    {
        // The clip is set in page coordinates before the model mapping, so it stays fixed to the
        // sheet while later drawing is transformed.
        _canvas.Save();
        _canvas.ClipRect(SKRect.Create((float)clipMin.X, (float)clipMin.Y,
            (float)clipWidth, (float)clipHeight), SKClipOperation.Intersect);
        _canvas.Translate((float)pageCenter.X, (float)pageCenter.Y);
        _canvas.Scale((float)scale);
        // A model point p lands at pageCenter + scale·(p.X − modelCenter.X, p.Y + modelCenter.Y).
        // For example, with page centre (100,80), scale 2 and model centre (10,5), the point
        // (10,−5) maps to (100,80) and (11,−5) maps to (102,80).
        _canvas.Translate((float)-modelCenter.X, (float)modelCenter.Y);
    }

    public void EndViewport() => _canvas.Restore();

    public void Line(Vec2 a, Vec2 b, PlotPen pen, PlotNumberFormat coords = PlotNumberFormat.ThreeDecimals)
    {
        using var paint = Stroke(pen);
        _canvas.DrawLine((float)a.X, (float)a.Y, (float)b.X, (float)b.Y, paint);
    }

    public void Polyline(IReadOnlyList<Vec2> points, PlotPen pen)
    {
        // With fewer than two points nothing is drawn, which also keeps BuildPath from indexing an
        // empty list.
        if (points.Count < 2) return;
        using var path = BuildPath(points, close: false);
        using var paint = Stroke(pen);
        _canvas.DrawPath(path, paint);
    }

    public void Polygon(IReadOnlyList<Vec2> points, PlotPen pen, PlotFill fill)
    {
        if (points.Count < 2) return;
        using var path = BuildPath(points, close: true);
        // The fill is drawn before the outline so the stroke stays visible on top of it.
        if (fill.Color is { } c)
        {
            using var f = Fill(c, fill.Opacity);
            _canvas.DrawPath(path, f);
        }
        using var paint = Stroke(pen);
        _canvas.DrawPath(path, paint);
    }

    /// <summary>
    /// The outline is expected to be already flattened into points and is drawn as a closed
    /// polygon.
    /// </summary>
    public void Ellipse(IReadOnlyList<Vec2> outline, PlotPen pen, PlotFill fill)
        => Polygon(outline, pen, fill);

    public void Circle(Vec2 center, double radius, PlotPen? pen, PlotFill fill)
    {
        // Either part is optional: a null pen draws only the fill, and no fill colour draws only
        // the outline.
        if (fill.Color is { } c)
        {
            using var f = Fill(c, fill.Opacity);
            _canvas.DrawCircle((float)center.X, (float)center.Y, (float)radius, f);
        }
        if (pen is { } p)
        {
            using var paint = Stroke(p);
            _canvas.DrawCircle((float)center.X, (float)center.Y, (float)radius, paint);
        }
    }

    public void Arc(Vec2 start, Vec2 end, double radius, bool largeArc, bool sweepClockwise, PlotPen pen)
    {
        using var builder = new SKPathBuilder();
        builder.MoveTo((float)start.X, (float)start.Y);
        // This is an SVG-style endpoint arc, with the same radius on both axes and no rotation;
        // largeArc and sweepClockwise choose which of the candidate arcs runs from start to end.
        builder.ArcTo(new SKPoint((float)radius, (float)radius), 0,
            largeArc ? SKPathArcSize.Large : SKPathArcSize.Small,
            sweepClockwise ? SKPathDirection.Clockwise : SKPathDirection.CounterClockwise,
            new SKPoint((float)end.X, (float)end.Y));
        using var path = builder.Detach();
        using var paint = Stroke(pen);
        _canvas.DrawPath(path, paint);
    }

    public void Rect(Vec2 topLeft, double width, double height, PlotPen pen, PlotFill fill,
        PlotNumberFormat coords = PlotNumberFormat.ThreeDecimals)
    {
        var rect = SKRect.Create((float)topLeft.X, (float)topLeft.Y, (float)width, (float)height);
        if (fill.Color is { } c)
        {
            using var f = Fill(c, fill.Opacity);
            _canvas.DrawRect(rect, f);
        }
        using var paint = Stroke(pen);
        _canvas.DrawRect(rect, paint);
    }

    public void Text(Vec2 at, string content, PlotTextStyle style)
    {
        // Empty text returns before any font or paint is created.
        if (string.IsNullOrEmpty(content)) return;
        using var font = new SKFont(PhongCuaKieu(style), (float)style.FontSize);
        using var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Fill,
            Color = ToColor(style.Fill ?? PlotColor.Black, Alpha(style.Opacity)),
        };
        _canvas.Save();
        // Giấy có trục y hướng xuống: góc xoay (ngược chiều kim đồng hồ) đổi dấu; lật, nghiêng và
        // hệ số rộng áp trong hệ cục bộ của dòng chữ, gốc là điểm chân chữ.
        _canvas.Translate((float)at.X, (float)at.Y);
        // The angle is negated because the paper's y axis points down. A RotationDeg of 30 becomes
        // a canvas rotation of −30, which appears counter-clockwise on the page.
        if (style.RotationDeg != 0) _canvas.RotateDegrees((float)-style.RotationDeg);
        // After the translate, the scale maps local x to lat − x, which reflects the text about x
        // = lat/2. With lat = 10, x = 0 goes to 10 and x = 10 goes to 0. The next line does the
        // same for y with mount.
        if (style.MirrorAxisX is { } lat) { _canvas.Translate((float)lat, 0); _canvas.Scale(-1, 1); }
        if (style.MirrorAxisY is { } mount) { _canvas.Translate(0, (float)mount); _canvas.Scale(1, -1); }
        // The skew moves x by −tan(angle)·y. With 15°, a point at y = −10 (above the baseline)
        // shifts right by about 2.68, so the text leans right.
        if (style.ObliqueDeg != 0) _canvas.Skew((float)-Math.Tan(style.ObliqueDeg * Math.PI / 180.0), 0);
        // A factor of zero or below, or exactly 1, leaves the width unchanged.
        if (style.WidthFactor > 0 && style.WidthFactor != 1) _canvas.Scale((float)style.WidthFactor, 1);
        var align = style.Anchor switch
        {
            PlotTextAnchor.Middle => SKTextAlign.Center,
            PlotTextAnchor.End => SKTextAlign.Right,
            _ => SKTextAlign.Left,
        };
        if (_options.TextOutput == PlotTextOutput.Paths)
        {
            // GetTextPath takes no alignment, so the start x is computed by hand: for a measured
            // width of 40, Middle starts at −20 and End starts at −40.
            float rong = font.MeasureText(content);
            float x = align == SKTextAlign.Center ? -rong / 2 : align == SKTextAlign.Right ? -rong : 0;
            using var path = font.GetTextPath(content, new SKPoint(x, 0));
            _canvas.DrawPath(path, paint);
        }
        else
        {
            _canvas.DrawText(content, 0, 0, align, font, paint);
        }
        _canvas.Restore();
    }

    public bool VeDuocAnh => true;

    public void Anh(PlotAnh anh)
    {
        // An image that cannot be loaded is skipped without drawing anything. Cropping by U/V and
        // the opacity, brightness and contrast adjustments are handled by AnhRasterBoNho.Ve.
        var image = AnhRasterBoNho.Lay(anh.DuongDan);
        if (image is null) return;
        var dst = SKRect.Create(
            (float)anh.TopLeft.X, (float)anh.TopLeft.Y,
            (float)anh.Rong, (float)anh.Cao);
        AnhRasterBoNho.Ve(_canvas, image, anh.U0, anh.V0, anh.U1, anh.V1,
            dst, anh.DoDuc, anh.DoSang, anh.TuongPhan);
    }

    public void Gradient(IReadOnlyList<Vec2> points, PlotPen pen, PlotGradient gradient)
    {
        if (points.Count < 2) return;
        using var path = BuildPath(points, close: true);
        var bounds = path.Bounds;

        // Both end colours share the same gradient alpha.
        var alpha = Alpha(gradient.Opacity);
        var colours = new[] { ToColor(gradient.Start, alpha), ToColor(gradient.End, alpha) };

        // A radial gradient is centred on the path bounds, with a radius of half the larger side
        // (bounds of 40×10 give 20), floored at 0.001 so a degenerate path still yields a valid
        // radius. A linear gradient runs from top-left to bottom-right of the bounds unless an
        // axis is given. Clamp extends the end colours beyond the gradient.
        using var shader = gradient.Radial
            ? SKShader.CreateRadialGradient(new SKPoint(bounds.MidX, bounds.MidY),
                Math.Max(Math.Max(bounds.Width, bounds.Height) / 2f, 0.001f),
                colours, SKShaderTileMode.Clamp)
            : SKShader.CreateLinearGradient(
                gradient.AxisStart is { } s ? new SKPoint((float)s.X, (float)s.Y) : new SKPoint(bounds.Left, bounds.Top),
                gradient.AxisEnd is { } e ? new SKPoint((float)e.X, (float)e.Y) : new SKPoint(bounds.Right, bounds.Bottom),
                colours, SKShaderTileMode.Clamp);

        // The using block disposes the fill paint before the stroke paint is created.
        using (var fillPaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Shader = shader })
            _canvas.DrawPath(path, fillPaint);

        using var paint = Stroke(pen);
        _canvas.DrawPath(path, paint);
    }

    private static SKPath BuildPath(IReadOnlyList<Vec2> points, bool close)
    {
        using var builder = new SKPathBuilder();
        // The caller must pass at least one point, because points[0] is read unconditionally.
        builder.MoveTo((float)points[0].X, (float)points[0].Y);
        for (int i = 1; i < points.Count; i++)
            builder.LineTo((float)points[i].X, (float)points[i].Y);
        if (close) builder.Close();
        return builder.Detach();
    }

    private static SKPaint Stroke(PlotPen pen)
    {
        // The caller disposes the returned paint. A null pen width strokes at 1 unit.
        var paint = new SKPaint
        {
            IsAntialias = true,
            Style = SKPaintStyle.Stroke,
            Color = ToColor(pen.Color, Alpha(pen.Opacity)),
            StrokeWidth = (float)(pen.Width ?? 1),
            StrokeCap = SKStrokeCap.Butt,
            StrokeJoin = SKStrokeJoin.Miter
        };

        // A dash with fewer than two intervals is drawn as a solid line.
        if (pen.Dash is { } dash && dash.Intervals.Count >= 2)
        {
            // Values of zero or below become 0.0001. An odd list such as [a,b,c] is repeated to
            // give [a,b,c,a,b,c].
            var intervals = dash.Intervals.Select(v => (float)Math.Max(v, 0.0001)).ToArray();
            // SKPathEffect.CreateDash cần số khoảng chẵn; lẻ thì nhân đôi
            if (intervals.Length % 2 != 0) intervals = [.. intervals, .. intervals];
            // A phase of 0 makes each stroke start at the beginning of the first "on" interval.
            paint.PathEffect = SKPathEffect.CreateDash(intervals, 0);
        }
        return paint;
    }

    private static SKPaint Fill(PlotColor color, double? opacity) => new()
    {
        IsAntialias = true,
        Style = SKPaintStyle.Fill,
        Color = ToColor(color, Alpha(opacity))
    };

    private static byte Alpha(double? opacity) =>
        opacity is { } o ? (byte)Math.Clamp(o * 255, 0, 255) : (byte)255;

    private static SKColor ToColor(PlotColor color, byte alpha) =>
        new(color.Rgb.R, color.Rgb.G, color.Rgb.B, alpha);

    /// <summary>
    /// Chọn phông có đủ chữ Việt: thử phông ưu tiên (hoặc phông chữ chung), rồi một danh sách phông thông dụng;
    /// không phông nào đủ thì nhờ trình quản lý phông tìm phông có ký tự ấy.
    /// </summary>
    private static SKTypeface ResolveTypeface(string? preferred, out bool owns)
    {
        // These are tried in order, after the preferred font (or the shared text font name) when
        // one is set.
        string[] vuontat = ["Arial", "Segoe UI", "Times New Roman", "DejaVu Sans", "Liberation Sans", "Noto Sans"];
        var fam = preferred switch
        {
            var p when p is not null and not "" => new[] { p }.Concat(vuontat),
            _ => GalbeLix.Core.Entities.TextMetrics.TenPhong is { Length: > 0 } dm ? new[] { dm }.Concat(vuontat) : vuontat
        };
        // A family is accepted only if it has glyphs for all of these accented letters.
        const string dien = "ếữợẩằ";
        foreach (var name in fam)
        {
            var ty = SKTypeface.FromFamilyName(name);
            if (ty is null) continue;
            using var test = new SKFont(ty, 12, 1, 0);
            if (test.ContainsGlyphs(dien)) { owns = true; return ty; }
            // A rejected candidate is disposed before the next one is tried.
            ty.Dispose();
        }
        // The font-manager fallback matches only the first test character.
        if (SKFontManager.Default.MatchCharacter(dien[0]) is { } mc) { owns = true; return mc; }
        owns = false;
        return SKTypeface.Default;
    }

    public void Dispose()
    {
        // Cached entries that are the base typeface itself are skipped, because PhongCuaKieu can
        // store _typeface as a fallback and it must not be disposed twice.
        if (_ownsTypeface) _typeface.Dispose();
        foreach (var t in _phongPhu.Values)
            if (!ReferenceEquals(t, _typeface)) t.Dispose();
        _phongPhu.Clear();
    }

    /// <summary>
    /// Phông cho một kiểu chữ (tên phông, đậm, nghiêng). Phông kiểu cũ hoặc tên trống thì dùng phông chung;
    /// hệ thống không có đúng gia đình phông thì quay về phông chung với cùng kiểu đậm/nghiêng.
    /// </summary>
    private SKTypeface PhongCuaKieu(PlotTextStyle style)
    {
        // A legacy font name is treated like an empty name, which routes the text to the base
        // typeface family.
        var name = LegacyVietnameseFont.IsLegacyFont(style.FontFamily) ? null : style.FontFamily;
        // A plain style with no name returns the base typeface directly and adds nothing to the
        // cache.
        if (string.IsNullOrWhiteSpace(name) && !style.Bold && !style.Italic) return _typeface;
        name = string.IsNullOrWhiteSpace(name) ? _typeface.FamilyName : name;
        // The family name is lowercased so that differently cased names share one cache entry.
        var key = (name.ToLowerInvariant(), style.Bold, style.Italic);
        if (_phongPhu.TryGetValue(key, out var cached)) return cached;

        var weight = style.Bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal;
        var slant = style.Italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright;
        var maxim = new SKFontStyle(weight, SKFontStyleWidth.Normal, slant);
        var phongMoi = SKTypeface.FromFamilyName(name, new SKFontStyle(
            style.Bold ? SKFontStyleWeight.Bold : SKFontStyleWeight.Normal,
            SKFontStyleWidth.Normal,
            style.Italic ? SKFontStyleSlant.Italic : SKFontStyleSlant.Upright));

        // A typeface whose family differs from the requested one is treated as a miss. The code
        // then falls back to the base family with the same weight and slant, and finally to the
        // base typeface itself.
        if (phongMoi is null || !string.Equals(phongMoi.FamilyName, name, StringComparison.OrdinalIgnoreCase))
        {
            phongMoi?.Dispose();
            // Phông không có thì quay lại phông chung chứ không bỏ qua chữ.
            phongMoi = SKTypeface.FromFamilyName(_typeface.FamilyName, maxim) ?? _typeface;
        }
        // Fallbacks are cached as well, so each key is resolved only once.
        _phongPhu[key] = phongMoi;
        return phongMoi;
    }
}

/// <summary>
/// Rendering options for SkiaPlotSink. Properties are init-only, and Default is a single shared
/// instance.
/// </summary>
public sealed class SkiaPlotOptions
{
    public static SkiaPlotOptions Default { get; } = new();
    public PlotTextOutput TextOutput { get; init; } = default;
    /// <summary>Phông ưu tiên. Null hoặc rỗng thì tự chọn phông có đủ chữ Việt.</summary>
    public string? FontFamily { get; init; }
}
