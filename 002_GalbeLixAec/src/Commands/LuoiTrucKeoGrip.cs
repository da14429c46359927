using GalbeLix.Aec.Entities;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;

namespace GalbeLix.Aec.Commands;

/// <summary>
/// Kéo lưới trục bằng grip.
///
/// Khi kéo lưới, các phần tử đã neo vào chính lưới đó đi theo; phần tử được chọn theo
/// tham chiếu neo, không tìm theo khoảng cách gần nhất.
/// </summary>
public static class LuoiTrucKeoGrip
{
    /// <summary>
    /// Ghi nhớ <b>ảnh chụp</b> (bản sao trước-kéo) của mọi thứ sẽ bị lưới kéo theo.
    /// </summary>
    /// <returns>
    /// <c>(thứ thật, bản sao của nó)</c> cho từng phần tử sẽ đi theo lưới. Danh sách rỗng nếu
    /// không kéo lưới — không có gì để kéo theo.
    /// </returns>
    /// <remarks>
    /// Chỉ lấy phần tử có neo trỏ tới đúng lưới đang kéo; phần tử neo vào lưới khác thì ở lại.
    /// </remarks>
    public static IReadOnlyList<(Entity Thuc, Entity BanSao)> BatDau(Entity doiTuong, IEnumerable<Entity> banVe)
    {
        // If the dragged object is not a grid or the drawing is null, the snapshot is empty and
        // nothing follows the grid.
        if (doiTuong is not AecAxisGrid luoi || banVe == null) return Array.Empty<(Entity, Entity)>();
        // The sequence is materialised once so that both the drift absorption and the filter see
        // the same elements.
        var dayDu = banVe as IReadOnlyCollection<Entity> ?? banVe.ToList();
        // Drift is absorbed before cloning, so the snapshots hold the geometry after absorption.
        AxisGridAnchoring.AbsorbDriftToGrid(luoi, dayDu);
        // The filter works per entity, so an element with several anchors on this grid appears
        // only once.
        return dayDu.Where(e => AxisGridAnchoring.Anchors(e).Any(a => a.Item3.GridId == luoi.Id))
                    .Select(e => (e, e.CloneEntity()))
                    .ToList();
    }

    /// <summary>
    /// Chốt chuyển động của lưới và những phần tử đi theo nó — <b>một lần undo đủ cả cụm</b>.
    /// </summary>
    /// <param name="anhChup">Kết quả <see cref="BatDau"/> chụp trước thao tác kéo.</param>
    /// <returns>Số phần tử đã ghi undo, tính cả lưới.</returns>
    public static int Chot(CommandContext? ctx, Entity doiTuong,
        IReadOnlyList<(Entity Thuc, Entity BanSao)>? anhChup, string tenLenh)
    {
        // Without a context or a grid nothing is recorded and the count is 0.
        if (ctx == null || doiTuong is not AecAxisGrid luoi) return 0;
        // Chép hình học từ bản sao vào phần tử thật.
        if (anhChup != null)
            foreach (var (thuc, banSao) in anhChup)
                EntityGeometry.CopyGeom(banSao, thuc);
        // The single undo step and the returned count both come from ApplyWithUndo.
        return AxisGridSync.ApplyWithUndo(ctx, luoi, tenLenh);
    }
}
