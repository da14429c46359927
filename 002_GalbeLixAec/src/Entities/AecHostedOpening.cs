/*
 * The base for openings hosted in an AecWall, which store their position as Parameter along the
 * wall axis together with their size. BindToWall copies the wall's point at Parameter, its
 * direction and its normal into the protected Center, Dir and Normal. Snapping and hit testing
 * read those cached values, so they reflect the most recent bind. Transform does nothing, because
 * the position follows the host wall rather than being mapped directly.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

/// <summary>
/// Lỗ mở gắn trên <see cref="AecWall"/> — vị trí theo tham số dọc trục tường.
/// </summary>
public abstract class AecHostedOpening : Entity
{
    public Guid HostWallId { get; set; }
    public double Parameter { get; set; } = 0.5;

    /// <summary>Khổ rộng lỗ thông thuỷ (mm).</summary>
    public double Width { get; set; } = 900;
    public double HeightMm { get; set; }
    public double SillMm { get; set; }
    /// <summary>
    /// The head is derived rather than stored; for example, a window with sill 900 and height 1400
    /// has its head at 2300.
    /// </summary>
    public double HeadMm => SillMm + HeightMm;

    public string StyleName { get; set; } = "";
    public string Tag { get; set; } = "";

    protected Vec2 Center { get; set; }
    protected Vec2 Dir { get; set; }
    protected Vec2 Normal { get; set; }

    public abstract void ResolveGeometry(AecWall wall);

    /// <summary>
    /// Center, Dir and Normal keep their default values until this runs, so the geometry methods
    /// call it first with the current host wall.
    /// </summary>
    public void BindToWall(AecWall wall)
    {
        Center = wall.PointAt(Parameter);
        Dir = wall.Direction;
        Normal = wall.Normal;
    }

    public Vec2 GetCenterOnWall(AecWall wall)
    {
        BindToWall(wall);
        return Center;
    }

    public override IEnumerable<Vec2> GetSnapPoints()
    {
        yield return Center;
        // Besides the centre, the two ends of the opening along the wall direction are offered as
        // snap points.
        yield return Center - Dir * (Width / 2);
        yield return Center + Dir * (Width / 2);
    }

    /// <summary>
    /// The hit area is a circle around Center with radius half the width plus tol, whatever the
    /// wall thickness.
    /// </summary>
    public override bool HitTest(Vec2 world, double tol) =>
        Vec2.Distance(world, Center) <= Width / 2 + tol;

    public override void Transform(Func<Vec2, Vec2> map) { }
}
