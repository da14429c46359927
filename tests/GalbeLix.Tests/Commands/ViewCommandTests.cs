/*
 * Checks camera commands: zoom extents, zoom previous and zoom centre, PAN by two points, a UCS
 * origin that shifts typed coordinates, and saving and restoring a named view.
 */
using GalbeLix.Core.Entities;
using static GalbeLix.Tests.Commands.LenhPhien;

namespace GalbeLix.Tests.Commands;

/// <summary>ZOOM, PAN, UCS và khung nhìn đặt tên.</summary>
public class ViewCommandTests
{
    [Fact]
    public void ZoomExtentsCentresDrawingAndPreviousGoesBack()
    {
        // Zoom extents on a single circle centres the target on that circle's centre,
        // (10000,10000).
        var s = new LenhPhien().Run("CIRCLE", P(10000, 10000), "500").Run("ZOOM", "E");
        var cam = s.Ctx.Camera;
        Assert.Equal(10000, cam.Target.X, 3);
        Assert.Equal(10000, cam.Target.Y, 3);
        double vua = cam.Scale;
        s.Run("ZOOM", "2");
        Assert.NotEqual(vua, cam.Scale);
        // ZOOM P restores the scale from before ZOOM 2.
        s.Run("ZOOM", "P");
        Assert.Equal(vua, cam.Scale, 9);
        // ZOOM C: tâm rồi chiều cao khung nhìn (vùng vẽ mặc định cao 800 px).
        s.Run("ZOOM", "C", P(500, 600), "1600");
        Assert.Equal(P(500, 600), cam.Target);
        // The scale here works out as the view height over the 800 px drawing area: 1600 / 800 =
        // 2.
        Assert.Equal(2, cam.Scale, 9);
    }

    [Fact]
    public void PanShiftsViewByTwoPoints()
    {
        var s = new LenhPhien();
        var truoc = s.Ctx.Camera.Target;
        s.Run("PAN", P(0, 0), P(300, 100));
        // PAN moves the target by the negative of the picked displacement, so -PAN with the
        // opposite vector restores the original target.
        Assert.Equal(truoc - P(300, 100), s.Ctx.Camera.Target);
        s.Run("-PAN", P(0, 0), P(-300, -100));
        Assert.Equal(truoc, s.Ctx.Camera.Target);
    }

    [Fact]
    public void UcsOriginOffsetsTypedCoordinates()
    {
        // With the origin at (1000,500), the typed "0,0" and "100,0" become world points
        // (1000,500) and (1100,500).
        var s = new LenhPhien().Run("UCS", "O", P(1000, 500)).Run("LINE", "0,0", "100,0", "");
        var l = s.One<CadLine>();
        Assert.Equal((P(1000, 500), P(1100, 500)), (l.Start, l.End));
    }

    [Fact]
    public void NamedViewSaveThenRestore()
    {
        var s = new LenhPhien().Run("PAN", P(0, 0), P(500, 0)).Run("VIEW", "S", "V1");
        // The target and scale are saved after the first PAN; ZOOM and another PAN change them
        // before VIEW R brings them back.
        var luu = (s.Ctx.Camera.Target, s.Ctx.Camera.Scale);
        s.Run("ZOOM", "3").Run("PAN", P(0, 0), P(0, 700)).Run("VIEW", "R", "V1");
        Assert.Equal(luu.Target, s.Ctx.Camera.Target);
        Assert.Equal(luu.Scale, s.Ctx.Camera.Scale, 9);
    }
}
