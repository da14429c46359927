/*
 * A point entity with a single position: it snaps, hits and transforms by that one position, and
 * clones with a fresh Id.
 */
namespace GalbeLix.Core.Entities;

using GalbeLix.Core.Drafting;
using GalbeLix.Core.Geometry;

public sealed class CadPoint : Entity
{
    public Vec2 Position { get; set; }

    public override IEnumerable<Vec2> GetSnapPoints()
    {
        yield return Position;
    }

    public override bool HitTest(Vec2 world, double tol)
    {
        // The point has no size of its own, so a hit means lying within tol of the position.
        return Vec2.Distance(world, Position) <= tol;
    }

    public override void Transform(Func<Vec2, Vec2> map)
    {
        Position = map(Position);
    }

    protected override Entity CloneCore()
    {
        // Layer and level are carried over, but the Id is new so the copy is a separate entity.
        var clone = new CadPoint { Id = Guid.NewGuid(), LayerId = LayerId, LevelId = LevelId, Position = Position };
        return clone;
    }

    public override void ApplyGeometryFrom(Entity source)
    {
        base.ApplyGeometryFrom(source);
        if (source is CadPoint typed) { Position = typed.Position; }
    }

}
