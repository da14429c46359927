/*
 * Tests for AEC quantity takeoff, the architecture catalogue and a script-level quantity function,
 * each run through an AecPhien session whose Run feeds a command name and its answers. The takeoff
 * test sends KHOILUONG and SCHEDULE output to throwaway CSV paths and reads the files back. The
 * catalogue tests use ArchitectureContent.Current for palette search, block seeding and refreshing
 * session styles. The last test calls khoi-luong through NoiKichBan against the same session
 * context. The "Aec" collection keeps these tests from running in parallel with other classes in
 * that collection.
 */
using System.Globalization;
using GalbeLix.Aec.Catalog;
using GalbeLix.Aec.Entities;
using GalbeLix.Core.ScriptBind;
using static GalbeLix.Tests.Aec.AecPhien;

namespace GalbeLix.Tests.Aec;

[Collection("Aec")]
public class QuantityTests
{
    /// <summary>
    /// A new GUID in each name keeps separate tests and repeated runs from reading each other's
    /// CSV; the finally block deletes both files.
    /// </summary>
    private static string TempCsv() => Path.Combine(Path.GetTempPath(), "zt-aec-" + Guid.NewGuid().ToString("N") + ".csv");

    [Fact]
    public void Quantity_takeoff_and_door_window_schedule_write_csv()
    {
        var s = new AecPhien().Phong().Run("DOOR", P(1000, 0)).Run("WINDOW", P(2500, 4000));
        string kl = TempCsv(), lich = TempCsv();
        try
        {
            // The takeoff goes to kl and the schedule to lich; the test checks only one takeoff
            // column name and the first two fields of the schedule rows.
            s.Run("KHOILUONG", "", kl).Run("SCHEDULE", lich);
            var bang = File.ReadAllText(kl);
            Assert.Contains("KhoiXay_m3", bang);
            var dong = File.ReadAllLines(lich);
            // The single door and the single window placed above give the marks D1 and W1, which
            // follow the kind at the start of each row.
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
        // The returned count is only checked to be non-negative; the real check is that WC_600x800
        // is in the document's blocks afterwards.
        Assert.True(cat.SeedBlocks(s.Doc, overwrite: false) >= 0);
        Assert.True(s.Doc.Blocks.ContainsKey("WC_600x800"));
        Assert.Equal("bm_dien", BoMonThuVien.Cua("electrical"));
    }

    [Fact]
    public void Session_styles_get_catalog_sizes_back_only_when_refreshed()
    {
        var styles = new GalbeLix.Aec.Styles.StyleLibrary();
        var doc = GalbeLix.Core.Document.ProjectDocument.CreateDefault();
        // The first apply creates the styles. With refreshSystemStyles false, the second apply
        // keeps the edit to 950 and records no warning.
        ArchitectureContent.ApplyToSession(styles, doc, refreshSystemStyles: false);
        var cua = styles.FindDoor("CuaDi_900")!;
        cua.WidthMm = 950;
        ArchitectureContent.ApplyToSession(styles, doc, refreshSystemStyles: false);
        Assert.Equal(950, cua.WidthMm);
        Assert.Empty(styles.StyleWarnings);
        // The default call refreshes system styles, so the width goes back to the catalogue's 900
        // and a warning naming CuaDi_900 is recorded.
        ArchitectureContent.ApplyToSession(styles, doc);
        Assert.Equal(900, cua.WidthMm);
        Assert.Contains(styles.StyleWarnings, w => w.Contains("CuaDi_900"));
    }

    [Fact]
    public void Khoi_luong_script_function_measures_one_wall()
    {
        var s = new AecPhien().Run("WALL", P(0, 0), P(5000, 0), "").Run("COLUMN", P(9000, 0));
        var wall = s.All<AecWall>()[0];
        var kq = NoiKichBan.Chay(s.Ctx, "kl", "(in (khoi-luong (đầu (chon :loai \"AecWall\")) :dien-tich))");
        Assert.True(kq.ThanhCong, kq.Loi);
        // A wall height of 0 is read as 3000 mm. The expected area is length times height in
        // metres: 5.0 × 3000 / 1000 = 15.
        double cao = wall.HeightMm > 0 ? wall.HeightMm : 3000;
        // The output is parsed with the invariant culture so a comma-decimal machine culture does
        // not break the comparison, which uses 6 decimal places.
        Assert.Equal(5.0 * cao / 1000, double.Parse(kq.DongRa.Single(), CultureInfo.InvariantCulture), 6);

        // khoi-luong fails on a column, and the error text names TƯỜNG.
        var sai = NoiKichBan.Chay(s.Ctx, "kl", "(khoi-luong (đầu (chon :loai \"AecColumn\")))");
        Assert.False(sai.ThanhCong);
        Assert.Contains("TƯỜNG", sai.Loi);
    }
}
