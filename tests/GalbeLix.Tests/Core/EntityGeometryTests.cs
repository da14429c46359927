/*
 * Shared maps (move by (5,5), a quarter turn, doubling and a mirror that negates X) and a
 * six-place point check serve these tests and BlockReferenceGeometryTests through its static
 * import. The arc and bulge tests apply the maps in sequence to one entity, so each expected value
 * builds on the previous step. Later tests check bounds, grips and cloning, where links stored in
 * Properties are relinked through EntityReferenceRegistry.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Tests.Core;

/// <summary>Geometry rules of the entities: move, rotate, scale and mirror; extents; grips; clones.</summary>
public class EntityGeometryTests
{
    /// <summary>
    /// √0.5 ≈ 0.7071, so (10S, 10S) is the 45° point on the radius-10 circle, the middle of the
    /// quarter arc.
    /// </summary>
    private static readonly double S = Math.Sqrt(0.5);
    internal static Vec2 Move(Vec2 p) => p + new Vec2(5, 5);
    /// <summary>
    /// The arc test expects the centre (5,5) to land on (-5,5), a counter-clockwise quarter turn.
    /// </summary>
    internal static Vec2 Rotate90(Vec2 p) => p.Rotate(Math.PI / 2);
    internal static Vec2 Scale2(Vec2 p) => p * 2;
    /// <summary>
    /// Negating only X reverses orientation, which is why the sweep and the bulge sign flip after
    /// this map.
    /// </summary>
    internal static Vec2 MirrorY(Vec2 p) => new(-p.X, p.Y);

    internal static void Near(Vec2 expected, Vec2 actual)
    {
        Assert.Equal(expected.X, actual.X, 6);
        Assert.Equal(expected.Y, actual.Y, 6);
    }

    [Fact]
    public void Arc_follows_move_rotate_scale_and_mirror()
    {
        // Quarter arc, centre (0,0), radius 10, counter-clockwise from 0° to 90°.
        var arc = new CadArc { Start = new(10, 0), Mid = new(10 * S, 10 * S), End = new(0, 10) };

        arc.Transform(Move);
        Assert.True(arc.TryGetSweep(out var c, out var r, out var a0, out var sweep));
        Near(new(5, 5), c);
        Assert.Equal(10, r, 6);
        Assert.Equal(Math.PI / 2, sweep, 6);

        // After the move the start is (15,5) about the centre (5,5); turning both gives (-5,15)
        // about (-5,5), straight up, so the start angle is π/2.
        arc.Transform(Rotate90);
        arc.TryGetSweep(out c, out _, out a0, out sweep);
        Near(new(-5, 5), c);
        Assert.Equal(Math.PI / 2, a0, 6);
        Assert.Equal(Math.PI / 2, sweep, 6);

        arc.Transform(Scale2);
        arc.TryGetSweep(out c, out r, out _, out _);
        Near(new(-10, 10), c);
        Assert.Equal(20, r, 6);

        // A mirror turns the arc clockwise; it still passes through the mirrored points.
        var midBefore = arc.Mid;
        // (-10,10) mirrors to (10,10); the three points now run clockwise, so the sweep is -π/2.
        arc.Transform(MirrorY);
        arc.TryGetSweep(out c, out r, out _, out sweep);
        Near(new(10, 10), c);
        Assert.Equal(20, r, 6);
        Assert.Equal(-Math.PI / 2, sweep, 6);
        Near(MirrorY(midBefore), arc.Mid);
        Assert.True(arc.TryEndTangent(out var t));
        Near(new(0, -1), t);   // clockwise around (10,10), the end (30,10) heads down
    }

    [Fact]
    public void Polyline_bulges_follow_move_rotate_scale_and_mirror()
    {
        // Semicircle bulge from (0,0) to (10,0), bulging below the chord.
        var pl = new CadPolyline { Vertices = [new(0, 0), new(10, 0)], Bulges = [1, 0], Width = 1 };
        // The apex is rebuilt from the current vertices and bulge, so each loop step compares the
        // mapped old apex with the apex of the mapped polyline.
        Vec2 Apex() => BulgeArc.MidPoint(pl.Vertices[0], pl.Vertices[1], pl.BulgeAt(0));
        Near(new(5, -5), Apex());

        foreach (var map in new Func<Vec2, Vec2>[] { Move, Rotate90, Scale2, MirrorY })
        {
            var expected = map(Apex());
            pl.Transform(map);
            Near(expected, Apex());
        }
        Assert.Equal(-1, pl.BulgeAt(0));   // mirrored once
        Assert.Equal(2, pl.Width, 9);      // scaled once
    }

    [Fact]
    public void Extents_cover_arc_bulges_and_circles()
    {
        // The top point (0,10) lies between the ends, so the box must reach y = 10, not just the
        // end points' y = 0.
        var arc = new CadArc { Start = new(10, 0), Mid = new(0, 10), End = new(-10, 0) };
        Assert.True(arc.TryGetBounds(out var min, out var max));
        Near(new(-10, 0), min);
        Near(new(10, 10), max);

        // With the opposite bulge sign from the earlier test, the half circle lies above the chord
        // and reaches y = 5.
        var pl = new CadPolyline { Vertices = [new(0, 0), new(10, 0)], Bulges = [-1, 0] };
        pl.TryGetBounds(out min, out max);
        Near(new(0, 0), min);
        Near(new(10, 5), max);

        // The box is the centre ± radius: (1-3, 2-3) to (1+3, 2+3).
        new CadCircle { Center = new(1, 2), Radius = 3 }.TryGetBounds(out min, out max);
        Near(new(-2, -1), min);
        Near(new(4, 5), max);
    }

    [Fact]
    public void Grips_edit_the_geometry_they_show()
    {
        var arc = new CadArc { Start = new(10, 0), Mid = new(0, 10), End = new(-10, 0) };
        var grips = arc.GetGrips();
        // Grip order is start, end, mid, so index 1 below is the end point.
        Assert.Equal(new[] { arc.Start, arc.End, arc.Mid }, grips.Select(g => g.Position));
        // (0,-10) is also on the radius-10 circle about the origin, so the centre and radius stay
        // the same.
        arc.MoveGrip(1, new Vec2(0, -10));
        Assert.Equal(new Vec2(0, -10), arc.End);
        Assert.True(arc.TryGetCircle(out var c, out var r));
        Near(Vec2.Zero, c);
        Assert.Equal(10, r, 6);

        var circle = new CadCircle { Center = new(0, 0), Radius = 2 };
        // The expected radius 7 is the distance from the unchanged centre (0,0) to the dragged
        // point.
        var quad = circle.GetGrips().First(g => g.Kind != GripKind.Center);
        circle.MoveGrip(quad.Index, new Vec2(0, 7));
        Assert.Equal(7, circle.Radius, 9);
        circle.MoveGrip(0, new Vec2(1, 1));
        Assert.Equal(new Vec2(1, 1), circle.Center);
    }

    [Fact]
    public void Clone_keeps_geometry_and_display_but_not_identity_and_relinks_references_inside_the_set()
    {
        var arc = new CadArc { Start = new(1, 0), Mid = new(0, 1), End = new(-1, 0), LayerId = Guid.NewGuid(), ColorIndex = 3, IsSelected = true };
        arc.Properties["note"] = "a";
        var copy = (CadArc)arc.CloneEntity();
        Assert.NotEqual(arc.Id, copy.Id);
        Assert.Equal((arc.Start, arc.Mid, arc.End, arc.LayerId, arc.ColorIndex), (copy.Start, copy.Mid, copy.End, copy.LayerId, copy.ColorIndex));
        Assert.False(copy.IsSelected);
        // NguonNhanBan on the copy holds the source's Id.
        Assert.Equal(arc.Id, copy.NguonNhanBan);
        copy.Properties["note"] = "b";
        Assert.Equal("a", arc.Properties["note"]);

        // The getter reads a Guid from Properties["host"] and the setter writes or removes it; the
        // asserts below show CloneSet rewriting and FindDangling reporting links through this
        // relation.
        EntityReferenceRegistry.Register("test→host",
            e => e.Properties.TryGetValue("host", out var s) ? Guid.Parse(s) : null,
            (e, id) => { if (id is { } g) e.Properties["host"] = g.ToString(); else e.Properties.Remove("host"); });
        var host = new CadCircle { Center = Vec2.Zero, Radius = 1 };
        var outside = Guid.NewGuid();
        var inner = new CadLine { End = new(1, 1) };
        var outer = new CadLine { End = new(2, 2) };
        inner.Properties["host"] = host.Id.ToString();
        outer.Properties["host"] = outside.ToString();

        // The host of inner is in the set, so the clone of inner is relinked; outer points at a
        // Guid that no entity has.
        var set = Entity.CloneSet(new Entity[] { host, inner, outer });
        Assert.Equal(set[0].Id.ToString(), set[1].Properties["host"]);   // points at the cloned host
        Assert.Equal(outside.ToString(), set[2].Properties["host"]);     // outside the set: unchanged
        // The id selector e => e.Id makes the clones keep the originals' ids.
        var kept = Entity.CloneSet(new Entity[] { host, inner }, e => e.Id);
        Assert.Equal(new[] { host.Id, inner.Id }, kept.Select(e => e.Id));
        // Of the three entities, only outer's target is missing, so exactly one dangling link is
        // expected.
        Assert.Single(EntityReferenceRegistry.FindDangling(new Entity[] { host, inner, outer }), d => d.Relation == "test→host" && d.MissingId == outside);
    }
}
