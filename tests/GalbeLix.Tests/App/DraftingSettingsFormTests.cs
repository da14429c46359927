/*
 * Covers the Core logic behind the drafting settings dialog and the update hand-over.
 * DraftingSettingsForm.Doc copies a DraftingSettings into editable string and bool fields, KiemTra
 * lists the fields that fail, and GhiVao writes back only when every field is valid.
 * CaiDatBatDiemDaLuu is checked by saving to a temporary folder and applying the result to new
 * settings. ThamSoHoanTat is checked by building a command line and parsing it back.
 */
using GalbeLix.Core.CapNhat;
using GalbeLix.Core.Drafting;

namespace GalbeLix.Tests.App;

/// <summary>What the App's DSETTINGS dialog and update hand-over run through in Core.</summary>
public class DraftingSettingsFormTests
{
    [Fact]
    public void Dsettings_form_writes_polar_grid_and_dynamic_input_back()
    {
        // Bit 0x08 is set first so the test can show that GhiVao keeps existing bits while it adds
        // new ones.
        var s = new DraftingSettings { PolarMode = 0x08 };
        var f = DraftingSettingsForm.Doc(s);
        f.GocPhuBat = true;
        // The empty entry is dropped and "7,5" with a comma is read as 7.5, giving { 22.5, 7.5 }.
        f.GocPhu = new List<string> { "22.5", "", "7,5" };
        f.GocTuongDoi = true;
        f.XYBang = true;
        f.SnapX = "250";
        f.BuocLuoi = "500";
        f.ChinhMoi = "10";
        f.NhapKichThuocBat = false;

        Assert.True(f.GhiVao(s));
        // The expected mask is the original 0x08, plus 0x04 and 0x01 from the toggles set above,
        // plus 0x02 only when BamTheoMoiGocPolar was true as read from s.
        Assert.Equal(0x08 | 0x04 | 0x01 | (f.BamTheoMoiGocPolar ? 0x02 : 0), s.PolarMode);
        Assert.Equal(new[] { 22.5, 7.5 }, s.PolaraddangAngles);
        // With XYBang true, Y follows X: SnapX 250 lands in SnapUnitY and BuocLuoi 500 lands in
        // GridUnitY.
        Assert.Equal(250, s.SnapUnitY);
        Assert.Equal(500, s.GridUnitY);
        Assert.Equal(10, s.GridMajorInterval);
        Assert.Equal(1, s.DynMode);
    }

    [Fact]
    public void Dsettings_form_refuses_bad_boxes_and_writes_nothing()
    {
        var s = new DraftingSettings();
        var f = DraftingSettingsForm.Doc(s);
        f.XYBang = false;
        f.SnapY = "-1";
        f.ChinhMoi = "0";
        f.GocPhu = new List<string> { "400" };
        f.SnapBat = !s.SnapToGrid;

        // KiemTra names the failing fields in this order: the negative snap, the zero major
        // interval and the 400-degree angle.
        Assert.Equal(new[] { "SnapY", "ChinhMoi", "GocPhu" }, f.KiemTra());
        Assert.False(f.GhiVao(s));
        // Because GhiVao failed, the valid SnapBat change was not written either.
        Assert.NotEqual(f.SnapBat, s.SnapToGrid);
    }

    [Fact]
    public void Saved_snap_settings_come_back_on_the_next_start()
    {
        var goc = CaiDatBatDiemDaLuu.ThuMucGoc;
        // ThuMucGoc is static, so the test points it at a temporary folder and restores the old
        // value in finally.
        CaiDatBatDiemDaLuu.ThuMucGoc = Directory.CreateTempSubdirectory("batdiem").FullName;
        try
        {
            // The raw OsMode, including bit 0x4000, comes back unchanged, and with that bit set
            // OsnapEnabled reads false.
            var s = new DraftingSettings { OsMode = 0x4000 | 37, Ortho = true, PolarIncrementDeg = 15, GridUnitX = 250 };
            CaiDatBatDiemDaLuu.Luu(s);
            var lai = new DraftingSettings();
            CaiDatBatDiemDaLuu.ApDung(lai);
            Assert.Equal(s.OsMode, lai.OsMode);
            Assert.False(lai.OsnapEnabled);
            Assert.True(lai.Ortho);
            Assert.Equal(15, lai.PolarIncrementDeg);
            Assert.Equal(250, lai.GridUnitX);
        }
        finally
        {
            Directory.Delete(CaiDatBatDiemDaLuu.ThuMucGoc, true);
            CaiDatBatDiemDaLuu.ThuMucGoc = goc;
        }
    }

    [Fact]
    public void Finish_update_arguments_read_back_the_install_folder_and_old_pid()
    {
        var tham = new ThamSoHoanTat(@"C:\Program Files\ZalleTia\", 4242);
        // Splits the command line into quoted runs or runs without whitespace, then strips the
        // quotes, so the path with a space stays one argument.
        var args = System.Text.RegularExpressions.Regex.Matches(tham.DongThamSo(), "\"[^\"]*\"|\\S+")
            .Select(m => m.Value.Trim('"')).ToArray();

        // The trailing backslash of the install folder is gone after the round trip.
        Assert.Equal(new ThamSoHoanTat(@"C:\Program Files\ZalleTia", 4242), ThamSoHoanTat.Doc(args));
        // Arguments for a different mode, here a script run, give null.
        Assert.Null(ThamSoHoanTat.Doc(new[] { "--kich-ban", "a.scr" }));
    }
}
