using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>Diện tích hình học của một vật kín: đa tuyến khép kín (kể cả đoạn cung) và vùng tô.</summary>
public static class MeasureGeomGeometry
{
    public static bool TryGetArea(Entity vat, out double dienTich)
    {
        dienTich = 0;
        switch (vat)
        {
            case CadPolyline { IsClosed: true } pl when pl.Vertices.Count >= 2:
                double tong = HatchIslands.SignedArea(pl.Vertices);
                // Mỗi đoạn cung thêm (bulge dương) hoặc bớt phần hình viên phân giữa dây cung và cung.
                foreach (var (dau, cuoi, bulge) in pl.Segments())
                {
                    if (bulge == 0) continue;
                    double goc = 4 * Math.Atan(bulge), day = Vec2.Distance(dau, cuoi), nua = Math.Sin(goc / 2);
                    tong += day * day * (goc - Math.Sin(goc)) / (8 * nua * nua);
                }
                dienTich = Math.Abs(tong);
                return true;
            case CadHatch to when to.Boundary.Count >= 3:
                dienTich = Math.Abs(HatchIslands.SignedArea(to.Boundary));
                return true;
            default:
                return false;
        }
    }
}
