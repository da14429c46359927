/*
 * A WPF dialog for browsing the wall, door and window styles of a StyleLibrary, choosing the
 * current style of each kind and editing the layer stack of the selected wall style. NapDanhSach
 * rebuilds the three description lists and their selections, then NapLopCuaKieuDangChon wraps each
 * layer of the selected wall in a LopRow for the grid. Layer edits go straight onto the WallStyle
 * and WallLayer objects taken from the library. Every edit ends in CapNhatTong, which refreshes
 * the total and the list entry. The _dangNap flag mutes WallList selection events while lists are
 * rebuilt in code.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalbeLix.Aec.Commands;
using GalbeLix.Aec.Styles;

namespace GalbeLix.App;

public partial class StyleManagerWindow : Window
{
    /// <summary>
    /// The library passed in by the caller; every list, edit and current-style change reads or
    /// writes through it.
    /// </summary>
    private readonly StyleLibrary _styles;
    /// <summary>
    /// The wall style whose layers fill the grid, or null when WallList has no valid selection;
    /// NapDanhSach also uses its name to keep the same wall selected after a rebuild.
    /// </summary>
    private WallStyle? _kieuDangSua;
    /// <summary>
    /// True while code resets list sources or selections, so WallList_SelectionChanged returns
    /// early instead of reloading the layer grid halfway through.
    /// </summary>
    private bool _dangNap;
    /// <summary>
    /// Grid rows kept index-aligned with _kieuDangSua.Layers: every insert, remove and move below
    /// applies the same index to both lists.
    /// </summary>
    public ObservableCollection<LopRow> Lops { get; } = new();

    /// <summary>
    /// Refilled on each NapDanhSach with material names sorted case-insensitively; the first entry
    /// is the default material of a new layer.
    /// </summary>
    public ObservableCollection<string> VatLieuCoSan { get; } = new();
    // Nhãn dán cho cột vai trò — tra ra từ khoá ngôn ngữ lúc mở cửa sổ.
    public IReadOnlyList<string> VaiTroCoSan { get; private set; } = Array.Empty<string>();

    /// <summary>
    /// DatChu must run before NapDanhSach, because the LopRow objects created there keep a
    /// reference to VaiTroCoSan, which is still an empty array until DatChu replaces it.
    /// </summary>
    public StyleManagerWindow(StyleLibrary styles)
    {
        InitializeComponent();
        _styles = styles;
        DataContext = this;
        WallLayerGrid.ItemsSource = Lops;
        DatChu();
        NapDanhSach();
    }

    /// <summary>
    /// Looks the key up in the WPF resource tree; a missing key or a non-string resource yields the
    /// given default, e.g. no "Style_OK" resource gives "OK".
    /// </summary>
    private string Chuoi(string khoa, string macDinh) => TryFindResource(khoa) as string ?? macDinh;

    private void DatChu()
    {
        Title = Chuoi("Style_TieuDe", "Quản lý kiểu");
        NhanDanhSachTuong.Text = Chuoi("Style_NhanDanhSachTuong", "Kiểu tường trong bản vẽ");
        NutNapBo.Content = Chuoi("Style_NutNapBo", "Nạp bộ kiểu Việt Nam");
        NutNapBo.ToolTip = Chuoi("Style_TipNapBo",
            "Thêm tường 110/220 xây gạch trát hai mặt, vách thạch cao 100, vách BTCT 200 và danh mục vật liệu đi kèm. Không đè lên kiểu trùng tên.");
        TheTuong.Header = Chuoi("Style_TheTuong", "Kiểu tường");
        TheCuaDi.Header = Chuoi("Style_TheCuaDi", "Kiểu cửa đi");
        TheCuaSo.Header = Chuoi("Style_TheCuaSo", "Kiểu cửa sổ");
        NutThemLop.Content = Chuoi("Style_NutThemLop", "Thêm lớp");
        NutXoaLop.Content = Chuoi("Style_NutXoaLop", "Xoá lớp");
        NutLopLen.Content = Chuoi("Style_NutLopLen", "Lên");
        NutLopLen.ToolTip = Chuoi("Style_TipLopLen",
            "Thứ tự lớp tính từ một phía xác định của tường — đổi thứ tự là đổi mặt trong / mặt ngoài.");
        NutLopXuong.Content = Chuoi("Style_NutLopXuong", "Xuống");
        NutXoaHetLop.Content = Chuoi("Style_NutXoaHetLop", "Xoá hết lớp");
        NutXoaHetLop.ToolTip = Chuoi("Style_TipXoaHetLop", "Bỏ cấu tạo lớp, giữ nguyên bề dày tổng đang có.");
        CotBeDay.Header = Chuoi("Style_CotBeDay", "Bề dày (mm)");
        CotVatLieu.Header = Chuoi("Style_CotVatLieu", "Vật liệu");
        CotVaiTro.Header = Chuoi("Style_CotVaiTro", "Vai trò");
        CotMauTo.Header = Chuoi("Style_CotMauTo", "Mẫu tô");
        NutDatHienHanh.Content = Chuoi("Style_NutDatHienHanh", "Đặt làm hiện hành");
        NutOK.Content = Chuoi("Style_OK", "OK");

        // Danh sách nhãn phải khớp thứ tự MoiVaiTro — WallLayerText là chỗ duy nhất biết thứ tự đó.
        VaiTroCoSan = new[]
        {
            Chuoi("Style_VaiTro_ChiuLuc", "Chịu lực"),
            Chuoi("Style_VaiTro_HoanThien", "Hoàn thiện"),
            Chuoi("Style_VaiTro_CachNhiet", "Cách nhiệt"),
            Chuoi("Style_VaiTro_Op", "Ốp"),
            Chuoi("Style_VaiTro_ChongTham", "Chống thấm"),
            Chuoi("Style_VaiTro_KheRong", "Khe rỗng"),
        };
        // The role column offers the same label list that each LopRow uses to turn a label back
        // into a role by position.
        CotVaiTro.ItemsSource = VaiTroCoSan;
        TrangThai.Text = Chuoi("Style_TrangThaiTuong",
            "Sửa lớp xong bấm OK. Tường đã vẽ giữ nguyên bề dày cũ; kiểu chỉ quyết định tường vẽ mới.");
    }

    private void NapDanhSach()
    {
        _dangNap = true;
        try
        {
            var tuongDangChon = _kieuDangSua?.Name ?? _styles.CurrentWallStyle;   // nhớ kiểu đang sửa qua lần dựng lại
            var moTaCua = Chuoi("Style_MoTaCuaFmt", "{0}{1}   rộng {2} × cao {3}, bệ {4}");
            // The lists are plain List<string> objects, which CapNhatTong relies on to patch one
            // entry in place.
            WallList.ItemsSource = _styles.Walls.Select(MoTaKieuTuong).ToList();
            DoorList.ItemsSource = _styles.Doors.Select(d => string.Format(moTaCua, Dau(d.Name == _styles.CurrentDoorStyle), d.Name, So(d.WidthMm), So(d.HeightMm), So(d.SillMm))).ToList();
            WindowList.ItemsSource = _styles.Windows.Select(w => string.Format(moTaCua, Dau(w.Name == _styles.CurrentWindowStyle), w.Name, So(w.WidthMm), So(w.HeightMm), So(w.SillMm))).ToList();
            // FindIndex gives -1 when no wall matches, and Math.Max turns that into the first
            // wall; door and window lists keep -1, so no row is selected when their current name
            // is absent.
            WallList.SelectedIndex = Math.Max(0, _styles.Walls.FindIndex(w => string.Equals(w.Name, tuongDangChon, StringComparison.OrdinalIgnoreCase)));
            DoorList.SelectedIndex = _styles.Doors.FindIndex(d => d.Name == _styles.CurrentDoorStyle);
            WindowList.SelectedIndex = _styles.Windows.FindIndex(w => w.Name == _styles.CurrentWindowStyle);

            VatLieuCoSan.Clear();
            foreach (var ten in _styles.Materials.Items.Select(m => m.Name).OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
                VatLieuCoSan.Add(ten);
        }
        finally { _dangNap = false; }
        // Called after the guard is released, so the layer grid is loaded exactly once for the
        // final wall selection.
        NapLopCuaKieuDangChon();
    }

    /// <summary>
    /// Example: the current style W, 220 mm thick, with three layers, reads "* W   220 mm   (3
    /// lớp)" under the default format; a style without layers gets no count.
    /// </summary>
    private string MoTaKieuTuong(WallStyle w) =>
        Dau(w.Name == _styles.CurrentWallStyle) + w.Name + "   " + So(w.ThicknessMm) + " mm"
        + (w.HasLayers ? "   " + string.Format(Chuoi("Style_SoLopFmt", "({0} lớp)"), w.Layers.Count) : "");

    private static string Dau(bool hienHanh) => hienHanh ? "* " : "   ";
    /// <summary>
    /// Up to four decimals, no trailing zeros, always a dot: 220.0 gives "220", 12.5 gives "12.5",
    /// 1.23456 gives "1.2346".
    /// </summary>
    private static string So(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    // ── Tab Tường: bảng lớp của kiểu đang chọn ───────────────────────────

    private void NapLopCuaKieuDangChon()
    {
        // Bounds-checked so a -1 or stale index yields null and an empty grid.
        _kieuDangSua = WallList.SelectedIndex >= 0 && WallList.SelectedIndex < _styles.Walls.Count
            ? _styles.Walls[WallList.SelectedIndex] : null;
        Lops.Clear();
        if (_kieuDangSua != null)
            foreach (var lop in _kieuDangSua.Layers)
                Lops.Add(new LopRow(lop, CapNhatTong, VaiTroCoSan));
        WallLayerTitle.Text = _kieuDangSua == null
            ? Chuoi("Style_CauTaoLop", "Cấu tạo lớp")
            : string.Format(Chuoi("Style_CauTaoLopCuaFmt", "Cấu tạo lớp của {0} — thứ tự tính từ một phía xác định của tường"), _kieuDangSua.Name);
        CapNhatTong();
    }

    private void CapNhatTong()
    {
        if (_kieuDangSua == null) { WallTotalText.Text = Chuoi("Style_TongChuaChon", "Tổng bề dày: —"); return; }
        WallTotalText.Text = _kieuDangSua.HasLayers
            ? string.Format(Chuoi("Style_TongCoLopFmt", "Tổng bề dày: {0} mm  ({1} lớp)"), So(_kieuDangSua.ThicknessMm), _kieuDangSua.Layers.Count)
            : string.Format(Chuoi("Style_TongChuaKhaiLopFmt", "Tổng bề dày: {0} mm  (chưa khai lớp)"), So(_kieuDangSua.ThicknessMm));
        // Cập nhật nhãn bề dày ngay trong danh sách để người dùng thấy tác động.
        if (WallList.ItemsSource is List<string> ds && WallList.SelectedIndex >= 0 && WallList.SelectedIndex < ds.Count)
        {
            // Replacing a List<string> element raises no change notice, so the source is detached
            // and reattached to redraw. That drops the selection, so the index is restored under
            // _dangNap, keeping the layer grid from being rebuilt.
            ds[WallList.SelectedIndex] = MoTaKieuTuong(_kieuDangSua);
            var chon = WallList.SelectedIndex;
            _dangNap = true;
            try
            {
                WallList.ItemsSource = null;
                WallList.ItemsSource = ds;
                WallList.SelectedIndex = chon;
            }
            finally { _dangNap = false; }
        }
    }

    private void WallList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_dangNap) return;
        NapLopCuaKieuDangChon();
    }

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Index 0 is the wall tab, matching the order SetCurrent_Click uses.
        if (!ReferenceEquals(e.OriginalSource, Tabs)) return;     // chỉ đổi tab, không phải bảng lớp
        TrangThai.Text = Tabs.SelectedIndex == 0
            ? Chuoi("Style_TrangThaiTuong", "Sửa lớp xong bấm OK. Tường đã vẽ giữ nguyên bề dày cũ; kiểu chỉ quyết định tường vẽ mới.")
            : string.Format(Chuoi("Style_TrangThaiKhacFmt", "Chọn một kiểu rồi bấm “{0}”."), Chuoi("Style_NutDatHienHanh", "Đặt làm hiện hành"));
    }

    private void WallLayerGrid_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // CellEditEnding nổ trước khi thuộc tính của LopRow đổi — xếp CapNhatTong xuống sau một nhịp nền
        // để lấy giá trị mới.
        Dispatcher.BeginInvoke(new Action(CapNhatTong), System.Windows.Threading.DispatcherPriority.Background);
    }

    // ── Lệnh trên bảng lớp ───────────────────────────────────────────────

    private void ThemLop_Click(object sender, RoutedEventArgs e)
    {
        if (_kieuDangSua == null) return;
        // A style that already has layers gets a 15 mm Finish layer; a bare 200 mm style gets one
        // 200 mm Structure layer, so its total stays 200.
        var moi = new WallLayer
        {
            MaterialName = VatLieuCoSan.FirstOrDefault() ?? "",
            ThicknessMm = _kieuDangSua.HasLayers ? 15 : _kieuDangSua.ThicknessMm,   // tường còn trơ: lớp đầu nhận nguyên bề dày, tổng giữ nguyên
            Role = _kieuDangSua.HasLayers ? WallLayerRole.Finish : WallLayerRole.Structure,
        };
        // Inserts after the selected row, or appends when none is selected: with row 1 of three
        // selected, the new layer goes to index 2.
        var viTri = WallLayerGrid.SelectedIndex >= 0 ? WallLayerGrid.SelectedIndex + 1 : Lops.Count;
        // The model and the rows take the same index, so the two lists stay aligned.
        _kieuDangSua.Layers.Insert(viTri, moi);
        Lops.Insert(viTri, new LopRow(moi, CapNhatTong, VaiTroCoSan));
        WallLayerGrid.SelectedIndex = viTri;
        CapNhatTong();
    }

    private void XoaLop_Click(object sender, RoutedEventArgs e)
    {
        if (_kieuDangSua == null) return;
        var viTri = WallLayerGrid.SelectedIndex;
        if (viTri < 0 || viTri >= Lops.Count) return;
        _kieuDangSua.Layers.RemoveAt(viTri);
        Lops.RemoveAt(viTri);
        // Selects the row now at the old position, or the new last row: removing index 2 of three
        // selects 1, and removing the only row gives -1.
        WallLayerGrid.SelectedIndex = Math.Min(viTri, Lops.Count - 1);
        CapNhatTong();
    }

    private void LopLen_Click(object sender, RoutedEventArgs e) => DoiCho(-1);
    private void LopXuong_Click(object sender, RoutedEventArgs e) => DoiCho(+1);

    /// <summary>
    /// buoc is -1 for up and +1 for down; moving the first row up or the last row down fails the
    /// range check and does nothing.
    /// </summary>
    private void DoiCho(int buoc)
    {
        if (_kieuDangSua == null) return;
        var viTri = WallLayerGrid.SelectedIndex;
        var dich = viTri + buoc;
        if (viTri < 0 || dich < 0 || viTri >= Lops.Count || dich >= Lops.Count) return;
        (_kieuDangSua.Layers[viTri], _kieuDangSua.Layers[dich]) = (_kieuDangSua.Layers[dich], _kieuDangSua.Layers[viTri]);
        Lops.Move(viTri, dich);
        WallLayerGrid.SelectedIndex = dich;
        CapNhatTong();
    }

    private void XoaHetLop_Click(object sender, RoutedEventArgs e)
    {
        // Returns when there is nothing to clear, leaving the thickness untouched.
        if (_kieuDangSua == null || !_kieuDangSua.HasLayers) return;
        var giu = _kieuDangSua.ThicknessMm;          // giữ bề dày đang thấy, không tỉ lệ hoá lại
        _kieuDangSua.Layers.Clear();
        // The value read before Clear is written back, so the style keeps the total the user saw
        // rather than whatever it reports once empty.
        _kieuDangSua.ThicknessMm = giu;
        Lops.Clear();
        CapNhatTong();
    }

    // ── Nạp bộ kiểu Việt Nam vào bản vẽ đang mở ─────────────────────────

    private void NapBoDungSan_Click(object sender, RoutedEventArgs e)
    {
        var soKieu = WallLayerBootstrap.NapBoDungSanChoPhien(_styles);
        // The call returns how many styles were added; 0 means the drawing already had the full
        // set.
        TrangThai.Text = soKieu > 0
            ? string.Format(Chuoi("Style_DaNapFmt", "Đã nạp {0} kiểu tường Việt Nam và danh mục vật liệu đi kèm."), soKieu)
            : Chuoi("Style_DaDuBo", "Bản vẽ đã có đủ bộ kiểu tường Việt Nam.");
        NapDanhSach();      // kiểu vừa nạp nằm ngay trong danh sách, không phải mở lại cửa sổ
    }

    // ── Đặt làm hiện hành / đóng ─────────────────────────────────────────

    private void SetCurrent_Click(object sender, RoutedEventArgs e)
    {
        // Tabs 0, 1 and 2 map to wall, door and window; with nothing selected on the active tab,
        // no current style changes.
        if (Tabs.SelectedIndex == 0 && WallList.SelectedIndex >= 0)
            _styles.CurrentWallStyle = _styles.Walls[WallList.SelectedIndex].Name;
        else if (Tabs.SelectedIndex == 1 && DoorList.SelectedIndex >= 0)
            _styles.CurrentDoorStyle = _styles.Doors[DoorList.SelectedIndex].Name;
        else if (Tabs.SelectedIndex == 2 && WindowList.SelectedIndex >= 0)
            _styles.CurrentWindowStyle = _styles.Windows[WindowList.SelectedIndex].Name;
        // Rebuilding moves the "* " marker to the new current style.
        NapDanhSach();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Chữ trong ô đang gõ (chưa đổi dòng) phải được nhận trước khi hiện hành được đặt.
        WallLayerGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);

        // Bấm OK là xác nhận kiểu hiện hành vẽ tiếp theo:
        // không bắt phải bấm thêm "Đặt làm hiện hành" — nút đó vẫn còn, chỉ đồng bộ cùng lúc OK.
        SetCurrent_Click(sender, e);
        // Setting DialogResult closes a window shown with ShowDialog and makes that call return
        // true.
        DialogResult = true;
    }
}

// Một dòng của bảng cấu tạo lớp — bọc WallLayer để ràng buộc trực tiếp vào lưới, vẫn đọc chính
// thuộc tính của lớp đó (không sao chép vào chỗ nào khác); đổi giá trị nào cũng báo lại cửa sổ
// để cập nhật tổng bề dày.
public sealed class LopRow : System.ComponentModel.INotifyPropertyChanged
{
    /// <summary>
    /// The wrapped layer; every property reads and writes it directly.
    /// </summary>
    WallLayer lop;
    /// <summary>
    /// The window's refresh callback, run after every property change.
    /// </summary>
    Action doiRoi;
    /// <summary>
    /// Role labels in MoiVaiTro order; a label's position is its role's position.
    /// </summary>
    IReadOnlyList<string> tenVaiTro;

    public LopRow(WallLayer lop, Action doiRoi, IReadOnlyList<string> tenVaiTro)
    {
        this.lop = lop;
        this.doiRoi = doiRoi;
        this.tenVaiTro = tenVaiTro;
    }

    public double BeDayMm
    {
        get => lop.ThicknessMm;
        set
        {
            // A zero or negative entry is ignored, but the change notice still fires, so the grid
            // re-reads and shows the old thickness.
            if (value > 0) lop.ThicknessMm = value;     // chỉ nhận bề dày dương
            Bao();
        }
    }

    public string VatLieu
    {
        get => lop.MaterialName;
        // Null becomes an empty name and surrounding spaces are trimmed; the same applies to
        // MauTo.
        set { lop.MaterialName = (value ?? "").Trim(); Bao(); }
    }

    public string VaiTro
    {
        get
        {
            // The role's position in MoiVaiTro picks the label, e.g. the second role shows the
            // second label; a role not found or beyond the label list falls back to MaTat.
            var viTri = WallLayerText.MoiVaiTro.ToList().IndexOf(lop.Role);
            return viTri >= 0 && viTri < tenVaiTro.Count ? tenVaiTro[viTri] : WallLayerText.MaTat(lop.Role);
        }
        set
        {
            // Reverse lookup by label position; unmatched text leaves the role unchanged, while
            // the notice still fires so the cell shows the current label.
            var viTri = tenVaiTro.ToList().IndexOf(value ?? "");
            if (viTri >= 0 && viTri < WallLayerText.MoiVaiTro.Count) lop.Role = WallLayerText.MoiVaiTro[viTri];
            Bao();
        }
    }

    public string MauTo
    {
        get => lop.PlanHatch;
        set { lop.PlanHatch = (value ?? "").Trim(); Bao(); }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// CallerMemberName supplies the calling property's name, e.g. "BeDayMm", so the grid refreshes
    /// that cell before the window recomputes totals.
    /// </summary>
    private void Bao([System.Runtime.CompilerServices.CallerMemberName] string? ten = null)
    {
        PropertyChanged?.Invoke(this, new(ten));
        doiRoi();
    }
}
