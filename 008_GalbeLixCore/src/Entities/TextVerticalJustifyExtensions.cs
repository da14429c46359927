using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

/// <summary>Tính đường chân chữ (baseline) theo cách căn chữ theo chiều đứng.</summary>
public static class TextVerticalJustifyExtensions
{
    /// <summary>Độ lệch từ điểm neo tới baseline, dọc theo hướng đứng của chữ.</summary>
    public static double BaselineOffset(this TextVerticalJustify justify, double height, double blockDepth = 0)
        => justify switch
        {
            TextVerticalJustify.Top => -height, // neo ở đỉnh ⇒ baseline thấp hơn một chiều cao chữ
            TextVerticalJustify.Middle => -(height - blockDepth) / 2.0, // neo ở giữa khối chữ
            TextVerticalJustify.Bottom => blockDepth, // neo ở đáy khối ⇒ baseline cao hơn phần thò xuống
            _ => 0.0,
        };

    /// <summary>Gốc baseline từ điểm neo, có xét góc xoay của chữ.</summary>
    public static Vec2 BaselineOrigin(this TextVerticalJustify justify, Vec2 anchor, double height, double rotationDeg, double blockDepth = 0)
    {
        var offset = BaselineOffset(justify, height, blockDepth);
        // A zero offset needs no rotation, so the anchor is returned as is.
        if (offset == 0.0) return anchor;
        var rad = rotationDeg * Math.PI / 180.0;
        // The offset runs along the text's up direction, which is (-sin, cos) for a rotation in
        // degrees; at 90° an offset of -2 moves the point 2 units in +X.
        return new Vec2(anchor.X - offset * Math.Sin(rad), anchor.Y + offset * Math.Cos(rad));
    }
}
