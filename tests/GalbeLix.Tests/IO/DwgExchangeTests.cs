/*
 * Round-trip tests for ACadSharpDwgExchange. A ProjectDocument is exported to a temporary DXF or
 * DWG file and imported into a fresh default document, and layers, entities, blocks, attributes,
 * hatches and dimensions are compared. The last test writes a file directly with ACadSharp to
 * check how SOLID is read back.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.IO.Dwg;

namespace GalbeLix.Tests.IO;

public class DwgExchangeTests
{
    /// <summary>
    /// Runs once with a DXF file and once with a DWG file, so both writers and readers are covered.
    /// </summary>
    [Theory]
    [InlineData("ban-ve.dxf")]
    [InlineData("ban-ve.dwg")]
    public void ExportAndImportKeepsDrawing(string ten)
    {
        using var tam = new TempDir();
        string tep = tam.File(ten);
        var dwg = new ACadSharpDwgExchange();
        dwg.ExportActiveConstruct(IoTestDocs.Drawing(), tep);

        var lai = ProjectDocument.CreateDefault();
        dwg.ImportIntoActiveConstruct(lai, tep);
        // Every assertion below reads from the imported document, never from the exported one.
        var vat = lai.ModelEntities.ToList();

        var lop = Assert.Single(lai.Layers, l => l.Name == "TUONG");
        Assert.Equal(3, lop.ColorIndex);
        // All imported entities must keep the layer TUONG.
        Assert.All(vat, v => Assert.Equal(lop.Id, v.LayerId));
        var line = Assert.Single(vat.OfType<CadLine>());
        Assert.Equal(1000, line.End.X, 6);
        var arc = Assert.Single(vat.OfType<CadArc>());
        // The arc's Mid is compared, not just its end points, so the sweep side is checked.
        Assert.Equal(2500, arc.Mid.X, 3);
        Assert.Equal(500, arc.Mid.Y, 3);
        Assert.Equal(3, Assert.Single(vat.OfType<CadPolyline>()).Vertices.Count);
        Assert.Contains(vat.OfType<CadText>(), t => t.Content == "Phòng khách");
        var chen = Assert.Single(vat.OfType<CadBlockReference>());
        Assert.Equal("CUA", chen.BlockName);
        // The attribute value on the insert and the attribute definition in the block "CUA" must
        // both survive.
        Assert.Equal("D1", chen.AttributeValues["SO"]);
        Assert.Contains(lai.Blocks["CUA"].Entities.OfType<CadAttributeDef>(), a => a.Tag == "SO");
        Assert.Equal("ANSI31", Assert.Single(vat.OfType<CadHatch>()).Pattern);
        var kt = Assert.Single(vat.OfType<CadDimension>());
        Assert.Equal(1000, Math.Abs(kt.End.X - kt.Start.X), 6);
    }

    [Fact]
    public void ArcWithAecArcAnglesElsewhereIsKept()
    {
        using var tam = new TempDir();
        string tep = tam.File("cut.dxf");
        var doc = ProjectDocument.CreateDefault();
        // Cung thường quét 0°→90° như các cung của cút gió, nhưng ở tâm và bán kính khác.
        doc.AddEntity(new CadArc { Start = new Vec2(6000, 0), Mid = new Vec2(5000 + 500 * Math.Sqrt(2), 500 * Math.Sqrt(2)), End = new Vec2(5000, 1000) });
        // The elbow's 90° inlet angle matches the arc's sweep.
        doc.AddEntity(new AecDuctFitting { Kind = DuctFittingKind.Elbow, InletAngleRad = Math.PI / 2 });
        var dwg = new ACadSharpDwgExchange();
        dwg.ExportActiveConstruct(doc, tep);

        var lai = ProjectDocument.CreateDefault();
        dwg.ImportIntoActiveConstruct(lai, tep);

        // Exactly one fitting and one plain arc must come back, with the arc still starting at x
        // 6000, so the arc is not absorbed into the fitting.
        Assert.Single(lai.ModelEntities.OfType<AecDuctFitting>());
        Assert.Equal(6000, Assert.Single(lai.ModelEntities.OfType<CadArc>()).Start.X, 3);
    }

    [Fact]
    public void ImportedSolidFillsItsRectangle()
    {
        using var tam = new TempDir();
        string tep = tam.File("solid.dxf");
        var cad = new ACadSharp.CadDocument();
        // SOLID lưu bốn góc theo hình chữ Z: dưới trái, dưới phải, trên trái, trên phải.
        cad.Entities.Add(new ACadSharp.Entities.Solid
        {
            FirstCorner = new(0, 0, 0), SecondCorner = new(1000, 0, 0),
            ThirdCorner = new(0, 500, 0), FourthCorner = new(1000, 500, 0),
        });
        // The file is written directly with ACadSharp, bypassing the exchange's export.
        ACadSharp.IO.DxfWriter.Write(tep, cad);

        var doc = ProjectDocument.CreateDefault();
        new ACadSharpDwgExchange().ImportIntoActiveConstruct(doc, tep);

        var vung = Assert.Single(doc.ModelEntities.OfType<CadHatch>());
        // The third and fourth corners are swapped, giving an outline that goes around the
        // rectangle without crossing itself.
        Assert.Equal([new Vec2(0, 0), new Vec2(1000, 0), new Vec2(1000, 500), new Vec2(0, 500)], vung.Boundary);
    }
}
