using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

/// <summary>
/// Phòng trên mặt bằng. Hình dạng là một vòng kín (đa giác) trong mặt phẳng 2D.
/// </summary>
public sealed class AecSpace : Entity
{
    /// <summary>
    /// Vòng đỉnh của ranh giới phòng. Vòng khép kín ngầm – không lặp lại
    /// đỉnh đầu ở cuối danh sách.
    /// </summary>
    public List<Vec2> Boundary { get; set; } = new();

    public string SpaceName { get; set; } = "Phòng";

    /// <summary>
    /// Diện tích do người dùng tự đặt. Khi &gt;= 0 thì lấy giá trị này thay vì
    /// tính lại từ polygon. Giữ -1 nghĩa là không ép – tính tự động.
    /// </summary>
    public double AreaOverride { get; set; } = -1;

    /// <summary>Trả về vòng đỉnh (các đỉnh, không lặp đỉnh cuối).</summary>
    public IReadOnlyList<Vec2> GetBoundaryLoop() => Boundary;

    /// <summary>
    /// Trả về danh sách các đoạn biên (từ đỉnh i đến đỉnh i+1, nối đỉnh
    /// cuối về đỉnh đầu).
    /// </summary>
    public IEnumerable<(Vec2 A, Vec2 B)> GetBoundarySegments()
    {
        var vong = GetBoundaryLoop();
        for (int i = 0; i < vong.Count; i++)
        {
            // The modulo wraps the last vertex back to the first, so a loop of n vertices yields n
            // segments; one vertex yields a zero-length segment to itself.
            yield return (vong[i], vong[(i + 1) % vong.Count]);
        }
    }

    public double AreaMm2
    {
        get
        {
            // Người dùng tự gõ diện tích thì dùng giá trị đó thay vì tính
            // lại từ polygon.
            if (AreaOverride >= 0) return AreaOverride;
            // Fewer than three vertices enclose no area, so this returns 0 rather than summing
            // degenerate segments.
            if (Boundary.Count < 3) return 0;
            // Công thức shoelace: diện tích đa giác theo thứ tự đỉnh.
            double tong = 0;
            foreach (var (a, b) in GetBoundarySegments())
            {
                tong += a.X * b.Y - b.X * a.Y;
            }
            // Abs makes the result independent of winding direction; for the square
            // (0,0),(10,0),(10,10),(0,10) the sum is 200, giving 100.
            return System.Math.Abs(tong) / 2;
        }
    }

    /// <summary>
    /// This is the mean of the vertices, not the area centroid, so unevenly spaced vertices pull it
    /// toward the denser side.
    /// </summary>
    public Vec2 Centroid
    {
        get
        {
            // An empty boundary returns the origin instead of letting Average throw on an empty
            // list.
            if (Boundary.Count == 0) return Vec2.Zero;
            return new Vec2(
                Boundary.Average(p => p.X),
                Boundary.Average(p => p.Y));
        }
    }

    public override IEnumerable<Vec2> GetSnapPoints() => Boundary;

    public override bool HitTest(Vec2 world, double tol)
    {
        foreach (var (a, b) in GetBoundarySegments())
        {
            // Picking tests only the outline, so a click inside the room but farther than tol from
            // every edge does not hit.
            if (CadLine.PointToSegmentDistance(world, a, b) <= tol)
                return true;
        }
        return false;
    }

    /// <summary>
    /// AreaOverride is left unchanged, so scaling a room with a manual area keeps the old number.
    /// </summary>
    public override void Transform(Func<Vec2, Vec2> map)
    {
        for (int i = 0; i < Boundary.Count; i++)
            Boundary[i] = map(Boundary[i]);
    }

    protected override Entity CloneCore() => new AecSpace
    {
        Id = Guid.NewGuid(),
        LayerId = LayerId,
        LevelId = LevelId,
        Boundary = Boundary.ToList(),
        SpaceName = SpaceName,
        AreaOverride = AreaOverride,
    };

    public override void ApplyGeometryFrom(Entity source)
    {
        // A source of another type is ignored entirely, including the base geometry.
        if (source is not AecSpace s) return;
        base.ApplyGeometryFrom(source);
        Boundary = s.Boundary.ToList();
        SpaceName = s.SpaceName;
        AreaOverride = s.AreaOverride;
    }
}
