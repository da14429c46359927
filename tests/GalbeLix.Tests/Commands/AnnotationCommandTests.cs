/*
 * Scripted tests of text, table, dimension, leader, field and hatch commands. Each LenhPhien.Run
 * call feeds a command and its answers, with "" ending an input. The result is read back through
 * One<T> (exactly one entity), All<T>, Said or the log, and Undo is checked where it matters.
 */
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;
using static GalbeLix.Tests.Commands.LenhPhien;

namespace GalbeLix.Tests.Commands;

/// <summary>Chữ, bảng, kích thước, đường dẫn và mặt tô.</summary>
public class AnnotationCommandTests
{
    [Fact]
    public void TextPlacesSingleLineAtPoint()
    {
        // Answers in order: insertion point, height 300, rotation 0, the text, then "" to finish.
        var t = new LenhPhien().Run("TEXT", P(10, 20), "300", "0", "Xin chao", "").One<CadText>();
        Assert.Equal(("Xin chao", 300.0, false), (t.Content, t.Height, t.IsMultiline));
    }

    [Fact]
    public void TextalignRightOnEnterLinesUpOnFirstTextsRightEdge()
    {
        // Right alignment keeps the first text at X = 0 and moves the second, so that position
        // plus DoBeRong width matches for both texts.
        var s = new LenhPhien().Run("TEXT", P(0, 0), "300", "0", "AB", "").Run("TEXT", P(0, -500), "300", "0", "ABCDEF", "");
        foreach (var x in s.All<CadText>()) x.IsSelected = true;
        s.Run("TEXTALIGN", "R", "");
        var t = s.All<CadText>();
        Assert.Equal(0, t[0].Position.X, 6);
        Assert.Equal(t[0].Position.X + TextAlignCommand.DoBeRong(t[0]), t[1].Position.X + TextAlignCommand.DoBeRong(t[1]), 6);
    }

    [Fact]
    public void MtextInBoxIsMultiline()
    {
        // "\\P" is the MTEXT paragraph break, so the content spans two lines.
        var t = new LenhPhien().Run("MTEXT", P(0, 1000), P(2000, 0), "Dong 1\\PDong 2", "").One<CadText>();
        Assert.True(t.IsMultiline);
        Assert.Contains("Dong 2", t.Content);
    }

    [Fact]
    public void MtextHeightOptionBeforeFirstCorner()
    {
        var t = new LenhPhien().Run("MTEXT", "H", "50", P(0, 1000), P(2000, 0), "Chu", "").One<CadText>();
        Assert.Equal(50, t.Height);
    }

    [Fact]
    public void TorientReadsDotDecimalUnderCommaLocale()
    {
        var s = new LenhPhien().Run("TEXT", P(0, 0), "300", "0", "AB", "");
        // de-DE uses a comma as its decimal separator. The culture is restored in finally so other
        // tests are unaffected, and "45.5" must still be read as 45.5.
        var cu = System.Globalization.CultureInfo.CurrentCulture;
        System.Globalization.CultureInfo.CurrentCulture = new("de-DE");
        try { s.Run("TORIENT", P(100, 150), "45.5"); }
        finally { System.Globalization.CultureInfo.CurrentCulture = cu; }
        Assert.Equal(45.5, s.One<CadText>().RotationDeg);
    }

    [Fact]
    public void MteditColumnChangeAloneIsUndoable()
    {
        var s = new LenhPhien().Run("MTEXT", P(0, 1000), P(2000, 0), "Chu", "");
        var t = s.One<CadText>();
        int cot = t.ColumnCount;
        t.IsSelected = true;
        // Only the column count is changed before the text is submitted unchanged. A single Undo
        // must then restore the previous count.
        Assert.True(((MtEditCommand)s.Run("MTEDIT").Engine.Active!).TrySetInPlaceColumns(cot + 1, null, null));
        s.Engine.SubmitText(t.Content, s.Ctx);
        s.Ctx.Undo.Undo();
        Assert.Equal(cot, t.ColumnCount);
    }

    [Fact]
    public void TableWithColsRowsAtInsertionPoint()
    {
        var t = new LenhPhien().Run("TABLE", "3", "4", P(0, 0)).One<CadTable>();
        Assert.Equal(3, t.Cols);
        // The row count is checked only as at least 4, not exactly 4.
        Assert.True(t.Rows >= 4);
    }

    [Fact]
    public void TableditWritesPickedCell()
    {
        // The pick lands in the 2×2 table. Cells are stored row by row, so row 2, column 1 is
        // index (2−1)·2 + (1−1) = 2.
        var t = new LenhPhien().Run("TABLE", "2", "2", P(0, 0)).Run("TABLEDIT", P(500, -250), "2", "1", "Xin chao", "").One<CadTable>();
        Assert.Equal(new[] { "", "", "Xin chao", "" }, t.Cells);
    }

    [Fact]
    public void DimlinearMeasuresHorizontalDistance()
    {
        var d = new LenhPhien().Run("DIMLINEAR", P(0, 0), P(1200, 300), P(600, -500)).One<CadDimension>();
        // Both defining points are kept exactly, and the dimension stays horizontal rather than
        // aligned, even though the points differ in Y.
        Assert.Equal((P(0, 0), P(1200, 300)), (d.Start, d.End));
        Assert.False(d.Aligned);
    }

    [Fact]
    public void DimcontinueAndDimbaselineStartFromLastDimension()
    {
        // DIMCONTINUE starts at the previous end, (1000,0). DIMBASELINE is expected to start from
        // the same point and to sit further below, i.e. at a smaller Y.
        var s = new LenhPhien().Run("DIMLINEAR", P(0, 0), P(1000, 0), P(500, -300))
            .Run("DIMCONTINUE", P(2000, 0), "", "").Run("DIMBASELINE", P(2500, 0), "", "");
        var d = s.All<CadDimension>();
        Assert.Equal(3, d.Count);
        Assert.Equal((P(1000, 0), P(2000, 0)), (d[1].Start, d[1].End));
        Assert.Equal((P(1000, 0), P(2500, 0)), (d[2].Start, d[2].End));
        Assert.True(d[2].DimLinePoint.Y < d[1].DimLinePoint.Y);
    }

    [Fact]
    public void DimradiusAndDimangularMeasureCircleAndCorner()
    {
        var s = new LenhPhien().Run("CIRCLE", P(3000, 0), "500").Run("LINE", P(0, 0), P(1000, 0), P(1000, 1000), "")
            .Run("DIMRADIUS", P(3500, 0), P(3800, 300)).Run("DIMANGULAR", P(500, 0), P(1000, 500), P(800, 200));
        // The circle's radius is 500, so the radius dimension spans 500.
        var r = s.All<CadDimension>().Single(x => x.IsRadius);
        Assert.Equal(500, (r.End - r.Start).Length, 6);
        Assert.Single(s.All<CadDimension>(), x => x.IsAngular);
        // The LINE legs meet at (1000,0) at a right angle, so the log must show 90°.
        Assert.True(s.Said("90°"), string.Join("\n", s.Log));
    }

    [Fact]
    public void DimstyleSaveMakesNamedCurrentStyle()
    {
        var s = new LenhPhien().Run("DIMSTYLE", "S", "KT100");
        Assert.True(s.Doc.DimStyles.Styles.ContainsKey("KT100"));
        Assert.Equal("KT100", s.Doc.DimStyles.CurrentStyleName);
    }

    [Fact]
    public void QdimDimensionsEachSegmentOfSelection()
    {
        // The polyline has two segments, 1000 and 1500 long, so QDIM must produce at least two
        // dimensions.
        var s = new LenhPhien().Run("PLINE", P(0, 0), P(1000, 0), P(2500, 0), "")
            .Run("QDIM", P(500, 0), "", P(1000, -800));
        Assert.True(s.All<CadDimension>().Count >= 2, string.Join("\n", s.Log));
    }

    [Fact]
    public void MleaderCarriesText()
    {
        var m = new LenhPhien().Run("MLEADER", P(0, 0), P(500, 500), "Ghi chu").One<CadMLeader>();
        Assert.Equal("Ghi chu", m.Text);
    }

    [Fact]
    public void QleaderWithTextLines()
    {
        var l = new LenhPhien().Run("QLEADER", P(0, 0), P(500, 500), P(800, 500), "", "Dong dau", "").One<CadLeader>();
        Assert.Contains("Dong dau", l.Text);
    }

    [Fact]
    public void HatchPickInsideClosedRectangle()
    {
        var s = new LenhPhien().Run("RECTANG", P(0, 0), P(1000, 1000)).Run("HATCH", P(500, 500), "");
        Assert.True(s.One<CadHatch>().TryGetBounds(out var min, out var max));
        Assert.Equal((P(0, 0), P(1000, 1000)), (min, max));
    }

    [Fact]
    public void FieldObjectCountShowsEntityCount()
    {
        // LINE with three points makes two lines, so the object count field shows 2.
        var s = new LenhPhien().Run("LINE", P(0, 0), P(100, 0), P(100, 100), "").Run("FIELD", "O", P(0, 500));
        Assert.Contains("2", s.One<CadField>().CachedText);
    }

    [Fact]
    public void DimexThenDimimCarriesStylesToAnotherDrawing()
    {
        var tep = Path.Combine(Directory.CreateTempSubdirectory("glx").FullName, "kt.dim");
        var s = new LenhPhien().Run("DIMSTYLE", "S", "KT100");
        s.Doc.DimStyles.ModifyCurrent(d => d.TextHeightMm = 333);
        s.Run("DIMEX", tep);
        var kia = new LenhPhien().Run("DIMIM", tep);
        Assert.Equal(333, kia.Doc.DimStyles.Styles["KT100"].TextHeightMm);
    }

    [Fact]
    public void HatcheditChangesPatternAndScale()
    {
        var s = new LenhPhien().Run("RECTANG", P(0, 0), P(100, 100)).Run("HATCH", P(50, 50), "")
            .Run("HATCHEDIT", P(50, 50), "P", "ANSI31", "S", "3", "");
        var h = s.One<CadHatch>();
        Assert.Equal(("ANSI31", 3.0), (h.Pattern, h.PatternScale));
        s.Run("U");
        Assert.Equal("ANSI31", h.Pattern);
        Assert.Equal(1, h.PatternScale);
    }

    [Fact]
    public void HatchRecreatedBoundaryLinksEveryLoop()
    {
        // A hatch picked at (20,20) lies in the ring between the outer rectangle and the inner
        // one.
        var s = new LenhPhien().Run("RECTANG", P(0, 0), P(100, 100)).Run("RECTANG", P(40, 40), P(60, 60))
            .Run("HATCH", P(20, 20), "");
        var h = s.One<CadHatch>();
        s.Run("HATCHEDIT");
        ((HatchEditCommand)s.Engine.Active!).BeginRecreate(h, s.Ctx);
        s.Engine.SubmitText("P", s.Ctx);
        s.Engine.SubmitText("Y", s.Ctx);
        // Recreating the boundary as polylines adds new ones after the two rectangles. Every new
        // one must be linked, in order.
        Assert.Equal(s.All<CadPolyline>().Skip(2).Select(p => p.Id), h.BoundaryEntityIds);
    }
}
