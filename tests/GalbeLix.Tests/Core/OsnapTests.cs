using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Tests.Core;

/// <summary>Object snap on the drawing's own entities, as the canvas asks for it.</summary>
public class OsnapTests
{
    private static (Vec2 Point, OsnapMode Mode) Snap(ProjectDocument doc, Vec2 cursor, OsnapMode modes)
    {
        var settings = new DraftingSettings { OsnapEnabled = true, OsnapModes = modes, SnapToGrid = false };
        return new SnapEngine().SnapWithMode(cursor, doc, settings, cameraScale: 1.0);
    }

    [Fact]
    public void Snaps_to_end_mid_intersection_node_and_circle_centre()
    {
        var doc = ProjectDocument.CreateDefault();
        doc.AddEntity(new CadLine { Start = new(0, 0), End = new(100, 0) });
        doc.AddEntity(new CadLine { Start = new(30, -20), End = new(30, 40) });
        doc.AddEntity(new CadCircle { Center = new(200, 0), Radius = 50 });
        doc.AddEntity(new CadPoint { Position = new(150, 30) });
        var all = OsnapMode.End | OsnapMode.Mid | OsnapMode.Int | OsnapMode.Cen | OsnapMode.Node;

        Assert.Equal((new Vec2(100, 0), OsnapMode.End), Snap(doc, new(98, 2), all));
        Assert.Equal((new Vec2(50, 0), OsnapMode.Mid), Snap(doc, new(51, 1), all));
        Assert.Equal((new Vec2(30, 0), OsnapMode.Int), Snap(doc, new(31, 1), all));
        Assert.Equal((new Vec2(150, 30), OsnapMode.Node), Snap(doc, new(152, 29), all));
        // The centre is offered when the cursor is on the circle, far outside the aperture.
        Assert.Equal((new Vec2(200, 0), OsnapMode.Cen), Snap(doc, new(235.36, 35.36), OsnapMode.Cen));
        // Nothing within the aperture: the raw point comes back with no mode.
        Assert.Equal(OsnapMode.None, Snap(doc, new(70, 40), all).Mode);
    }
}
