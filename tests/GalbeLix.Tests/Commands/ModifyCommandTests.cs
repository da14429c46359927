/*
 * Tests for the modify commands: move, copy, transform, trim, extend, fillet, chamfer, break,
 * join, explode, erase, array and PEDIT. Each builds geometry with LenhPhien Run calls and then
 * checks the resulting lines, arcs and polylines. Several tests also check how U interacts with a
 * command that has just run.
 */
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using static GalbeLix.Tests.Commands.LenhPhien;

namespace GalbeLix.Tests.Commands;

public class ModifyCommandTests
{
    /// <summary>
    /// A single line from (0, 0) to (100, 0), reused as the starting drawing by most tests here.
    /// </summary>
    private static LenhPhien OneLine() => new LenhPhien().Run("LINE", P(0, 0), P(100, 0), "");

    [Fact]
    public void MoveByBaseAndSecondPoint()
    {
        var l = OneLine().Run("MOVE", "ALL", "", P(0, 0), P(10, 20)).One<CadLine>();
        // The displacement is (10, 20), so both ends shift by it: (0, 0) goes to (10, 20) and
        // (100, 0) goes to (110, 20).
        Assert.Equal(P(10, 20), l.Start);
        Assert.Equal(P(110, 20), l.End);
    }

    [Fact]
    public void CopyLeavesOriginalAndAddsCopy()
    {
        var l = OneLine().Run("COPY", "ALL", "", P(0, 0), P(0, 50), "").All<CadLine>();
        Assert.Equal(2, l.Count);
        Assert.Contains(l, x => x.Start == P(0, 50));
    }

    [Fact]
    public void RotateNinetyAboutOrigin()
    {
        // A 90° turn takes (100, 0) to (0, 100). The comparison allows six decimals because of
        // rounding in the trigonometry.
        var l = OneLine().Run("ROTATE", "ALL", "", P(0, 0), "90").One<CadLine>();
        Assert.Equal(0, l.End.X, 6);
        Assert.Equal(100, l.End.Y, 6);
    }

    [Fact]
    public void ScaleByFactor()
    {
        var l = OneLine().Run("SCALE", "ALL", "", P(0, 0), "2").One<CadLine>();
        Assert.Equal(200, l.End.X, 6);
    }

    [Fact]
    public void MirrorKeepsSourceByDefault()
    {
        // The mirror line is x = 0, so the copy's end (100, 0) lands at (-100, 0).
        var l = OneLine().Run("MIRROR", "ALL", "", P(0, 0), P(0, 10), "").All<CadLine>();
        Assert.Equal(2, l.Count);
        Assert.Contains(l, x => Math.Abs(x.End.X + 100) < 1e-6);
    }

    [Fact]
    public void OffsetLineByDistance()
    {
        // The side point at y 30 is above the line, so the copy is placed at y 10.
        var l = OneLine().Run("OFFSET", "10", P(50, 0), P(50, 30), "").All<CadLine>();
        Assert.Equal(2, l.Count);
        Assert.Contains(l, x => Math.Abs(x.Start.Y - 10) < 1e-6 && Math.Abs(x.End.Y - 10) < 1e-6);
    }

    [Fact]
    public void TrimCutsAtCuttingEdge()
    {
        // The vertical line at x 50 is the cutting edge. Picking at x 80 removes the right part,
        // leaving the piece from x 0 to 50.
        var s = OneLine().Run("LINE", P(50, -50), P(50, 50), "").Run("TRIM", P(80, 0), "");
        Assert.Contains(s.All<CadLine>(), x => Math.Abs(Math.Max(x.Start.X, x.End.X) - 50) < 1e-6 && x.Start.Y == 0);
    }

    [Fact]
    public void TrimArcPickedJustBeforeItsStartRemovesTheNearPiece()
    {
        // Arc 0°..90° on radius 100, cut at 60° by x = 50; the pick lies 2° before the start.
        var s = new LenhPhien().Run("ARC", P(100, 0), P(70.710678, 70.710678), P(0, 100))
            .Run("LINE", P(50, 0), P(50, 150), "").Run("TRIM", P(99.939, -3.49), "");
        // The picked piece runs from 0° to 60° and is removed. What remains runs from 60° to 90°,
        // so its start has x = 100·cos 60° = 50 and its end has x = 0.
        var a = s.One<CadArc>();
        Assert.Equal(50, a.Start.X, 3);
        Assert.Equal(0, a.End.X, 3);
    }

    [Fact]
    public void TrimUndoAfterDragStepsBackOnlyTheDrag()
    {
        // Two horizontal lines, at y 0 and y 20, with a vertical line at x 50 crossing both.
        var s = OneLine().Run("LINE", P(0, 20), P(100, 20), "").Run("LINE", P(50, -50), P(50, 50), "");
        s.Ctx.Settings.TrimExtendMode = 0;
        s.Run("TRIM", "");
        ((TrimCommand)s.Engine.Active!).ApDungDuongKeoTuDo([P(80, -10), P(80, 30)], s.Ctx);
        // The drag path at x 80 crosses both horizontal lines to the right of the cut. After the U
        // inputs, both must be back at their end x 100, and the vertical line drawn before TRIM
        // must still be there.
        s.Engine.SubmitText("U", s.Ctx);
        s.Engine.SubmitText("U", s.Ctx);
        Assert.Equal(3, s.All<CadLine>().Count);
        Assert.Equal(2, s.All<CadLine>().Count(l => l.End.X == 100));
    }

    [Fact]
    public void TrimFenceSkipsLineOnLockedLayer()
    {
        var s = OneLine().Run("LINE", P(50, -50), P(50, 50), "");
        var khoa = s.Doc.GetOrCreateLayer("KHOA");
        khoa.IsLocked = true;
        // Only the line at y 0 is moved onto the locked layer. The fence at x 80 crosses only that
        // line, which must stay whole.
        s.All<CadLine>().Single(l => l.Start.Y == 0).LayerId = khoa.Id;
        s.Run("TRIM", "F", P(80, -10), P(80, 10), "", "");
        Assert.Contains(s.All<CadLine>(), l => l.Start == P(0, 0) && l.End == P(100, 0));
    }

    [Fact]
    public void ExtendReachesBoundary()
    {
        var s = OneLine().Run("LINE", P(150, -50), P(150, 50), "").Run("EXTEND", P(90, 0), "");
        Assert.Contains(s.All<CadLine>(), x => x.Start.Y == 0 && Math.Abs(Math.Max(x.Start.X, x.End.X) - 150) < 1e-6);
    }

    [Fact]
    public void FilletWithRadiusAddsArc()
    {
        // The first FILLET only sets the radius to 10. The second fillets the two lines that meet
        // at the origin.
        var s = OneLine().Run("LINE", P(0, 0), P(0, 100), "").Run("FILLET", "R", "10").Run("FILLET", P(50, 0), P(0, 50));
        var a = s.One<CadArc>();
        // The arc's direction is not fixed, so the tangent points (10, 0) and (0, 10) are searched
        // among both ends.
        Assert.Contains(new[] { a.Start, a.End }, v => (v - P(10, 0)).Length < 1e-6);
        Assert.Contains(new[] { a.Start, a.End }, v => (v - P(0, 10)).Length < 1e-6);
    }

    [Fact]
    public void FilletPolylineSkipsCornersThatOverlapOnShortEdge()
    {
        // The short sides are 20 long, but two fillets of radius 15 on one side would need 30, so
        // not every corner can be rounded.
        var s = new LenhPhien().Run("RECTANG", P(0, 0), P(100, 20)).Run("FILLET", "R", "15").Run("FILLET", "P", P(50, 0));
        var v = s.One<CadPolyline>().Vertices;
        // Each rounded corner turns one vertex into two, so 6 vertices means exactly two of the
        // four corners were rounded. The Zip check then asserts there are no zero-length segments.
        Assert.Equal(6, v.Count);
        Assert.All(v.Zip(v.Skip(1)), d => Assert.True((d.Second - d.First).Length > 1e-6));
    }

    [Fact]
    public void ChamferByDistancesAddsBevel()
    {
        var s = OneLine().Run("LINE", P(0, 0), P(0, 100), "").Run("CHAMFER", "D", "10", "10", P(50, 0), P(0, 50));
        Assert.Equal(3, s.All<CadLine>().Count);
        // The bevel joins (10, 0) and (0, 10), so its length is sqrt(10² + 10²) = sqrt(200).
        Assert.Contains(s.All<CadLine>(), x => Math.Abs(Vec(x) - Math.Sqrt(200)) < 1e-6);
    }

    [Fact]
    public void ChamferUndoRestoresTrimmedLines()
    {
        var s = OneLine().Run("LINE", P(0, 0), P(0, 100), "").Run("CHAMFER", "D", "10", "10", P(50, 0), P(0, 50)).Run("U");
        Assert.Equal(2, s.All<CadLine>().Count);
        Assert.All(s.All<CadLine>(), x => Assert.Equal(P(0, 0), x.Start));
    }

    private static double Vec(CadLine x) => (x.End - x.Start).Length;

    [Fact]
    public void BreakBetweenTwoPointsSplitsLine()
    {
        var l = OneLine().Run("BREAK", P(30, 0), P(60, 0)).All<CadLine>();
        Assert.Equal(2, l.Count);
        // Removing the span from x 30 to x 60 leaves pieces of 30 and 70, which sum to 70.
        Assert.Equal(70, l.Sum(Vec), 6);
    }

    [Fact]
    public void JoinCollinearLines()
    {
        var s = OneLine().Run("LINE", P(100, 0), P(200, 0), "").Run("JOIN", P(50, 0), P(150, 0), "");
        var l = s.All<Entity>();
        Assert.Single(l);
    }

    [Fact]
    public void ExplodeRectangleIntoLines()
    {
        var s = new LenhPhien().Run("RECTANG", P(0, 0), P(200, 100)).Run("EXPLODE", "ALL", "");
        Assert.Equal(4, s.All<CadLine>().Count);
        Assert.Empty(s.All<CadPolyline>());
    }

    [Fact]
    public void DraggingGripZeroMovesTextAndPoint()
    {
        // Positions are compared after MoveGrip with index 0, which moves the entity's insertion
        // point.
        var s = new LenhPhien().Run("TEXT", P(10, 20), "300", "0", "Xin chao", "").Run("POINT", P(50, 50));
        s.One<CadText>().MoveGrip(0, P(110, 220));
        s.One<CadPoint>().MoveGrip(0, P(60, 70));
        Assert.Equal(P(110, 220), s.One<CadText>().Position);
        Assert.Equal(P(60, 70), s.One<CadPoint>().Position);
    }

    [Fact]
    public void EraseRemovesSelectionAndOopsBringsItBack()
    {
        var s = OneLine().Run("ERASE", "ALL", "");
        Assert.Empty(s.All<CadLine>());
        // The circle is drawn between ERASE and OOPS. The asserts show that OOPS still restores
        // the line and leaves the circle alone.
        s.Run("CIRCLE", P(0, 0), "5").Run("OOPS");
        Assert.Equal(P(100, 0), s.One<CadLine>().End);
        Assert.Single(s.All<CadCircle>());
    }

    [Fact]
    public void UndoAfterOopsErasesRestoredLineAgain()
    {
        // U reverses only the OOPS, so the line is gone again.
        var s = OneLine().Run("ERASE", "ALL", "").Run("OOPS").Run("U");
        Assert.Empty(s.All<CadLine>());
    }

    [Fact]
    public void RectangularArrayCopiesRowsAndColumns()
    {
        // A 2 by 3 grid with spacings 50 and 40 has 6 members.
        var s = new LenhPhien().Run("CIRCLE", P(0, 0), "5").Run("ARRAY", "ALL", "", "R", "2", "3", "50", "40");
        var a = s.One<CadArray>();
        Assert.Equal(6, a.Members().Count());
        Assert.Equal((2, 3, 50.0, 40.0), (a.Rows, a.Cols, a.RowSpacing, a.ColSpacing));
    }

    [Fact]
    public void ArrayPathTakesBareNumberAsCopyCount()
    {
        var s = new LenhPhien().Run("CIRCLE", P(0, 50), "5").Run("PLINE", P(0, 0), P(300, 0), "")
            .Run("ARRAYPATH", P(5, 50), "", P(150, 0), "4");
        Assert.Equal(4, s.All<CadCircle>().Count);
        Assert.Contains(s.All<CadCircle>(), c => (c.Center - P(300, 50)).Length < 1e-6);
    }

    [Fact]
    public void PeditClosesPolyline()
    {
        var s = new LenhPhien().Run("PLINE", P(0, 0), P(100, 0), P(100, 100), "").Run("PEDIT", P(50, 0), "C", "");
        Assert.True(s.One<CadPolyline>().IsClosed);
    }

    [Fact]
    public void PeditUndoOfLineConversionKeepsPickedPolylines()
    {
        var s = new LenhPhien().Run("PLINE", P(0, 0), P(100, 0), P(100, 100), "").Run("LINE", P(200, 0), P(300, 0), "")
            .Run("PEDIT", "M", "ALL", "", "Y", "U", "C", "");
        Assert.True(s.One<CadPolyline>().IsClosed);
    }
}
