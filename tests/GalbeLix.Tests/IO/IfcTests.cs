/*
 * Round-trips building models through IFC. Each test builds a ProjectDocument in memory and
 * exports it with IfcExportBridge to a file inside a per-test TempDir. It then imports that file
 * into a fresh default document. The first test checks the STEP header and that the walls, the
 * door and the slab come back, reading them from the constructs rather than from model space. The
 * second test removes the WALL layer from the receiving document and passes an UndoStack. The
 * import therefore has to create that layer, and undo followed by redo must leave the wall
 * pointing at a layer that exists.
 */
using GalbeLix.Aec.Entities;
using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;
using GalbeLix.IO.Ifc;

namespace GalbeLix.Tests.IO;

public class IfcTests
{
    [Fact]
    public void ExportThenImportKeepsWallsDoorAndSlab()
    {
        using var tam = new TempDir();
        var doc = ProjectDocument.CreateDefault();
        var tuong = new AecWall { Start = new Vec2(0, 0), End = new Vec2(5000, 0), Thickness = 200, HeightMm = 3000 };
        doc.AddEntity(tuong);
        doc.AddEntity(new AecWall { Start = new Vec2(5000, 0), End = new Vec2(5000, 4000), Thickness = 200, HeightMm = 3000 });
        var cua = new AecDoor { HostWallId = tuong.Id, Parameter = 0.5, Width = 900 };
        // The door is positioned by a parameter along its host wall. ResolveGeometry is given that
        // wall before AddEntity, so the door already has concrete geometry when the export reads
        // it.
        cua.ResolveGeometry(tuong);
        doc.AddEntity(cua);
        doc.AddEntity(new AecSlab { Boundary = [new Vec2(0, 0), new Vec2(5000, 0), new Vec2(5000, 4000), new Vec2(0, 4000)] });
        string tep = tam.File("nha.ifc");

        IfcExportBridge.Export(doc, tep, 3000);
        string noiDung = File.ReadAllText(tep);
        var lai = ProjectDocument.CreateDefault();
        // No undo stack is passed here, unlike the undo test below.
        IfcImportBridge.Import(lai, tep, null);

        Assert.StartsWith("ISO-10303-21;", noiDung);
        Assert.Contains("FILE_SCHEMA(('IFC4'))", noiDung);
        // Mỗi tầng IFC nhập thành một tầng của bản vẽ, nên vật nằm trong cấu kiện của tầng ấy.
        var vat = lai.Constructs.SelectMany(c => c.Entities).ToList();
        var tuongLai = vat.OfType<AecWall>().ToList();
        Assert.Equal(2, tuongLai.Count);
        // Only one of the two walls is 5000 mm long; the other runs 4000 mm from (5000,0) to
        // (5000,4000). That is why this checks that some wall matches within 1 mm rather than all
        // of them.
        Assert.Contains(tuongLai, w => Math.Abs(Vec2.Distance(w.Start, w.End) - 5000) < 1);
        var cuaLai = Assert.Single(vat.OfType<AecDoor>());
        Assert.Equal(900, cuaLai.Width, 3);
        Assert.Single(vat.OfType<AecSlab>());
    }

    [Fact]
    public void ImportUndoneAndRedoneKeepsItsLayers()
    {
        using var tam = new TempDir();
        var doc = ProjectDocument.CreateDefault();
        doc.AddEntity(new AecWall { Start = new Vec2(0, 0), End = new Vec2(5000, 0), Thickness = 200, HeightMm = 3000 });
        string tep = tam.File("nha.ifc");
        IfcExportBridge.Export(doc, tep, 3000);
        // Bản vẽ nhận chưa có lớp WALL, nên lần nhập tạo lớp ấy.
        var lai = ProjectDocument.CreateDefault();
        lai.Layers.RemoveAll(l => l.Name == "WALL");
        var undo = new UndoStack();

        IfcImportBridge.Import(lai, tep, undo);
        undo.Undo();
        undo.Redo();

        var tuong = Assert.Single(lai.Constructs.SelectMany(c => c.Entities).OfType<AecWall>());
        Assert.Contains(lai.Layers, l => l.Id == tuong.LayerId);
    }
}
