/*
 * Checks attaching a standards file and fixing a layer colour from it, and comparing the drawing
 * with another drawing returned by the reader given to LenhPhien.
 */
using static GalbeLix.Tests.Commands.LenhPhien;

namespace GalbeLix.Tests.Commands;

/// <summary>STANDARDS / CHECKSTANDARDS và COMPARE.</summary>
public class StandardsCompareCommandTests
{
    [Fact]
    public void CheckstandardsFixesLayerColourFromAttachedFile()
    {
        var tep = Path.Combine(Directory.CreateTempSubdirectory("glx").FullName, "chuan.txt");
        // A one-line standard that asks for layer TUONG to have colour 1.
        File.WriteAllText(tep, "LAYER: TUONG, MAU=1\n");
        var s = new LenhPhien().Run("-LAYER", "N", "TUONG", "").Run("STANDARDS", tep, "").Run("CHECKSTANDARDS", "T");
        Assert.Equal(1, s.Doc.Layers.Single(l => l.Name == "TUONG").ColorIndex);
    }

    [Fact]
    public void CompareReportsEntityOnlyInOtherDrawing()
    {
        var kia = new LenhPhien().Run("LINE", P(0, 0), P(100, 0), "").Run("CIRCLE", P(500, 0), "20").Doc;
        // The reader ignores the path and returns kia, so no file is ever read at that location.
        var s = new LenhPhien(_ => kia).Run("LINE", P(0, 0), P(100, 0), "").Run("COMPARE", "/tmp/kia.zalletia.json");
        var kq = s.Doc.PhienSoSanh!.KetQua;
        // Both drawings have the same line, so only kia's circle is reported, and nothing exists
        // only in this drawing.
        Assert.Single(kq.ChiBanKia);
        Assert.Empty(kq.ChiBanNay);
    }
}
