/*
 * A wall-hosted door that takes its position from the Parameter along its host wall. The
 * base-class binding turns that Parameter into the cached Center, Dir and Normal. From those it
 * draws a plan symbol of two lines: one across the opening and one for the swinging leaf, drawn at
 * full door width from the hinge end. The door can be moved in two ways: the grip writes Center
 * directly, while SlideOnWall works out a new Parameter from a world point and rebinds.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Aec.Entities;

/// <summary>Cửa đi gắn trên tường — nét mặt bằng gồm lỗ cửa và cánh mở.</summary>
public sealed class AecDoor : AecHostedOpening
{
    public bool SwingLeft { get; set; } = true;

    /// <summary>
    /// The base class already sets Width to 900, so a new door is 900 wide and 2200 high, with its
    /// sill at floor level.
    /// </summary>
    public AecDoor()
    {
        HeightMm = 2200;
        SillMm = 0;
    }

    public override void ResolveGeometry(AecWall wall) => BindToWall(wall);

    public override IReadOnlyList<Grip> GetGrips() =>
        [new Grip(Id, 0, Center, GripKind.Center)];

    /// <summary>
    /// Only Center is overwritten and Parameter stays as it was, so the next BindToWall call puts
    /// the door back where Parameter says; SlideOnWall is the move that persists.
    /// </summary>
    public override void MoveGrip(int index, Vec2 newWorld) => Center = newWorld;

    public void SlideOnWall(AecWall wall, Vec2 world)
    {
        Parameter = wall.ParameterAt(world);
        ResolveGeometry(wall);
    }

    /// <summary>
    /// The clone gets a fresh Id. Center, Dir and Normal are not copied, so they stay unset until
    /// the clone is bound to a wall.
    /// </summary>
    protected override Entity CloneCore() => new AecDoor
    {
        Id = Guid.NewGuid(), LayerId = LayerId, LevelId = LevelId,
        HostWallId = HostWallId, Parameter = Parameter, Width = Width,
        HeightMm = HeightMm, SillMm = SillMm, StyleName = StyleName,
        SwingLeft = SwingLeft, Tag = Tag
    };

    public override void ApplyGeometryFrom(Entity source)
    {
        if (source is not AecDoor d) return;
        base.ApplyGeometryFrom(source);
        HostWallId = d.HostWallId;
        Parameter = d.Parameter;
        Width = d.Width;
        HeightMm = d.HeightMm;
        SillMm = d.SillMm;
        StyleName = d.StyleName;
        SwingLeft = d.SwingLeft;
        Tag = d.Tag;
        Center = d.Center;
        Dir = d.Dir;
        Normal = d.Normal;
    }

    public IEnumerable<(Vec2 A, Vec2 B)> GetPlanSegments(AecWall wall)
    {
        BindToWall(wall);
        // The hinge sits at the start end of the opening along the wall direction: with Center
        // (0,0), Dir (1,0) and Width 900, the hinge is (-450,0) and the tip is (450,0).
        var hinge = Center - Dir * (Width / 2);
        var tip = Center + Dir * (Width / 2);
        yield return (hinge, tip);
        // SwingLeft picks which side of the wall the leaf opens toward; with Normal (0,1), the
        // leaf runs from (-450,0) to (-450,900).
        var free = SwingLeft ? Normal : -Normal;
        yield return (hinge, hinge + free * Width);
    }
}
