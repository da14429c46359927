using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Undo;

namespace GalbeLix.App;

/// <summary>Bảng quản lý lớp kiểu AutoCAD: lưới có bật/tắt/khoá ngay trên bảng.</summary>
public partial class LayerPropertiesWindow : Window
{
    /// <summary>Kéo một lớp có bắt chuột vào lưới suốt lúc kéo không. Mặc định true.</summary>
    internal bool BatChuotKhiKeoHang { get; set; } = true;

    /// <summary>Bộ lọc đang chọn trên cây lọc.</summary>
    private enum BoLoc { TatCa, DangDung }

    private readonly Func<ProjectDocument> _layTaiLieu;
    private readonly Action? _daDoi;
    private readonly UndoStack? _hoanTac;
    private ProjectDocument? _dangNoi;
    private BoLoc _boLoc = BoLoc.TatCa;
    // Lưu lại để cập nhật được dòng chữ đếm sau khi đổi ngôn ngữ lúc mở bảng.
    private TreeViewItem _nutLocTatCa = null!;
    private TreeViewItem _nutLocDangDung = null!;
    private string _tenLocTatCa = "";
    private string _tenLocDangDung = "";
    // Mẫu xem trước kiểu nét: tạo một lần, dùng chung.
    private DataTemplate? _mauKieuNet;
    // Popup màu đang mở.
    private Popup? _oMauPopupDangMo;
    // Kéo hàng để đổi chỗ: bấm chỉ ghi nhận lớp, phải kéo qua ngưỡng kéo của
    // hệ thống mới thật sự bắt đầu (xem KeoHang_Re). Không kéo khi lưới đang sort.
    private Layer? _lopDangNhan;
    private Point _diemNhan;
    private bool _dangKeoHang;

    public LayerPropertiesWindow(Func<ProjectDocument> layTaiLieu, Action? daDoi = null,
                                 UndoStack? hoanTac = null)
    {
        InitializeComponent();
        // DatChu builds the filter tree and selects "All" before the other fields are assigned.
        // The resulting CayLoc_Changed call stops early because _dangNoi is still null.
        DatChu();
        _layTaiLieu = layTaiLieu;
        _daDoi = daDoi;
        _hoanTac = hoanTac;
        ThemCotTrangThai();
        ThemCotMau();
        // Each insert looks up its anchor column at call time, so the order matters. The status
        // column goes to index 0 first, the swatch lands before CotMau, the line type goes right
        // after CotMau, and the line weight goes before CotDoDay.
        ThemCotKieuNet();   // trước CotDoDay (Insert index = IndexOf(CotDoDay))
        ThemCotDoDay();
        KhoiTaoKeoHang();
        // Mỗi lần cửa sổ được kích hoạt thì nối lại với tài liệu hiện tại, để
        // lớp mới tạo trong lúc vẽ cũng hiện ra trên bảng.
        Activated += (_, _) => NoiLai();
        // Connects once at construction so the grid has rows before the first Activated event.
        NoiLai();
    }

    /// <summary>Tra chuỗi trong kho đa ngôn ngữ; thiếu thì rơi về tiếng Việt cứng.</summary>
    private string Chuoi(string khoa, string macDinh)
        => TryFindResource(khoa) as string ?? macDinh;

    /// <summary>Lấy chữ theo ngôn ngữ đang chọn vào các chỗ còn gán cứng trong
    /// markup (tiêu đề, nút, cột, gợi ý, bộ lọc). Chỗ nào tạo lúc chạy — trạng
    /// thái, cột màu/nét — đọc thẳng từ kho, không qua đây.</summary>
    private void DatChu()
    {
        Title = Chuoi("Lay_TieuDe", "Quản lý lớp");
        NutLopMoi.Content = Chuoi("Lay_NutLopMoi", "Lớp mới");
        NutXoaLop.Content = Chuoi("Lay_NutXoa", "Xoá");
        SetCurrentBtn.Content = Chuoi("Lay_NutDatHienHanh", "Đặt làm hiện hành");
        NutDong.Content = Chuoi("Lay_NutDong", "Đóng");
        CotBat.Header = Chuoi("Lay_CotBat", "Bật");
        CotDongBang.Header = Chuoi("Lay_CotDongBang", "Đóng băng");
        CotKhoa.Header = Chuoi("Lay_CotKhoa", "Khoá");
        CotTen.Header = Chuoi("Lay_CotTen", "Tên");
        CotMau.Header = Chuoi("Lay_CotMau", "Màu");
        CotIn.Header = Chuoi("Lay_CotIn", "In");
        CotTrongSuot.Header = Chuoi("Lay_CotTrongSuot", "Trong suốt");
        CotMoTa.Header = Chuoi("Lay_CotMoTa", "Mô tả");
        GoiYTimLop.Text = Chuoi("Lay_TimLop", "Tìm lớp");
        NhanLoc.Text = Chuoi("Lay_NhanLoc", "Bộ lọc");
        _tenLocTatCa = Chuoi("Lay_LocTatCa", "Tất cả");
        _tenLocDangDung = Chuoi("Lay_LocDangDung", "Lớp đang dùng");
        _nutLocTatCa = new TreeViewItem { Header = _tenLocTatCa, IsExpanded = true, Tag = BoLoc.TatCa };
        _nutLocDangDung = new TreeViewItem { Header = _tenLocDangDung, Tag = BoLoc.DangDung };
        _nutLocTatCa.Items.Add(_nutLocDangDung);
        CayLoc.Items.Add(_nutLocTatCa);
        // Selecting this node raises CayLoc_Changed. That sets _boLoc to TatCa but does no
        // refresh, because no document is connected yet.
        _nutLocTatCa.IsSelected = true;
    }

    /// <summary>Cột <b>Kiểu nét</b> — chen ngay sau cột Màu.</summary>
    private void ThemCotKieuNet()
    {
        int viTri = Grid.Columns.IndexOf(CotMau) + 1;   // ngay sau cột Màu
        Grid.Columns.Insert(viTri, new CotKieuNetLop(this)
        {
            Header = Chuoi("Lay_CotKieuNet", "Kiểu nét"),
            Width = 170,
        });
    }

    /// <summary>Mẫu xem trước kiểu nét trong ô cột Kiểu nét — tạo một lần rồi dùng
    /// chung. Vẽ từ thư viện nét hiện tại của tài liệu.</summary>
    internal DataTemplate MauKieuNet => _mauKieuNet ??= XemTruocKieuNetO.TaoMau(
        () => (_dangNoi ?? _layTaiLieu()).Linetypes);

    /// <summary>Danh sách gợi ý kiểu nét cho một lớp; nếu lớp đang giữ một tên
    /// không có trong danh sách thì nối thêm tên đó.</summary>
    internal IReadOnlyList<string> DanhSachKieuNet(Layer lop)
    {
        var ds = KieuNetTuDanhSach.DanhSach(_dangNoi ?? _layTaiLieu(), coTheoLop: false).ToList();
        // The comparison ignores case, so a layer holding "dashed" is not added again when
        // "DASHED" is already listed.
        if (!string.IsNullOrWhiteSpace(lop.Linetype)
            && !ds.Contains(lop.Linetype, StringComparer.OrdinalIgnoreCase))
            ds.Add(lop.Linetype);
        return ds;
    }

    /// <summary>Cột <b>Độ dày nét (mm)</b> chen trước cột CotDoDay; cột CotDoDay
    /// giữ lại nhưng đổi tiêu đề ngắn và thu hẹp.</summary>
    private void ThemCotDoDay()
    {
        int viTri = Grid.Columns.IndexOf(CotDoDay);
        Grid.Columns.Insert(viTri, new CotDoDayNetLop(this)
        {
            Header = Chuoi("Lay_CotDoDay", "Độ dày nét (mm)"),
            Width = 165,
        });
        // This header is fixed text and is not looked up in the language resources.
        CotDoDay.Header = "mm";
        CotDoDay.Width = 60;
    }

    /// <summary>Chữ "Mặc định" dùng chung cho cột độ dày (tra kho ngôn ngữ).</summary>
    internal string ChuDoDayMacDinh => Chuoi("Lay_DoDayMacDinh", "Mặc định");

    /// <summary>Mẫu xem trước độ dày nét — tạo một lần rồi dùng chung.</summary>
    internal DataTemplate MauDoDay => _mauDoDay ??= XemTruocDoDayO.TaoMau(() => ChuDoDayMacDinh);
    private DataTemplate? _mauDoDay;

    /// <summary>Đổi <b>độ dày nét</b> của lớp sang <paramref name="mm"/> qua
    /// <see cref="DoDayNetLop.DoiChoLop"/>, báo thay đổi, rồi làm mới lưới.</summary>
    internal void DoiDoDayLop(Layer lop, double mm)
    {
        // When DoiChoLop reports no change, nobody is notified and the grid is not refreshed.
        if (!DoDayNetLop.DoiChoLop(lop, mm, _hoanTac)) return;
        _daDoi?.Invoke();
        // The refresh is deferred at Background priority. This lets the edit or selection that
        // triggered the change finish before the rows are rebuilt underneath it.
        Dispatcher.BeginInvoke(new Action(() =>
        {
            CommitPendingEdits();
            Grid.Items.Refresh();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    /// <summary>Đổi <b>kiểu nét</b> của lớp sang tên đã chọn — một thao tác hoàn tác
    /// được; thông báo lỗi (nếu có) hiện trên dòng chữ thông tin.</summary>
    internal void DoiKieuNetLop(Layer lop, string ten)
    {
        if (!KieuNetTuDanhSach.DoiChoLop(_dangNoi ?? _layTaiLieu(), _hoanTac, lop, ten,
            tin => InfoText.Text = tin))
            return;
        _daDoi?.Invoke();
    }

    // ------------- cột 0: trạng thái lớp hiện hành -------------

    private void ThemCotTrangThai()
    {
        Grid.Columns.Insert(0, new CotTrangThaiLop(this)
        {
            Header = Chuoi("Lay_CotTrangThai", "Trạng thái"),
            Width = 88,
            IsReadOnly = true,
        });
    }

    /// <summary>
    /// Returns false while no document is connected, so no row is marked current.
    /// </summary>
    internal bool LaLopHienHanh(Layer lop)
        => _dangNoi is not null && lop.Id == _dangNoi.CurrentLayerId;

    // ------------- cột Màu: ô màu → bảng chọn màu -------------

    /// <summary>Ô màu trên lưới, chen trước cột Màu: vẽ đúng màu (ACI) của lớp;
    /// bấm vào ô mở bảng chọn màu (<see cref="MainWindow.BangChonMau"/>) trong
    /// một popup, chọn xong gán màu cho lớp ngay.</summary>
    private void ThemCotMau()
    {
        var cot = new DataGridTemplateColumn
        {
            Header = "",
            Width = 30,
        };
        var oMau = new DataTemplate();
        var vien = new FrameworkElementFactory(typeof(Border));
        vien.SetValue(WidthProperty, 18d);
        vien.SetValue(HeightProperty, 18d);
        vien.SetValue(Border.BorderThicknessProperty, new Thickness(1));
        vien.SetValue(Border.BorderBrushProperty, new SolidColorBrush(Color.FromRgb(0x66, 0x66, 0x66)));
        vien.SetValue(CursorProperty, Cursors.Hand);
        vien.SetValue(ToolTipProperty, Chuoi("Lay_TipChonMau", "Bấm để chọn màu"));
        vien.SetBinding(Border.BackgroundProperty, new Binding(nameof(Layer.ColorIndex))
        {
            Converter = new AciMauBrushConverter(),
        });
        vien.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler(OMau_Bam));
        oMau.VisualTree = vien;
        cot.CellTemplate = oMau;
        Grid.Columns.Insert(
            Grid.Columns.IndexOf(CotMau), cot);
    }

    private void OMau_Bam(object sender, MouseButtonEventArgs e)
    {
        // Only a swatch whose data context is a Layer opens the palette.
        if (sender is not Border vien || vien.DataContext is not Layer lop) return;
        var nhung = new Popup
        {
            PlacementTarget = vien,
            StaysOpen = false,
        };
        nhung.Child = MainWindow.BangChonMau(aci =>
        {
            // The popup is closed before the colour is applied, so the palette is not left open
            // over a refreshed grid.
            nhung.IsOpen = false;
            CommitPendingEdits();
            lop.ColorIndex = aci;
            Grid.Items.Refresh();
            _daDoi?.Invoke();
        });
        // Only the most recently opened popup is remembered here.
        _oMauPopupDangMo = nhung;
        nhung.IsOpen = true;
        e.Handled = true;
    }
    private void NoiLai()
    {
        var dangNoi = _layTaiLieu();
        // With the same document, the pending cell edit is committed first. Refreshing the grid
        // would otherwise discard the text being typed.
        if (ReferenceEquals(dangNoi, _dangNoi))
        {
            // Cùng tài liệu: chốt ô đang sửa rồi mới làm mới.
            CommitPendingEdits();
            LamMoiBang();
            CapNhatChu();
            return;
        }
        _dangNoi = dangNoi;
        LamMoiBang();
        CapNhatChu();
    }

    /// <summary>Danh sách theo bộ lọc + ô "Tìm lớp".</summary>
    private List<Layer> LopSauKhiLoc()
    {
        IEnumerable<Layer> nguon = _dangNoi!.Layers;
        if (_boLoc == BoLoc.DangDung)
        {
            var dung = DocumentLayers.CollectUsedLayerIds(_dangNoi);
            nguon = nguon.Where(l => dung.Contains(l.Id));
        }
        // The search text is trimmed, so a box holding only spaces applies no name filter.
        string tim = OTimLop?.Text?.Trim() ?? "";
        if (tim.Length > 0)
            nguon = nguon.Where(l =>
                l.Name.Contains(tim, StringComparison.CurrentCultureIgnoreCase));
        return nguon.ToList();
    }

    /// <summary>Đổ lại danh sách theo bộ lọc. Nếu lưới đang hiện đúng các lớp đó
    /// theo cùng thứ tự thì giữ nguồn cũ và chỉ làm mới hiển thị; ngược lại gán
    /// nguồn mới và giữ dòng đang chọn nếu dòng đó vẫn còn.</summary>
    private void LamMoiBang()
    {
        if (_dangNoi is null) return;
        var ds = LopSauKhiLoc();
        // If the filtered list holds the same Layer objects in the same order, the old source is
        // kept. Only the display is refreshed, which preserves selection and scroll position.
        if (Grid.ItemsSource is List<Layer> hien
            && hien.Count == ds.Count
            && hien.Zip(ds).All(c => ReferenceEquals(c.First, c.Second)))
        {
            Grid.Items.Refresh();
            return;
        }
        var chon = Grid.SelectedItem;
        Grid.ItemsSource = ds;
        // The previous selection is restored only if that layer survives the new filter.
        if (chon is not null && ds.Contains(chon))
            Grid.SelectedItem = chon;
    }

    private void TimLop_Changed(object sender, TextChangedEventArgs e)
    {
        GoiYTimLop.Visibility = string.IsNullOrEmpty(OTimLop.Text)
            ? Visibility.Visible : Visibility.Collapsed;
        if (_dangNoi is null) return;
        CommitPendingEdits();
        LamMoiBang();
        CapNhatChu();
    }

    private void CayLoc_Changed(object sender,
        RoutedPropertyChangedEventArgs<object> e)
    {
        if (CayLoc.SelectedItem is not TreeViewItem nut
            || nut.Tag is not BoLoc bl) return;
        _boLoc = bl;
        if (_dangNoi is null) return;
        CommitPendingEdits();
        LamMoiBang();
        CapNhatChu();
    }

    private void CapNhatChu()
    {
        // Có thể được gọi từ cây lọc trước khi cửa sổ dựng xong các ô.
        if (InfoText is null || _dangNoi is null) return;
        // If the current layer id matches no layer, the summary shows "?" instead of a name.
        var hienHanh = _dangNoi.Layers.FirstOrDefault(l => l.Id == _dangNoi.CurrentLayerId);
        InfoText.Text = string.Format(CultureInfo.CurrentCulture,
            Chuoi("Lay_TomTatFmt", "{0} lớp — đang vẽ trên '{1}'."),
            _dangNoi.Layers.Count, hienHanh?.Name ?? "?")
            + " " + Chuoi("Lay_NhacPalette",
            "Bảng này để mở được suốt lúc vẽ; sửa xong là bản vẽ đổi ngay.");
        if (SetCurrentBtn is not null)
            SetCurrentBtn.IsEnabled = Grid?.SelectedItem is Layer lop
                && !LopThamChieu.LaLopPhuThuoc(lop);
        if (NutXoaLop is not null)
            NutXoaLop.IsEnabled = Grid?.SelectedItem is Layer; // chưa chọn thì không cho bấm
        // Chân trang: bộ lọc đang dùng và số lớp đang hiện.
        if (ChanTrang is not null && Grid is not null)
        {
            var tenLoc = _boLoc == BoLoc.DangDung ? _tenLocDangDung : _tenLocTatCa;
            // This counts only the filtered rows, while the second number is the document total.
            int hien = (Grid.ItemsSource as System.Collections.ICollection)?.Count ?? 0;
            ChanTrang.Text = string.Format(CultureInfo.CurrentCulture,
                Chuoi("Lay_ChanFmt", "{0}: hiển thị {1} lớp trong tổng {2} lớp"),
                tenLoc, hien, _dangNoi.Layers.Count);
        }
    }

    private void Layer_Changed(object? sender, DataTransferEventArgs e)
    {
        // Sửa ngay trên bảng → báo để MainWindow cập nhật theo.
        _daDoi?.Invoke();
        CapNhatChu();
    }

    private void Grid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        => CapNhatChu();

    /// <summary>Lớp phụ thuộc tham chiếu không được đổi tên ở bảng này: huỷ việc
    /// mở ô tên để sửa.</summary>
    private void Grid_BeginningEdit(object sender,
        DataGridBeginningEditEventArgs e)
    {
        // Only the name column is blocked. Other cells of a dependent layer can still be edited.
        if (ReferenceEquals(e.Column, CotTen)
            && e.Row.Item is Layer lop
            && LopThamChieu.LaLopPhuThuoc(lop))
            e.Cancel = true;
    }

    // ------------- thao tác -------------

    private void New_Click(object sender, RoutedEventArgs e)
    {
        NoiLai();
        var tl = _dangNoi!;
        // The name starts from the layer count and skips numbers already taken. For example, with 3 layers the new one is "Layer4".
        int so = tl.Layers.Count + 1;
        while (tl.Layers.Any(l => string.Equals(l.Name, $"Layer{so}", StringComparison.OrdinalIgnoreCase)))
            so++;
        var lop = new Layer { Name = $"Layer{so}" };
        tl.Layers.Add(lop);
        // Clearing the search and selecting "All" each trigger their own refresh through the
        // change handlers.
        if (_boLoc != BoLoc.TatCa || !string.IsNullOrEmpty(OTimLop.Text))
        {
            // Lớp mới sẽ bị lọc ẩn mất — quay về Tất cả + bỏ lọc để còn thấy.
            OTimLop.Text = "";
            _nutLocTatCa.IsSelected = true;
        }
        LamMoiBang();
        Grid.SelectedItem = lop;
        Grid.ScrollIntoView(lop);
        _daDoi?.Invoke();
        CapNhatChu();
    }

    private void Xoa_Click(object sender, RoutedEventArgs e)
    {
        CommitPendingEdits();   // Xoá lúc đang gõ trong bảng → chốt ô đang sửa trước.
        NoiLai();
        var tl = _dangNoi!;
        // The selection is copied to a list first, because deleting layers and refreshing the grid
        // changes SelectedItems.
        var chon = Grid.SelectedItems.OfType<Layer>().ToList();
        if (chon.Count == 0) return;
        var khongXoa = new List<string>();
        foreach (var lop in chon)
        {
            // Lớp nào không xoá được thì ghi tên lại để báo.
            if (XoaLopTuBang.Xoa(tl, lop, _hoanTac) != LyDoKhongXoaLop.Khong)
                khongXoa.Add(lop.Name);
        }
        LamMoiBang();
        // The drawing is notified only when at least one layer was actually removed.
        if (khongXoa.Count < chon.Count) _daDoi?.Invoke();
        CapNhatChu();
        // The failure message is written after CapNhatChu, which would otherwise overwrite
        // InfoText with the summary.
        if (khongXoa.Count > 0)
            InfoText.Text = string.Format(CultureInfo.CurrentCulture,
                Chuoi("Lay_KhongXoa",
                    "Không xoá được: {0} (lớp hệ thống, đang hiện hành, đang khoá, còn đối tượng hoặc thuộc tham chiếu)."),
                string.Join(", ", khongXoa.Select(t => $"'{t}'")));
    }

    private void SetCurrent_Click(object sender, RoutedEventArgs e)
    {
        CommitPendingEdits();   // Đặt hiện hành lúc đang gõ tên → chốt ô đang sửa trước.
        if (Grid.SelectedItem is not Layer lop) return;
        // This repeats the button's enabled check, because the click can arrive with the state
        // changed since the last update.
        if (LopThamChieu.LaLopPhuThuoc(lop)) return;   // lớp phụ thuộc không đặt hiện hành
        NoiLai();
        _dangNoi!.CurrentLayerId = lop.Id;
        Grid.Items.Refresh();
        _daDoi?.Invoke();
        CapNhatChu();
    }
    private void Close_Click(object sender, RoutedEventArgs e)
    {
        CommitPendingEdits();
        Close();
    }

    /// <summary>Chốt ô và hàng đang sửa trong lưới, để giá trị vừa gõ không bị
    /// bỏ dở khi làm mới hay thao tác khác.</summary>
    private void CommitPendingEdits()
    {
        // The cell is committed before the row, so the cell's value reaches the Layer before the
        // row edit closes.
        Grid.CommitEdit(DataGridEditingUnit.Cell, true);
        Grid.CommitEdit(DataGridEditingUnit.Row, true);
    }

    /// <summary>Kéo hàng để đổi chỗ lớp: chỉ bắt đầu từ cột trạng thái, qua các sự
    /// kiện Preview trên lưới. Nhả chuột ở bất kỳ đâu trong cửa sổ hoặc mất bắt
    /// chuột thì huỷ việc kéo.</summary>
    private void KhoiTaoKeoHang()
    {
        Grid.PreviewMouseLeftButtonDown += KeoHang_Nhan;
        Grid.PreviewMouseMove += KeoHang_Re;
        Grid.PreviewMouseLeftButtonUp += KeoHang_Tha;
        // The handler is registered on the window with handledEventsToo. Releasing the mouse
        // anywhere, even over a control that marks the event handled, still cancels a drag.
        base.AddHandler(MouseLeftButtonUpEvent, new MouseButtonEventHandler((_, _) => HuyKeoHang()), handledEventsToo: true);
        // If capture is taken away, for example by another window, an active drag is cancelled
        // instead of staying stuck.
        Grid.LostMouseCapture += (_, _) => { if (_dangKeoHang) HuyKeoHang(); };
    }

    /// <summary>Hàng lớp dưới chuột (null nếu chuột ở ngoài lưới hoặc không trên hàng nào của lưới này).</summary>
    /// <summary>Phần tử cha gần nhất kiểu <typeparamref name="T"/> trên cây hiển thị (kể cả chính nó).</summary>
    private static T? TimCha<T>(DependencyObject? o) where T : DependencyObject
    {
        while (o is not null and not T)
            o = o is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(o) : LogicalTreeHelper.GetParent(o);
        return o as T;
    }

    private DataGridRow? HangDuoiChuot(MouseEventArgs e)
    {
        var p = e.GetPosition(Grid);
        // While the grid holds capture, positions outside it still arrive here. Those do not map
        // to any row.
        if (p.X < 0 || p.Y < 0 || p.X > Grid.ActualWidth || p.Y > Grid.ActualHeight)
            return null;
        // The hit test returns an inner element of the cell, so the code walks up to the row. The
        // row must belong to this grid and not to some nested items control.
        var hang = TimCha<DataGridRow>(Grid.InputHitTest(p) as DependencyObject);
        return hang is not null && ItemsControl.ItemsControlFromItemContainer(hang) == Grid
            ? hang : null;
    }

    private void KeoHang_Nhan(object sender, MouseButtonEventArgs e)
    {
        // Bỏ mọi lần kéo dở trước đó.
        HuyKeoHang();
        // Reordering is refused while a sort is applied, because the visual row order then differs
        // from the document's layer order.
        if (Grid.Items.SortDescriptions.Count > 0) return;
        var o = TimCha<DataGridCell>(e.OriginalSource as DependencyObject);
        // Drags start only from the status column, so clicks in other cells keep their normal
        // editing behaviour.
        if (o?.Column is not CotTrangThaiLop) return;   // chỉ kéo từ cột trạng thái
        if (TimCha<DataGridRow>(o)?.Item is not Layer loi) return;
        _lopDangNhan = loi;
        _diemNhan = e.GetPosition(Grid);
        // Không đặt Handled ở đây để lưới vẫn xử lý cú bấm bình thường.
    }

    private void KeoHang_Re(object sender, MouseEventArgs e)
    {
        if (_lopDangNhan is null) return;
        var diem = e.GetPosition(Grid);
        if (!_dangKeoHang)
        {
            // The drag starts once either axis passes its system threshold. Smaller moves leave it
            // as an ordinary click.
            if (Math.Abs(diem.Y - _diemNhan.Y) < SystemParameters.MinimumVerticalDragDistance
                && Math.Abs(diem.X - _diemNhan.X) < SystemParameters.MinimumHorizontalDragDistance)
                return;
            // Đã qua ngưỡng kéo của hệ thống: bắt đầu kéo.
            CommitPendingEdits();
            _dangKeoHang = true;
            if (BatChuotKhiKeoHang) Grid.CaptureMouse();
            // The cursor override is global to the app, and HuyKeoHang clears it when a drag ends.
            Mouse.OverrideCursor = Cursors.SizeNS;
        }
        // Marking the move handled stops the grid from extending the row selection while dragging.
        e.Handled = true;
        CuonKhiKeoSatMep(diem);
        VeVachChiCho(HangDuoiChuot(e), e);
    }

    private void KeoHang_Tha(object sender, MouseButtonEventArgs e)
    {
        var nguon = _lopDangNhan;
        if (!_dangKeoHang || nguon is null) { _lopDangNhan = null; return; }

        var hang = HangDuoiChuot(e);
        // The lower half of the target row means "after". With RowHeight 28, Y of 14 or more drops
        // below the row.
        bool sauHang = hang is not null
            && e.GetPosition(hang).Y >= hang.ActualHeight / 2;
        var dich = hang?.Item as Layer;
        // The drag is cancelled before the reorder. This clears the indicator border and releases
        // capture before the grid source is replaced.
        HuyKeoHang();
        e.Handled = true;
        // Dropping outside any row does nothing.
        if (dich is null) return;
        NoiLai();
        if (!DoiChoLop.Doi(_dangNoi!, nguon, dich, sauHang, _hoanTac)) return;
        LamMoiBang();
        Grid.SelectedItem = nguon;
        Grid.ScrollIntoView(nguon);
        _daDoi?.Invoke();
        CapNhatChu();
    }

    private void HuyKeoHang()
    {
        // The flag is read before it is reset. Cursor and capture are restored only if a drag had
        // really started, not after a plain press.
        bool dangKeo = _dangKeoHang;
        _lopDangNhan = null;
        _dangKeoHang = false;
        XoaVachChiCho();
        if (!dangKeo) return;
        Mouse.OverrideCursor = null;
        if (Grid.IsMouseCaptured) Grid.ReleaseMouseCapture();
    }

    private static readonly Brush MauVachChiCho = TaoMauVach();
    private static Brush TaoMauVach()
    {
        var b = new SolidColorBrush(Color.FromRgb(0xFF, 0xA7, 0x26));
        // The static brush is frozen so every row can share it and it never raises change
        // notifications.
        b.Freeze();
        return b;
    }

    /// <summary>Vẽ vạch chỉ chỗ lớp sẽ vào (trên hay dưới hàng) — viền nửa trên/nửa dưới hàng.</summary>
    private void VeVachChiCho(DataGridRow? hang, MouseEventArgs e)
    {
        XoaVachChiCho();
        if (hang is null) return;
        // This uses the same half-row split as KeoHang_Tha, so the indicator matches where the
        // layer will land.
        bool sauHang = e.GetPosition(hang).Y >= hang.ActualHeight / 2;
        hang.BorderBrush = MauVachChiCho;
        hang.BorderThickness = sauHang ? new Thickness(0, 0, 0, 2) : new Thickness(0, 2, 0, 0);
        _hangChiDan = hang;
    }

    private DataGridRow? _hangChiDan;
    private void XoaVachChiCho()
    {
        if (_hangChiDan is null) return;
        // ClearValue returns the row to its styled border instead of pinning it to an explicit
        // value.
        _hangChiDan.ClearValue(Control.BorderBrushProperty);
        _hangChiDan.ClearValue(Control.BorderThicknessProperty);
        _hangChiDan = null;
    }

    private void CuonKhiKeoSatMep(Point p)
    {
        // The part names are those of the standard DataGrid template. Under a template without
        // them, no scrolling happens.
        if (Grid.Template?.FindName("DG_ScrollViewer", Grid) is not ScrollViewer sv) return;
        double dauBang = (Grid.Template?.FindName("DG_ColumnHeadersPresenter", Grid) as FrameworkElement)?.ActualHeight ?? 0;
        // A 14-pixel band at the bottom edge, or just below the column headers, scrolls one line
        // per mouse move.
        if (p.Y > Grid.ActualHeight - 14) sv.LineDown();
        else if (p.Y < dauBang + 14) sv.LineUp();
    }
}
