/*
 * Scripted tests of undo/redo, layer housekeeping, units and system-variable commands. Each drives
 * LenhPhien.Run and checks the document, settings or log.
 */
using GalbeLix.Core.Entities;
using static GalbeLix.Tests.Commands.LenhPhien;

namespace GalbeLix.Tests.Commands;

/// <summary>Hoàn tác, PURGE, AUDIT, RENAME, UNITS, SETVAR và các lệnh biến hệ thống.</summary>
public class DrawingSetupCommandTests
{
    /// <summary>
    /// Draws one line and one circle, which the undo and audit tests modify.
    /// </summary>
    private static LenhPhien NetVaTron() => new LenhPhien().Run("LINE", P(0, 0), P(100, 0), "").Run("CIRCLE", P(500, 0), "20");

    [Fact]
    public void UThenRedoRestoresLastCommand()
    {
        // U removes only the circle. REDO brings it back, and UNDO 2 then removes both drawing
        // commands.
        var s = NetVaTron().Run("U");
        Assert.Empty(s.All<CadCircle>());
        s.Run("REDO");
        Assert.Single(s.All<CadCircle>());
        s.Run("UNDO", "2");
        Assert.Empty(s.Doc.ActiveEntities);
    }

    [Fact]
    public void PurgeRemovesUnusedLayerOnly()
    {
        // DUNG holds a line and is no longer current when PURGE runs. The empty layer RAC must go,
        // while DUNG must stay.
        var s = new LenhPhien().Run("-LAYER", "N", "RAC,DUNG", "").Run("-LAYER", "S", "DUNG", "")
            .Run("LINE", P(0, 0), P(1, 0), "").Run("LAYER", "0").Run("PURGE", "");
        Assert.DoesNotContain(s.Doc.Layers, l => l.Name == "RAC");
        Assert.Contains(s.Doc.Layers, l => l.Name == "DUNG");
    }

    [Fact]
    public void AuditMovesOrphanEntityToExistingLayer()
    {
        var s = NetVaTron();
        // Points the line at a layer id that no layer has; AUDIT must reassign it to a layer that
        // exists.
        s.One<CadLine>().LayerId = Guid.NewGuid();
        s.Run("AUDIT", "Y");
        Assert.Contains(s.Doc.Layers, l => l.Id == s.One<CadLine>().LayerId);
    }

    [Fact]
    public void RenameLayerKeepsItsEntities()
    {
        var s = new LenhPhien().Run("-LAYER", "M", "CU", "").Run("LINE", P(0, 0), P(1, 0), "").Run("RENAME", "LA", "CU", "MOI");
        Assert.Equal("MOI", s.Doc.Layers.Single(l => l.Id == s.One<CadLine>().LayerId).Name);
    }

    [Fact]
    public void UnitsPrecisionShowsInDist()
    {
        // The DIST check expects three decimals after UNITS, and the 30-40 triangle gives 50.
        var s = new LenhPhien().Run("UNITS", "2", "3", "", "", "", "").Run("DIST", P(0, 0), P(30, 40));
        Assert.True(s.Said("= 50.000"), string.Join("\n", s.Log));
    }

    [Fact]
    public void SetvarLtscale()
    {
        var s = new LenhPhien().Run("SETVAR", "LTSCALE", "2.5");
        Assert.Equal(2.5, s.Ctx.Settings.LtScale);
    }

    [Fact]
    public void FilletradIsTheRadiusFilletUses()
    {
        var s = new LenhPhien().Run("LINE", P(0, 0), P(100, 0), "").Run("LINE", P(0, 0), P(0, 100), "")
            .Run("FILLETRAD", "15").Run("FILLET", P(50, 0), P(0, 50));
        Assert.Contains(new[] { s.One<CadArc>().Start, s.One<CadArc>().End }, v => (v - P(15, 0)).Length < 1e-6);
    }

    [Fact]
    public void PlinewidIsTheWidthPlineUses()
    {
        var s = new LenhPhien().Run("PLINEWID", "5").Run("PLINE", P(0, 0), P(100, 0), "");
        Assert.Equal(5, s.One<CadPolyline>().WidthAt(0).Dau);
    }

    [Fact]
    public void SnapLegacyOffLeavesSnapOn()
    {
        // SNAP option L with OFF must leave grid snap on.
        var s = new LenhPhien().Run("SNAP", "ON").Run("SNAP", "L", "OFF");
        Assert.True(s.Ctx.Settings.SnapToGrid);
    }

    [Fact]
    public void PickaddOffMakesEachPickReplaceSelection()
    {
        var s = new LenhPhien().Run("LINE", P(0, 0), P(100, 0), "").Run("LINE", P(0, 50), P(100, 50), "")
            .Run("PICKADD", "OFF").Run("ERASE", P(50, 0), P(50, 50), "");
        Assert.Equal(P(0, 0), s.One<CadLine>().Start);
    }
}
