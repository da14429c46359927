using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Assist;

/// <summary>
/// Quyết định vùng nhìn cần tính lại sau một lần AI chạy, để học viên không
/// phải tự kéo mới thấy hình vừa vẽ.
/// </summary>
/// <remarks>
/// Chỉ tính lại khi bản vẽ đang trống trước lần chạy: nếu bản vẽ đã có sẵn
/// thực thể thì giữ nguyên khung nhìn (xem <see cref="DiemKhungNhin"/>).
/// </remarks>
public static class KhungNhinSauTroLy
{
    /// <summary>True nếu bản vẽ chưa có thực thể nào.</summary>
    public static bool BanVeTrong(ProjectDocument doc) => !doc.ActiveEntities.Any();

    /// <summary>
    /// Điểm cần cho Fit, hoặc null nếu không cần tính lại: bản vẽ không trống
    /// trước khi chạy, hoặc không có điểm nào để nhìn.
    /// </summary>
    public static IReadOnlyList<Vec2>? DiemCanNhin(ProjectDocument doc, bool trongTruocKhiChay)
    {
        // The caller must capture emptiness with BanVeTrong before the assistant runs; checking
        // afterwards would always see the new entities.
        if (!trongTruocKhiChay)
        {
            return null; // bản vẽ đã có sẵn thực thể -> giữ nguyên khung nhìn
        }

        var diem = DiemKhungNhin.CuaTap(doc, doc.ActiveEntities).ToList();
        // Returns null rather than an empty list, so callers skip Fit when the document has no
        // points to frame.
        return diem.Count > 0 ? diem : null;
    }
}
