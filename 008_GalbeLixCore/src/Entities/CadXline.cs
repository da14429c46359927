using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

/// <summary>
/// Xline — construction line vô hạn 2 chiều: PHẲNG (mặt bằng Z=0), đơn vị WCS (mm).
/// Mô hình: <see cref="Point"/> (điểm neo) + <see cref="Direction"/> (vector đơn vị).
/// Parametric gọn chỉ 4 trường (Point.X,Y + Direction.X,Y).
/// Hình học thuần (mm/radian phẳng); KHÔNG biết thuộc tính kiến trúc.
/// </summary>
public sealed class CadXline : Entity
{
    /// <summary>Đường vô hạn.</summary>
    public override bool IsUnbounded => true;

    /// <summary>Half-extent (mm) — xline rendered/intersectable as two rays of this
    /// length the way AutoCAD projects a drawing-extent segment.</summary>
    public const double ClipExtent = 1_000_000;

    /// <summary>Điểm neo trên xline (phẳng, mm).</summary>
    public Vec2 Point { get; set; }

    /// <summary>Vector hướng đơn vị (phẳng, mm).</summary>
    public Vec2 Direction { get; set; }

    /// <summary>Tạo từ 2 điểm bất kỳ: neo tại điểm đầu, hướng [a→b] chuẩn hoá.</summary>
    public static CadXline FromTwoPoints(Vec2 a, Vec2 b)
    {
        // Equal points give a zero-length difference, so the direction depends on how Normalized
        // handles zero.
        Vec2 u = (b - a).Normalized();
        return new CadXline { Point = a, Direction = u };
    }

    /// <summary>Khoảng vuông góc từ P đến đường qua <paramref name="linePoint"/> có hướng đơn vị
    /// <paramref name="unitDir"/> (<see cref="Vec2.Dot(Vec2, Vec2)"/>+<see cref="Vec2.Perp"/>).</summary>
    public static double PointToLineDistance(Vec2 p, Vec2 linePoint, Vec2 unitDir)
    {
        // A degenerate direction falls back to the distance to the anchor point.
        if (unitDir.Length < 1e-12) return Vec2.Distance(p, linePoint);
        // Dot with the unit normal gives the signed offset; Abs makes it a distance. This is
        // correct only when unitDir has length 1.
        return Math.Abs(Vec2.Dot(p - linePoint, unitDir.Perp()));
    }

    /// <summary>Đoạn hữu hạn đại diện cho đường vô hạn:
    /// <c>[Point ± Direction × extent]</c>; chọn vùng của xline dùng đoạn này.</summary>
    public (Vec2 P0, Vec2 P1) ClippedSegment(double extent = ClipExtent)
        => (Point - Direction * extent, Point + Direction * extent);

    /// <summary>Hộp bao qua 2 đầu của <see cref="ClippedSegment"/>.</summary>
    public (Vec2 Min, Vec2 Max) GetBounds(double extent = ClipExtent)
    {
        var (a, b) = ClippedSegment(extent);
        return (new Vec2(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y)),
                new Vec2(Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)));
    }

    /// <summary>Điểm snap: điểm neo + hai điểm cách neo một đơn vị theo hướng.</summary>
    public override IEnumerable<Vec2> GetSnapPoints()
    {
        yield return Point;
        // Direction has unit length, so these snap points lie 1 mm either side of the anchor.
        yield return Point + Direction;
        yield return Point - Direction;
    }

    /// <summary>Hit-test: khoảng cách vuông góc đến đường kẻ ≤ tol.</summary>
    public override bool HitTest(Vec2 world, double tol)
        => PointToLineDistance(world, Point, Direction) <= tol;

    /// <summary>Giao với Rect dựa trên đoạn <see cref="ClippedSegment"/> của xline.</summary>
    public override bool IntersectsRect(Vec2 min, Vec2 max)
    {
        var (a, b) = ClippedSegment();
        // Window selection tests the 2,000,000 mm segment, so a xline that passes farther than
        // 1,000,000 mm from its anchor is never picked.
        return RectSelection.SegmentIntersectsRect(a, b, min, max);
    }

    /// <summary>Hiếm khi nằm gọn trong Rect (∞) — dùng đoạn <see cref="ClippedSegment"/>.</summary>
    public override bool ContainedInRect(Vec2 min, Vec2 max)
    {
        var (a, b) = ClippedSegment();
        return RectSelection.SegmentContainedInRect(a, b, min, max);
    }

    /// <summary>Ánh xạ điểm neo và điểm Point+Direction qua <paramref name="map"/>,
    /// rồi chuẩn hoá lại Direction từ hai điểm đã ánh xạ.</summary>
    public override void Transform(Func<Vec2, Vec2> map)
    {
        // The tip is taken before Point is reassigned; after that, Point + Direction would already
        // use the mapped anchor.
        Vec2 tip = Point + Direction;
        Point = map(Point);
        // Renormalizing keeps Direction a unit vector after scaling. Under a mirror, the new
        // direction follows the mapped tip.
        Direction = (map(tip) - Point).Normalized();
    }

    protected override Entity CloneCore() => new CadXline { Id = Guid.NewGuid(), LayerId = LayerId, LevelId = LevelId, Point = Point, Direction = Direction };
    public override void ApplyGeometryFrom(Entity source)
    {
        base.ApplyGeometryFrom(source);
        if (source is CadXline x) { Point = x.Point; Direction = x.Direction; }
    }

    /// <summary>2 grip: neo điểm (0) & điểm phụ tại Point+Direction (1).</summary>
    public override IReadOnlyList<Grip> GetGrips()
        => new[] { new Grip(Id, 0, Point, GripKind.Endpoint), new Grip(Id, 1, Point + Direction, GripKind.Endpoint) };

    /// <summary>Sửa grip drag → update Point (index 0) / Direction (index 1) —
    /// re-normalize Direction sau.</summary>
    public override void MoveGrip(int index, Vec2 newWorld)
    {
        switch (index)
        {
            case 0: Point = newWorld; break;
            case 1:
                // The direction is measured from the current anchor, so moving grip 1 rotates the
                // line about grip 0.
                var dir = newWorld - Point;
                if (dir.Length >= 1e-12) Direction = dir.Normalized();   // giữ Direction hiện tại nếu kéo về chính điểm neo
                break;
        }
    }
}
