/*
 * Round-trips IoTestDocs.Drawing through the two project stores: ProjectJsonStore writes a single
 * JSON file and ProjectFolderStore writes a folder. Each test saves with an empty StyleLibrary,
 * reloads, and compares entity counts plus values that a partial serializer would lose. Those
 * values are text with Vietnamese characters, a per-instance block attribute, the block table and
 * a layer colour. The last test renames the project between two saves into the same folder and
 * expects the reload to carry the new name.
 */
using GalbeLix.Aec.Styles;
using GalbeLix.Core.Entities;
using GalbeLix.IO;

namespace GalbeLix.Tests.IO;

public class ProjectStoreTests
{
    [Fact]
    public void SaveAndReopenProjectJson()
    {
        using var tam = new TempDir();
        var doc = IoTestDocs.Drawing();
        string tep = tam.File("nha.zalletia.json");
        var store = new ProjectJsonStore();

        store.Save(doc, new StyleLibrary(), tep);
        // The second element of the loaded tuple is not examined in these tests.
        var (lai, _) = store.Load(tep);

        // Load records the path it read from as the document's FilePath.
        Assert.Equal(tep, lai.FilePath);
        Assert.Equal(doc.ModelEntities.Count(), lai.ModelEntities.Count());
        Assert.Contains(lai.ModelEntities.OfType<CadText>(), t => t.Content == "Phòng khách");
        Assert.Equal("D1", lai.ModelEntities.OfType<CadBlockReference>().Single().AttributeValues["SO"]);
        Assert.True(lai.Blocks.ContainsKey("CUA"));
    }

    [Fact]
    public void SaveAndReopenProjectFolder()
    {
        using var tam = new TempDir();
        var doc = IoTestDocs.Drawing();
        var store = new ProjectFolderStore();

        store.SaveProjectFolder(doc, new StyleLibrary(), tam.Path);
        var (lai, _) = store.LoadProjectFolder(tam.Path);

        Assert.Equal(doc.ModelEntities.Count(), lai.ModelEntities.Count());
        Assert.Contains(lai.Layers, l => l.Name == "TUONG" && l.ColorIndex == 3);
    }

    [Fact]
    public void RenamedProjectSavedAgainReopensUnderItsNewName()
    {
        using var tam = new TempDir();
        var doc = IoTestDocs.Drawing();
        var store = new ProjectFolderStore();
        doc.Name = "A";
        store.SaveProjectFolder(doc, new StyleLibrary(), tam.Path);
        // Save sets FilePath, hence the non-null assertion. Backdating that file by an hour makes
        // the two saves differ clearly in last-write time, even when both happen within the same
        // clock tick.
        File.SetLastWriteTimeUtc(doc.FilePath!, DateTime.UtcNow.AddHours(-1));

        // This name contains a path separator. The test only requires that the reloaded file sits
        // directly inside the folder and that the name comes back unchanged.
        doc.Name = "B/1";
        store.SaveProjectFolder(doc, new StyleLibrary(), tam.Path);
        var (lai, _) = store.LoadProjectFolder(tam.Path);

        Assert.Equal(tam.Path, Path.GetDirectoryName(lai.FilePath));
        Assert.Equal("B/1", lai.Name);
    }
}
