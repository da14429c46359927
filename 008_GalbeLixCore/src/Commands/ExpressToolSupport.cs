using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// Thư viện hỗ trợ dùng chung cho các lệnh Express Tools: hit-test một đối tượng tại điểm
/// chỉ, lọc đối tượng thuộc layer ẩn/khoá, tạo snapshot trước/sau quanh một phép biến đổi để push
/// <see cref="LambdaUndo"/>, và các công thức hình học xoay/co giãn.
/// </summary>
public static class ExpressToolSupport
{
    /// <summary>Tìm đối tượng tại điểm chỉ. Bán kính chọn = 8 × tỉ lệ camera.</summary>
    public static Entity? Pick(CommandContext ctx, Vec2 point)
    {
        // The radius grows with camera scale; at scale 2.5 it is 20 units.
        double pickRadius = ctx.Camera.Scale * 8.0;
        return SelectionService.PickEntity(ctx.Document, point, pickRadius,
            ctx.Settings, false, false, false);
    }

    /// <summary>Đối tượng có thể chỉnh sửa: layer của nó không bị ẩn hay khoá.</summary>
    public static bool IsEditable(ProjectDocument doc, Entity entity)
    {
        Layer? layer = doc.Layers.FirstOrDefault(l => l.Id == entity.LayerId);
        // An entity whose layer id matches no layer counts as editable.
        return layer is null || (layer.IsVisible && !layer.IsLocked);
    }

    /// <summary>Lọc bỏ đối tượng thuộc layer ẩn/khoá.</summary>
    public static List<Entity> CollectEditable(ProjectDocument doc, IEnumerable<Entity> source)
        => source.Where(e => IsEditable(doc, e)).ToList();

    /// <summary>
    /// Bao quanh phép biến đổi (do <paramref name="mutate"/> làm trên <paramref name="targets"/>) bằng cặp
    /// snapshot trước/sau rồi đẩy lên Undo.
    /// </summary>
    public static void MutateWithUndo(CommandContext ctx, IReadOnlyList<Entity> targets, Action mutate, string undoName)
    {
        // Clones must be taken before mutate runs; otherwise both snapshots would hold the changed
        // geometry.
        var before = targets.Select(e => e.CloneEntity()).ToList();
        mutate();
        var after = targets.Select(e => e.CloneEntity()).ToList();
        // Undo and redo copy snapshot geometry into the same target objects, so those instances
        // must stay the ones held in the document.
        ctx.Undo.Push(new LambdaUndo(
            undoName,
            () => { EntityGeometry.CopyAll(before, targets); ctx.Redraw(); },
            () => { EntityGeometry.CopyAll(after, targets); ctx.Redraw(); }));
        ctx.Redraw();
    }

    /// <summary>Dịch các đối tượng cùng vectơ <paramref name="delta"/>.</summary>
    public static void MoveEntities(IReadOnlyList<Entity> targets, Vec2 delta)
    {
        foreach (var e in targets) e.Transform(p => p + delta);
    }

    /// <summary>Xoay quanh điểm <paramref name="origin"/> một góc <paramref name="radians"/>.</summary>
    public static void RotateEntities(IReadOnlyList<Entity> targets, Vec2 origin, double radians)
    {
        foreach (var e in targets)
            e.Transform(p => origin + (p - origin).Rotate(radians));
    }

    /// <summary>Co giãn quanh điểm <paramref name="origin"/> theo hệ số <paramref name="factor"/>.</summary>
    public static void ScaleEntities(IReadOnlyList<Entity> targets, Vec2 origin, double factor)
    {
        foreach (var e in targets)
            e.Transform(p => origin + (p - origin) * factor);
    }

    /// <summary>Tọa độ điểm dạng chữ — làm tròn 3 chữ số.</summary>
    public static string FormatPoint(Vec2 p) => $"X={p.X:0.###}  Y={p.Y:0.###}";

    /// <summary>Đưa độ về khoảng [0, 360).</summary>
    public static double NormalizeDegrees(double deg)
    {
        // C# remainder keeps the sign of the dividend, so -30 gives -30 and the shift yields 330.
        double d = deg % 360.0;
        return d < 0 ? d + 360.0 : d;
    }

    /// <summary>Chiều dài của polyline.</summary>
    public static double PolylineLength(CadPolyline pl) => PolylinePathGeometry.ComputeLength(pl);

    /// <summary>
    /// Diện tích có hướng theo công thức Shoelace trên các đỉnh — dương khi CCW.
    /// </summary>
    public static double SignedArea(IReadOnlyList<Vec2> vertices)
    {
        // Fewer than three vertices enclose no area, so zero is returned.
        if (vertices.Count < 3) return 0;
        double sum = 0;
        for (int i = 0; i < vertices.Count; i++)
        {
            Vec2 a = vertices[i];
            // The modulo wraps the last vertex back to the first, closing the polygon.
            Vec2 b = vertices[(i + 1) % vertices.Count];
            sum += Vec2.Cross(a, b);
        }
        return sum / 2.0;
    }

    /// <summary>
    /// Góc quét của cung (rad, có dấu) — suy ra từ Start/Mid/End quanh tâm <paramref name="center"/>.
    /// Dương = CCW, âm = CW.
    /// </summary>
    public static double ArcSweepRad(CadArc arc, Vec2 center)
    {
        double a1 = Math.Atan2(arc.Start.Y - center.Y, arc.Start.X - center.X);
        double am = Math.Atan2(arc.Mid.Y - center.Y, arc.Mid.X - center.X);
        double a3 = Math.Atan2(arc.End.Y - center.Y, arc.End.X - center.X);
        // Angles are measured counter-clockwise from Start; if End comes no earlier than Mid, the
        // arc runs CCW.
        double ccwMid = NormalizeTwoPi(am - a1);
        double ccwEnd = NormalizeTwoPi(a3 - a1);
        // Otherwise the arc runs clockwise and the sweep is made negative: ccwEnd 90° with ccwMid
        // 180° gives -270°.
        return (ccwEnd >= ccwMid) ? ccwEnd : ccwEnd - 2.0 * Math.PI;
    }

    /// <summary>
    /// Maps any angle into [0, 2π), correcting negative remainders the same way as
    /// NormalizeDegrees.
    /// </summary>
    private static double NormalizeTwoPi(double rad)
    {
        double d = rad % (Math.PI * 2.0);
        return d < 0 ? d + Math.PI * 2.0 : d;
    }
}
