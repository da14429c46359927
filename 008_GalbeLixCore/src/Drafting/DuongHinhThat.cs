using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Drafting;

/// <summary>
/// Các đường gấp khúc bám hình thật của một thực thể, dùng cho chọn bằng đa giác/hàng rào: đoạn, đa tuyến
/// (kín thì khép), cung, đường tròn, ellipse, spline; vật khác lấy khung hộp bao.
/// </summary>
public static class DuongHinhThat
{
    private const int SoDoan = 32;

    public static IReadOnlyList<IReadOnlyList<Vec2>> Cua(ProjectDocument doc, Entity ent)
    {
        List<Vec2> duong;
        switch (ent)
        {
            case CadLine l: duong = [l.Start, l.End]; break;
            case CadPolyline p:
                duong = p.HasArcs ? p.Flatten() : new List<Vec2>(p.Vertices);
                if (p.IsClosed && duong.Count > 2) duong.Add(duong[0]);
                break;
            case CadArc a: duong = a.SamplePoints(SoDoan); break;
            case CadCircle c: duong = HatchIslands.CircleToPolygon(c, SoDoan); duong.Add(duong[0]); break;
            case CadEllipse e: duong = e.SamplePoints(SoDoan).ToList(); break;
            case CadSpline s: duong = s.SamplePoints(); break;
            default:
                if (!ent.TryGetBounds(out var min, out var max)) return [];
                duong = [min, new Vec2(max.X, min.Y), max, new Vec2(min.X, max.Y), min];
                break;
        }
        return duong.Count == 0 ? [] : [duong];
    }
}
