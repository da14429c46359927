using GalbeLix.Aec.Catalog;
using static GalbeLix.Tests.Aec.AecPhien;

namespace GalbeLix.Tests.Aec;

[Collection("Aec")]
public class QuantityTests
{
    private static string TempCsv() => Path.Combine(Path.GetTempPath(), "zt-aec-" + Guid.NewGuid().ToString("N") + ".csv");

    [Fact]
    public void Quantity_takeoff_and_door_window_schedule_write_csv()
    {
        var s = new AecPhien().Phong().Run("DOOR", P(1000, 0)).Run("WINDOW", P(2500, 4000));
        string kl = TempCsv(), lich = TempCsv();
        try
        {
            s.Run("KHOILUONG", "", kl).Run("SCHEDULE", lich);
            var bang = File.ReadAllText(kl);
            Assert.Contains("KhoiXay_m3", bang);
            var dong = File.ReadAllLines(lich);
            Assert.Contains(dong, d => d.StartsWith("Door,D1,"));
            Assert.Contains(dong, d => d.StartsWith("Window,W1,"));
        }
        finally { File.Delete(kl); File.Delete(lich); }
    }

    [Fact]
    public void Catalog_feeds_the_palette_search_and_seeds_blocks()
    {
        var cat = ArchitectureContent.Current;
        Assert.Contains(cat.Categories, c => c.Id == "sanitary");
        var hits = ArchitectureCatalogSearch.Search(cat, "bon cau", "*");
        Assert.Contains(hits, h => h.Tool.Tag.StartsWith("INSERT|WC_"));
        Assert.All(ArchitectureCatalogSearch.Search(cat, "", "kitchen"), h => Assert.Equal("kitchen", h.CategoryId));
        var s = new AecPhien();
        Assert.True(cat.SeedBlocks(s.Doc, overwrite: false) >= 0);
        Assert.True(s.Doc.Blocks.ContainsKey("WC_600x800"));
        Assert.Equal("bm_dien", BoMonThuVien.Cua("electrical"));
    }
}
