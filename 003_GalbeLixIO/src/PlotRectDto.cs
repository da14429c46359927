using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;

namespace GalbeLix.IO;

/// <summary>
/// Bản DTO của <see cref="PlotRect"/> cho JSON — lưu cả hai điểm góc. Vùng không hợp lệ coi như
/// "không có bản che": tuần tự hoá thành <c>null</c>.
/// </summary>
public sealed class PlotRectDto
{
    /// <summary>Điểm góc rìa dưới trái.</summary>
    public Vec2 Min { get; set; }

    /// <summary>Điểm góc rìa trên phải.</summary>
    public Vec2 Max { get; set; }

    /// <summary>Gói <paramref name="rect"/> thành DTO; null khi vùng không hợp lệ.</summary>
    public static PlotRectDto? From(PlotRect? rect)
        => rect is { IsUsable: true } r ? new PlotRectDto { Min = r.Min, Max = r.Max } : null;

    /// <summary>Chuyển ngược thành <see cref="PlotRect"/>.</summary>
    public PlotRect ToRect() => new(Min, Max);
}
