using GalbeLix.Core.Geometry;
using GalbeLix.Core.View;

namespace GalbeLix.Core.Document;

/// <summary>
/// Khung nhìn lưu cùng bản vẽ — mở lại nhìn đúng chỗ đang vẽ dở thay vì thu
/// toàn bản vẽ. Chỉ lưu tâm + chiều cao vùng nhìn.
/// </summary>
public readonly record struct KhungNhinLuu(Vec2 Tam, double Cao);

/// <summary>
/// Chọn khung nhìn lúc mở bản vẽ: khung lưu cùng bản (nếu còn dùng được) hoặc
/// cỡ bản vẽ.
/// </summary>
public static class KhungNhinBanDau
{
    /// <summary>
    /// Dựng khung nhìn lên bản vẽ mở ra — true = đã dùng khung lưu cùng bản,
    /// false = cỡ bản vẽ (chưa có khung lưu, khung hỏng, hay chỗ lưu giờ
    /// rỗng).
    /// </summary>
    public static bool Dat(ProjectDocument doc, Camera2D camera, double rong, double cao)
    {
        // A minimum size of 1 keeps the divisions below from dividing by zero when the viewport is
        // not yet sized.
        rong = Math.Max(rong, 1);
        cao = Math.Max(cao, 1);
        camera.ResetOrbit();
        if (doc.KhungNhinLuu is { } luu && DungDuoc(doc, luu, rong, cao))
        {
            camera.Target = luu.Tam;
            // The scale is saved world height per unit of viewport height. For example, 5000 over
            // 1000 gives 5, kept within the camera limits.
            camera.Scale = Math.Clamp(luu.Cao / cao, camera.MinScale, camera.MaxScale);
            return true;
        }

        camera.ZoomExtents(DiemKhungNhin.CuaTap(doc, doc.ActiveEntities), rong, cao, 0.08, 1000);
        return false;
    }

    /// <summary>Khung lưu cùng bản còn dùng được nếu số liệu hữu hạn, chiều cao dương và vùng nhìn đó còn đối tượng nào.</summary>
    private static bool DungDuoc(ProjectDocument doc, KhungNhinLuu luu, double rong, double cao)
    {
        if (!double.IsFinite(luu.Tam.X) || !double.IsFinite(luu.Tam.Y) || !double.IsFinite(luu.Cao) || luu.Cao <= 0)
            return false;
        // Half-width follows the current viewport's aspect. For example, Cao 100 in a 1600 × 800
        // viewport gives nuaRong 100.
        double nua = luu.Cao / 2, nuaRong = nua * rong / cao;
        var goc = new Vec2(luu.Tam.X - nuaRong, luu.Tam.Y - nua);
        var doi = new Vec2(luu.Tam.X + nuaRong, luu.Tam.Y + nua);
        // A saved view with nothing in it falls back to the drawing extents.
        return doc.GetSpatialIndex().Query(goc, doi).Any();
    }
}
