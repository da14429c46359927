/*
 * Tests for external reference and PDF underlay commands. They use throwaway files from TepTam,
 * attach or detach them through LenhPhien, and check the resulting entities and settings.
 */
using GalbeLix.Core.Entities;
using static GalbeLix.Tests.Commands.LenhPhien;

namespace GalbeLix.Tests.Commands;

public class XrefUnderlayCommandTests
{
    private static string TepTam(string ten)
    {
        // CreateTempSubdirectory makes a new folder on each call, so files from different tests
        // never collide.
        var path = Path.Combine(Directory.CreateTempSubdirectory("glx").FullName, ten);
        // The body is a minimal DXF holding only the end-of-file marker.
        File.WriteAllText(path, "0\nEOF\n");
        return path;
    }

    [Fact]
    public void XrefAttachThenDetachByName()
    {
        var tep = TepTam("nen.dxf");
        var s = new LenhPhien().Run("XREF", "A", tep, P(100, 0), "", "", "");
        var x = s.One<CadXref>();
        Assert.Equal((tep, P(100, 0), false), (x.Path, x.Insertion, x.IsOverlay));
        // The xref is detached by its file name without the extension.
        s.Run("XREF", "D", "nen");
        Assert.Empty(s.All<CadXref>());
    }

    [Fact]
    public void ClassicXrefCancelledWhileAskingNameClosesDialog()
    {
        var s = new LenhPhien().Run("CLASSICXREF", "R");
        // Cancelling while CLASSICXREF is still prompting must clear the dialog setting.
        s.Engine.Cancel(s.Ctx);
        Assert.False(s.Ctx.Settings.ClassicXrefDialog);
    }

    [Fact]
    public void PdfattachPlacesUnderlayAtPoint()
    {
        var s = new LenhPhien().Run("PDFATTACH", TepTam("mat.pdf"), "", P(50, 60), "");
        Assert.Single(s.All<CadPdfUnderlay>());
    }

    [Fact]
    public void PdfattachTakesTypedScaleAndPage()
    {
        // The single input "2,3" gives both the scale 2 and the page 3.
        var u = new LenhPhien().Run("PDFATTACH", TepTam("mat.pdf"), P(50, 60), "2,3").One<CadPdfUnderlay>();
        Assert.Equal((2.0, (int?)3), (u.Scale, u.Page));
    }
}
