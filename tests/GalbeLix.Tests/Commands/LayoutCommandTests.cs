/*
 * Checks layouts and output settings: creating and switching to a named layout, paper viewports
 * from MVIEW, named page setups, the plot window with undo, the layout list and the scale stored
 * by a command-line -PLOT.
 */
using static GalbeLix.Tests.Commands.LenhPhien;

namespace GalbeLix.Tests.Commands;

/// <summary>Layout, khung nhìn giấy, page setup.</summary>
public class LayoutCommandTests
{
    [Fact]
    public void LayoutNewThenSetMakesItCurrentPaperSpace()
    {
        // N creates the layout and S makes it current, which puts the document in paper space.
        var s = new LenhPhien().Run("LAYOUT", "N", "Ban ve 1").Run("LAYOUT", "S", "Ban ve 1");
        Assert.True(s.Doc.NamedLayouts.ContainsKey("Ban ve 1"));
        Assert.Equal("Ban ve 1", s.Doc.CurrentLayoutName);
        Assert.True(s.Doc.DangOKhongGianGiay);
    }

    [Fact]
    public void MviewAddsPaperViewportInLayout()
    {
        // The layout is made current before MVIEW so the viewport is added to it.
        var s = new LenhPhien().Run("LAYOUT", "N", "L1").Run("LAYOUT", "S", "L1").Run("MVIEW", P(10, 10), P(200, 150));
        Assert.Single(s.Doc.PaperViewports);
    }

    [Fact]
    public void PagesetupSavesNamedSetup()
    {
        // The PAGESETUP answers are the name, the paper A3, L for landscape and the scale 100.
        var s = new LenhPhien().Run("PAGESETUP", "PS1", "A3", "L", "100");
        var r = s.Doc.PageSetups.Setups.Values.Single(x => x.Name == "PS1");
        Assert.Equal(("A3", true, (double?)100), (r.PaperSize, r.Landscape, r.Scale));
    }

    [Fact]
    public void PlotareaWindowStoresRectangleAndUndoRestores()
    {
        // The corners are given with the larger one first and stored as min (0,0) and max
        // (100,50). U then clears the window.
        var s = new LenhPhien().Run("PLOTAREA", "W", P(100, 50), P(0, 0));
        Assert.Equal(("Window", P(0, 0), P(100, 50)), (s.Doc.PlotArea, s.Doc.PlotWindow!.Value.Min, s.Doc.PlotWindow.Value.Max));
        s.Run("U");
        Assert.Null(s.Doc.PlotWindow);
    }

    [Fact]
    public void LayoutListCountsLiveViewportsOfCurrentLayout()
    {
        // In the LAYOUT ? listing, the current layout is marked with "*" after its count of 2
        // viewports.
        var s = new LenhPhien().Run("LAYOUT", "N", "L1").Run("LAYOUT", "S", "L1")
            .Run("MVIEW", P(10, 10), P(200, 150)).Run("MVIEW", P(210, 10), P(400, 150)).Run("LAYOUT", "?");
        Assert.True(s.Said("L1 (2 viewport(s)) *"));
    }

    [Fact]
    public void PlotLoneScaleNumberInInchModeIsConvertedToMillimetre()
    {
        // The "I" answer picks inch mode and "2" is the lone scale number, which is stored as 2 /
        // 25.4 ≈ 0.07874 in the Model setup.
        var s = new LenhPhien().Run("LINE", P(0, 0), P(100, 50), "")
            .Run("-PLOT", "Y", "", "PDF", "", "I", "", "", "", "2", "", "", "", "", "", "", "Y", "Y");
        Assert.Equal(2 / 25.4, s.Doc.PageSetups.Setups["Model"].Scale!.Value, 9);
    }
}
