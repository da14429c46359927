/*
 * Checks the structural AEC commands through AecPhien: placing a column, a beam and an axis grid,
 * changing the section of a selected member, the two footing kinds, and finding the host member
 * for rebar.
 */
using GalbeLix.Aec.Entities;
using static GalbeLix.Tests.Aec.AecPhien;

namespace GalbeLix.Tests.Aec;

[Collection("Aec")]
public class StructureTests
{
    [Fact]
    public void Columns_beams_grids_and_member_sections()
    {
        // The AXISGRID answers "G","3","4000" and "G","2","5000" produce three X spacings of 4000
        // and two Y spacings of 5000, as the asserts below show.
        var s = new AecPhien().Run("COLUMN", P(0, 0)).Run("BEAM", P(0, 0), P(6000, 0))
            .Run("AXISGRID", P(0, 0), "G", "3", "4000", "G", "2", "5000", "");
        var col = Assert.Single(s.All<AecColumn>());
        Assert.Equal(6000, Assert.Single(s.All<AecBeam>()).End.X);
        var grid = Assert.Single(s.All<AecAxisGrid>());
        Assert.Equal(new double[] { 4000, 4000, 4000 }, grid.SpacingsX);
        Assert.Equal(new double[] { 5000, 5000 }, grid.SpacingsY);

        // MEMSECTION works on the selected members, so the column is flagged first. "D400" then
        // gives a round section with a width of 400.
        col.IsSelected = true;
        s.Run("MEMSECTION", "D400");
        Assert.Equal(MemberSectionShape.Tron, col.SectionShape);
        Assert.Equal(400, col.Width);
    }

    [Fact]
    public void Footings_are_pads_by_default_and_strips_after_B()
    {
        // "B" switches FOOTING to strip mode, which takes two points and then an Enter; the first
        // FOOTING, with a single point, stays a pad.
        var s = new AecPhien().Run("FOOTING", P(0, 0)).Run("FOOTING", "B", P(0, 3000), P(6000, 3000), "");
        var f = s.All<AecFoundation>();
        Assert.Equal(FoundationKind.Isolated, f[0].Kind);
        Assert.Equal(FoundationKind.Strip, f[1].Kind);
        Assert.True(f[0].ConcreteVolumeM3 > 0);
    }

    [Fact]
    public void Rebar_is_hosted_by_the_member_under_the_point()
    {
        // The point (0,0) lies on the column. "4d20 CV BV25" gives 4 bars of 20 mm placed around
        // the perimeter.
        var s = new AecPhien().Run("COLUMN", P(0, 0)).Run("REBAR", P(0, 0), "4d20 CV BV25");
        var bar = Assert.Single(s.All<AecRebar>());
        Assert.Equal(s.All<AecColumn>()[0].Id, bar.HostMemberId);
        Assert.Equal((4, 20.0, RebarPlacement.Perimeter), (bar.Count, bar.DiameterMm, bar.Placement));
        Assert.True(bar.MassKg > 0);
        // A point far from every member must not add a second bar.
        s.Run("REBAR", P(90000, 90000));
        Assert.Single(s.All<AecRebar>());
    }
}
