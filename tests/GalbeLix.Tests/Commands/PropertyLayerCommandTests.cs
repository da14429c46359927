/*
 * Tests for layer, colour, linetype and property-matching commands. Each test runs commands
 * through LenhPhien and then reads layer ids, colour indices and linetype names back from the
 * entities, the document and the settings.
 */
using GalbeLix.Core.Entities;
using static GalbeLix.Tests.Commands.LenhPhien;

namespace GalbeLix.Tests.Commands;

public class PropertyLayerCommandTests
{
    [Fact]
    public void MinusLayerMakeSetsCurrentAndNewLinesUseIt()
    {
        // "M" both creates WALLS and makes it current, so a line drawn afterwards takes its id.
        var s = new LenhPhien().Run("-LAYER", "M", "WALLS", "").Run("LINE", P(0, 0), P(10, 0), "");
        var lop = Assert.Single(s.Doc.Layers, l => l.Name == "WALLS");
        Assert.Equal(lop.Id, s.Doc.CurrentLayerId);
        Assert.Equal(lop.Id, s.One<CadLine>().LayerId);
        s.Run("LAYER", "0");
        // The current layer is looked up by id, and its name must be "0".
        Assert.Equal("0", s.Doc.Layers.First(l => l.Id == s.Doc.CurrentLayerId).Name);
    }

    [Fact]
    public void ChpropSetsColourAndLayer()
    {
        var s = new LenhPhien().Run("-LAYER", "N", "A", "").Run("LINE", P(0, 0), P(10, 0), "")
            .Run("CHPROP", "ALL", "", "C", "1", "LA", "A", "");
        var l = s.One<CadLine>();
        Assert.Equal(1, l.ColorIndex);
        Assert.Equal(s.Doc.Layers.First(x => x.Name == "A").Id, l.LayerId);
    }

    [Fact]
    public void MatchpropCopiesSourcePropertiesToTarget()
    {
        var s = new LenhPhien().Run("LINE", P(0, 0), P(100, 0), "").Run("LINE", P(0, 50), P(100, 50), "");
        // a is the line at y 0 and is used as the source. The first MATCHPROP pick is on a and the
        // second on b.
        var (a, b) = (s.All<CadLine>()[0], s.All<CadLine>()[1]);
        a.ColorIndex = 3; a.LinetypeName = "DASHED";
        s.Run("MATCHPROP", P(50, 0), P(50, 50), "");
        Assert.Equal((3, "DASHED"), (b.ColorIndex, b.LinetypeName));
    }

    [Fact]
    public void LaymchPicksObjectsThenDestinationLayer()
    {
        var s = new LenhPhien().Run("LINE", P(0, 0), P(100, 0), "").Run("CIRCLE", P(500, 500), "20");
        var a = s.Doc.GetOrCreateLayer("A");
        s.One<CadCircle>().LayerId = a.Id;
        // The first pick at (50, 0) selects the line. After the empty entry ends the selection,
        // the pick at (520, 500) lies on the circle, and the circle's layer becomes the
        // destination.
        s.Run("LAYMCH", P(50, 0), "", P(520, 500));
        Assert.Equal(a.Id, s.One<CadLine>().LayerId);
    }

    [Fact]
    public void LinetypeCreateThenSetCurrent()
    {
        // "C" creates MYDASH with a description and a definition. "S" then makes it the current
        // linetype.
        var s = new LenhPhien().Run("LINETYPE", "C", "MYDASH", "net thu", "A,10,-5", "S", "MYDASH", "");
        Assert.True(s.Doc.Linetypes.Contains("MYDASH"));
        Assert.Equal("MYDASH", s.Ctx.Settings.CeLtype);
    }

    [Fact]
    public void LaytransChainedMappingUndoReturnsToFirstLayer()
    {
        var s = new LenhPhien().Run("-LAYER", "M", "A", "").Run("LINE", P(0, 0), P(10, 0), "")
            .Run("LAYTRANS", "A=B;B=C").Run("U");
        Assert.Equal(s.Doc.Layers.First(x => x.Name == "A").Id, s.One<CadLine>().LayerId);
    }
}
