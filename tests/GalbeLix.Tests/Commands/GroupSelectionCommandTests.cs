/*
 * Tests for grouping and selection commands, driven through LenhPhien. Each test builds a small
 * drawing with Run calls and then checks either the document's stored groups and filters or which
 * active entities are left with IsSelected set.
 */
using GalbeLix.Core.Entities;
using static GalbeLix.Tests.Commands.LenhPhien;

namespace GalbeLix.Tests.Commands;

/// <summary>GROUP, QSELECT, FILTER.</summary>
public class GroupSelectionCommandTests
{
    /// <summary>
    /// Two horizontal lines, at y 0 and y 50, each running from x 0 to 100, plus a circle of radius
    /// 20 centred far away at (500, 500), so picks and fences on the lines never touch it.
    /// </summary>
    private static LenhPhien BaNet() => new LenhPhien()
        .Run("LINE", P(0, 0), P(100, 0), "").Run("LINE", P(0, 50), P(100, 50), "").Run("CIRCLE", P(500, 500), "20");

    private static List<Entity> Chon(LenhPhien s) => s.Doc.ActiveEntities.Where(e => e.IsSelected).ToList();

    [Fact]
    public void GroupSavesPickedMembersUnderName()
    {
        var s = BaNet().Run("GROUP", "G1", P(50, 0), P(50, 50), "");
        var ids = s.Doc.Groups.Groups["G1"].EntityIds;
        // Both id lists are sorted before comparing, so the test does not depend on the order in
        // which members were stored.
        Assert.Equal(s.All<CadLine>().Select(l => l.Id).OrderBy(x => x), ids.OrderBy(x => x));
    }

    [Fact]
    public void PickingOneMemberMovesTheWholeGroup()
    {
        // The circle is drawn after GROUP, so it is not a member.
        var s = new LenhPhien().Run("LINE", P(0, 0), P(100, 0), "").Run("LINE", P(0, 50), P(100, 50), "")
            .Run("GROUP", "G1", P(50, 0), P(50, 50), "").Run("CIRCLE", P(500, 0), "10")
            .Run("MOVE", P(50, 0), "", P(0, 0), P(0, 1000));
        // The pick at (50, 0) touches only the lower line. The upper line also ending at y 1000 or
        // more shows the whole group moved by the (0, 1000) displacement.
        Assert.All(s.All<CadLine>(), l => Assert.True(l.Start.Y >= 1000));
        Assert.Equal(P(500, 0), s.One<CadCircle>().Center);
    }

    [Fact]
    public void QselectByTypeSelectsOnlyThatType()
    {
        var s = BaNet().Run("QSELECT", "CIRCLE", "");
        Assert.IsType<CadCircle>(Assert.Single(Chon(s)));
    }

    [Fact]
    public void SelectSimilarFromPreselectionEndsTheCommand()
    {
        var s = BaNet();
        s.All<CadLine>()[0].IsSelected = true;
        s.Run("SELECTSIMILAR");
        Assert.Equal(2, Chon(s).Count);
        // No active command is left, so SELECTSIMILAR finished without prompting. Two selected
        // entities means both lines, and not the circle.
        Assert.Null(s.Engine.Active);
    }

    [Fact]
    public void FilterByTypeSelectsAndSavesNamedFilter()
    {
        var s = BaNet().Run("FILTER", "LUU=HAI TYPE=LINE");
        Assert.Equal(2, Chon(s).Count);
        Assert.All(Chon(s), e => Assert.IsType<CadLine>(e));
        Assert.Contains("HAI", s.Doc.SelectionFilters.Names());
    }

    [Fact]
    public void FenceSelectsOnlyCrossedEntities()
    {
        // The fence from y -10 to y 20 crosses the line at y 0 but stops below the line at y 50.
        var s = BaNet().Run("FENCE", P(50, -10), P(50, 20), "");
        Assert.Equal(P(0, 0), Assert.IsType<CadLine>(Assert.Single(Chon(s))).Start);
    }
}
