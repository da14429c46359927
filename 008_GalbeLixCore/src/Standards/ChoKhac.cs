using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Standards;

/// <summary>Một cụm chỗ khác giữa hai bản vẽ: hộp bao, đường bao, đường mây sửa đổi và số vật trong cụm.</summary>
public sealed class ChoKhac
{
    public Vec2 Min { get; init; }
    public Vec2 Max { get; init; }
    public List<Vec2> DuongBao { get; init; } = new();
    public required CadPolyline May { get; init; }
    public int SoVat { get; init; }
}
