/*
 * Scripted tests of the geometric and dimensional constraint commands. They check both the moved
 * geometry and the constraints stored in the document.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using static GalbeLix.Tests.Commands.LenhPhien;

namespace GalbeLix.Tests.Commands;

public class ConstraintCommandTests
{
    [Fact]
    public void GcparallelTurnsSecondLineParallelToFirst()
    {
        var s = new LenhPhien().Run("LINE", P(0, 0), P(100, 0), "").Run("LINE", P(0, 50), P(100, 100), "")
            .Run("GCPARALLEL", P(50, 0), P(50, 75));
        var b = s.All<CadLine>()[1];
        Assert.Equal(b.Start.Y, b.End.Y, 6);
        Assert.Single(s.Doc.Constraints.Geometric);
    }

    [Fact]
    public void SolverKeepsPointFixedWhenParallelPullsTheLine()
    {
        var s = new LenhPhien().Run("LINE", P(0, 0), P(100, 0), "").Run("LINE", P(0, 50), P(100, 100), "")
            .Run("GCPARALLEL", P(50, 0), P(50, 75));
        var b = s.All<CadLine>()[1];
        var ghim = b.End;
        // The second line's end is fixed and the line is then made vertical. The start must move,
        // so its X equals the end's X.
        s.Run("GEOMCONSTRAINT", "F", ghim).Run("GCVERTICAL", P(50, 0));
        Assert.Equal(0, Vec2.Distance(ghim, b.End), 6);
        Assert.Equal(b.Start.X, b.End.X, 6);
    }

    [Fact]
    public void DcalignedSetsLineLength()
    {
        var s = new LenhPhien().Run("LINE", P(0, 0), P(100, 0), "").Run("DCALIGNED", P(50, 0), "250");
        var l = s.One<CadLine>();
        Assert.Equal(250, (l.End - l.Start).Length, 6);
        Assert.Equal(250, Assert.Single(s.Doc.Constraints.Dimensional).Value, 6);
    }
}
