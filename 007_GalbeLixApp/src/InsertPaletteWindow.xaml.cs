/*
 * Runs a floating block palette with four tabs. For the current tab it builds rows through
 * InsertPaletteModel, wraps each row in an InsertPaletteItem whose preview is drawn lazily by
 * TaoHinh, and inserts a block on a click or Enter through ChenMuc. ChenMuc first validates the
 * options read from the panel, imports a library-only block into the document, calls the caller's
 * insert delegate, and on success records the entry as recent. The flags _sanSang and _dangNap
 * mute control handlers while the constructor is still loading defaults. The fingerprint stored in
 * _dauVetBanVe lets DongBoNeuDoi, which runs on every Activated, skip rebuilding the list when
 * nothing relevant has changed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.IO.Dwg;
using Microsoft.Win32;
using Brush = System.Windows.Media.Brush;
using Geometry = System.Windows.Media.Geometry;
using Pen = System.Windows.Media.Pen;

namespace GalbeLix.App;

/// <summary>Bảng khối — cửa sổ nổi với bốn thẻ Hiện tại / Gần đây / Yêu thích / Thư viện, tuỳ chọn chèn, bản xem trước, bấm là chèn. Phần điều phối nằm trong Core; cửa sổ này chỉ hiển thị, thu thập tuỳ chọn và gọi lệnh chèn.</summary>
public partial class InsertPaletteWindow : Window
{
    /// <summary>
    /// This delegate is called each time a document is needed, rather than cached, so the palette
    /// follows whichever document the caller currently returns.
    /// </summary>
    private readonly Func<ProjectDocument> _layBanVe;
    private readonly Func<IReadOnlyList<string>> _layGanDay;
    /// <summary>
    /// Returns whether the insert succeeded; only a success is recorded in the recent list.
    /// </summary>
    private readonly Func<string, InsertPlan, bool> _chen;
    /// <summary>
    /// May be null. In that case the Recent tab uses _layGanDay, the Favorites and Library tabs
    /// fall through to InsertPaletteModel.Rows, and the favorite and library menu items are not
    /// offered.
    /// </summary>
    private readonly InsertPaletteLists? _ds;
    /// <summary>
    /// Stays false during construction, so handlers raised by InitializeComponent or NapMacDinh
    /// return without touching half-initialised state.
    /// </summary>
    private readonly bool _sanSang;
    private bool _dangNap = true;
    private InsertPaletteTab _the = InsertPaletteTab.CurrentDrawing;
    private readonly Func<string, string, BlockDefinition?> _taiTuTep;
    /// <summary>
    /// Holds int.MinValue until the first LamMoi stores a real fingerprint.
    /// </summary>
    private int _dauVetBanVe = int.MinValue;
    /// <summary>
    /// Caps the number of segments in one preview. Segments past the cap are skipped, but entities
    /// are still walked.
    /// </summary>
    internal const int TranDoanHinh = 3000;

    public InsertPaletteWindow(Func<ProjectDocument> layBanVe, Func<IReadOnlyList<string>> layGanDay, Func<string, InsertPlan, bool> chen,
        InsertPaletteLists? danhSach = null, Func<string, string, BlockDefinition?>? taiTuTep = null)
    {
        _layBanVe = layBanVe; _layGanDay = layGanDay; _chen = chen; _ds = danhSach;
        // When no loader is supplied, blocks are read from DXF files with
        // DxfSymbolImporter.TryImport.
        _taiTuTep = taiTuTep ?? ((tep, ten) => DxfSymbolImporter.TryImport(tep, ten, 1d));
        InitializeComponent();
        DatChu();
        // The defaults may raise the checkbox and selection handlers, but _sanSang is still false,
        // so those handlers do nothing. The line after the flags are set applies the field states
        // once.
        NapMacDinh();
        _sanSang = true;
        _dangNap = false;
        CapNhatTrangThaiO();
        // This is set after _sanSang, so if it raises The_Checked, that handler runs LamMoi.
        TheHienTai.IsChecked = true;
        Activated += (_, _) => DongBoNeuDoi();
    }

    private string Chuoi(string khoa, string macDinh) => TryFindResource(khoa) as string ?? macDinh;

    /// <summary>Đặt nhãn hiển thị theo tài nguyên bản địa hoá, thiếu thì dùng chữ mặc định.</summary>
    private void DatChu()
    {
        Title = Chuoi("Blk_TieuDe", "Khối");
        TheHienTai.Content = Chuoi("Blk_TheHienTai", "Bản vẽ hiện tại");
        TheGanDay.Content = Chuoi("Blk_TheGanDay", "Gần đây");
        TheYeuThich.Content = Chuoi("Blk_TheYeuThich", "Yêu thích");
        TheThuVien.Content = Chuoi("Blk_TheThuVien", "Thư viện");
        GoiYLoc.Text = Chuoi("Blk_LocGoiY", "Lọc...");
        NutDuyet.ToolTip = Chuoi("Blk_TheThuVien", "Thư viện");
        NhomTuyChon.Text = Chuoi("Blk_NhomTuyChon", "Tuỳ chọn");
        NhanDiemChen.Text = Chuoi("Blk_DiemChen", "Điểm chèn");
        NhanGocXoay.Text = Chuoi("Blk_GocXoay", "Góc xoay");
        NhanGoc.Text = Chuoi("Blk_Goc", "Góc");
        ChenLapBox.Content = Chuoi("Blk_ChenLap", "Chèn lặp");
        NoBox.Content = Chuoi("Blk_No", "Phá khối");
        DiemTrenManHinhBox.ToolTip = TyLeTrenManHinhBox.ToolTip = GocTrenManHinhBox.ToolTip = Chuoi("Blk_TipTrenManHinh", "Chỉ trên bản vẽ");
    }

    private void NapMacDinh()
    {
        DiemTrenManHinhBox.IsChecked = true;
        TyLeTrenManHinhBox.IsChecked = false;
        GocTrenManHinhBox.IsChecked = false;
        ChenLapBox.IsChecked = false;
        NoBox.IsChecked = false;

        NhanDiemX.Content = "X:"; NhanDiemY.Content = "Y:"; NhanDiemZ.Content = "Z:";
        NhanTyLeX.Content = "X:"; NhanTyLeY.Content = "Y:"; NhanTyLeZ.Content = "Z:";
        DiemXBox.Text = "0"; DiemYBox.Text = "0"; DiemZBox.Text = "0";
        TyLeXBox.Text = "1"; TyLeYBox.Text = "1"; TyLeZBox.Text = "1"; TyLeDeuBox.Text = "1";
        GocBox.Text = "0";

        KieuTyLeBox.Items.Clear();
        KieuTyLeBox.Items.Add(Chuoi("Blk_TyLe", "Tỉ lệ"));
        KieuTyLeBox.Items.Add(Chuoi("Blk_TyLeDeu", "Tỉ lệ đều"));
        KieuTyLeBox.SelectedIndex = 0;
    }

    private void CapNhatTrangThaiO()
    {
        // Chọn điểm qua màn hình thay vì gõ X/Y rồi ẩn ô đi.
        var diemTen = DiemTrenManHinhBox.IsChecked == true;
        NhanDiemChen.Visibility = diemTen ? Visibility.Visible : Visibility.Collapsed;
        // When the insertion point is picked on screen, the X, Y and Z boxes are hidden and only
        // the label is shown.
        DiemXyz.Visibility = diemTen ? Visibility.Collapsed : Visibility.Visible;

        // Index 1 is the uniform mode, matching the mapping in DocTuyChon: one box replaces the
        // three axis boxes.
        var tyLeDeNhap = KieuTyLeBox.SelectedIndex == 1;
        TyLeXyz.Visibility = tyLeDeNhap ? Visibility.Collapsed : Visibility.Visible;
        TyLeDeuBox.Visibility = tyLeDeNhap ? Visibility.Visible : Visibility.Collapsed;
        var tyLeTrenManHinh = TyLeTrenManHinhBox.IsChecked == true;
        // Picking the scale on screen disables both the mode selector and every scale box.
        KieuTyLeBox.IsEnabled = !tyLeTrenManHinh;
        TyLeXBox.IsEnabled = TyLeYBox.IsEnabled = TyLeZBox.IsEnabled = TyLeDeuBox.IsEnabled = !tyLeTrenManHinh;

        GocBox.IsEnabled = GocTrenManHinhBox.IsChecked != true;
    }

    private void Diem_Changed(object sender, RoutedEventArgs e) { if (_sanSang && !_dangNap) CapNhatTrangThaiO(); }
    private void TyLe_Changed(object sender, RoutedEventArgs e) { if (_sanSang && !_dangNap) CapNhatTrangThaiO(); }
    private void Goc_Changed(object sender, RoutedEventArgs e) { if (_sanSang && !_dangNap) CapNhatTrangThaiO(); }
    private void KieuTyLe_Changed(object sender, SelectionChangedEventArgs e) { if (_sanSang && !_dangNap) CapNhatTrangThaiO(); }

    private void The_Checked(object sender, RoutedEventArgs e)
    {
        if (!_sanSang) return;
        // Any sender other than the three named tabs, including TheHienTai, selects
        // CurrentDrawing.
        _the = sender == TheGanDay ? InsertPaletteTab.Recent : sender == TheYeuThich ? InsertPaletteTab.Favorites : sender == TheThuVien ? InsertPaletteTab.Library : InsertPaletteTab.CurrentDrawing;
        BaoLoi.Visibility = Visibility.Collapsed;
        LamMoi();
    }

    private void Loc_Changed(object sender, TextChangedEventArgs e)
    {
        if (!_sanSang) return;
        // The hint text is visible only while the filter box is empty.
        GoiYLoc.Visibility = LocBox.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        LamMoi();
    }

    public InsertPaletteTab TheDangXem => _the;

    /// <summary>Vẽ lại danh sách theo thẻ, lọc và dữ liệu hiện tại. Gọi được từ bên ngoài.</summary>
    public void LamMoi()
    {
        if (!_sanSang) return;
        // The fingerprint is stored before the list is rebuilt, so DongBoNeuDoi compares against
        // the state used for this rebuild.
        _dauVetBanVe = TinhDauVet();
        ProjectDocument doc = _layBanVe();
        // The arms that require _ds are checked first. Without _ds, Recent falls back to
        // RecentRows over _layGanDay, and every other tab goes to Rows.
        var hang = _the switch
        {
            InsertPaletteTab.Recent when _ds != null => InsertPaletteModel.EntryRows(doc.Blocks, _ds.Recent, LocBox.Text),
            InsertPaletteTab.Favorites when _ds != null => InsertPaletteModel.EntryRows(doc.Blocks, _ds.Favorites, LocBox.Text),
            InsertPaletteTab.Library when _ds != null => InsertPaletteModel.LibraryRows(_ds.Libraries, LocBox.Text),
            InsertPaletteTab.Recent => InsertPaletteModel.RecentRows(doc.Blocks, _layGanDay(), LocBox.Text),
            _ => InsertPaletteModel.Rows(doc.Blocks, _the, LocBox.Text),
        };
        // The selected name is read before ItemsSource is replaced, because the old item objects
        // are discarded.
        var dangChon = (DanhSachKhoi.SelectedItem as InsertPaletteItem)?.Ten;
        var cacMuc = hang.Select(r => TaoMuc(doc, r)).ToList();
        DanhSachKhoi.ItemsSource = cacMuc;
        // The selection is restored by a case-insensitive name match. If the name is no longer
        // present, FirstOrDefault yields null and the selection is cleared.
        if (dangChon != null) DanhSachKhoi.SelectedItem = cacMuc.FirstOrDefault(i => string.Equals(i.Ten, dangChon, StringComparison.OrdinalIgnoreCase));

        TieuDeDanhSach.Text = _the switch
        {
            InsertPaletteTab.Recent => Chuoi("Blk_TieuDeGanDay", "Khối chèn gần đây"),
            InsertPaletteTab.Favorites => Chuoi("Blk_TieuDeYeuThich", "Khối yêu thích"),
            InsertPaletteTab.Library => Chuoi("Blk_TieuDeThuVien", "Khối trong thư viện"),
            _ => Chuoi("Blk_TieuDeHienTai", "Khối trong bản vẽ hiện tại"),
        };
        // The empty-tab message is never shown on the current-drawing tab, and not while a filter
        // is typed.
        var rong = cacMuc.Count == 0 && _the != InsertPaletteTab.CurrentDrawing && LocBox.Text.Trim().Length == 0;
        ChuTrong.Text = rong ? Chuoi("Blk_TrongThe", "Chưa có khối nào ở thẻ này.") : "";
        ChuTrong.Visibility = rong ? Visibility.Visible : Visibility.Collapsed;
    }

    private InsertPaletteItem TaoMuc(ProjectDocument doc, InsertPaletteRow r)
    {
        // A block already in the document is used directly. Otherwise the file load is deferred
        // until the item's preview is first read, and a row with no source path gets no preview.
        if (doc.Blocks.TryGetValue(r.Name, out var def)) return new InsertPaletteItem(doc, def, r);
        var tep = r.SourcePath;
        return new InsertPaletteItem(doc, () => tep == null ? null : _taiTuTep(tep, r.Name), r);
    }

    /// <summary>Chỉ vẽ lại khi bản vẽ, các khối, danh sách gần đây hay danh sách của bảng đã đổi.</summary>
    public void DongBoNeuDoi() { if (_sanSang && TinhDauVet() != _dauVetBanVe) LamMoi(); }

    /// <summary>
    /// The fingerprint combines the document object's identity, each block name with its entity
    /// count, the identity of the recent-list instance, and _ds.Version. It does not change when a
    /// block is edited but keeps its entity count, or when the same recent-list instance changes
    /// its contents.
    /// </summary>
    private int TinhDauVet()
    {
        var h = new HashCode();
        var doc = _layBanVe();
        h.Add(RuntimeHelpers.GetHashCode(doc));
        foreach (var kv in doc.Blocks) { h.Add(kv.Key, StringComparer.Ordinal); h.Add(kv.Value.Entities.Count); }
        h.Add(RuntimeHelpers.GetHashCode(_layGanDay()));
        if (_ds != null) h.Add(_ds.Version);
        return h.ToHashCode();
    }

    private void Khoi_MouseUp(object sender, MouseButtonEventArgs e)
    {
        if (e.ChangedButton != MouseButton.Left) return;
        if (e.OriginalSource is not DependencyObject d) return;
        // ContainerFromElement maps the clicked visual to its ListBoxItem. A click on empty space
        // yields no container and is ignored.
        if (ItemsControl.ContainerFromElement(DanhSachKhoi, d) is not ListBoxItem item) return;
        // A single left click both selects the row and inserts it.
        if (item.Content is InsertPaletteItem it) { DanhSachKhoi.SelectedItem = it; ChenMuc(it.Muc); }
    }

    private void Khoi_KeyDown(object sender, KeyEventArgs e)
    {
        // Only Enter on a selected row inserts; e.Handled stops the key from being processed
        // further.
        if (e.Key == Key.Enter && DanhSachKhoi.SelectedItem is InsertPaletteItem it) { e.Handled = true; ChenMuc(it.Muc); }
    }

    /// <summary>Đọc số trong ô. Trống hoặc không đọc được thì NaN.</summary>
    internal static double DocSo(TextBox o) => GalbeLix.Core.Geometry.NumberInput.TryParse(o.Text, out var v) ? v : double.NaN;

    /// <summary>Tuỳ chọn như đang nằm trên bảng; ô trống hay không đọc được cho NaN để bước lập kế hoạch báo lỗi.</summary>
    public InsertPaletteOptions DocTuyChon() => new()
    {
        InsertionPointOnScreen = DiemTrenManHinhBox.IsChecked == true,
        InsertionX = DocSo(DiemXBox), InsertionY = DocSo(DiemYBox),
        ScaleOnScreen = TyLeTrenManHinhBox.IsChecked == true,
        ScaleMode = KieuTyLeBox.SelectedIndex == 1 ? InsertPaletteScaleMode.Uniform : InsertPaletteScaleMode.ByAxes,
        Scale = DocSo(TyLeDeuBox), ScaleX = DocSo(TyLeXBox), ScaleY = DocSo(TyLeYBox), ScaleZ = DocSo(TyLeZBox),
        RotationOnScreen = GocTrenManHinhBox.IsChecked == true, RotationDeg = DocSo(GocBox),
        RepeatPlacement = ChenLapBox.IsChecked == true, Explode = NoBox.IsChecked == true,
    };

    /// <summary>Chèn khối theo tên. Thành công thì ghi vào Gần đây và làm mới bảng.</summary>
    public bool ChenKhoi(string ten) => ChenMuc(new InsertPaletteEntry(ten, null));

    /// <summary>Chèn một mục, kể cả mục từ thư viện người dùng. Khối chỉ có trong thư viện thì nhập vào bản vẽ trước.</summary>
    public bool ChenMuc(InsertPaletteEntry muc)
    {
        BaoLoi.Visibility = Visibility.Collapsed;
        var ten = muc.Name;
        // Options are validated before anything else, so bad input fails before any library file
        // is read.
        var plan = InsertPaletteModel.Plan(ten, DocTuyChon());
        if (plan.Error != InsertPlanError.None) { HienLoi(plan.Error); return false; }

        string? canhBao = null;
        if (!string.IsNullOrWhiteSpace(muc.SourcePath))
        {
            var doc = _layBanVe();
            // If a block with the same name already exists, the document's block is used instead
            // of the file's, and a warning is shown after the insert.
            if (doc.Blocks.ContainsKey(ten))
            {
                canhBao = Chuoi("Blk_DaCoKhoi", "Bản vẽ đã có khối cùng tên — dùng khối sẵn có.");
            }
            else
            {
                BlockDefinition? def = null;
                // An exception from the loader is treated the same as a null result.
                try { def = _taiTuTep(muc.SourcePath!, ten); } catch { }
                if (def == null) { BaoLoi.Text = Chuoi("Blk_LoiDoc", "Không đọc được khối từ tệp này."); BaoLoi.Visibility = Visibility.Visible; return false; }
                // Creates layer "0" if absent before the imported definition is added.
                doc.GetOrCreateLayer("0");
                // The block is added before _chen runs, so the insert can find it by name. It
                // stays in the document even if the insert then fails.
                doc.Blocks[ten] = def;
            }
        }

        var ok = _chen(ten, plan);
        // The recent list is saved immediately, and only when the insert succeeded and _ds exists.
        if (ok && _ds != null) { _ds.RememberRecent(muc); _ds.Save(); }
        LamMoi();
        // The warning is shown even though the insert succeeded.
        if (canhBao != null) { BaoLoi.Text = canhBao; BaoLoi.Visibility = Visibility.Visible; }
        return ok;
    }

    /// <summary>Chuột phải vào dòng: chèn, yêu thích (tick), và gỡ mục hay thư viện tuỳ thẻ. Không trúng dòng nào thì không mở menu.</summary>
    private void Khoi_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        InsertPaletteItem? muc = null;
        if (e.OriginalSource is DependencyObject d && ItemsControl.ContainerFromElement(DanhSachKhoi, d) is ListBoxItem item)
        {
            muc = item.Content as InsertPaletteItem;
        }
        // Marking the event handled cancels the menu when the click did not land on a row.
        if (muc == null) { e.Handled = true; return; }
        DanhSachKhoi.SelectedItem = muc;
        // The menu is rebuilt on every opening, so its items match the row and tab at that moment.
        DanhSachKhoi.ContextMenu = TaoMenuMuc(muc);
    }

    public ContextMenu TaoMenuMuc(InsertPaletteItem it)
    {
        var menu = new ContextMenu();
        var chen = new MenuItem { Header = Chuoi("Cap_Insert", "Chèn") };
        chen.Click += (_, _) => ChenMuc(it.Muc);
        menu.Items.Add(chen);

        if (_ds != null)
        {
            // Yêu thích tick trực tiếp trong menu; lưu ngay — chọn tắt rồi thi xoá hẳn khỏi tệp.
            var yt = new MenuItem { Header = Chuoi("Blk_TheYeuThich", "Yêu thích"), IsCheckable = true, IsChecked = _ds.IsFavorite(it.Muc) };
            // The handler reads IsChecked after the checkable item has toggled, so the new state
            // decides whether the entry is added or removed.
            yt.Click += (_, _) => DatYeuThich(it.Muc, yt.IsChecked);
            menu.Items.Add(yt);

            if (_the == InsertPaletteTab.Recent)
            {
                var go = new MenuItem { Header = Chuoi("Blk_GoMuc", "Xoá khỏi danh sách") };
                // The list is saved and refreshed only if the entry was actually removed.
                go.Click += (_, _) => { if (_ds.RemoveRecent(it.Muc)) LuuVaLamMoi(); };
                menu.Items.Add(go);
            }
            else if (_the == InsertPaletteTab.Library && ThuVienChua(it.NguonTep) is { } tv)
            {
                var go = new MenuItem { Header = Chuoi("Blk_GoThuVien", "Gỡ thư viện này") };
                go.Click += (_, _) => GoThuVien(tv);
                menu.Items.Add(go);
            }
        }
        return menu;
    }

    /// <summary>Bật/tắt yêu thích cho một mục; có đổi thì lưu và làm mới.</summary>
    public void DatYeuThich(InsertPaletteEntry muc, bool bat)
    {
        if (_ds == null) return;
        // Add and remove report whether anything changed; an unchanged list is not saved.
        if (bat ? _ds.AddFavorite(muc) : _ds.RemoveFavorite(muc)) LuuVaLamMoi();
    }

    /// <summary>Thêm tệp hoặc thư mục thư viện (soi trước xem có khối không, thêm trùng thì không lưu). Chuyển sang thẻ Thư viện.</summary>
    public bool ThemThuVien(string duong)
    {
        BaoLoi.Visibility = Visibility.Collapsed;
        if (_ds == null) return false;
        // A path where Enumerate finds no blocks is rejected with the empty-tab message and is not
        // added.
        if (InsertPaletteLibrary.Enumerate(duong, 2000).Count == 0)
        {
            BaoLoi.Text = Chuoi("Blk_TrongThe", "Chưa có khối nào ở thẻ này.");
            BaoLoi.Visibility = Visibility.Visible;
            return false;
        }
        // A duplicate path returns false and is not saved, but the palette still switches to the
        // Library tab.
        var da = _ds.AddLibrary(duong);
        if (da) _ds.Save();
        TheThuVien.IsChecked = true;
        // Checking the tab may already refresh through The_Checked; this call covers the case
        // where the tab was already checked.
        LamMoi();
        return da;
    }

    public bool GoThuVien(string duong) { if (_ds == null || !_ds.RemoveLibrary(duong)) return false; LuuVaLamMoi(); return true; }

    /// <summary>Đường thư viện nào đang quản khối từ tệp này (khớp chính xác, hoặc tệp nằm trong thư mục đó).</summary>
    private string? ThuVienChua(string? tep)
    {
        if (_ds == null || string.IsNullOrEmpty(tep)) return null;
        foreach (var l in _ds.Libraries)
        {
            if (string.Equals(l, tep, StringComparison.OrdinalIgnoreCase)) return l;
            // A separator is appended before the prefix test, so "C:\lib" does not claim
            // "C:\library\a.dxf". The first matching library in list order wins.
            var thucMuc = l.EndsWith(Path.DirectorySeparatorChar) ? l : l + Path.DirectorySeparatorChar;
            if (tep.StartsWith(thucMuc, StringComparison.OrdinalIgnoreCase)) return l;
        }
        return null;
    }

    private void LuuVaLamMoi() { _ds?.Save(); LamMoi(); }

    /// <summary>Menu hai mục: thêm một tệp .dxf hay cả một thư mục làm thư viện.</summary>
    private void Duyet_Click(object sender, RoutedEventArgs e)
    {
        // NutDuyet's checked state is cleared right away; the two choices appear in a popup menu
        // instead.
        NutDuyet.IsChecked = false;
        if (_ds == null) return;
        // The menu is anchored below NutDuyet and is opened by setting IsOpen, not by a right
        // click.
        var menu = new ContextMenu { PlacementTarget = NutDuyet, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        var tep = new MenuItem { Header = Chuoi("Blk_ThemTep", "Thêm tệp thư viện…") };
        tep.Click += (_, _) =>
        {
            var d = new OpenFileDialog { Filter = "DXF (*.dxf)|*.dxf", CheckFileExists = true };
            if (d.ShowDialog(this) == true) ThemThuVien(d.FileName);
        };
        var thuMuc = new MenuItem { Header = Chuoi("Blk_ThemThuMuc", "Thêm thư mục thư viện…") };
        thuMuc.Click += (_, _) =>
        {
            var d = new OpenFolderDialog();
            if (d.ShowDialog(this) == true) ThemThuVien(d.FolderName);
        };
        menu.Items.Add(tep);
        menu.Items.Add(thuMuc);
        menu.IsOpen = true;
    }

    private void HienLoi(InsertPlanError loi)
    {
        // Any error not listed explicitly is reported with the insertion-point message.
        BaoLoi.Text = loi switch
        {
            InsertPlanError.NoBlockName => Chuoi("Blk_LoiChuaChon", "Chọn một khối trước đã."),
            InsertPlanError.BadScale => Chuoi("Blk_LoiTyLeKhac0", "Tỉ lệ phải là số khác không (dương hoặc âm)."),
            InsertPlanError.BadRotation => Chuoi("Blk_LoiGoc", "Góc xoay phải là một số."),
            _ => Chuoi("Blk_LoiDiem", "Điểm chèn: X và Y phải là số."),
        };
        BaoLoi.Visibility = Visibility.Visible;
    }

    /// <summary>Dựng hình xem trước của khối, co vừa khung rộng × cao, tối đa TranDoanHinh đoạn. Không có gì để vẽ thì trả null.</summary>
    internal static Geometry? TaoHinh(ProjectDocument doc, BlockDefinition def, double rong, double cao)
    {
        const int tranDoanHinh = TranDoanHinh;
        // Non-finite points are dropped so that they cannot enter the bounds or the scale factor.
        var diem = DiemKhungNhin.CuaTap(doc, def.Entities).Where(p => double.IsFinite(p.X) && double.IsFinite(p.Y)).ToList();
        if (diem.Count == 0) return null;
        var minX = diem.Min(p => p.X); var maxX = diem.Max(p => p.X); var minY = diem.Min(p => p.Y); var maxY = diem.Max(p => p.Y);
        var w = maxX - minX; var h = maxY - minY;
        // A block whose extent is below 1e-9 in both directions, such as a single point, has no
        // preview.
        if (w < 1e-9 && h < 1e-9) return null;
        // There is no margin here, unlike in InsertBlockWindow. For the 56 × 44 box used by
        // InsertPaletteItem and a 100 × 50 block, k = min(0.56, 0.88) = 0.56, so the width fills
        // the box and dy centres the height.
        var k = Math.Min(rong / Math.Max(w, 1e-9), cao / Math.Max(h, 1e-9));
        var dx = (rong - w * k) / 2 - minX * k;
        var dy = (cao + h * k) / 2 + minY * k;
        Point To(Vec2 p) => new(dx + p.X * k, dy - p.Y * k);

        var hinh = new StreamGeometry();
        var soDoan = 0;
        using (var ctx = hinh.Open())
        {
            foreach (var vat in def.Entities)
                InsertBlockWindow.VeMotVat(vat, (dau, cuoi) =>
                {
                    if (soDoan >= tranDoanHinh) return;
                    if (!double.IsFinite(dau.X) || !double.IsFinite(dau.Y) || !double.IsFinite(cuoi.X) || !double.IsFinite(cuoi.Y)) return;
                    // Each segment starts its own unfilled, open figure, so segments that do not
                    // touch are not joined.
                    ctx.BeginFigure(To(dau), false, false);
                    ctx.LineTo(To(cuoi), true, false);
                    soDoan++;
                });
        }
        // Không có đoạn nào (chỉ điểm, văn bản) thì không có hình xem trước.
        if (soDoan == 0) return null;
        // Freezing makes the geometry unmodifiable, which lets the cached preview be shared across
        // threads.
        hinh.Freeze();
        return hinh;
    }
}
