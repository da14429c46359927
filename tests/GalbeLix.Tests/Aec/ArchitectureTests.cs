/*
 * Drives the architectural commands end to end: each test builds an AecPhien session, feeds
 * points, Enter and typed answers through the command engine, then checks the AEC entities in the
 * active document or the messages in the log. Styles live on the static
 * AecCommandBootstrap.Styles, so a style made current (WALLSTYLE) or added (WALLPRESET, WALLLAYER)
 * stays for later tests in the same run.
 */
using GalbeLix.Aec.Commands;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Entities;
using static GalbeLix.Tests.Aec.AecPhien;

namespace GalbeLix.Tests.Aec;

/// <summary>
/// Tests in the xUnit collection "Aec" don't run in parallel with one another, which matters
/// because they share those static styles.
/// </summary>
[Collection("Aec")]
public class ArchitectureTests
{
    [Fact]
    public void Walls_doors_windows_and_openings_take_the_current_styles_and_sit_on_their_wall()
    {
        // Comparing with the current style's thickness, not a fixed number, keeps the check valid
        // whatever that style holds.
        var s = new AecPhien().Run("WALL", P(0, 0), P(6000, 0), "");
        var wall = Assert.Single(s.All<AecWall>());
        Assert.Equal(AecCommandBootstrap.Styles.Wall.ThicknessMm, wall.Thickness);
        // Index 1 relies on All listing walls in the order they were drawn.
        s.Run("WALLSTYLE", "Wall_250").Run("WALL", P(0, 3000), P(6000, 3000), "");
        Assert.Equal(250, s.All<AecWall>()[1].Thickness);
        // Sets the shared current style back before the door, window and opening are placed and
        // before later tests run.
        s.Run("WALLSTYLE", "Standard");

        // The door and window points lie 50 above and 40 below the wall line y = 0, so placement
        // has to find that wall as host from a nearby pick.
        s.Run("DOOR", P(1000, 50)).Run("WINDOW", P(3000, -40)).Run("OPENING", P(5000, 0));
        var door = Assert.Single(s.All<AecDoor>());
        Assert.Equal(wall.Id, door.HostWallId);
        Assert.Equal(AecCommandBootstrap.Styles.Door.WidthMm, door.Width);
        Assert.Equal(wall.Id, Assert.Single(s.All<AecWindow>()).HostWallId);
        Assert.Equal(1000, Assert.Single(s.All<AecOpening>()).Width);
    }

    [Fact]
    public void A_wall_is_not_joined_to_the_line_of_a_distant_wall()
    {
        // Tường thứ hai dừng 100 mm trước đường kéo dài của tường thứ nhất, còn tường ấy ở xa 4000 mm.
        var s = new AecPhien().Run("WALL", P(0, 0), P(1000, 0), "").Run("WALL", P(5000, 3000), P(5000, 100), "");
        // An exact match shows the end was neither extended nor trimmed.
        Assert.Equal(P(5000, 100), s.All<AecWall>()[1].End);
    }

    [Fact]
    public void Wall_layers_set_the_style_thickness_and_presets_load()
    {
        var s = new AecPhien();
        s.Run("WALLPRESET");
        Assert.NotNull(AecCommandBootstrap.Styles.FindWall("VN_T220_GachDac"));
        // Each comma item is a thickness, a name and a letter; 15 + 220 + 15 = 250 is the
        // thickness the style must take.
        s.Run("WALLLAYER", "Wall_300", "15 VuaTrat F, 220 GachDac S, 15 VuaTrat F");
        var k = AecCommandBootstrap.Styles.FindWall("Wall_300")!;
        Assert.Equal(3, k.Layers.Count);
        Assert.Equal(250, k.ThicknessMm);
        // "-" clears the layers, and the 250 worked out from them is kept.
        s.Run("WALLLAYER", "Wall_300", "-");
        Assert.False(k.HasLayers);
        Assert.Equal(250, k.ThicknessMm);
    }

    [Fact]
    public void Spaces_are_drawn_and_detected_from_walls()
    {
        var s = new AecPhien().Run("SPACE", P(0, 0), P(4000, 0), P(4000, 3000), P(0, 3000), "");
        // 4000 × 3000 mm gives 12e6 mm², compared to 3 decimal places.
        Assert.Equal(12e6, Assert.Single(s.All<AecSpace>()).AreaMm2, 3);
        s = new AecPhien().Phong().Run("SPACEAUTO");
        var room = Assert.Single(s.All<AecSpace>());
        // The upper bound is the centre-line area 5000 × 4000 = 20e6 mm².
        Assert.InRange(room.AreaMm2, 15e6, 20e6);
    }

    [Fact]
    public void Spaceauto_splits_at_a_partition_ending_just_short_and_skips_a_lone_wall()
    {
        var s = new AecPhien().Phong();
        // The partition stops at y = 0.5, half a millimetre short of the bottom wall, yet it must
        // still split the room.
        s.Doc.AddEntity(new AecWall { Start = P(2500, 4000), End = P(2500, 0.5), Thickness = 200 });
        s.Run("SPACEAUTO");
        Assert.Equal(2, s.All<AecSpace>().Count);

        // One lone wall encloses nothing, so no space is made.
        s = new AecPhien().Run("WALL", P(0, 0), P(5000, 0), "").Run("SPACEAUTO");
        Assert.Empty(s.All<AecSpace>());
    }

    [Fact]
    public void Slabs_ceilings_roofs_and_ramps_are_placed_from_points()
    {
        var s = new AecPhien();
        // Four corners then Enter; the array is passed as the params answers of each command.
        object[] vong = [P(0, 0), P(5000, 0), P(5000, 4000), P(0, 4000), ""];
        s.Run("SLAB", vong).Run("CEILING", vong).Run("ROOF", vong).Run("RAMP", P(0, 5000), P(6000, 5000));
        Assert.Single(s.All<AecSlab>());
        Assert.Single(s.All<AecCeiling>());
        Assert.Single(s.All<AecRoof>());
        Assert.Single(s.All<AecRamp>());
    }

    [Fact]
    public void Stairs_railings_and_curtain_walls_follow_the_picked_path()
    {
        var s = new AecPhien().Run("STAIR", P(0, 0), P(3000, 0), "").Run("RAILING", P(0, 600), P(3000, 600), "")
            .Run("CURTAINWALL", P(0, 2000), P(4000, 2000));
        var stair = Assert.Single(s.All<AecStair>());
        Assert.True(stair.RiserCount > 1);
        Assert.Equal(2, Assert.Single(s.All<AecRailing>()).Path.Count);
        Assert.Equal(4000, Assert.Single(s.All<AecCurtainWall>()).End.X);
    }

    [Fact]
    public void Heights_are_set_on_the_selection_and_levels_are_checked()
    {
        var s = new AecPhien().Run("WALL", P(0, 0), P(4000, 0), "");
        var wall = s.All<AecWall>()[0];
        // AECHEIGHT works on the selection, so the wall is selected directly.
        wall.IsSelected = true;
        s.Run("AECHEIGHT", "2400");
        Assert.Equal(2400, wall.HeightMm);
        // Tường 2400 dưới sàn tầng trên ở +3300: hở tầng.
        s.Run("LEVELCHECK", "");
        Assert.Contains(s.Log, m => m.StartsWith("LEVELCHECK: 1 chỗ hở tầng"));
        // ELEVAUDIT đo được cao độ tường qua bộ đo Aec đăng ký vào ElevationModel.
        s.Run("ELEVAUDIT");
        Assert.Contains(s.Log, m => m.StartsWith("ELEVAUDIT"));
        Assert.DoesNotContain(s.Log, m => m.Contains("Chưa soi được AecWall"));
    }

    [Fact]
    public void Elevations_and_sections_are_drawn_from_the_walls()
    {
        var s = new AecPhien().Phong();
        s.Run("ELEVDRAW", "");
        // Counts the elevation polylines so SECTION has to add more on top of them.
        int mat = s.All<CadPolyline>().Count;
        Assert.True(mat > 0);
        s.Run("SECTION", P(2500, -1000), P(2500, 5000));
        Assert.True(s.All<CadPolyline>().Count > mat);
    }
}
