using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

/// <summary>
/// Quy tắc kích thước gắn tường: kích thước TỔNG DÀI ở hai đầu
/// tường/cánh cửa/cửa sổ đi theo thực thể khi thực thể di chuyển. Đặt theo hệ
/// tham chiếu chuẩn hoá của thực thể cha: tỷ lệ dọc trục + khoảng cách có dấu
/// so với đường tâm. Cột 1000 mm > mọi bề dày thực tế; gốc ngoài [0,1000]
/// coi kích thước như mồ côi.
/// </summary>
public static class HostedDimensionSync
{
    private const double MaxOffAxisMm = 1000.0;
    /// <summary>
    /// Cross products of unit directions up to this sine count as parallel, about 5 degrees either
    /// way.
    /// </summary>
    private const double ParallelSinTolerance = 0.09; // ≈ sin(5,2°)

    /// <summary>Chụp ảnh (Id, đầu, cuối) của mọi thực thể host — gọi trước khi sửa.</summary>
    public static List<(Guid Id, Vec2 S, Vec2 E)> Capture(IEnumerable<Entity> entities) =>
        entities.OfType<IHasCenterline>()
                .Select(h => (h.Id, h.Start, h.End)).ToList();

    /// <summary>Kích thước thẳng hiện đã gắn vào các host kể trên.</summary>
    public static List<CadDimension> HostedLinear(ProjectDocument doc,
        IEnumerable<(Guid Id, Vec2 S, Vec2 E)> hosts)
    {
        var ids = hosts.Select(h => h.Id).ToHashSet();
        return doc.ActiveEntities.OfType<CadDimension>()
            .Where(d => d.IsLinear && d.HostWallId is Guid g && ids.Contains(g)).ToList();
    }

    /// <summary>Đồng bộ kích thước với host đã đổi: lấy host từ doc, đối chiếu trước-sau.</summary>
    public static void AfterChange(ProjectDocument doc, IReadOnlyList<(Guid Id, Vec2 S, Vec2 E)> before)
    {
        foreach (var old in before)
        {
            // Hosts deleted since the capture are skipped, leaving their dimensions unchanged.
            var host = doc.ActiveEntities.OfType<IHasCenterline>().FirstOrDefault(h => h.Id == old.Id);
            if (host is null) continue;
            SyncFullLength(doc, old.Id, old.S, old.E, host.Start, host.End);
        }
    }

    /// <summary>
    /// Tái neo kích thước TỔNG DÀI của host line tại hệ tham chiếu (t, h):
    /// t = vị trí dọc giữa hai đầu host (đầu-đến-đầu), h = khoảng cách có dấu so
    /// với đường tâm host. Mỗi điểm kích thước được đặt lại trên một đầu host,
    /// truyền luôn khoảng cách dòng kích thước vào <see cref="CadDimension.DimLinePointAtOffset"/>.
    /// </summary>
    public static void SyncFullLength(ProjectDocument doc, Guid hostId,
        Vec2 oldStart, Vec2 oldEnd, Vec2 newStart, Vec2 newEnd)
    {
        var oldD = oldEnd - oldStart;
        var newD = newEnd - newStart;
        var oldLen = oldD.Length;
        var newLen = newD.Length;
        // A zero-length old or new host has no direction to build the frame from, so dimensions
        // are left as they are.
        if (oldLen < 1e-9 || newLen < 1e-9) return;

        var oldDir = oldD.Normalized();
        var oldPerp = oldDir.Perp();
        var dir = newD.Normalized();
        var perp = dir.Perp();

        foreach (var d in doc.ActiveEntities.OfType<CadDimension>().Where(d =>
            d.HostWallId == hostId && d.IsLinear))
        {
            double t0, h0, t1, h1;
            // Both points must fall in the old frame; if either does not, the dimension is left
            // untouched.
            if (!TryFrame(d.Start, oldStart, oldDir, oldPerp, oldLen, out t0, out h0) ||
                !TryFrame(d.End, oldStart, oldDir, oldPerp, oldLen, out t1, out h1)) continue;
            // The dimension line offset is read before the points move, so the line keeps its
            // distance after re-anchoring.
            double off = d.SignedDimLineOffset();
            // Position along the host scales with length while the offset from the centerline
            // stays in mm; t = 0.5 on a 3000 mm host stretched to 4000 mm moves from 1500 to 2000
            // mm.
            d.Start = newStart + dir * (t0 * newLen) + perp * h0;
            d.End = newStart + dir * (t1 * newLen) + perp * h1;
            d.DimLinePoint = d.DimLinePointAtOffset(off);
        }
    }

    private static bool TryFrame(Vec2 point, Vec2 origin, Vec2 dir, Vec2 perp, double len,
        out double t, out double h)
    {
        var w = point - origin;
        t = Vec2.Dot(w, dir) / len;
        h = Vec2.Dot(w, perp);
        // Along-axis slack is 1 mm expressed as a fraction of length; on a 2000 mm host t may
        // range from -0.0005 to 1.0005.
        double tol = 1.0 / len;
        return t >= -tol && t <= 1.0 + tol && Math.Abs(h) <= MaxOffAxisMm;
    }

    /// <summary>
    /// Tìm host cho một kích thước 2 điểm: host gần song song mà cả hai điểm nằm trong khung
    /// của nó; chọn host có tổng khoảng cách lệch trục nhỏ nhất. Không có → mồ côi.
    /// </summary>
    public static bool TryFindHost(ProjectDocument doc, Vec2 start, Vec2 end, out Guid hostId)
    {
        hostId = default;
        var w = end - start;
        if (w.Length < 1e-9) return false;
        var wDir = w.Normalized();

        IHasCenterline? best = null;
        double bestCost = double.MaxValue;
        foreach (var h in doc.ActiveEntities.OfType<IHasCenterline>())
        {
            var hD = h.End - h.Start;
            var len = hD.Length;
            if (len < 1e-9) continue;
            var hDir = hD.Normalized();
            if (Math.Abs(Vec2.Cross(wDir, hDir)) > ParallelSinTolerance) continue;
            var hPerp = hDir.Perp();
            if (TryFrame(start, h.Start, hDir, hPerp, len, out _, out var h0) &&
                TryFrame(end, h.Start, hDir, hPerp, len, out _, out var h1))
            {
                // Among parallel hosts the one whose centerline runs closest to both points wins;
                // ties keep the earlier host.
                double cost = Math.Abs(h0) + Math.Abs(h1);
                if (cost < bestCost) { bestCost = cost; best = h; }
            }
        }
        if (best is null) return false;
        hostId = best.Id;
        return true;
    }
}
