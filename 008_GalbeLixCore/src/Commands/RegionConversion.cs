using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Region của ZalleTia: một <see cref="CadHatch"/> <c>IsRegion</c> nền đặc giữ đúng một vòng biên — dùng cho REGION,
/// HPBOUND=0 và dựng lại biên hatch.
/// </summary>
public static class RegionConversion
{
    /// <summary>Region mới theo vòng biên, cùng lớp / tầng / phase với <paramref name="mau"/>.</summary>
    public static CadHatch NewRegion(IReadOnlyList<Vec2> bien, Entity mau) => new()
    {
        IsRegion = true,
        Pattern = "SOLID",
        Boundary = bien.ToList(),
        LayerId = mau.LayerId,
        LevelId = mau.LevelId,
        PhaseName = mau.PhaseName,
    };

    /// <summary>Vòng biên kín của vật (polyline kín — cung đã dàn phẳng —, đường tròn, ellipse kín); null khi vật không kín.</summary>
    public static IReadOnlyList<Vec2>? VongKin(Entity vat, int soDoan = 72)
    {
        switch (vat)
        {
            case CadPolyline pl when pl.IsClosed && pl.Vertices.Count >= 3:
                return pl.HasArcs ? pl.Flatten() : pl.Vertices.ToList();
            case CadCircle c when c.Radius > 0:
                return Enumerable.Range(0, soDoan)
                    .Select(i => c.Center + new Vec2(c.Radius, 0).Rotate(2 * Math.PI * i / soDoan)).ToList();
            default:
                return null;
        }
    }
}
