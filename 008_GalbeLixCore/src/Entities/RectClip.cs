using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

/// <summary>Hình chữ nhật theo trục dùng cho khung nền (PDF/DWF/DGN/ảnh) và khung cắt XCLIP.</summary>
public static class RectClip
{
    /// <summary>
    /// Khung hiện của nền: khung <paramref name="width"/>×<paramref name="height"/> từ <paramref name="insertion"/>,
    /// cắt theo khung clip khi có đủ hai góc; false khi khung rỗng.
    /// </summary>
    public static bool TryVisibleFrame(Vec2 insertion, double width, double height, Vec2? clipMin, Vec2? clipMax,
        out Vec2 min, out Vec2 max)
    {
        min = new Vec2(Math.Min(insertion.X, insertion.X + width), Math.Min(insertion.Y, insertion.Y + height));
        max = new Vec2(Math.Max(insertion.X, insertion.X + width), Math.Max(insertion.Y, insertion.Y + height));
        if (clipMin is { } a && clipMax is { } b)
        {
            min = new Vec2(Math.Max(min.X, Math.Min(a.X, b.X)), Math.Max(min.Y, Math.Min(a.Y, b.Y)));
            max = new Vec2(Math.Min(max.X, Math.Max(a.X, b.X)), Math.Min(max.Y, Math.Max(a.Y, b.Y)));
        }
        return max.X > min.X && max.Y > min.Y && double.IsFinite(min.X + min.Y + max.X + max.Y);
    }

    /// <summary>Điểm nằm trong khung nới rộng <paramref name="tol"/>.</summary>
    public static bool Contains(Vec2 min, Vec2 max, Vec2 p, double tol)
        => p.X >= min.X - tol && p.X <= max.X + tol && p.Y >= min.Y - tol && p.Y <= max.Y + tol;

    /// <summary>Hai khung chạm hoặc chồng nhau.</summary>
    public static bool Intersects(Vec2 aMin, Vec2 aMax, Vec2 bMin, Vec2 bMax)
        => aMin.X <= bMax.X && aMax.X >= bMin.X && aMin.Y <= bMax.Y && aMax.Y >= bMin.Y;
}
