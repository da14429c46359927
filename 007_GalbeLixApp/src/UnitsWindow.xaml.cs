/*
 * Lets the user edit a UnitsDraft of length, angle, insertion and lighting units through combo
 * boxes, with a sample line refreshed as length or angle settings change. Each combo is filled
 * from a UnitsDialogEngine list in the same order, so a selected index maps straight back to the
 * list entry and a draft value maps to an index via IndexOf. The _dangNap flag mutes the change
 * handlers while combos are being filled, so loading never writes back into the draft. The
 * Direction button can close this window early and set YeuCauChonGoc, which the caller reads after
 * ShowDialog returns false.
 */
using System.Windows;
using System.Windows.Controls;
using GalbeLix.Core.Drafting;

namespace GalbeLix.App;

public partial class UnitsWindow : Window
{
    /// <summary>
    /// When true, the constructor opens the Direction dialog as soon as the window has loaded.
    /// </summary>
    private readonly bool _moHuongNgay;

    // Draft đang chỉnh — khi xác nhận, ngữ cảnh dùng lại.
    public UnitsDraft Draft { get; }

    /// <summary>
    /// Set only by Huong_Click when the Direction dialog asks for an on-drawing pick; the window
    /// then closes with DialogResult false.
    /// </summary>
    public bool YeuCauChonGoc { get; private set; }

    public UnitsWindow(UnitsDraft draft, bool moHuongNgay = false)
    {
        InitializeComponent();
        // Runs before Draft is assigned, which is fine because it only sets captions.
        DatChu();
        Draft = draft;
        _moHuongNgay = moHuongNgay;

        // Tên (chuỗi dịch) theo đúng thứ tự các liệt kê.
        foreach (int m in UnitsDialogEngine.LengthTypes)
            KieuDaiCombo.Items.Add(TenKieuDai(m));
        foreach (int m in UnitsDialogEngine.AngleTypes)
            KieuGocCombo.Items.Add(TenKieuGoc(m));
        foreach (int m in UnitsDialogEngine.InsertUnits)
            DonViChenCombo.Items.Add(TenDonViChen(m));
        foreach (int m in UnitsDialogEngine.LightingTypes)
            AnhSangCombo.Items.Add(TenAnhSang(m));

        // IndexOf gives -1 for a draft value absent from the list, leaving no selection; the
        // handlers ignore index -1.
        KieuDaiCombo.SelectedIndex = UnitsDialogEngine.LengthTypes.ToList().IndexOf(draft.LengthType);
        // The precision labels depend on the type, so they are loaded after the type is selected.
        NapDoChinhXacDai();
        KieuGocCombo.SelectedIndex = UnitsDialogEngine.AngleTypes.ToList().IndexOf(draft.AngleType);
        NapDoChinhXacGoc();
        TheoChieuKimBox.IsChecked = draft.Clockwise;
        DonViChenCombo.SelectedIndex = UnitsDialogEngine.InsertUnits.ToList().IndexOf(draft.InsertUnits);
        AnhSangCombo.SelectedIndex = UnitsDialogEngine.LightingTypes.ToList().IndexOf(draft.Lighting);

        // Until here every SelectionChanged raised by filling and selecting combos returned early;
        // from now on user changes reach the draft.
        _dangNap = false;
        CapNhatMau();

        // Mâm (pickfirst) "Đặt hướng..." mở ngay đối thoại Hướng, để
        // không phải chọn tay nút ấy. Mở sau khi cửa sổ hiện.
        if (_moHuongNgay)
        {
            // BeginInvoke queues the click behind the pending Loaded work instead of running it
            // inside the event.
            Loaded += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
            {
                Huong_Click(this, new RoutedEventArgs());
            }));
        }
    }

    // --------- chuỗi giao diện lấy từ tài nguyên đa ngôn ngữ ---------

    private string Chuoi(string khoa, string macDinh)
        => TryFindResource(khoa) as string ?? macDinh;

    private void DatChu()
    {
        Title = Chuoi("Und_TieuDe", "Đơn vị bản vẽ");
        NhomDai.Header = Chuoi("Und_NhomDai", "Độ dài");
        NhomGoc.Header = Chuoi("Und_NhomGoc", "Góc");
        NhanKieuDai.Text = Chuoi("Und_NhanKieu", "Kiểu:");
        NhanKieuGoc.Text = Chuoi("Und_NhanKieu", "Kiểu:");
        NhanDoChinhXacDai.Text = Chuoi("Und_NhanDoChinhXac", "Độ chính xác:");
        NhanDoChinhXacGoc.Text = Chuoi("Und_NhanDoChinhXac", "Độ chính xác:");
        TheoChieuKimBox.Content = Chuoi("Und_TheoChieuKim", "Thuận chiều kim đồng hồ");
        NhomChen.Header = Chuoi("Und_NhomChen", "Tỉ lệ khi chèn");
        NhanDonViChen.Text = Chuoi("Und_NhanDonViChen", "Đơn vị để co giãn nội dung được chèn:");
        NhomMau.Header = Chuoi("Und_NhomMau", "Kết quả mẫu");
        NhomAnhSang.Header = Chuoi("Und_NhomAnhSang", "Ánh sáng");
        NhanAnhSang.Text = Chuoi("Und_NhanAnhSang", "Đơn vị cường độ ánh sáng:");
        NutOK.Content = Chuoi("Und_NutOK", "OK");
        NutHuy.Content = Chuoi("Und_NutHuy", "Hủy");
        NutHuong.Content = Chuoi("Und_NutHuong", "Hướng...");
    }

    // Các tên liệt kê giữ theo mẫu AutoCAD.
    private string TenKieuDai(int lunits) => lunits switch
    {
        1 => Chuoi("Und_Dai_KhoaHoc", "Khoa học"),
        3 => Chuoi("Und_Dai_KySu", "Kỹ thuật"),
        4 => Chuoi("Und_Dai_KienTruc", "Kiến trúc"),
        5 => Chuoi("Und_Dai_PhanSo", "Phân số"),
        _ => Chuoi("Und_Dai_ThapPhan", "Thập phân"),
    };

    private string TenKieuGoc(int aunits) => aunits switch
    {
        1 => Chuoi("Und_Goc_DPG", "Độ/Phút/Giây"),
        2 => Chuoi("Und_Goc_Grad", "Grad"),
        3 => Chuoi("Und_Goc_Rad", "Radian"),
        4 => Chuoi("Und_Goc_PhuongVi", "Phương vị trắc địa"),
        _ => Chuoi("Und_Goc_Do", "Độ thập phân"),
    };

    /// <summary>
    /// Only code 1 gets the US label; every other code gets the international one.
    /// </summary>
    private string TenAnhSang(int ma)
        => ma == 1 ? Chuoi("Und_Sang_My", "Hoa Kỳ")
                   : Chuoi("Und_Sang_QuocTe", "Quốc tế");

    // Tên đơn vị chèn theo mã đơn vị.
    private string TenDonViChen(int ma) => ma switch
    {
        1 => Chuoi("Und_Chen_Inch", "Inch"),
        2 => Chuoi("Und_Chen_Feet", "Feet"),
        21 => Chuoi("Und_Chen_FeetMy", "Feet khảo sát Hoa Kỳ"),
        3 => Chuoi("Und_Chen_Dam", "Dặm"),
        4 => Chuoi("Und_Chen_Mm", "Milimét"),
        5 => Chuoi("Und_Chen_Cm", "Centimét"),
        6 => Chuoi("Und_Chen_M", "Mét"),
        7 => Chuoi("Und_Chen_Km", "Kilômét"),
        8 => Chuoi("Und_Chen_MicroInch", "Micro-inch"),
        9 => Chuoi("Und_Chen_Mil", "Mil (1/1000 inch)"),
        10 => Chuoi("Und_Chen_Yard", "Yard"),
        11 => Chuoi("Und_Chen_Angstrom", "Ångström"),
        12 => Chuoi("Und_Chen_Nm", "Nanômét"),
        13 => Chuoi("Und_Chen_Micron", "Micrômét"),
        14 => Chuoi("Und_Chen_Dm", "Đềximét"),
        15 => Chuoi("Und_Chen_Dkm", "Đềcamét"),
        16 => Chuoi("Und_Chen_Hm", "Héctômét"),
        17 => Chuoi("Und_Chen_Gm", "Gigamét"),
        18 => Chuoi("Und_Chen_ThienVan", "Đơn vị thiên văn"),
        19 => Chuoi("Und_Chen_NamAnhSang", "Năm ánh sáng"),
        20 => Chuoi("Und_Chen_Parsec", "Parsec"),
        _ => Chuoi("Und_Chen_KhongDV", "Không đơn vị"),
    };

    private bool _dangNap = true;

    private void NapDoChinhXacDai()
    {
        var c = _dangNap;
        _dangNap = true;
        DoChinhXacDaiCombo.Items.Clear();
        foreach (string nhan in UnitsDialogEngine.LengthPrecisionLabels(Draft.LengthType))
            DoChinhXacDaiCombo.Items.Add(nhan);
        // Restores the draft's stored index into the freshly rebuilt list.
        DoChinhXacDaiCombo.SelectedIndex = Draft.LengthPrecision;
        _dangNap = c;
    }

    private void NapDoChinhXacGoc()
    {
        var c = _dangNap;
        _dangNap = true;
        DoChinhXacGocCombo.Items.Clear();
        foreach (string nhan in UnitsDialogEngine.AnglePrecisionLabels(Draft.AngleType))
            DoChinhXacGocCombo.Items.Add(nhan);
        DoChinhXacGocCombo.SelectedIndex = Draft.AnglePrecisionIndex;
        _dangNap = c;
    }

    /// <summary>
    /// Sample returns two lines, shown in two text blocks.
    /// </summary>
    private void CapNhatMau()
    {
        (string a, string b) = Draft.Sample();
        MauDong1.Text = a;
        MauDong2.Text = b;
    }

    private void KieuDai_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_dangNap || KieuDaiCombo.SelectedIndex < 0) return;
        // SetLengthType goes through the draft, which may adjust the precision, so the list is
        // rebuilt and reselected from Draft afterwards.
        Draft.SetLengthType(UnitsDialogEngine.LengthTypes[KieuDaiCombo.SelectedIndex]);
        NapDoChinhXacDai();
        CapNhatMau();
    }

    private void DoChinhXacDai_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_dangNap || DoChinhXacDaiCombo.SelectedIndex < 0) return;
        Draft.LengthPrecision = DoChinhXacDaiCombo.SelectedIndex;
        CapNhatMau();
    }

    private void KieuGoc_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_dangNap || KieuGocCombo.SelectedIndex < 0) return;
        // Same order as for length: set the type, rebuild the precision list from the draft, then
        // refresh the sample.
        Draft.SetAngleType(UnitsDialogEngine.AngleTypes[KieuGocCombo.SelectedIndex]);
        NapDoChinhXacGoc();
        CapNhatMau();
    }

    private void DoChinhXacGoc_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_dangNap || DoChinhXacGocCombo.SelectedIndex < 0) return;
        Draft.AnglePrecisionIndex = DoChinhXacGocCombo.SelectedIndex;
        CapNhatMau();
    }

    /// <summary>
    /// IsChecked is nullable; == true maps null to false. Setting IsChecked in the constructor does
    /// not raise Click, so no loading guard is needed.
    /// </summary>
    private void TheoChieuKim_Click(object sender, RoutedEventArgs e)
        => Draft.Clockwise = TheoChieuKimBox.IsChecked == true;

    private void DonViChen_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_dangNap || DonViChenCombo.SelectedIndex < 0) return;
        // Insertion units and lighting do not appear in the sample, so these handlers do not call
        // CapNhatMau.
        Draft.InsertUnits = UnitsDialogEngine.InsertUnits[DonViChenCombo.SelectedIndex];
    }

    private void AnhSang_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_dangNap || AnhSangCombo.SelectedIndex < 0) return;
        Draft.Lighting = UnitsDialogEngine.LightingTypes[AnhSangCombo.SelectedIndex];
    }

    // Vào thẳng đối thoại Hướng từ chính cửa sổ Đơn vị (AutoCAD y
    // vậy): Xong → lưu mốc ngay; yêu cầu chọn trên bản vẽ → đóng Đơn
    // vị luôn và báo lệnh chọn hướng bằng tay.
    private void Huong_Click(object sender, RoutedEventArgs e)
    {
        // The dialog starts from the draft's current base angle.
        var dlg = new UnitsDirectionWindow(Draft.BaseAngle) { Owner = this };
        if (dlg.ShowDialog() == true)
        {
            // Only an OK result writes the angle; this window stays open.
            Draft.BaseAngle = dlg.GocDo;
            return;
        }
        // A cancel without a pick request just returns and keeps this window open.
        if (dlg.YeuCauChon)
        {
            YeuCauChonGoc = true;
            // Setting DialogResult closes a window shown with ShowDialog; the caller sees false
            // and checks YeuCauChonGoc.
            DialogResult = false; // đóng mà không "Xong"
        }
    }

    /// <summary>
    /// Closes with true; the edits already live in Draft, so nothing else is copied here.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
