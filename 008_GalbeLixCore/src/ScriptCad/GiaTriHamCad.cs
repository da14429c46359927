using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.ScriptCad;

/// <summary>Giá trị một <see cref="HamCadNgoai"/> trả về kịch bản: số, điểm, tập vật hoặc chữ (trường đầu tiên có đặt quyết định).</summary>
public sealed class GiaTriHamCad
{
    public double? So { get; init; }
    public Vec2? Diem { get; init; }
    public IReadOnlyList<Guid>? Vat { get; init; }
    public string? Chu { get; init; }

    public static GiaTriHamCad Cua(double so) => new() { So = so };
}
