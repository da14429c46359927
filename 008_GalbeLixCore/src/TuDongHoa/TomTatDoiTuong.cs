using System.Collections.Generic;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.TuDongHoa;

/// <summary>Tóm tắt nông (hình học + chữ) của một đối tượng; không có dữ liệu nặng.</summary>
internal static class TomTatDoiTuong
{
    /// <summary>Số điểm neo tối đa xuất ra cho một đối tượng; các điểm sau đó bị bỏ qua.</summary>
    public const int SoDiemToiDa = 16;

    /// <param name="tenLop">Bảng Id lớp → tên; id không có trong bảng để <c>null</c> thay vì ném lỗi.</param>
    public static MucDoiTuong TomTat(Entity e, IReadOnlyDictionary<System.Guid, string> tenLop)
    {
        HopBao? hb = null;
        if (e.TryGetBounds(out Vec2 min, out Vec2 max))
            hb = new HopBao(So(min.X), So(min.Y), So(max.X), So(max.Y));

        // Each point is a two-element array [x, y]; a non-finite coordinate becomes null without
        // dropping the point.
        var diem = new List<double?[]>(SoDiemToiDa);
        foreach (var p in e.GetSnapPoints())
        {
            // The cap is checked before adding, so at most SoDiemToiDa points are kept and
            // enumeration stops early instead of walking every snap point.
            if (diem.Count >= SoDiemToiDa) break;
            diem.Add(new double?[] { So(p.X), So(p.Y) });
        }

        // A layer id missing from the table gives a null layer name rather than throwing.
        return new MucDoiTuong(
            e.Id.ToString(),
            e.EntityType,
            tenLop.TryGetValue(e.LayerId, out var tl) ? tl : null,
            hb,
            diem,
            NoiDungChu(e));
    }

    /// <summary>
    /// Only these entity types carry text; every other entity gets a null text field.
    /// </summary>
    private static string? NoiDungChu(Entity e) => e switch
    {
        CadText t => t.Content,
        CadMLeader m => m.Text,
        CadLeader l => l.Text,
        CadTolerance tol => tol.Content,
        _ => null,
    };

    // NaN/Inf biểu diễn không được trên JSON của .NET → để null ở giá trị đơn lẻ để không làm hỏng
    // cả tóm tắt chỉ vì một độ dài suy biến.
    private static double? So(double v) => double.IsFinite(v) ? v : null;

    public sealed record MucDoiTuong(
        string id,
        string type,
        string? layer,
        HopBao? bounds,
        IReadOnlyList<double?[]> points,
        string? text);

    public sealed record HopBao(double? minX, double? minY, double? maxX, double? maxY);
}
