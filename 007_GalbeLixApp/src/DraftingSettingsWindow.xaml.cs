/*
 * A modal WPF dialog for editing drafting settings on four tabs: snap and grid, polar tracking,
 * object snap and dynamic input. The constructor sets localized captions, builds the object-snap
 * rows and the angle list, then loads a DraftingSettingsForm read from the shared DraftingSettings
 * into the controls through Nap. On OK, Doc turns the controls back into a new form and KiemTra
 * returns the names of the bad fields. TaoDoOSai outlines those fields and switches to the first
 * one's tab. The settings are written and DialogResult becomes true only when that list is empty
 * and GhiVao succeeds. Pointer, dimension and tooltip choices have no controls on this window:
 * private fields hold them, Nap loads them, three sub-dialogs edit them and Doc copies them back.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using GalbeLix.Core.Drafting;

namespace GalbeLix.App;

/// <summary>
/// Hộp thoại Drafting Settings: 4 thẻ — Snap&Grid, PolarTracking,
/// ObjectSnap, DynamicInput.
/// </summary>
public partial class DraftingSettingsWindow : Window
{
    /// <summary>
    /// Tab indexes for the constructor's trang argument, in the order of the tabs in CacThe; the
    /// constructor clamps any other value into range.
    /// </summary>
    public const int TrangSnapLuoi = 0, TrangCuc = 1, TrangBatDiem = 2, TrangDong = 3;

    private readonly DraftingSettings _settings;
    private readonly Func<Window, bool>? _moOptions;
    /// <summary>
    /// Maps each snap mode to its checkbox; DungOBatDiem fills it. Nap, Doc, Select All, Clear All
    /// and the Options reload all iterate it, and Doc builds the flags only from these checkboxes,
    /// so a mode with no row here is dropped when the form is saved.
    /// </summary>
    private readonly Dictionary<OsnapMode, CheckBox> _kieuBat = new();
    /// <summary>
    /// Observable so that the Add and Remove calls in the New and Delete handlers show up in
    /// GocPhuList without a manual refresh.
    /// </summary>
    private readonly ObservableCollection<DongGoc> _gocPhu = new();
    /// <summary>
    /// Red outline that TaoDoOSai puts on fields named by KiemTra.
    /// </summary>
    private static readonly Brush VienLoi = new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35));

    /// <summary>
    /// Standard increment angles, shown as "0.##" invariant-culture strings (22.5 becomes "22.5");
    /// DatBuocGoc looks values up in that same string form.
    /// </summary>
    private static readonly double[] BuocGocChon = { 90, 45, 30, 22.5, 18, 15, 10, 5 };

    /// <summary>Form đã ghi lần gần nhất (đọc sau ShowDialog khi OK).</summary>
    public DraftingSettingsForm? DaGhi { get; private set; }

    /// <summary>
    /// trang picks the first tab shown and defaults to Object Snap; a null moOptions hides the
    /// Options button.
    /// </summary>
    public DraftingSettingsWindow(DraftingSettings settings, int trang = TrangBatDiem,
                                  Func<Window, bool>? moOptions = null)
    {
        InitializeComponent();
        _settings = settings;
        _moOptions = moOptions;
        // Must run after _moOptions is set, because DatChu uses it to decide whether the Options
        // button is visible.
        DatChu();
        // Fills _kieuBat, which Nap needs to set the checkboxes, so it has to come before Nap.
        DungOBatDiem();
        foreach (double g in BuocGocChon)
            BuocGocCombo.Items.Add(g.ToString("0.##", CultureInfo.InvariantCulture));
        GocPhuList.ItemsSource = _gocPhu;
        GocPhuList.ItemTemplate = MauDongGoc();
        GocPhuList.SelectionChanged += (_, _) => CapNhatTrangThai();
        // Runs after the standard angles are in the combo, so DatBuocGoc selects an existing entry
        // instead of adding a second copy.
        Nap(DraftingSettingsForm.Doc(settings));
        // Out-of-range tab requests are clamped: trang 7 with four tabs opens tab 3, and a
        // negative value opens tab 0.
        CacThe.SelectedIndex = Math.Clamp(trang, 0, CacThe.Items.Count - 1);
    }

    // ---- Ngôn ngữ --------------------------------------------------
    private string Chuoi(string khoa, string macDinh)
        => TryFindResource(khoa) as string ?? macDinh;

    /// <summary>
    /// Each caption comes from the resource key through Chuoi and falls back to the English text
    /// when the key is missing or is not a string.
    /// </summary>
    private void DatChu()
    {
        Title = Chuoi("Ds_TieuDe", "Drafting Settings");
        TheSnapLuoi.Header = Chuoi("Ds_TheSnapLuoi", "Snap and Grid");
        TheCuc.Header = Chuoi("Ds_ThePolar", "Polar Tracking");
        TheBatDiem.Header = Chuoi("Ds_TheBatDiem", "Object Snap");
        TheDong.Header = Chuoi("Ds_TheDong", "Dynamic Input");
        NutHuy.Content = Chuoi("Opt_NutHuy", "Cancel");
        NutOK.Content = Chuoi("Opt_NutOK", "OK");

        SnapBatBox.Content = Chuoi("Ds_SnapBat", "Snap On (F9)");
        NhomBuocSnap.Header = Chuoi("Ds_NhomBuocSnap", "Snap spacing");
        NhanSnapX.Text = Chuoi("Ds_SnapX", "Snap X spacing");
        NhanSnapY.Text = Chuoi("Ds_SnapY", "Snap Y spacing");
        XYBangBox.Content = Chuoi("Ds_XYBang", "Equal X and Y spacing");
        NhomCuc.Header = Chuoi("Ds_NhomCuc", "Polar spacing");
        NhanKhoangCuc.Text = Chuoi("Ds_KhoangCuc", "Polar distance");
        NhomKieuSnap.Header = Chuoi("Ds_NhomKieuSnap", "Snap type");
        SnapLuoiRadio.Content = Chuoi("Ds_SnapLuoi", "Grid snap");
        SnapChuNhatRadio.Content = Chuoi("Ds_SnapChuNhat", "Rectangular snap");
        SnapDangIsoRadio.Content = Chuoi("Ds_SnapDang", "Isometric snap");
        PolarSnapRadio.Content = Chuoi("Ds_PolarSnap", "PolarSnap");
        LuoiBatBox.Content = Chuoi("Ds_LuoiBat", "Grid On (F7)");
        NhomBuocLuoi.Header = Chuoi("Ds_NhomBuocLuoi", "Grid spacing");
        NhomKieuLuoi.Header = Chuoi("Ds_NhomKieuLuoi", "Grid style");
        NhanKieuLuoiCham.Text = Chuoi("Ds_LuoiChamNhan", "Display dotted grid in:");
        LuoiChamBox.Content = Chuoi("Ds_LuoiCham", "2D model space");
        NhanBuocLuoi.Text = Chuoi("Ds_LuoiX", "Grid X spacing");
        NhanBuocLuoiY.Text = Chuoi("Ds_LuoiY", "Grid Y spacing");
        NhanChinhMoi.Text = Chuoi("Ds_ChinhMoi", "Major line every");
        NhomLuoiHanhVi.Header = Chuoi("Ds_NhomLuoiHanhVi", "Grid behavior");
        LuoiThichUngBox.Content = Chuoi("Ds_LuoiThichUng", "Adaptive grid");
        LuoiChiaNhoBox.Content = Chuoi("Ds_LuoiChiaNho", "Allow subdivision below grid spacing");
        LuoiGioiHanBox.Content = Chuoi("Ds_LuoiGioiHan", "Display grid beyond Limits");

        PolarBatBox.Content = Chuoi("Ds_PolarBat", "Polar Tracking On (F10)");
        NhomGocPolar.Header = Chuoi("Ds_NhomGocPolar", "Polar Angle Settings");
        NhanBuocGoc.Text = Chuoi("Ds_BuocGoc", "Increment angle:");
        GocPhuBox.Content = Chuoi("Ds_GocPhu", "Additional angles");
        GocMoiBtn.Content = Chuoi("Ds_Moi", "New");
        GocXoaBtn.Content = Chuoi("Ds_Xoa", "Delete");
        NhomOtrack.Header = Chuoi("Ds_NhomOtrack", "Object Snap Tracking Settings");
        TheoTrucChu.Text = Chuoi("Ds_TheoTrucVuong", "Track orthogonally only");
        TheoMoiGocChu.Text = Chuoi("Ds_TheoMoiGoc", "Track using all polar angle settings");
        NhomDoGoc.Header = Chuoi("Ds_NhomDoGoc", "Polar Angle measurement");
        GocTuyetDoiRadio.Content = Chuoi("Ds_DoTuyetDoi", "Absolute");
        GocTuongDoiRadio.Content = Chuoi("Ds_DoTuongDoi", "Relative to last segment");

        BatDiemBatBox.Content = Chuoi("Ds_BatDiemBat", "Object Snap On (F3)");
        OtrackBatBox.Content = Chuoi("Ds_OtrackBat", "Object Snap Tracking On (F11)");
        NhomKieuBat.Header = Chuoi("Ds_NhomKieuBat", "Object Snap modes");
        // Checkbox kiểu bắt hiện kèm chú thích (xem DongKieuBat).
        ChonHetBtn.Content = Chuoi("Ds_ChonHet", "Select All");
        BoChonHetBtn.Content = Chuoi("Ds_BoChonHet", "Clear All");

        NhapConTroBox.Content = Chuoi("Ds_ConTroBat", "Enable Pointer Input");
        NhapKichThuocBox.Content = Chuoi("Ds_KichThuocBat", "Enable Dimension Input where possible");
        NhomGoiY.Header = Chuoi("Ds_NhomGoiY", "Dynamic Prompts");
        NhomConTro.Header = Chuoi("Ds_NhomConTro", "Pointer Input");
        NhomKichThuocNhap.Header = Chuoi("Ds_NhomKichThuocNhap", "Dimension Input");
        NutConTroCaiDat.Content = Chuoi("Ds_MenuCaiDat", "Settings...");
        // Both Settings buttons use the same resource key.
        NutKichThuocCaiDat.Content = Chuoi("Ds_MenuCaiDat", "Settings...");
        NutGoiYDep.Content = Chuoi("Ds_NutGoiYDep", "Drafting Tooltip Appearance...");
        GoiYGanConTroBox.Content = Chuoi("Ds_GoiYGanCon",
            "Show command prompting and command input near the crosshairs");
        NutOptions.Content = Chuoi("Ds_NutOptions", "Options...");
        // Without a callback there is nothing for Options to open, so the button is collapsed
        // rather than just disabled.
        NutOptions.Visibility = _moOptions == null ? Visibility.Collapsed : Visibility.Visible;
    }

    // ---- Kiểu bắt ---------------------------------------------------
    private void DungOBatDiem()
    {
        // Seven modes go in each column, and the array order is the display order; a mode in
        // neither array has no checkbox.
        var trai = new[] { OsnapMode.End, OsnapMode.Mid, OsnapMode.Center, OsnapMode.Geometric,
                           OsnapMode.Node, OsnapMode.Quadrant, OsnapMode.Intersection };
        var phai = new[] { OsnapMode.Extension, OsnapMode.Insert, OsnapMode.Perpendicular,
                           OsnapMode.Tangent, OsnapMode.Nearest, OsnapMode.ApparentIntersection,
                           OsnapMode.Parallel };
        foreach (var kieu in trai) CotBatTrai.Children.Add(DongKieuBat(kieu));
        foreach (var kieu in phai) CotBatPhai.Children.Add(DongKieuBat(kieu));
    }

    /// <summary>Mỗi hàng kiểu bắt: icon mẫu + checkbox.</summary>
    private UIElement DongKieuBat(OsnapMode kieu)
    {
        // The caption comes from SnapEngine.TooltipName and falls back to the enum name when that
        // returns null.
        var cb = new CheckBox
        {
            Content = SnapEngine.TooltipName(kieu) ?? kieu.ToString(),
            Foreground = Brushes.White,
            VerticalAlignment = VerticalAlignment.Center
        };
        // Uses the indexer rather than Add, so a mode built twice replaces its checkbox instead of
        // throwing.
        _kieuBat[kieu] = cb;
        return new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, 3, 0, 3),
            Children = { BieuTuong(kieu), cb }
        };
    }

    /// <summary>
    /// Icon mẫu 16×16: mỗi kiểu bắt thể hiện hình dấu của nó.
    /// </summary>
    private static UIElement BieuTuong(OsnapMode kieu)
    {
        // Path markup drawn in a 16×16 box; Center and Geometric share the same circle.
        string data = kieu switch
        {
            OsnapMode.End => "M3,3 H13 V13 H3 Z",
            OsnapMode.Mid => "M8,3 L13,13 H3 Z",
            OsnapMode.Center or OsnapMode.Geometric => "M3,8 A5,5 0 1 1 13,8 A5,5 0 1 1 3,8 Z",
            OsnapMode.Node => "M3,8 A5,5 0 1 1 13,8 A5,5 0 1 1 3,8 Z M5.5,5.5 L10.5,10.5 M10.5,5.5 L5.5,10.5",
            OsnapMode.Quadrant => "M8,2 L14,8 L8,14 L2,8 Z",
            OsnapMode.Intersection => "M3,3 L13,13 M13,3 L3,13",
            OsnapMode.Extension => "M1,8 H4 M6.5,8 H7.5 M10,8 H11",
            OsnapMode.Insert => "M2,6 H9 V13 H2 Z M6,2 H13 V9 H6 Z",
            OsnapMode.Perpendicular => "M3,3 V13 H13 M3,8 H8 V13",
            OsnapMode.Tangent => "M4,10 A4,4 0 1 1 12,10 A4,4 0 1 1 4,10 Z M3,6 H13",
            OsnapMode.Nearest => "M3,3 H13 L3,13 H13 Z",
            OsnapMode.ApparentIntersection => "M2,2 H14 V14 H2 Z M2,2 L14,14 M14,2 L2,14",
            OsnapMode.Parallel => "M3,13 L9,3 M7,13 L13,3",
            _ => "",
        };
        // Stretch.None keeps the markup at its own coordinates, so every icon takes the same
        // 16-unit space and the checkboxes line up.
        var path = new System.Windows.Shapes.Path
        {
            Data = Geometry.Parse(data),
            Stroke = Brushes.White,
            StrokeThickness = 1.2,
            Width = 16,
            Height = 16,
            Margin = new Thickness(0, 0, 8, 0),
            Stretch = Stretch.None,
            VerticalAlignment = VerticalAlignment.Center
        };
        return path;
    }

    private void ChonHet_Click(object sender, RoutedEventArgs e)
    {
        // Changes only the checkboxes; the flags are rebuilt from them by Doc at OK time.
        foreach (var cb in _kieuBat.Values) cb.IsChecked = true;
    }

    private void BoChonHet_Click(object sender, RoutedEventArgs e)
    {
        foreach (var cb in _kieuBat.Values) cb.IsChecked = false;
    }

    // ---- Góc phụ ----------------------------------------------------
    private DataTemplate MauDongGoc()
    {
        // Each row is a borderless TextBox bound two-way to DongGoc.Chu and updated on every
        // keystroke, so Doc reads the typed text even if focus never left the box.
        var key = new FrameworkElementFactory(typeof(TextBox));
        key.SetBinding(TextBox.TextProperty, new System.Windows.Data.Binding("Chu")
        {
            Mode = System.Windows.Data.BindingMode.TwoWay,
            UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged
        });
        key.SetValue(Control.BorderThicknessProperty, new Thickness(0));
        key.SetValue(Control.BackgroundProperty, Brushes.Transparent);
        key.SetValue(Control.ForegroundProperty, Brushes.White);
        key.SetValue(NameProperty, "GocHop");
        return new DataTemplate { VisualTree = key };
    }

    private void GocPhu_Click(object sender, RoutedEventArgs e) => CapNhatTrangThai();

    /// <summary>
    /// Called when New is clicked.
    /// </summary>
    private void GocMoi_Click(object sender, RoutedEventArgs e)
    {
        // At most ten additional angles; CapNhatTrangThai also disables New at ten, and this check
        // covers any other way the handler is reached.
        if (_gocPhu.Count >= 10) return;
        _gocPhu.Add(new DongGoc());
        // Selects the new row so that Delete becomes enabled for it.
        GocPhuList.SelectedIndex = _gocPhu.Count - 1;
        CapNhatTrangThai();
    }

    private void GocXoa_Click(object sender, RoutedEventArgs e)
    {
        // If no row is selected nothing is removed, but the button states are still refreshed.
        if (GocPhuList.SelectedItem is DongGoc d) _gocPhu.Remove(d);
        CapNhatTrangThai();
    }

    private void XYBang_Click(object sender, RoutedEventArgs e)
    {
        // Bật XY bằng nhau: chép trị X sang Y.
        if (XYBangBox.IsChecked == true)
        {
            // The copy happens only when the box is checked. While it stays checked the Y boxes
            // are disabled and keep the copied text, and Doc saves that text.
            SnapYBox.Text = SnapXBox.Text;
            BuocLuoiYBox.Text = BuocLuoiBox.Text;
        }
        CapNhatTrangThai();
    }

    private void LuoiThichUng_Click(object sender, RoutedEventArgs e) => CapNhatTrangThai();

    private void KieuSnap_Click(object sender, RoutedEventArgs e) => CapNhatTrangThai();

    /// <summary>
    /// Bật/tắt các ô phụ thuộc: Polar Snap loại trừ kiểu chữ nhật/đẳng cự;
    /// khoảng cực vô hiệu khi không Polar Snap.
    /// </summary>
    private void CapNhatTrangThai()
    {
        // Y spacing is editable only when X and Y are not tied; subdivision depends on adaptive
        // grid.
        SnapYBox.IsEnabled = XYBangBox.IsChecked != true;
        BuocLuoiYBox.IsEnabled = XYBangBox.IsChecked != true;
        LuoiChiaNhoBox.IsEnabled = LuoiThichUngBox.IsChecked == true;
        bool polarSnap = PolarSnapRadio.IsChecked == true;
        // Polar distance applies only to PolarSnap, and the rectangular and isometric choices
        // apply only to grid snap.
        KhoangCucBox.IsEnabled = polarSnap;
        SnapChuNhatRadio.IsEnabled = !polarSnap;
        SnapDangIsoRadio.IsEnabled = !polarSnap;
        bool gocPhu = GocPhuBox.IsChecked == true;
        GocPhuList.IsEnabled = gocPhu;
        // New also needs room below the ten-row limit; Delete needs a selected row.
        GocMoiBtn.IsEnabled = gocPhu && _gocPhu.Count < 10;
        GocXoaBtn.IsEnabled = gocPhu && GocPhuList.SelectedItem != null;
    }

    // ---- Nạp / Ghi --------------------------------------------------
    private void Nap(DraftingSettingsForm f)
    {
        // Copies every form field into its control or private field; setting IsChecked in code
        // does not raise Click, so no handler runs during the load.
        BatDiemBatBox.IsChecked = f.BatDiemBat;
        OtrackBatBox.IsChecked = f.BamDiemTheoDoiBat;
        // A mode is checked when the form's flag set contains it.
        foreach (var (kieu, cb) in _kieuBat) cb.IsChecked = f.KieuBat.HasFlag(kieu);
        PolarBatBox.IsChecked = f.PolarBat;
        DatBuocGoc(f.BuocGoc);
        GocPhuBox.IsChecked = f.GocPhuBat;
        _gocPhu.Clear();
        foreach (string g in f.GocPhu) _gocPhu.Add(new DongGoc { Chu = g });
        TheoMoiGocRadio.IsChecked = f.BamTheoMoiGocPolar;
        // Both radios of each pair are set explicitly, so the loaded state does not depend on
        // which radio was checked before.
        TheoTrucRadio.IsChecked = !f.BamTheoMoiGocPolar;
        GocTuongDoiRadio.IsChecked = f.GocTuongDoi;
        GocTuyetDoiRadio.IsChecked = !f.GocTuongDoi;

        SnapBatBox.IsChecked = f.SnapBat;
        SnapXBox.Text = f.SnapX;
        SnapYBox.Text = f.SnapY;
        XYBangBox.IsChecked = f.XYBang;
        KhoangCucBox.Text = f.KhoangCuc;
        PolarSnapRadio.IsChecked = f.PolarSnap;
        // The PolarSnap/grid pair and the isometric/rectangular pair are separate groups, so both
        // pairs are loaded.
        SnapLuoiRadio.IsChecked = !f.PolarSnap;
        SnapDangIsoRadio.IsChecked = f.SnapDangIso;
        SnapChuNhatRadio.IsChecked = !f.SnapDangIso;
        LuoiBatBox.IsChecked = f.LuoiBat;
        BuocLuoiBox.Text = f.BuocLuoi;
        BuocLuoiYBox.Text = f.BuocLuoiY;
        ChinhMoiBox.Text = f.ChinhMoi;
        LuoiThichUngBox.IsChecked = f.LuoiThichUng;
        LuoiChamBox.IsChecked = f.LuoiCham;
        LuoiChiaNhoBox.IsChecked = f.LuoiChiaNho;
        LuoiGioiHanBox.IsChecked = f.LuoiNgoaiGioiHan;

        NhapConTroBox.IsChecked = f.NhapConTroBat;
        NhapKichThuocBox.IsChecked = f.NhapKichThuocBat;
        GoiYGanConTroBox.IsChecked = f.GoiYGanConTroBat;

        // The sub-dialogs work with indexes, so each bool is stored as 1 for true and 0 for false;
        // Doc turns it back with == 1.
        _dinhDang = f.DinhDangDecac ? 1 : 0;
        _toaDo = f.ToaDoTuyetDoi ? 1 : 0;
        _hienConTro = f.HienConTro;
        _soODim = f.SoODim;
        _ttCo = f.TooltipCo;
        _ttTrongSuot = f.TooltipTrongSuot;
        _ttMoiThu = f.TooltipMoiThu;
        _ttMauNen = f.TooltipMauNen;
        _ttMauChu = f.TooltipMauChu;

        // Refreshes enabled states once, after every value is in place, because the Click handlers
        // that normally do it did not fire.
        CapNhatTrangThai();
    }

    /// <summary>Góc tùy ý ngoài dãy chuẩn thêm vào dãy.</summary>
    private void DatBuocGoc(double v)
    {
        // A value outside the standard list is appended and selected: 7.5 adds "7.5" at the end,
        // while 22.5 finds index 3.
        string key = v.ToString("0.##", CultureInfo.InvariantCulture);
        int idx = BuocGocCombo.Items.IndexOf(key);
        if (idx < 0)
        {
            BuocGocCombo.Items.Add(key);
            idx = BuocGocCombo.Items.Count - 1;
        }
        BuocGocCombo.SelectedIndex = idx;
    }

    private DraftingSettingsForm Doc()
    {
        // Checked modes are ORed together; End and Mid checked give End | Mid, and none checked
        // gives None.
        OsnapMode kieu = OsnapMode.None;
        foreach (var (k, cb) in _kieuBat) if (cb.IsChecked == true) kieu |= k;
        // With no selection, or unparsable text, TryParse fails and buocGoc stays 0.
        _ = double.TryParse(BuocGocCombo.SelectedItem as string, NumberStyles.Float,
            CultureInfo.InvariantCulture, out double buocGoc);
        // Text fields are copied raw and checked later by KiemTra; a null angle text is saved as
        // an empty string.
        return new DraftingSettingsForm
        {
            BatDiemBat = BatDiemBatBox.IsChecked == true,
            BamDiemTheoDoiBat = OtrackBatBox.IsChecked == true,
            KieuBat = kieu,
            PolarBat = PolarBatBox.IsChecked == true,
            BuocGoc = buocGoc,
            GocPhuBat = GocPhuBox.IsChecked == true,
            GocPhu = _gocPhu.Select(d => d.Chu ?? "").ToList(),
            BamTheoMoiGocPolar = TheoMoiGocRadio.IsChecked == true,
            GocTuongDoi = GocTuongDoiRadio.IsChecked == true,
            SnapBat = SnapBatBox.IsChecked == true,
            SnapX = SnapXBox.Text,
            SnapY = SnapYBox.Text,
            XYBang = XYBangBox.IsChecked == true,
            KhoangCuc = KhoangCucBox.Text,
            PolarSnap = PolarSnapRadio.IsChecked == true,
            SnapDangIso = SnapDangIsoRadio.IsChecked == true,
            LuoiBat = LuoiBatBox.IsChecked == true,
            BuocLuoi = BuocLuoiBox.Text,
            BuocLuoiY = BuocLuoiYBox.Text,
            ChinhMoi = ChinhMoiBox.Text,
            LuoiThichUng = LuoiThichUngBox.IsChecked == true,
            LuoiCham = LuoiChamBox.IsChecked == true,
            LuoiChiaNho = LuoiChiaNhoBox.IsChecked == true,
            LuoiNgoaiGioiHan = LuoiGioiHanBox.IsChecked == true,
            NhapConTroBat = NhapConTroBox.IsChecked == true,
            NhapKichThuocBat = NhapKichThuocBox.IsChecked == true,
            GoiYGanConTroBat = GoiYGanConTroBox.IsChecked == true,
            DinhDangDecac = _dinhDang == 1,
            ToaDoTuyetDoi = _toaDo == 1,
            HienConTro = _hienConTro,
            SoODim = _soODim,
            TooltipCo = _ttCo,
            TooltipTrongSuot = _ttTrongSuot,
            TooltipMoiThu = _ttMoiThu,
            TooltipMauNen = _ttMauNen,
            TooltipMauChu = _ttMauChu,
        };
    }

    // ---- Popup tooltip / input ---------------------------------------
    private int _dinhDang, _toaDo, _hienConTro = 1;
    /// <summary>
    /// Nap assigns these fields in the constructor, so their initial values are replaced before the
    /// dialog is shown.
    /// </summary>
    private int _soODim = 1;
    private void ConTroCaiDat_Click(object sender, RoutedEventArgs e)
    {
        // The sub-dialog starts from the pending values, not from the saved settings, so earlier
        // edits in this session carry over.
        var h = new PointerInputSettingsWindow(_dinhDang, _toaDo, _hienConTro) { Owner = this };
        // Cancel leaves the pending values unchanged; nothing is written to the settings until OK.
        if (h.ShowDialog() != true) return;
        _dinhDang = h.DinhDang;
        _toaDo = h.ToaDo;
        _hienConTro = h.HienThi;
    }

    private void KichThuocCaiDat_Click(object sender, RoutedEventArgs e)
    {
        // Same pattern as the pointer settings, for the dimension input value.
        var h = new DimensionInputSettingsWindow(_soODim) { Owner = this };
        if (h.ShowDialog() != true) return;
        _soODim = h.SoO;
    }

    private int _ttCo, _ttTrongSuot, _ttMauNen = -1, _ttMauChu = -1;
    private bool _ttMoiThu = true;
    private void GoiYDep_Click(object sender, RoutedEventArgs e)
    {
        // Receives all five tooltip values and returns them together; cancelling keeps every one.
        var h = new TooltipAppearanceWindow(_ttCo, _ttTrongSuot, _ttMoiThu, _ttMauNen, _ttMauChu)
        { Owner = this };
        if (h.ShowDialog() != true) return;
        _ttCo = h.Co;
        _ttTrongSuot = h.TrongSuot;
        _ttMoiThu = h.ApDungTatCa;
        _ttMauNen = h.MauNenAci;
        _ttMauChu = h.MauChuAci;
    }

    private void Options_Click(object sender, RoutedEventArgs e)
    {
        // A null callback or a non-true result means nothing is reloaded.
        if (_moOptions?.Invoke(this) != true) return;
        // Options vừa sửa Snap & Grid/PolarTracking — nạp lại để thấy trị mới.
        var f = DraftingSettingsForm.Doc(_settings);
        foreach (var (k, cb) in _kieuBat) cb.IsChecked = f.KieuBat.HasFlag(k);
        DatBuocGoc(f.BuocGoc);
        BuocLuoiBox.Text = f.BuocLuoi;
        BuocLuoiYBox.Text = f.BuocLuoiY;
    }

    // ---- OK / Cancel ------------------------------------------------

    private void Huy_Click(object sender, RoutedEventArgs e) => Huy();

    /// <summary>
    /// Esc huỷ dialog — hook PreviewKeyDown ở cửa sổ để mọi thẻ đều huỷ.
    /// </summary>
    private void Hop_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    {
        // The key is marked handled so that the focused control on any tab does not also process
        // Escape.
        if (e.Key != Key.Escape) return;
        e.Handled = true;
        Huy();
    }

    private void Huy()
    {
        // WPF throws when DialogResult is set on a window not shown with ShowDialog; the IsVisible
        // check skips the call once the dialog has closed.
        if (!IsVisible) return;
        DialogResult = false;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Same guard as Huy, before DialogResult is set below.
        if (!IsVisible) return;
        // Validation runs before anything is written, so a bad form leaves both the settings and
        // the dialog unchanged.
        var f = Doc();
        // Form sai → mở ngay thẻ có ô đỏ sửa được (không đóng rồi mới hiện lỗi).
        var sai = f.KiemTra();
        // Runs even when the list is empty, so red outlines from a previous failed attempt are
        // cleared.
        TaoDoOSai(sai);
        if (sai.Count > 0) return;
        // If writing fails the dialog stays open and DaGhi keeps its old value.
        if (!f.GhiVao(_settings)) return;
        DaGhi = f;
        DialogResult = true;
    }

    /// <summary>Ô lỗi: viền đỏ + chọn thẻ chứa ô sai đầu tiên.</summary>
    private void TaoDoOSai(IReadOnlyList<string> sai)
    {
        // Fields not in the list are reset to the normal border, so fixed fields lose their red
        // outline on the next OK.
        void DanhDau(Control c, string ten)
            => c.BorderBrush = sai.Contains(ten) ? VienLoi : SystemColors.ControlDarkBrush;

        DanhDau(SnapXBox, "SnapX"); DanhDau(SnapYBox, "SnapY"); DanhDau(KhoangCucBox, "KhoangCuc");
        DanhDau(BuocLuoiBox, "BuocLuoi"); DanhDau(BuocLuoiYBox, "BuocLuoiY"); DanhDau(ChinhMoiBox, "ChinhMoi");
        DanhDau(GocPhuList, "GocPhu");
        // Focus moves only when there is an error; the first name in the list decides the tab.
        if (sai.Count == 0) return;
        string ten = sai[0];
        // Any name other than the six text fields maps to the angle list, for example "GocPhu".
        Control o = ten switch
        {
            "SnapX" => SnapXBox, "SnapY" => SnapYBox, "KhoangCuc" => KhoangCucBox,
            "BuocLuoi" => BuocLuoiBox, "BuocLuoiY" => BuocLuoiYBox,
            "ChinhMoi" => ChinhMoiBox, _ => GocPhuList,
        };
        // The angle list is on the polar tab; every other checked field is on the snap and grid
        // tab.
        var the = ten == "GocPhu" ? TheCuc : TheSnapLuoi;
        if (ten == "GocPhu")
        {
            // Turns additional angles on so the list is enabled and can take focus, then refreshes
            // the dependent buttons.
            GocPhuBox.IsChecked = true;
            CapNhatTrangThai();
        }
        the.IsSelected = true;
        o.Focus();
    }

    /// <summary>
    /// One row per additional angle, holding its raw text; it is mutable so the two-way binding can
    /// write typed text back.
    /// </summary>
    private sealed class DongGoc
    {
        public string Chu { get; set; } = "";
    }
}
