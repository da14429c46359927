/*
 * Shows a modal dialog for editing a leader settings object (`ThietLapQLeader`) and gives back an
 * edited copy. The constructor keeps a `ChuanHoa` copy of the incoming settings in `_goc` and sets
 * every caption from resources, with English fallbacks. It then loads the values into the controls
 * and only after that enables the greying logic. `Ok_Click` checks the arrow size, rebuilds a
 * settings object from the controls and stores its `ChuanHoa` result in `KetQua`. Anything the
 * dialog cannot edit, such as `ChuDungLai`, is copied from `_goc`.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;

namespace GalbeLix.App;

/// <summary>
/// Hộp thoại Leader Settings. Cùng bố cục 3 tab như AutoCAD, nhưng chỉ tick/đổi được các tuỳ
/// chọn backend đã hỗ trợ — phần còn lại hiện mờ.
/// </summary>
public partial class QLeaderSettingsWindow : Window
{
    /// <summary>
    /// Baseline settings. Controls are filled from it, and any value that cannot be read back from
    /// the controls falls back to it.
    /// </summary>
    private readonly ThietLapQLeader _goc;
    /// <summary>
    /// Stays false while controls are being loaded, so `CapNhatTrangThai` does nothing until every
    /// control holds its starting value.
    /// </summary>
    private bool _sanSang;

    /// <summary>Thiết lập chuẩn hoá khi bấm OK; <c>null</c> nếu Huỷ.</summary>
    public ThietLapQLeader? KetQua { get; private set; }

    public QLeaderSettingsWindow(ThietLapQLeader hienHanh)
    {
        _goc = hienHanh.ChuanHoa();
        // The steps must run in this order: captions, then values, then the flag, and finally one
        // explicit state update, because event handlers can fire while `NapGiaTri` sets
        // `IsChecked`.
        InitializeComponent();
        DatChu();
        NapGiaTri();
        _sanSang = true;
        CapNhatTrangThai();
    }

    /// <summary>
    /// Falls back to the default text when the key is missing or the resource is not a string.
    /// </summary>
    private string Chuoi(string khoa, string macDinh) =>
        TryFindResource(khoa) as string ?? macDinh;

    private void DatChu()
    {
        Title = Chuoi("QLSet_TieuDe", "Leader Settings");
        TabChuThich.Header = Chuoi("QLSet_TabChuThich", "Annotation");
        TabDuongMuiTen.Header = Chuoi("QLSet_TabDuongMuiTen", "Leader Line & Arrow");
        TabNoiChu.Header = Chuoi("QLSet_TabNoiChu", "Attachment");

        NhomLoai.Header = Chuoi("QLSet_NhomLoai", "Annotation Type");
        LoaiMText.Content = Chuoi("QLSet_LoaiMText", "MText");
        LoaiChepVat.Content = Chuoi("QLSet_LoaiChepVat", "Copy an Object");
        LoaiDungSai.Content = Chuoi("QLSet_LoaiDungSai", "Tolerance");
        LoaiKhoi.Content = Chuoi("QLSet_LoaiKhoi", "Block Reference");
        LoaiKhong.Content = Chuoi("QLSet_Khong", "None");

        NhomMText.Header = Chuoi("QLSet_NhomMText", "MText options");
        HoiBeRong.Content = Chuoi("QLSet_HoiBeRong", "Prompt for width");
        CanTraiLuon.Content = Chuoi("QLSet_CanTraiLuon", "Always left justify");
        KhungChu.Content = Chuoi("QLSet_KhungChu", "Frame text");

        NhomDungLai.Header = Chuoi("QLSet_NhomDungLai", "Annotation Reuse");
        DungLaiKhong.Content = Chuoi("QLSet_Khong", "None");
        DungLaiKeTiep.Content = Chuoi("QLSet_DungLaiKeTiep", "Reuse Next");
        DungLaiHienTai.Content = Chuoi("QLSet_DungLaiHienTai", "Reuse Current");

        NhomDuong.Header = Chuoi("QLSet_NhomDuong", "Leader Line");
        DuongThang.Content = Chuoi("QLSet_Thang", "Straight");
        DuongCong.Content = Chuoi("QLSet_Cong", "Spline");

        NhomSoDiem.Header = Chuoi("QLSet_NhomSoDiem", "Number of Points");
        KhongGioiHan.Content = Chuoi("QLSet_KhongGioiHan", "No Limit");
        NhanToiDa.Text = Chuoi("QLSet_ToiDa", "Maximum");

        NhomMuiTen.Header = Chuoi("QLSet_NhomMuiTen", "Arrowhead");
        NhanCoMuiTen.Text = Chuoi("QLSet_CoMuiTen", "Arrow size (mm; 0 = by dimension style)");
        // Arrow list items follow the order of `KieuDauMutDuongDan.TatCa`, so a combo index
        // doubles as an index into that list.
        foreach (var muc in KieuDauMutDuongDan.TatCa)
            MuiTenCombo.Items.Add(muc.Ten);

        NhomGoc.Header = Chuoi("QLSet_NhomGoc", "Angle Constraints");
        NhanDoanDau.Text = Chuoi("QLSet_DoanDau", "First Segment");
        NhanDoanHai.Text = Chuoi("QLSet_DoanHai", "Second Segment");
        // Both angle combos get the same six items in the same order. Their indexes are cast
        // straight to `RangBuocGocQLeader` elsewhere, so the item order must match the enum
        // values.
        foreach (var cb in new[] { GocDauCombo, GocHaiCombo })
        {
            cb.Items.Add(Chuoi("QLSet_GocTuY", "Any angle"));
            cb.Items.Add(Chuoi("QLSet_GocNgang", "Horizontal"));
            cb.Items.Add("90°");
            cb.Items.Add("45°");
            cb.Items.Add("30°");
            cb.Items.Add("15°");
        }

        NhomNoiChu.Header = Chuoi("QLSet_NhomNoiChu", "Multi-line Text Attachment");
        NhanBenTrai.Text = Chuoi("QLSet_BenTrai", "Text on left side");
        NhanBenPhai.Text = Chuoi("QLSet_BenPhai", "Text on right side");
        NhanNoi1.Text = Chuoi("QLSet_NoiTrenTren", "Top of top line");
        NhanNoi2.Text = Chuoi("QLSet_NoiGiuaTren", "Middle of top line");
        NhanNoi3.Text = Chuoi("QLSet_NoiGiuaChu", "Middle of multi-line text");
        NhanNoi4.Text = Chuoi("QLSet_NoiGiuaDuoi", "Middle of bottom line");
        NhanNoi5.Text = Chuoi("QLSet_NoiDuoiDuoi", "Bottom of bottom line");
        GachChan.Content = Chuoi("QLSet_GachChan", "Underline bottom line");

        GhiChuMo.Text = Chuoi("QLSet_GhiChuMo",
            "Greyed-out options are not available in ZalleTia yet. They are shown so the layout stays familiar; the other options take effect on the next leader you draw.");

        NutOK.Content = Chuoi("QLSet_OK", "OK");
        NutHuy.Content = Chuoi("QLSet_Huy", "Cancel");
    }

    private void NapGiaTri()
    {
        (_goc.LoaiChuThich == LoaiChuThichQLeader.Khong ? LoaiKhong : LoaiMText).IsChecked = true;
        HoiBeRong.IsChecked = _goc.HoiBeRong;
        DungLaiKhong.IsChecked = _goc.DungLai == DungLaiChuThichQLeader.Khong;
        DungLaiKeTiep.IsChecked = _goc.DungLai == DungLaiChuThichQLeader.KeTiep;
        DungLaiHienTai.IsChecked = _goc.DungLai == DungLaiChuThichQLeader.HienTai;
        // "Reuse Current" can only be clicked if it is already the stored choice. Otherwise it
        // stays disabled and cannot be newly picked.
        DungLaiHienTai.IsEnabled = _goc.DungLai == DungLaiChuThichQLeader.HienTai;

        // A limit of 0 means no limit. The box then shows 3 as a starting value for when the user
        // unticks "No Limit".
        KhongGioiHan.IsChecked = _goc.SoDiemToiDa == 0;
        SoDiemBox.Text = (_goc.SoDiemToiDa == 0 ? 3 : _goc.SoDiemToiDa)
            .ToString(System.Globalization.CultureInfo.InvariantCulture);

        var chiMuiTen = KieuDauMutDuongDan.TatCa.ToList().FindIndex(m => m.Kieu == _goc.KieuMuiTen);
        // If the stored arrow kind is not in the list, `FindIndex` gives -1 and the first entry is
        // selected.
        MuiTenCombo.SelectedIndex = Math.Max(0, chiMuiTen);
        CoMuiTenBox.Text = _goc.CoMuiTenMm.ToString("0.####",
            System.Globalization.CultureInfo.InvariantCulture);

        GocDauCombo.SelectedIndex = (int)_goc.GocDoanDau;
        GocHaiCombo.SelectedIndex = (int)_goc.GocDoanHai;

        NoiTrai(_goc.GanChuTrai).IsChecked = true;
        NoiPhai(_goc.GanChuPhai).IsChecked = true;
        GachChan.IsChecked = _goc.GachChan;
    }

    private RadioButton[] CotTrai =>
        new[] { NoiTrai1, NoiTrai2, NoiTrai3, NoiTrai4, NoiTrai5 };

    private RadioButton[] CotPhai =>
        new[] { NoiPhai1, NoiPhai2, NoiPhai3, NoiPhai4, NoiPhai5 };

    /// <summary>
    /// Attachment values 1–5 map to radio indexes 0–4. Out-of-range values are clamped, so 0 goes
    /// to the first row and 9 to the last.
    /// </summary>
    private RadioButton NoiTrai(DiemGanChuDuongDan d) => CotTrai[Math.Clamp((int)d - 1, 0, 4)];
    private RadioButton NoiPhai(DiemGanChuDuongDan d) => CotPhai[Math.Clamp((int)d - 1, 0, 4)];

    /// <summary>
    /// Returns the 1-based row of the first checked radio, or `macDinh` if none is checked.
    /// </summary>
    private static DiemGanChuDuongDan HangDuocChon(RadioButton[] cot, DiemGanChuDuongDan macDinh)
    {
        for (var i = 0; i < cot.Length; i++)
            if (cot[i].IsChecked == true) return (DiemGanChuDuongDan)(i + 1);
        return macDinh;
    }

    /// <summary>Mờ/sáng lại các ô theo loại chú thích và «Không giới hạn».</summary>
    private void CapNhatTrangThai()
    {
        if (!_sanSang) return;
        var laMText = LoaiMText.IsChecked == true;
        HoiBeRong.IsEnabled = laMText;
        DungLaiKhong.IsEnabled = laMText;
        DungLaiKeTiep.IsEnabled = laMText;

        // The point-count box and its up/down buttons are enabled only when "No Limit" is
        // unticked.
        var coGioiHan = KhongGioiHan.IsChecked != true;
        SoDiemBox.IsEnabled = coGioiHan;
        SoDiemTang.IsEnabled = coGioiHan;
        SoDiemGiam.IsEnabled = coGioiHan;
        NhanToiDa.IsEnabled = coGioiHan;
    }

    private void Loai_Doi(object sender, RoutedEventArgs e) => CapNhatTrangThai();
    private void SoDiem_Doi(object sender, RoutedEventArgs e) => CapNhatTrangThai();

    /// <summary>
    /// Returns -1 when the text is not an invariant-culture integer, so callers treat bad input as
    /// below the minimum.
    /// </summary>
    private int SoDiemHienTai() =>
        int.TryParse(SoDiemBox.Text.Trim(),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture, out var so) ? so : -1;

    private void SoDiem_TextChanged(object sender, TextChangedEventArgs e)
    {
    }

    /// <summary>
    /// On leaving the box, clamps the value to 2–100. For example, "150" becomes 100, while "abc"
    /// or "1" become 2.
    /// </summary>
    private void SoDiem_LostFocus(object sender, RoutedEventArgs e)
    {
        var so = SoDiemHienTai();
        SoDiemBox.Text = (so < 2
            ? 2
            : Math.Min(so, 100))
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Adds one within 2–100. Unreadable text gives max(2, 0) = 2, and 100 stays at 100.
    /// </summary>
    private void SoDiemTang_Click(object sender, RoutedEventArgs e)
    {
        var so = SoDiemHienTai();
        SoDiemBox.Text = Math.Min(100,
            Math.Max(2, so + 1))
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Subtracts one but never goes below 2. For example, 2 stays 2, and unreadable text becomes 2.
    /// </summary>
    private void SoDiemGiam_Click(object sender, RoutedEventArgs e)
    {
        var so = SoDiemHienTai();
        SoDiemBox.Text = Math.Max(2, so - 1)
            .ToString(System.Globalization.CultureInfo.InvariantCulture);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Arrow size must be finite and between 0 and 1,000,000. Otherwise the dialog jumps to the
        // arrow tab, marks the box red with a tooltip, selects its text and stays open.
        if (!NumberInputParse(CoMuiTenBox.Text, out var coMuiTen) ||
            double.IsNaN(coMuiTen) || double.IsInfinity(coMuiTen) ||
            coMuiTen < 0 || coMuiTen > 1_000_000)
        {
            Trang.SelectedItem = TabDuongMuiTen;
            CoMuiTenBox.BorderBrush = Brushes.IndianRed;
            CoMuiTenBox.ToolTip = Chuoi("QLSet_LoiCo", "Arrow size must be a number from 0 to 1000000.");
            CoMuiTenBox.Focus();
            CoMuiTenBox.SelectAll();
            return;
        }

        var soDiem = SoDiemHienTai();
        // If several reuse radios are checked, "Reuse Next" wins, then "Reuse Current", and
        // otherwise "None".
        var dungLai = DungLaiKeTiep.IsChecked == true
            ? DungLaiChuThichQLeader.KeTiep
            : DungLaiHienTai.IsChecked == true
                ? DungLaiChuThichQLeader.HienTai
                : DungLaiChuThichQLeader.Khong;

        // Combo indexes of -1 (nothing selected) are raised to 0 before being used for the list
        // lookup and the enum casts.
        var dat = new ThietLapQLeader
        {
            KieuMuiTen = KieuDauMutDuongDan.TatCa[Math.Max(0, MuiTenCombo.SelectedIndex)].Kieu,
            CoMuiTenMm = coMuiTen,
            SoDiemToiDa = KhongGioiHan.IsChecked == true ? 0 : soDiem,
            GocDoanDau = (RangBuocGocQLeader)Math.Max(0, GocDauCombo.SelectedIndex),
            GocDoanHai = (RangBuocGocQLeader)Math.Max(0, GocHaiCombo.SelectedIndex),
            LoaiChuThich = LoaiKhong.IsChecked == true
                ? LoaiChuThichQLeader.Khong
                : LoaiChuThichQLeader.MText,
            HoiBeRong = HoiBeRong.IsChecked == true,
            DungLai = dungLai,
            ChuDungLai = _goc.ChuDungLai, // chưa dựng lại QLEADER được → giữ nguyên
        };
        dat.GanChuTrai = HangDuocChon(CotTrai, _goc.GanChuTrai);
        dat.GanChuPhai = HangDuocChon(CotPhai, _goc.GanChuPhai);
        dat.GachChan = GachChan.IsChecked == true;

        // `KetQua` is assigned only here, so it keeps its default null unless OK succeeds. Setting
        // `DialogResult` then closes the modal window with a true result.
        KetQua = dat.ChuanHoa();
        DialogResult = true;
    }

    private static bool NumberInputParse(string chu, out double so)
    {
        so = 0;
        // Commas become dots before parsing with the invariant culture, so "2,5" reads as 2.5 and
        // "1,000" as 1. Empty or null text fails.
        var s = (chu ?? "").Trim().Replace(',', '.');
        return s.Length > 0 && double.TryParse(s,
            System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out so);
    }
}
