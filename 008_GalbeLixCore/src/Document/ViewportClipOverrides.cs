using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Document;

/// <summary>
/// Biên cắt riêng theo khung nhìn (VPCLIP), lưu trong <see cref="ProjectDocument.ViewportClipBoundaries"/> theo
/// khoá khung nhìn của <see cref="ViewportLayerOverrides"/>. Biên là đa giác toạ độ thế giới (ít nhất 3 đỉnh).
/// </summary>
public static class ViewportClipOverrides
{
    public static string ActiveViewportKey(DraftingSettings? settings, ProjectDocument doc) =>
        ViewportLayerOverrides.ActiveViewportKey(settings, doc);

    public static (Vec2 Min, Vec2 Max) NormalizeClipRect(Vec2 a, Vec2 b) =>
        (new Vec2(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y)), new Vec2(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)));

    /// <summary>Hình chữ nhật có diện tích dương: hai cạnh đều dài hơn <paramref name="eps"/>.</summary>
    public static bool IsValidClipRect(Vec2 min, Vec2 max, double eps = 1e-9) =>
        max.X - min.X > eps && max.Y - min.Y > eps;

    public static void SetRectClip(ProjectDocument doc, string viewportKey, Vec2 cornerA, Vec2 cornerB)
    {
        var (min, max) = NormalizeClipRect(cornerA, cornerB);
        doc.ViewportClipBoundaries[viewportKey] = [min, new Vec2(max.X, min.Y), max, new Vec2(min.X, max.Y)];
    }

    public static bool ClearClip(ProjectDocument doc, string viewportKey) => doc.ViewportClipBoundaries.Remove(viewportKey);

    /// <summary>Biên cắt của khung nhìn, hoặc null khi không có biên dùng được (dưới 3 đỉnh).</summary>
    public static IReadOnlyList<Vec2>? ResolveBoundary(ProjectDocument doc, string viewportKey) =>
        doc.ViewportClipBoundaries.TryGetValue(viewportKey, out var bien) && bien.Count >= 3 ? bien : null;

    public static bool TryGetAabb(IReadOnlyList<Vec2> boundary, out Vec2 min, out Vec2 max)
    {
        min = max = default;
        if (boundary.Count == 0) return false;
        min = new Vec2(boundary.Min(p => p.X), boundary.Min(p => p.Y));
        max = new Vec2(boundary.Max(p => p.X), boundary.Max(p => p.Y));
        return true;
    }

    /// <summary>Điểm nằm ngoài biên cắt của khung nhìn đang dùng (không có biên thì không ngoài).</summary>
    public static bool IsPointOutsideClip(ProjectDocument doc, DraftingSettings settings, Vec2 point) =>
        ResolveBoundary(doc, ActiveViewportKey(settings, doc)) is { } bien && !Commands.BoundaryDetector.PointInPolygon(point, bien);

    /// <summary>Hộp bao của thực thể nằm hẳn ngoài hộp bao biên cắt của khung nhìn đang dùng.</summary>
    public static bool IsEntityOutsideClip(ProjectDocument doc, DraftingSettings settings, Entity ent)
    {
        if (ResolveBoundary(doc, ActiveViewportKey(settings, doc)) is not { } bien
            || !TryGetAabb(bien, out var cMin, out var cMax) || !ent.TryGetBounds(out var min, out var max)) return false;
        return max.X < cMin.X || min.X > cMax.X || max.Y < cMin.Y || min.Y > cMax.Y;
    }
}
