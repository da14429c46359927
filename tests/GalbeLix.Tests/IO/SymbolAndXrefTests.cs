/*
 * Covers two ways outside content enters a drawing. ExternalDxfLibraryScanner walks a folder of
 * DXF files and merges each one into an ArchitectureCatalog as a symbol. EnsureBlockLoaded later
 * reads a symbol into the document's block table, under a key built from the subfolder and file
 * name. The xref test saves a base drawing and a host drawing that references it by a relative
 * path. It then checks that loading the host resolves the xref and places its content at the
 * insertion point.
 */
using GalbeLix.Aec.Catalog;
using GalbeLix.Aec.Styles;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.IO;
using GalbeLix.IO.Dwg;

namespace GalbeLix.Tests.IO;

public class SymbolAndXrefTests
{
    [Fact]
    public void ExternalDxfLibraryScanAndSymbolImport()
    {
        using var tam = new TempDir();
        Directory.CreateDirectory(tam.File("Doors"));
        // Một tệp DXF tối giản như thư viện ngoài: chỉ phần ENTITIES, một đoạn dài 36 inch.
        File.WriteAllText(tam.File("Doors/door1.dxf"),
            "0\nSECTION\n2\nENTITIES\n0\nLINE\n8\n0\n10\n0.0\n20\n0.0\n30\n0.0\n11\n36.0\n21\n0.0\n31\n0.0\n0\nENDSEC\n0\nEOF\n");
        var catalog = new ArchitectureCatalog();

        // The return value is the number of symbols added; one DXF file gives 1.
        int them = ExternalDxfLibraryScanner.MergeInto(catalog, tam.Path);
        var doc = ProjectDocument.CreateDefault();
        // Returns true once the block DXF_Doors_door1 is present in doc.Blocks, which the
        // assertions below read.
        bool nap = ExternalDxfLibraryScanner.EnsureBlockLoaded(catalog, doc, "DXF_Doors_door1");

        Assert.Equal(1, them);
        Assert.True(nap);
        var doan = Assert.Single(doc.Blocks["DXF_Doors_door1"].Entities.OfType<CadLine>());
        // Inch sang mm: 36 × 25.4.
        Assert.Equal(914.4, Vec2.Distance(doan.Start, doan.End), 6);
    }

    [Fact]
    public void ProjectLoadResolvesXrefContent()
    {
        using var tam = new TempDir();
        var store = new ProjectJsonStore();
        var nen = ProjectDocument.CreateDefault();
        nen.AddEntity(new CadLine { Start = new Vec2(0, 0), End = new Vec2(100, 0) });
        store.Save(nen, new StyleLibrary(), tam.File("nen.zalletia.json"));
        var chu = ProjectDocument.CreateDefault();
        // Both files sit in the same TempDir and the path has no folder part. It can therefore
        // only resolve relative to the host file's own folder.
        chu.AddEntity(new CadXref { Path = "nen.zalletia.json", Insertion = new Vec2(1000, 0) });
        store.Save(chu, new StyleLibrary(), tam.File("chu.zalletia.json"));

        var (lai, _) = store.Load(tam.File("chu.zalletia.json"));

        var xr = Assert.Single(lai.ModelEntities.OfType<CadXref>());
        // LoadError is shown as the failure message if the xref did not load.
        Assert.True(xr.IsLoaded, xr.LoadError);
        var doan = Assert.Single(xr.Content.OfType<CadLine>());
        // The base line starts at X 0 and the insertion point is (1000,0). Reading 1000 shows that
        // Content holds points already moved by the insertion.
        Assert.Equal(1000, doan.Start.X, 6);
    }
}
