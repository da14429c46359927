using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.View;

/// <summary>
/// Camera 2D orthographic cho viewport.
///
/// Hệ toạ độ:
///  - "World"  : đơn vị vẽ nội bộ.
///  - "Screen" : pixel của viewport (origin top-left, Y lật so với World).
///
/// <see cref="Scale"/> = số đơn vị world trên 1 pixel. Càng nhỏ càng zoom in.
/// <see cref="Target"/> là world-point đặt ở tâm viewport.
/// </summary>
public sealed class Camera2D
{
    public Vec2 Target { get; set; } = Vec2.Zero;
    public double Scale { get; set; } = DefaultScale;
    public double OrbitYawDeg { get; set; } = 0.0;    // xoay quanh trục Z (trái/phải), độ
    public double OrbitPitchDeg { get; set; } = 0.0;  // ngả lên/xuống (giả 3D), độ
    public double MinScale { get; set; } = 0.0001;
    public double MaxScale { get; set; } = 100_000_000;

    public const double DefaultScale = 2.898550724637681;

    public ViewHistory History { get; } = new ViewHistory();

    public Vec2 ScreenToWorld(double sx, double sy, double viewW, double viewH)
    {
        var wx = Target.X + (sx - viewW / 2.0) * Scale;
        // Screen Y grows downward and world Y upward. Example: a 800x600 view, Scale 2 and Target
        // (0,0) map pixel (500,200) to world (200,200).
        var wy = Target.Y - (sy - viewH / 2.0) * Scale; // Y bị lật
        // The orbit is undone after the flat mapping, which mirrors WorldToScreen, where it is
        // applied first.
        return OrbitUnproject(new Vec2(wx, wy));
    }

    public (double sx, double sy) WorldToScreen(Vec2 w, double viewW, double viewH)
    {
        w = OrbitProject(w);
        var sx = viewW / 2.0 + (w.X - Target.X) / Scale;
        var sy = viewH / 2.0 - (w.Y - Target.Y) / Scale;
        return (sx, sy);
    }

    /// <summary>Xoay quanh trục Z + ngả pitch (nén trục Y theo cos pitch — giả 3D).</summary>
    public Vec2 OrbitProject(Vec2 w)
    {
        // With no orbit the point is returned unchanged, so the flat view takes no trig rounding.
        if (Math.Abs(OrbitYawDeg) < 1e-12 && Math.Abs(OrbitPitchDeg) < 1e-12) return w;
        var dx = w.X - Target.X;
        var dy = w.Y - Target.Y;
        var yaw = OrbitYawDeg * Math.PI / 180.0;
        var cosY = Math.Cos(yaw);
        var sinY = Math.Sin(yaw);
        var rx = dx * cosY - dy * sinY;
        var ry = dx * sinY + dy * cosY;
        // Pitch is clamped to ±80°, so cos stays at least about 0.17 and Y never collapses.
        // OrbitUnproject uses the same clamp, so the round trip holds.
        var pitch = Math.Clamp(OrbitPitchDeg, -80.0, 80.0) * Math.PI / 180.0;
        var py = Math.Cos(pitch);
        var ny = ry * py;
        return new Vec2(Target.X + rx, Target.Y + ny);
    }

    public Vec2 OrbitUnproject(Vec2 w)
    {
        if (Math.Abs(OrbitYawDeg) < 1e-12 && Math.Abs(OrbitPitchDeg) < 1e-12) return w;
        var dx = w.X - Target.X;
        var dy = w.Y - Target.Y;
        var pitch = Math.Clamp(OrbitPitchDeg, -80.0, 80.0) * Math.PI / 180.0;
        var py = Math.Cos(pitch);
        // Under the ±80° clamp this only matters if the clamp is widened.
        if (Math.Abs(py) < 1e-6) py = 1e-6;
        var ry = dy / py;
        var yaw = OrbitYawDeg * Math.PI / 180.0;
        var cosY = Math.Cos(yaw);
        var sinY = Math.Sin(yaw);
        // This is the inverse (transposed) yaw rotation.
        var rx = dx * cosY + ry * sinY;
        var yy = -dx * sinY + ry * cosY;
        return new Vec2(Target.X + rx, Target.Y + yy);
    }

    public void ResetOrbit()
    {
        OrbitYawDeg = 0;
        OrbitPitchDeg = 0;
    }

    public (Vec2 min, Vec2 max) VisibleWorldRect(double viewW, double viewH)
    {
        // Zero or negative view sizes are treated as 1 px.
        viewW = Math.Max(viewW, 1);
        viewH = Math.Max(viewH, 1);
        // All four corners are used because with yaw the view is a rotated quad; the box bounds
        // all of them.
        var p0 = ScreenToWorld(0, 0, viewW, viewH);
        var p1 = ScreenToWorld(viewW, 0, viewW, viewH);
        var p2 = ScreenToWorld(0, viewH, viewW, viewH);
        var p3 = ScreenToWorld(viewW, viewH, viewW, viewH);
        return (
            new Vec2(Math.Min(Math.Min(p0.X, p1.X), Math.Min(p2.X, p3.X)),
                     Math.Min(Math.Min(p0.Y, p1.Y), Math.Min(p2.Y, p3.Y))),
            new Vec2(Math.Max(Math.Max(p0.X, p1.X), Math.Max(p2.X, p3.X)),
                     Math.Max(Math.Max(p0.Y, p1.Y), Math.Max(p2.Y, p3.Y)))
        );
    }

    public void PanScreen(double dx, double dy)
    {
        // Y is added because of the screen flip.
        // The screen-aligned offset is mapped back through the orbit so the content follows the drag.
        Target = OrbitUnproject(new Vec2(Target.X - dx * Scale, Target.Y + dy * Scale));
    }

    public void ZoomAt(double sx, double sy, double viewW, double viewH, double factor)
    {
        var pBefore = ScreenToWorld(sx, sy, viewW, viewH);
        // A factor above 1 zooms in. A factor of 0 gives infinity, which is clamped to MaxScale.
        Scale = Math.Clamp(Scale / factor, MinScale, MaxScale);
        var pAfter = ScreenToWorld(sx, sy, viewW, viewH);
        // Shifting Target keeps the world point under the cursor fixed.
        Target = new Vec2(Target.X + (pBefore.X - pAfter.X), Target.Y + (pBefore.Y - pAfter.Y));
    }

    /// <summary>
    /// Fit view tất cả điểm; nếu không có điểm nào, reset Target về gốc và Scale về <see cref="DefaultScale"/>.
    ///
    /// <para>Guard số học:
    /// - <paramref name="minSpan"/>: chặn trường hợp <c>maxX - minX == 0</c> (điểm trùng nhau
    ///   hoặc nằm thẳng hàng) hoặc kích thước rất nhỏ; bề rộng/cao không bao giờ nhỏ hơn minSpan.
    /// - Luôn <c>Math.Max(minSpan, 1e-6)</c> trước khi dùng.</para>
    ///
    /// <para><paramref name="margin"/> mặc định 10 % mỗi chiều viewport.</para>
    /// </summary>
    public void ZoomExtents(IEnumerable<Vec2> points, double viewW, double viewH,
                            double margin = 0.1, double minSpan = 1000)
    {
        var list = points.ToList();
        // Orbit is left as is here and below.
        if (list.Count == 0) { Target = Vec2.Zero; Scale = DefaultScale; return; }
        var minX = list.Min(p => p.X);
        var maxX = list.Max(p => p.X);
        var minY = list.Min(p => p.Y);
        var maxY = list.Max(p => p.Y);
        var safeMinSpan = Math.Max(minSpan, 1e-6);
        var bw = Math.Max(maxX - minX, safeMinSpan);
        var bh = Math.Max(maxY - minY, safeMinSpan);
        Target = new Vec2((minX + maxX) / 2.0, (minY + maxY) / 2.0);
        // Both axes are checked and the larger wins. Example: extents 10000x5000 in a 1000x500
        // view with margin 0.1 give 10000/900 ≈ 11.1 and 5000/450 ≈ 11.1.
        var needed = Math.Max(bw / Math.Max(viewW * (1 - margin), 1),
                              bh / Math.Max(viewH * (1 - margin), 1));
        Scale = Math.Clamp(needed, MinScale, MaxScale);
    }
}
