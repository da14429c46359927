/*
 * Shared fixtures for the IO tests. TempDir gives each instance its own scratch folder under the
 * system temp path, named with a new GUID, and removes it on dispose. IoTestDocs.Drawing builds
 * one sample document that touches a layer with a colour, lines, arcs, polylines, text, a block
 * with an attribute, a hatch and a dimension. Round-trip tests save Drawing() to a path from
 * TempDir.File, reload it and compare.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Tests.IO;

/// <summary>Thư mục tạm riêng cho mỗi test, xóa khi xong.</summary>
internal sealed class TempDir : IDisposable
{
    /// <summary>
    /// The path is computed once when the instance is created; format "N" gives the GUID as 32 hex
    /// digits with no hyphens.
    /// </summary>
    public string Path { get; } = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "zalletia-io-" + Guid.NewGuid().ToString("N"));

    /// <summary>
    /// The folder exists as soon as the constructor returns, so File() paths can be written
    /// straight away.
    /// </summary>
    public TempDir() => Directory.CreateDirectory(Path);

    public string File(string name) => System.IO.Path.Combine(Path, name);

    public void Dispose()
    {
        // The delete is recursive. Only IOException is swallowed, for example a file still held
        // open, so that cleanup does not fail the test; the folder is then left behind.
        try { Directory.Delete(Path, true); } catch (IOException) { }
    }
}

/// <summary>Bản vẽ mẫu: lớp riêng, đoạn, cung, đa tuyến, chữ, khối có thuộc tính, vùng tô, kích thước.</summary>
internal static class IoTestDocs
{
    public static ProjectDocument Drawing()
    {
        var doc = ProjectDocument.CreateDefault();
        // GetOrCreateLayer returns the layer object, so the colour is set on it directly.
        // ProjectStoreTests later expects TUONG with ColorIndex 3 after a folder round trip.
        var lop = doc.GetOrCreateLayer("TUONG");
        lop.ColorIndex = 3;
        var id = lop.Id;
        doc.AddEntity(new CadLine { Start = new Vec2(0, 0), End = new Vec2(1000, 0), LayerId = id });
        doc.AddEntity(new CadArc { Start = new Vec2(2000, 0), Mid = new Vec2(2500, 500), End = new Vec2(3000, 0), LayerId = id });
        doc.AddEntity(new CadPolyline { Vertices = [new Vec2(0, 1000), new Vec2(1000, 1000), new Vec2(1000, 2000)], LayerId = id });
        doc.AddEntity(new CadText { Content = "Phòng khách", Position = new Vec2(100, 3000), Height = 250, LayerId = id });
        // The block is stored under the same key as its Name; the reference below finds it through
        // BlockName "CUA".
        doc.Blocks["CUA"] = new BlockDefinition
        {
            Name = "CUA",
            Entities =
            [
                new CadLine { Start = new Vec2(0, 0), End = new Vec2(900, 0) },
                new CadAttributeDef { Tag = "SO", DefaultValue = "D0", Position = new Vec2(0, 300), Height = 200 },
            ],
        };
        var chen = new CadBlockReference { BlockName = "CUA", Insertion = new Vec2(5000, 0), LayerId = id };
        // D1 overrides the definition's default D0 for tag SO. ProjectStoreTests reads D1 back to
        // show that per-instance values survive a save.
        chen.AttributeValues["SO"] = "D1";
        doc.AddEntity(chen);
        doc.AddEntity(new CadHatch
        {
            Boundary = [new Vec2(6000, 0), new Vec2(7000, 0), new Vec2(7000, 1000), new Vec2(6000, 1000)],
            Pattern = "ANSI31",
            LayerId = id,
        });
        doc.AddEntity(new CadDimension { Start = new Vec2(0, -500), End = new Vec2(1000, -500), DimLinePoint = new Vec2(500, -1000), LayerId = id });
        return doc;
    }
}
