/*
 * Lets the user edit drafting settings and app options in one dialog, then writes the changes back
 * on OK or Apply. The constructor sets every caption and builds the object-snap checkboxes, links
 * each slider to its preview or text box, and then calls Nap. Nap fills the controls from a fresh
 * OptionsForm and records the loaded state of the theme, the snap modes and the template path. Ghi
 * reads the controls back with DocDieuKhien and validates them. It marks any bad fields in red, or
 * else writes the settings, Options, snap modes and template path. It then reloads and raises
 * DaGhi. The shared flag _dangNap silences the change handlers while controls are filled by code.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using Microsoft.Win32;

namespace GalbeLix.App;

public partial class OptionsWindow : Window
{
    public const int TrangTep = 0;
    public const int TrangHienThi = 1;
    public const int TrangMoLuu = 2;
    public const int TrangNguoiDung = 3;
    public const int TrangVe = 4;
    public const int TrangChon = 5;

    /// <summary>
    /// Shared with the caller and written in place by Ghi through OptionsForm.GhiVao and the
    /// snap-mode assignment.
    /// </summary>
    private readonly DraftingSettings _settings;
    /// <summary>
    /// One checkbox per snap mode, keyed by mode. BuildOsnapChecks fills it, Nap sets the boxes
    /// from it and Ghi reads them through it.
    /// </summary>
    private readonly Dictionary<OsnapMode, CheckBox> _osnapBoxes = new();
    /// <summary>
    /// Replaced by a new form on every Nap. The constructor's call to Nap sets it before any
    /// handler or preview can use it.
    /// </summary>
    private OptionsForm _form = null!;
    /// <summary>
    /// Snap flags as last loaded. Ghi assigns _settings.OsnapModes only when the combined checkbox
    /// state differs from this.
    /// </summary>
    private OsnapMode _osnapGoc;
    /// <summary>
    /// True while code, not the user, is setting controls. Slider and text handlers then skip
    /// redrawing and syncing so they don't feed values back into each other.
    /// </summary>
    private bool _dangNap;
    /// <summary>
    /// Template path as last loaded. Ghi writes MauBanVe.MauMacDinh only when the box text differs
    /// from it.
    /// </summary>
    private string _mauQnewGoc = "";
    /// <summary>
    /// Theme as last loaded, true meaning dark. Ghi calls the theme callback only when the combo
    /// choice differs from this.
    /// </summary>
    private bool _giaoDienToiGoc = true;
    private System.Action<bool>? _doiGiaoDienToi;       // null — hop thoai danh mo ngoai ngu canh chu de

    public AppOptions Options { get; private set; }
    public OptionsForm Form => _form;

    public OptionsWindow(AppOptions options, DraftingSettings settings)
    {
        // Order matters. Controls must exist first, and DatChu refills both combos before Nap
        // selects their real indices. The handlers from NoiSuKien are already attached when Nap
        // runs but stay quiet because Nap sets _dangNap.
        InitializeComponent();
        Options = options;
        _settings = settings;
        DatChu();
        BuildOsnapChecks();
        NoiSuKien();
        Nap();
    }

    /// <summary>Phát sau mỗi lần ghi thành công (OK hoặc Áp dụng).</summary>
    public event EventHandler? DaGhi;

    /// <summary>
    /// The theme combo is usable only while a callback is set. Nap repeats this check on every
    /// load.
    /// </summary>
    public Action<bool>? DoiGiaoDienToi
    {
        get => _doiGiaoDienToi;
        set
        {
            _doiGiaoDienToi = value;
            GiaoDienCombo.IsEnabled = value != null;
        }
    }

    /// <summary>
    /// Right-click codes in the same order as the items DatChu adds to RightClickCombo, so a combo
    /// index maps straight to a code and back.
    /// </summary>
    private static readonly string[] MaChuotPhai = { "Enter", "ContextMenu" };

    /// <summary>Chữ UI lấy từ tài nguyên; thiếu khóa thì dùng chữ mặc định.</summary>
    private string Chuoi(string khoa, string macDinh) =>
        TryFindResource(khoa) is string s ? s : macDinh;

    /// <summary>
    /// Every caption comes from resources, with the Vietnamese text as a fallback. The two combos
    /// are cleared and refilled here, so their item order defines what each index means.
    /// </summary>
    private void DatChu()
    {
        Title = Chuoi("Opt_TieuDe", "Tuỳ chọn");
        TheTep.Header = Chuoi("Opt_TheTep", "Tệp");
        TheHienThi.Header = Chuoi("Opt_TheHienThi", "Hiển thị");
        TheMoLuu.Header = Chuoi("Opt_TheMoLuu", "Mở và lưu");
        TheNguoiDung.Header = Chuoi("Opt_TheNguoiDung", "Tuỳ biến người dùng");
        TheVe.Header = Chuoi("Opt_TheVe", "Vẽ");
        TheChon.Header = Chuoi("Opt_TheChon", "Chọn đối tượng");
        NhanTep.Text = Chuoi("Opt_NhanTep", "Đường dẫn tìm kiếm, tên tệp và vị trí tệp:");
        NutTuyBien.Header = Chuoi("Opt_NhomTuyBien", "Tệp tuỳ biến");
        NhanPgp.Text = Chuoi("Opt_NhanPgp", "Tệp alias lệnh (.pgp) — gõ REINIT P để nạp lại");
        PgpDuyetBtn.Content = Chuoi("Opt_NutDuyet", "Duyệt…");
        NutTuLuuTep.Header = Chuoi("Opt_NhomTuLuuTep", "Vị trí lưu tự động");
        NhanThuMucTuLuu.Text = Chuoi("Opt_NhanThuMucTuLuu",
            "Thư mục lưu tự động và phục hồi — để trống: mặc định");
        ThuMucTuLuuDuyetBtn.Content = Chuoi("Opt_NutDuyet", "Duyệt…");
        NutMau.Header = Chuoi("Opt_NhomMau", "Thiết lập mẫu");
        NhanMauQnew.Text = Chuoi("Opt_NhanMauQnew",
            "Mẫu cho bản vẽ mới (QNEW, Ctrl+N) — để trống: bộ mặc định");
        MauDuyetBtn.Content = Chuoi("Opt_NutDuyet", "Duyệt…");
        NhomPhanTu.Header = Chuoi("Opt_NhomPhanTu", "Thành phần cửa sổ");
        NhanGiaoDien.Text = Chuoi("Opt_NhanGiaoDien", "Chủ đề màu");
        // Item order is relied on elsewhere: index 0 means dark and index 1 means light, both in
        // Nap and in Ghi.
        GiaoDienCombo.Items.Clear();
        GiaoDienCombo.Items.Add(Chuoi("Opt_GiaoDienToi", "Tối"));
        GiaoDienCombo.Items.Add(Chuoi("Opt_GiaoDienSang", "Sáng"));
        HienTheFileBox.Content = Chuoi("Opt_HienTheFile", "Hiện thẻ tệp");
        NutMauHienThi.Content = Chuoi("Opt_NutMau", "Màu…");
        NhomLayout.Header = Chuoi("Opt_NhomLayout", "Thành phần layout");
        HienTheLayoutBox.Content = Chuoi("Opt_HienTheLayout", "Hiện thẻ Layout và Model");
        NhomDoPhanGiai.Header = Chuoi("Opt_NhomDoPhanGiai", "Độ phân giải hiển thị");
        NhanDoMin.Text = Chuoi("Opt_NhanDoMin", "Độ mịn cung và đường tròn");
        NhomHieuNang.Header = Chuoi("Opt_NhomHieuNang", "Hiệu năng hiển thị");
        TamDacBox.Content = Chuoi("Opt_TamDac", "Tô đặc vùng tô");
        ChiKhungChuBox.Content = Chuoi("Opt_ChiKhungChu", "Chỉ hiện khung bao của chữ");
        NhomConTro.Header = Chuoi("Opt_NhanConTro", "Cỡ con trỏ (% màn hình, 1–100)");
        NhomMo.Header = Chuoi("Opt_NhomMo", "Điều khiển độ mờ");
        NhanMoSua.Text = Chuoi("Opt_NhanMoSua", "Sửa tại chỗ và đối tượng ghi chú");
        FileDiaBox.Content = Chuoi("Opt_DungHopThoaiTep", "Dùng hộp thoại chọn tệp (FILEDIA)");
        NhomAnToan.Header = Chuoi("Opt_NhomAnToan", "Phòng ngừa mất tệp");
        NhanTuLuu.Text = Chuoi("Opt_NhanTuLuu", "Khoảng tự lưu (phút, 0 = tắt)");
        NhomChuotPhai.Header = Chuoi("Opt_NhomChuotPhai", "Tuỳ biến chuột phải");
        NhanChuotPhai.Text = Chuoi("Opt_NhanChuotPhai", "Chuột phải làm gì");
        // Items follow the MaChuotPhai order. Index 0 is selected only as a default until Nap maps
        // the stored code.
        RightClickCombo.Items.Clear();
        RightClickCombo.Items.Add(Chuoi("Opt_ChuotPhaiEnter", "Enter"));
        RightClickCombo.Items.Add(Chuoi("Opt_ChuotPhaiTrinhDon", "Trình đơn ngữ cảnh"));
        RightClickCombo.SelectedIndex = 0;
        NhomKienTruc.Header = Chuoi("Opt_NhomKienTruc", "Mặc định kiến trúc");
        NhanCaoTuong.Text = Chuoi("Opt_NhanCaoTuong", "Chiều cao tường mặc định (mm)");
        NhanCaoChuGhiChu.Text = Chuoi("Opt_NhanCaoChuGhiChu", "Cao chữ ghi chú (mm)");
        NhomAutoSnap.Header = Chuoi("Opt_NhomAutoSnap", "Thiết lập dấu bắt điểm");
        DauBatBox.Content = Chuoi("Opt_DauBat", "Dấu");
        NamChamBox.Content = Chuoi("Opt_NamCham", "Nam châm");
        ChuKieuBatBox.Content = Chuoi("Opt_ChuKieuBat", "Hiện chú thích bắt điểm");
        OApBoxBox.Content = Chuoi("Opt_OApBox", "Hiện ô khẩu độ bắt điểm");
        NutMauBatDiem.Content = Chuoi("Opt_NutMau", "Màu…");
        NhomCoDauBat.Header = Chuoi("Opt_NhomCoDauBat", "Cỡ dấu bắt điểm");
        NhomTuyChonBatDiem.Header = Chuoi("Opt_NhomTuyChonBatDiem", "Tuỳ chọn bắt điểm");
        BoQuaHatchBox.Content = Chuoi("Opt_BoQuaHatch", "Bỏ qua vùng tô hatch");
        NhomKieuBat.Header = Chuoi("Opt_NhanBatDiem", "Bắt điểm");
        NhomAutoTrack.Header = Chuoi("Opt_NhomAutoTrack", "Thiết lập dò theo");
        VectorCucBox.Content = Chuoi("Opt_VectorCuc", "Hiện đường dò polar");
        VectorToanManBox.Content = Chuoi("Opt_VectorToanMan", "Hiện đường dò toàn màn hình");
        ChuTheoDoiBox.Content = Chuoi("Opt_ChuTheoDoi", "Hiện chú thích dò theo");
        NhomThuDiem.Header = Chuoi("Opt_NhomThuDiem", "Thu điểm gióng");
        ThuTuDongRadio.Content = Chuoi("Opt_ThuTuDong", "Tự động");
        ThuGiuShiftRadio.Content = Chuoi("Opt_ThuGiuShift", "Giữ Shift để thu");
        NhomKhauDo.Header = Chuoi("Opt_NhomKhauDo", "Cỡ khẩu độ");
        NhomOBat.Header = Chuoi("Opt_NhomOBat", "Cỡ ô bắt vật");
        NhomCheDoChon.Header = Chuoi("Opt_NhomCheDoChon", "Chế độ chọn");
        ChonTruocBox.Content = Chuoi("Opt_ChonTruoc", "Chọn trước, lệnh sau");
        ShiftDeThemBox.Content = Chuoi("Opt_ShiftDeThem", "Giữ Shift để thêm vào tập chọn");
        GomNhomBox.Content = Chuoi("Opt_GomNhom", "Chọn theo nhóm đối tượng");
        KhungNgamBox.Content = Chuoi("Opt_KhungNgam", "Khung chọn ngầm");
        KeoLassoBox.Content = Chuoi("Opt_KeoLasso", "Bấm giữ và kéo để chọn lasso");
        NhomCoGrip.Header = Chuoi("Opt_NhomCoGrip", "Cỡ grip");
        NhomGrip.Header = Chuoi("Opt_NhomGrip", "Grip");
        NutMauGrip.Content = Chuoi("Opt_NutMauGrip", "Màu grip…");
        HienGripBox.Content = Chuoi("Opt_HienGrip", "Hiện grip");
        GripTrongKhoiBox.Content = Chuoi("Opt_GripTrongKhoi", "Hiện grip trong khối");
        NhanGioiHanGrip.Text = Chuoi("Opt_GioiHanGrip", "Giới hạn số đối tượng hiện grip");
        NutOK.Content = Chuoi("Opt_NutOK", "OK");
        NutHuy.Content = Chuoi("Opt_NutHuy", "Hủy");
        NutApDung.Content = Chuoi("Opt_NutApDung", "Áp dụng");
    }

    /// <summary>
    /// Builds one checkbox per entry in OsnapModeCatalog.Live and ticks it when that mode's flag is
    /// set in the current settings. Both the panel and the map are cleared first, so a rebuild
    /// doesn't add duplicates.
    /// </summary>
    private void BuildOsnapChecks()
    {
        OsnapModesHost.Children.Clear();
        _osnapBoxes.Clear();
        var nhan = Brushes.White;
        foreach (var item in OsnapModeCatalog.Live)
        {
            // Mã gõ tắt và nhãn cho từng kiểu bắt điểm.
            var hop = new CheckBox { Content = $"{item.Code}  {item.Label}", Foreground = nhan, IsChecked = _settings.OsnapModes.HasFlag(item.Mode), Margin = new Thickness(0, 3, 8, 3) };
            _osnapBoxes[item.Mode] = hop;
            OsnapModesHost.Children.Add(hop);
        }
    }

    /// <summary>Đổ mọi giá trị lên mặt trang — được gọi lúc mở và sau mỗi lần ghi.</summary>
    private void Nap()
    {
        // Set before any control is touched, so the ValueChanged and TextChanged handlers below do
        // nothing during the load.
        _dangNap = true;
        // A fresh form is read from the settings plus two app options. Edits not yet written are
        // dropped, which is why Ghi only reloads after a successful write.
        _form = OptionsForm.Doc(_settings, Options.AnnotateTextHeightMm, Options.RightClickMode);
        DauBatBox.IsChecked = _form.DauBat;
        NamChamBox.IsChecked = _form.NamCham;
        ChuKieuBatBox.IsChecked = _form.ChuKieuBat;
        OApBoxBox.IsChecked = _form.OApBox;
        // The slider's maximum is raised to the stored value so it isn't clamped. A stored size of
        // 26 gives Maximum 26 and Value 26, while 10 leaves Maximum at 20.
        CoDauBatSlider.Maximum = Math.Max(20, _form.CoDauBat);   // bản vẽ kéo cỡ dấu lên quá 20
        CoDauBatSlider.Value = _form.CoDauBat;
        KhauDoSlider.Value = _form.KhauDo;
        BoQuaHatchBox.IsChecked = _form.BoQuaHatch;
        VectorCucBox.IsChecked = _form.VectorCuc;
        VectorToanManBox.IsChecked = _form.VectorToanMan;
        ChuTheoDoiBox.IsChecked = _form.ChuTheoDoi;
        // The two radios are set as opposites, so exactly one of them is checked.
        ThuTuDongRadio.IsChecked = !_form.BatDiemKhiGiuShift;
        ThuGiuShiftRadio.IsChecked = _form.BatDiemKhiGiuShift;
        _osnapGoc = _settings.OsnapModes;
        foreach (var (mode, box) in _osnapBoxes) box.IsChecked = _osnapGoc.HasFlag(mode);
        int obat = _form.OBatVat;
        // The slider shows the value clamped to 1–50, while the form keeps the raw value.
        // DocDieuKhien relies on this to keep an out-of-range value unless the slider is moved.
        OBatSlider.Value = Math.Clamp(obat, 1, 50);
        ChonTruocBox.IsChecked = _form.ChonTruoc;
        ShiftDeThemBox.IsChecked = _form.ShiftDeThem;
        GomNhomBox.IsChecked = _form.NhomDoiTuong;
        KhungNgamBox.IsChecked = _form.KhungChonNgam;
        KeoLassoBox.IsChecked = _form.KeoLasso;
        CoGripSlider.Value = _form.CoGrip;
        HienGripBox.IsChecked = _form.HienGrip;
        GripTrongKhoiBox.IsChecked = _form.GripTrongKhoi;
        GioiHanGripBox.Text = _form.GioiHanGrip;
        // Rechecked on each load so the combo matches whether a theme callback is currently set.
        GiaoDienCombo.IsEnabled = DoiGiaoDienToi != null;
        _giaoDienToiGoc = ColorTheme.IsDark;                 // trang này đổi hẳn chủ đề
        GiaoDienCombo.SelectedIndex = _giaoDienToiGoc ? 0 : 1;
        HienTheFileBox.IsChecked = _form.HienTheFile;
        HienTheLayoutBox.IsChecked = _form.HienTheLayout;
        DoMinBox.Text = _form.DoMinVongTron;
        TamDacBox.IsChecked = _form.TamDac;
        ChiKhungChuBox.IsChecked = _form.ChiKhungChu;
        // The slider shows the clamped cursor size, but the box gets the form's text. Because
        // _dangNap is set, the box's TextChanged does not move the slider back.
        int cong = _settings.CursorSize;
        CursorSizeSlider.Value = Math.Clamp(cong, 1, 100);
        CursorSizeBox.Text = _form.CoConTro;                // văn bản gốc
        // Same pattern for the fade control, clamped to 0–90 for the slider only.
        MoSuaSlider.Value = Math.Clamp(_settings.XFadeCtl, 0, 90);
        MoSuaBox.Text = _form.MoSuaTaiCho;                  // văn bản gốc
        FileDiaBox.IsChecked = _form.DungHopThoaiTep;
        SaveTimeBox.Text = _form.TuLuuPhut;
        // A code not in MaChuotPhai gives -1, which falls back to index 0, Enter.
        int cp = Array.IndexOf(MaChuotPhai, _form.ChuotPhai);
        RightClickCombo.SelectedIndex = cp >= 0 ? cp : 0;
        WallHeightBox.Text = _form.CaoTuongMacDinh;
        AnnotateHeightBox.Text = _form.CaoChuGhiChu;
        PgpPathBox.Text = _form.TepAlias;
        ThuMucTuLuuBox.Text = _form.ThuMucTuLuu;
        // A null default template shows as an empty box and is recorded as "" for the comparison
        // in Ghi.
        _mauQnewGoc = MauBanVe.MauMacDinh ?? "";
        MauQnewBox.Text = _mauQnewGoc;
        // The flag is cleared before the preview is drawn. Red borders left over from a failed
        // save are removed.
        _dangNap = false;
        VeXemTruoc();
        XoaDanhDauLoi();
    }

    /// <summary>Đọc bảng điều khiển về lại form — gọi trước mọi lần kiểm tra và ghi.</summary>
    private void DocDieuKhien()
    {
        // A checkbox left in the indeterminate state (null) is read as false by the == true test.
        _form.DauBat = DauBatBox.IsChecked == true;
        _form.NamCham = NamChamBox.IsChecked == true;
        _form.ChuKieuBat = ChuKieuBatBox.IsChecked == true;
        _form.OApBox = OApBoxBox.IsChecked == true;
        // Slider values are rounded to whole numbers, so 7.6 becomes 8.
        _form.CoDauBat = (int)Math.Round(CoDauBatSlider.Value);
        _form.KhauDo = (int)Math.Round(KhauDoSlider.Value);
        _form.BoQuaHatch = BoQuaHatchBox.IsChecked == true;
        _form.VectorCuc = VectorCucBox.IsChecked == true;
        _form.VectorToanMan = VectorToanManBox.IsChecked == true;
        _form.ChuTheoDoi = ChuTheoDoiBox.IsChecked == true;
        _form.BatDiemKhiGiuShift = ThuGiuShiftRadio.IsChecked == true;
        // The pickbox size is written only when the slider differs from the clamped stored value.
        // For example, a stored 80 shows as 50. Saving untouched compares 50 with clamp(80)=50 and
        // keeps 80, while moving the slider to 30 writes 30.
        if ((int)Math.Round(OBatSlider.Value) != Math.Clamp(_form.OBatVat, 1, 50))
            _form.OBatVat = (int)Math.Round(OBatSlider.Value);
        _form.ChonTruoc = ChonTruocBox.IsChecked == true;
        _form.ShiftDeThem = ShiftDeThemBox.IsChecked == true;
        _form.NhomDoiTuong = GomNhomBox.IsChecked == true;
        _form.KhungChonNgam = KhungNgamBox.IsChecked == true;
        _form.KeoLasso = KeoLassoBox.IsChecked == true;
        _form.CoGrip = (int)Math.Round(CoGripSlider.Value);
        _form.HienGrip = HienGripBox.IsChecked == true;
        _form.GripTrongKhoi = GripTrongKhoiBox.IsChecked == true;
        // Text fields are copied raw, with null treated as empty. Range checks happen later in
        // OptionsForm.KiemTra.
        _form.GioiHanGrip = GioiHanGripBox.Text ?? "";
        _form.HienTheFile = HienTheFileBox.IsChecked == true;
        _form.HienTheLayout = HienTheLayoutBox.IsChecked == true;
        _form.DoMinVongTron = DoMinBox.Text ?? "";
        _form.TamDac = TamDacBox.IsChecked == true;
        _form.ChiKhungChu = ChiKhungChuBox.IsChecked == true;
        _form.CoConTro = CursorSizeBox.Text ?? "";
        _form.MoSuaTaiCho = MoSuaBox.Text ?? "";
        _form.DungHopThoaiTep = FileDiaBox.IsChecked == true;
        _form.TuLuuPhut = SaveTimeBox.Text ?? "";
        // An index of -1 (nothing selected) is clamped to 0, so the code written is Enter.
        int chiSo = Math.Clamp(RightClickCombo.SelectedIndex, 0, MaChuotPhai.Length - 1);
        _form.ChuotPhai = MaChuotPhai[chiSo];
        _form.CaoTuongMacDinh = WallHeightBox.Text ?? "";
        _form.CaoChuGhiChu = AnnotateHeightBox.Text ?? "";
        // Only the two path fields are trimmed before validation.
        _form.TepAlias = (PgpPathBox.Text ?? "").Trim();
        _form.ThuMucTuLuu = (ThuMucTuLuuBox.Text ?? "").Trim();
    }

    /// <summary>
    /// Returns true only when validation and the write both succeed. Nothing is written, not even
    /// the theme, when KiemTra reports errors.
    /// </summary>
    private bool Ghi()
    {
        DocDieuKhien();
        var loi = _form.KiemTra();
        XoaDanhDauLoi();
        if (loi.Count > 0) { DanhDauLoi(loi); return false; }
        // Any index other than 1 counts as dark, including -1 for no selection.
        bool toi = GiaoDienCombo.SelectedIndex != 1;
        if (DoiGiaoDienToi != null && toi != _giaoDienToiGoc)
        {
            DoiGiaoDienToi(toi);
        }
        // Collects the values that belong to AppOptions rather than the drafting settings. A null
        // field leaves the matching option unchanged.
        var da = new OptionsForm.AppGhi();
        // On failure the method returns without reloading, so the controls keep what the user
        // typed.
        if (!_form.GhiVao(_settings, da)) return false;
        if (da.CaoChuGhiChuMm is { } cj) Options.AnnotateTextHeightMm = cj;
        if (da.ChuotPhai is { } cuotPhai) Options.RightClickMode = cuotPhai;

        {
            // Merges the (mode, checked) pairs into one flag set and assigns it only when it
            // differs from the loaded snapshot.
            var kieuBat = OsnapModeCatalog.Combine(_osnapBoxes.Select(kv => (kv.Key, kv.Value.IsChecked == true)));
            if (kieuBat != _osnapGoc) _settings.OsnapModes = kieuBat;
        }

        // The raw box text is compared with the loaded path, so clearing the box writes an empty
        // string.
        if (MauQnewBox.Text != _mauQnewGoc) MauBanVe.MauMacDinh = MauQnewBox.Text;

        // The reload refreshes the form and all loaded snapshots, so a second Apply with no edits
        // writes nothing further. The event is raised after the controls show the saved state.
        Nap();
        DaGhi?.Invoke(this, EventArgs.Empty);
        return true;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The dialog closes only on a successful save. On failure it stays open with the bad
        // fields marked.
        if (Ghi()) DialogResult = true;
    }

    /// <summary>
    /// Apply keeps the window open. The result is shown only through the red marks and the error
    /// label.
    /// </summary>
    private void ApDung_Click(object sender, RoutedEventArgs e) => Ghi();

    private void Huy_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>Esc đóng hộp thoại như nút Hủy.</summary>
    private void Hop_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        DialogResult = false;
        // Marking the key handled stops Escape from reaching other handlers once the dialog has
        // closed.
        e.Handled = true;
    }

    // ------------------------------------------------------------------
    // Các ô được kiểm tra: tên trường, ô nhập và thẻ chứa ô.
    private (string Ten, Control O, TabItem The)[] CacOSo => new (string, Control, TabItem)[]
    {
        ("CoConTro", CursorSizeBox, TheHienThi),
        ("DoMinVongTron", DoMinBox, TheHienThi),
        ("MoSuaTaiCho", MoSuaBox, TheHienThi),
        ("GioiHanGrip", GioiHanGripBox, TheChon),
        ("TuLuuPhut", SaveTimeBox, TheMoLuu),
        ("CaoTuongMacDinh", WallHeightBox, TheNguoiDung),
        ("CaoChuGhiChu", AnnotateHeightBox, TheNguoiDung),
        ("TepAlias", PgpPathBox, TheTep),
        ("ThuMucTuLuu", ThuMucTuLuuBox, TheTep),
    };

    /// <summary>
    /// Red border brush shared by every field that fails validation.
    /// </summary>
    private static readonly Brush VienLoi = new SolidColorBrush(Color.FromRgb(0xE5, 0x39, 0x35));

    private void XoaDanhDauLoi()
    {
        // ClearValue drops the local red brush so the border falls back to its style or default,
        // instead of being set to a fixed color.
        foreach (var (_, o, _) in CacOSo) o.ClearValue(Control.BorderBrushProperty);
        NhanLoi.Text = "";
    }

    /// <summary>
    /// Each name in loi is matched against the field names in CacOSo, and every match gets a red
    /// border. The tab of the first match in table order is selected. For example, errors in
    /// TuLuuPhut and CoConTro open the display tab, because CoConTro comes first.
    /// </summary>
    private void DanhDauLoi(IReadOnlyList<string> loi)
    {
        TabItem? the = null;
        foreach (var (node, o, th) in CacOSo)
            if (loi.Contains(node)) { o.BorderBrush = VienLoi; the ??= th; }
        NhanLoi.Text = Chuoi("Opt_BaoSai", "Có giá trị ngoài khoảng cho phép — sửa các ô viền đỏ.");
        if (the != null) CacThe.SelectedItem = the;          // chuyển sang trang có lỗi
    }

    // ------------------------------------------------------------------
    // Xem trước: slider cập nhật ô số, ô số kéo slider.
    private void NoiSuKien()
    {
        // Redrawing on every move keeps the preview squares in step with the sliders. This is
        // skipped while Nap fills the controls.
        CoDauBatSlider.ValueChanged += (_, _) => { if (!_dangNap) VeXemTruoc(); };
        KhauDoSlider.ValueChanged += (_, _) => { if (!_dangNap) VeXemTruoc(); };
        OBatSlider.ValueChanged += (_, _) => { if (!_dangNap) VeXemTruoc(); };
        CoGripSlider.ValueChanged += (_, _) => { if (!_dangNap) VeXemTruoc(); };
        // The slider writes its rounded value as invariant digits into the box. The box's
        // TextChanged then calls DongBoOTrang, which sets the slider under _dangNap, so the
        // slider's handler does not write the text again.
        CursorSizeSlider.ValueChanged += (_, _) =>
        { if (!_dangNap) CursorSizeBox.Text = ((int)Math.Round(CursorSizeSlider.Value)).ToString(CultureInfo.InvariantCulture); };
        CursorSizeBox.TextChanged += (_, _) => DongBoOTrang(CursorSizeBox, CursorSizeSlider);
        MoSuaSlider.ValueChanged += (_, _) =>
        { if (!_dangNap) MoSuaBox.Text = ((int)Math.Round(MoSuaSlider.Value)).ToString(CultureInfo.InvariantCulture); };
        MoSuaBox.TextChanged += (_, _) => DongBoOTrang(MoSuaBox, MoSuaSlider);
    }

    /// <summary>
    /// Copies a typed number into the slider. NumberStyles.None accepts only plain digits after
    /// trimming. "12" moves the slider to 12, while "-5", "12.5" or a value outside Minimum–Maximum
    /// leave it where it is. Setting _dangNap around the change stops the slider handler from
    /// rewriting the text, for example turning "007" into "7".
    /// </summary>
    private void DongBoOTrang(TextBox o, Slider s)
    {
        if (_dangNap) return;
        if (int.TryParse(o.Text?.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out var v)
            && v >= s.Minimum && v <= s.Maximum)
        {
            _dangNap = true; s.Value = v; _dangNap = false;
        }
    }

    /// <summary>
    /// Unpacks 0xRRGGBB, and the byte casts keep the low eight bits of each shift. For example,
    /// 0xFF8000 gives 255, 128, 0.
    /// </summary>
    private static Brush Co(int rgb) => new SolidColorBrush(
        Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));

    /// <summary>
    /// Turns a palette color index into a brush through AciPalette.
    /// </summary>
    private static Brush CoAci(int aci)
    {
        var (r, g, b) = AciPalette.Rgb(aci);
        return new SolidColorBrush(Color.FromRgb(r, g, b));
    }

    /// <summary>
    /// Centers a square of side canh on (28, 28), the middle of the 56-unit preview canvases. A
    /// side of 20 is placed at left 18, top 18.
    /// </summary>
    private static Rectangle HinhVuong(double canh, Brush vien, Brush ruot, double day = 1.5)
    {
        var r = new Rectangle { Width = canh, Height = canh, Stroke = vien, Fill = ruot, StrokeThickness = day };
        Canvas.SetLeft(r, 28 - canh / 2);
        Canvas.SetTop(r, 28 - canh / 2);
        return r;
    }

    /// <summary>
    /// Each canvas is cleared and redrawn. The marker, pickbox and grip squares use twice the
    /// slider value as their side, while the aperture uses the value directly. A marker value of 10
    /// draws a 20-unit square in the form's marker color.
    /// </summary>
    private void VeXemTruoc()
    {
        if (XemTruocDauBat == null) return;
        XemTruocDauBat.Children.Clear();
        XemTruocDauBat.Children.Add(HinhVuong(CoDauBatSlider.Value * 2, Co(_form.MauDauBat), Brushes.Transparent));
        XemTruocKhauDo.Children.Clear();
        var khungMo = new SolidColorBrush(Color.FromRgb(0xC8, 0xC8, 0xC8));   // chữ thập mờ qua vùng bắt
        XemTruocKhauDo.Children.Add(new Line { X1 = 0, Y1 = 28, X2 = 56, Y2 = 28, Stroke = khungMo, StrokeThickness = 1 });
        XemTruocKhauDo.Children.Add(new Line { X1 = 28, Y1 = 0, X2 = 28, Y2 = 56, Stroke = khungMo, StrokeThickness = 1 });
        XemTruocKhauDo.Children.Add(HinhVuong(KhauDoSlider.Value, new SolidColorBrush(Color.FromRgb(0x88, 0x88, 0x88)), Brushes.Transparent, 1));
        XemTruocOBat.Children.Clear();
        XemTruocOBat.Children.Add(HinhVuong(OBatSlider.Value * 2, Brushes.White, Brushes.Transparent, 1));
        XemTruocCoGrip.Children.Clear();
        XemTruocCoGrip.Children.Add(HinhVuong(CoGripSlider.Value * 2, CoAci(_form.MauGripVien), CoAci(_form.MauGripNen), 1));
    }

    // ------------------------------------------------------------------
    // Màu: mở hộp màu, và vẽ lại xem trước vì có thể vừa đổi màu điểm bắt.
    private void MoHopMau(OptionsColorsWindow.Che che, OptionsColorsWindow.PhanTuMau dau)
    {
        // Modal, owned by this window, and given the current form along with the tab and element
        // to open on.
        new OptionsColorsWindow(_form, che, dau) { Owner = this }.ShowDialog();
        VeXemTruoc();
    }

    /// <summary>
    /// The display button opens the color dialog on the background element.
    /// </summary>
    private void MauHienThi_Click(object sender, RoutedEventArgs e) =>
        MoHopMau(OptionsColorsWindow.Che.HienThi, OptionsColorsWindow.PhanTuMau.Nen);

    /// <summary>
    /// Opens the display colors already pointed at the snap marker, whose color the marker preview
    /// uses.
    /// </summary>
    private void MauBatDiem_Click(object sender, RoutedEventArgs e) =>
        MoHopMau(OptionsColorsWindow.Che.HienThi, OptionsColorsWindow.PhanTuMau.DauBatDiem);

    /// <summary>
    /// Opens the grip page on the grip fill, one of the two colors the grip preview uses.
    /// </summary>
    private void MauGrip_Click(object sender, RoutedEventArgs e) =>
        MoHopMau(OptionsColorsWindow.Che.Grip, OptionsColorsWindow.PhanTuMau.GripNen);

    // ------------------------------------------------------------------
    // Duyệt tệp/thư mục.
    private void PgpDuyet_Click(object sender, RoutedEventArgs e)
    {
        // The filter pairs a label with its patterns. Cancelling the dialog leaves the box
        // unchanged.
        var hop = new OpenFileDialog { Filter = Chuoi("Opt_LocPgp", "Tệp alias") + " (*.pgp;*.txt)|*.pgp;*.txt|" + Chuoi("Opt_LocTatCa", "Tất cả tệp") + " (*.*)|*.*" };
        if (hop.ShowDialog() == true) PgpPathBox.Text = hop.FileName;
    }

    private void MauDuyet_Click(object sender, RoutedEventArgs e)
    {
        var hop = new OpenFileDialog
        {
            Filter = Chuoi("Opt_LocMau", "Mẫu bản vẽ") + " (*.zalletiat.json)|*.zalletiat.json|" + Chuoi("Opt_LocTatCa", "Tất cả tệp") + " (*.*)|*.*",
        };
        // Starts in the template folder only when that folder exists. Otherwise the dialog uses
        // its own default.
        if (System.IO.Directory.Exists(MauBanVe.ThuMucMau))
            hop.InitialDirectory = MauBanVe.ThuMucMau;
        if (hop.ShowDialog() == true) MauQnewBox.Text = hop.FileName;
    }

    private void ThuMucTuLuuDuyet_Click(object sender, RoutedEventArgs e)
    {
        var hop = new OpenFolderDialog();
        // Starts in the folder already typed when it exists. The chosen folder replaces the text
        // and is trimmed later by DocDieuKhien.
        if (!string.IsNullOrWhiteSpace(ThuMucTuLuuBox.Text) && System.IO.Directory.Exists(ThuMucTuLuuBox.Text))
            hop.InitialDirectory = ThuMucTuLuuBox.Text;
        if (hop.ShowDialog() == true) ThuMucTuLuuBox.Text = hop.FolderName;
    }
}
