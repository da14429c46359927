/*
 * Checks UI logic without a window. This covers palette dock width clamping and the pin and expand
 * states, the floating command bar's edge hit test, edge drags and clamped moves, and the script
 * block's state changes. It also covers edit-key routing and recent files, command counts and the
 * saved language, written to a temporary folder.
 */
using GalbeLix.Core.NgonNgu;
using GalbeLix.Core.Ui;

namespace GalbeLix.Tests.Core;

public class UiDockAndCommandBarTests
{
    [Fact]
    public void Unpinned_dock_shows_tab_until_expanded_and_collapses_on_leave()
    {
        var dock = new PaletteDockState { MinDockedWidth = 240, MaxDockedWidth = 560 };
        // 1000 is above MaxDockedWidth, so the column clamps to 560.
        dock.SetDockedWidth(1000);
        Assert.Equal(560, dock.ColumnWidth);
        // Unpinning swaps the docked width for the fixed CollapsedTabWidth of the tab.
        dock.TogglePinned();
        Assert.True(dock.ShowsCollapsedTab);
        Assert.Equal(PaletteDockState.CollapsedTabWidth, dock.ColumnWidth);
        dock.BungRa();
        Assert.True(dock.ShowsContent);
        dock.OnPointerLeave();
        Assert.False(dock.ShowsContent);
        dock.SetVisible(false);
        Assert.Equal(0, dock.ColumnWidth);
        // The same 150 drag gives true from Trai and false from Phai, so the side matters as well
        // as the distance.
        Assert.True(PaletteDockState.KeoDuXaDeDoiBen(PaletteSide.Trai, 150));
        Assert.False(PaletteDockState.KeoDuXaDeDoiBen(PaletteSide.Phai, 150));
    }

    [Fact]
    public void Floating_command_bar_resizes_from_its_edges_and_stays_inside_its_area()
    {
        // The arguments are a point, then the bar's width and height; the centre point (250,50) is
        // on no edge.
        Assert.Equal(MepThanhLenh.TrenTrai, ThanhLenhNoi.MepTai(2, 2, 500, 100));
        Assert.Equal(MepThanhLenh.Phai, ThanhLenhNoi.MepTai(498, 50, 500, 100));
        Assert.Equal(MepThanhLenh.Khong, ThanhLenhNoi.MepTai(250, 50, 500, 100));
        // The four values read as x, y, width and height: the left-edge drag of -50 moves x to 50
        // and the width to 550, keeping the right edge at 600.
        var goc = new KhungThanhLenh(100, 10, 500, 100);
        // Kéo mép trái sang trái 50: mép phải đứng yên.
        Assert.Equal(new KhungThanhLenh(50, 10, 550, 100), ThanhLenhNoi.KeoMep(goc, MepThanhLenh.Trai, -50, 0, 2000, 1000));
        // Kéo mép trên lên 30 (y giảm): cao thêm 30.
        Assert.Equal(130, ThanhLenhNoi.KeoMep(goc, MepThanhLenh.Tren, 0, -30, 2000, 1000).Cao);
        // Đổi chỗ quá mép phải vùng: bị kẹp lại.
        Assert.Equal(new KhungThanhLenh(300, 0, 500, 100), ThanhLenhNoi.DoiCho(goc, 900, 40, 800, 600));
    }

    [Fact]
    public void Script_block_changes_state_only_once_from_pending()
    {
        var tt = TrangThaiKhoiScript.ChoDuyet;
        // ChoDuyet accepts Chay and becomes DaChay; a later Bo on DaChay returns false.
        Assert.True(LuatKhoiScript.ThuChuyen(ref tt, ThaoTacKhoiScript.Chay));
        Assert.Equal(TrangThaiKhoiScript.DaChay, tt);
        Assert.False(LuatKhoiScript.ThuChuyen(ref tt, ThaoTacKhoiScript.Bo));
        var cu = TrangThaiKhoiScript.ChoDuyet;
        // CoKhoiMoi from ChoDuyet gives HetHan.
        Assert.True(LuatKhoiScript.ThuChuyen(ref cu, ThaoTacKhoiScript.CoKhoiMoi));
        Assert.Equal(TrangThaiKhoiScript.HetHan, cu);
    }

    [Fact]
    public void Edit_keys_go_to_the_text_box_only_when_they_act_on_its_text()
    {
        // Ô lệnh trống: Ctrl+V/A dán, chọn đối tượng bản vẽ.
        Assert.False(DinhTuyenPhimSoanThao.ThuocVeOChu(PhimSoanThao.Dan, true, 0, 0));
        Assert.False(DinhTuyenPhimSoanThao.ThuocVeOChu(PhimSoanThao.ChonTatCa, true, 0, 0));
        // Ô có chữ, không bôi: dán và chọn hết thuộc ô chữ, chép thì không.
        Assert.True(DinhTuyenPhimSoanThao.ThuocVeOChu(PhimSoanThao.Dan, true, 0, 5));
        Assert.False(DinhTuyenPhimSoanThao.ThuocVeOChu(PhimSoanThao.Chep, true, 0, 5));
        // Ô chỉ đọc có bôi: chép được, cắt thì không.
        Assert.True(DinhTuyenPhimSoanThao.ThuocVeOChu(PhimSoanThao.Chep, false, 3, 5));
        Assert.False(DinhTuyenPhimSoanThao.ThuocVeOChu(PhimSoanThao.Cat, false, 3, 5));
    }

    [Fact]
    public void Recent_files_command_counts_and_language_survive_a_reload()
    {
        // A unique folder under the temp path keeps this run's files apart, and the finally block
        // removes it.
        var dir = Path.Combine(Path.GetTempPath(), "zt-ui-" + Guid.NewGuid().ToString("N"));
        try
        {
            var recentPath = Path.Combine(dir, "recent.txt");
            // With capacity 2, reloading after four remembers keeps the newest two, newest first;
            // "A.DWG" counts as the same file as "a.dwg" and takes that entry's slot.
            var recent = RecentFilesStore.Load(recentPath, 2);
            foreach (var f in new[] { "a.dwg", "b.dwg", "A.DWG", "c.dwg" })
                recent.Remember(Path.Combine(dir, f));
            Assert.Equal(new[] { "c.dwg", "A.DWG" }, RecentFilesStore.Load(recentPath, 2).Items.Select(Path.GetFileName));

            // "line" and "LINE" add to one count, read back as 2 under "Line" from the reloaded
            // file.
            var dem = LenhDaDung.Nap(Path.Combine(dir, "dem.txt"));
            dem.GhiNhan("line");
            dem.GhiNhan("LINE");
            Assert.Equal(2, LenhDaDung.Nap(Path.Combine(dir, "dem.txt")).SoLan("Line"));

            NgonNguDaLuu.DuongDan = Path.Combine(dir, "nn.txt");
            // Before any save both parts are null; after Luu("vi") both read back as "vi".
            Assert.Equal((null, null), NgonNguDaLuu.Doc());
            NgonNguDaLuu.Luu("vi");
            Assert.Equal(("vi", "vi"), NgonNguDaLuu.Doc());
        }
        finally
        {
            // The Exists check covers a failure before anything was written.
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
        }
    }
}
