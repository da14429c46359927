using System.Windows;
using System.Windows.Controls;
using GalbeLix.Core.Document;

namespace GalbeLix.App;

/// <summary>
/// Cấu hình kiểu dữ liệu cho ô bảng: kiểu dữ liệu, các tuỳ chọn định dạng, xem trước và OK/Huỷ.
/// Trả về <see cref="CellFormat"/> qua <see cref="Ket"/> cho hộp thoại gọi.
///
/// <i>Ô "Giá trị mẫu"</i>: sửa kiểu thì khung xem trước đổi ngay.
/// </summary>
public partial class TableCellFormatWindow : Window
{
    private CellFormat _f;
    public CellFormat Ket => _f;

    public TableCellFormatWindow(CellFormat dau)
    {
        InitializeComponent();
        // A null starting format falls back to General, so the dialog always has a model to edit.
        _f = dau ?? CellFormat.General;
        DatChu();
        NapDanhSach();
        // Record the default sample before putting it in the box. Kieu_Changed compares against
        // this value to tell whether the user has typed a sample of their own.
        _mauMacDinh = MauChoKieu(_f.Type);
        MauBox.Text = _mauMacDinh;
        NapTuMoHinh();
        // _dangNap starts true, so every change event raised while the controls are filled is
        // ignored. It is cleared only once the controls match _f, and only then is the first
        // preview drawn.
        _dangNap = false;
        CapNhat();
    }

    private string Chuoi(string khoa, string macDinh) => TryFindResource(khoa) as string ?? macDinh;

    /// <summary>Tên kiểu dữ liệu hiện ra trong ô Data type.</summary>
    internal static string TenKieu(FrameworkElement host, CellDataType kieu) => kieu switch
    {
        CellDataType.Angle => host.TryFindResource("TbF_K_Angle") as string ?? "Góc",
        CellDataType.Currency => host.TryFindResource("TbF_K_Currency") as string ?? "Tiền tệ",
        CellDataType.Date => host.TryFindResource("TbF_K_Date") as string ?? "Ngày",
        CellDataType.DecimalNumber => host.TryFindResource("TbF_K_Decimal") as string ?? "Số thập phân",
        CellDataType.Percentage => host.TryFindResource("TbF_K_Percent") as string ?? "Phần trăm",
        CellDataType.Point => host.TryFindResource("TbF_K_Point") as string ?? "Điểm",
        CellDataType.Text => host.TryFindResource("Group_Text") as string ?? "Text",
        CellDataType.WholeNumber => host.TryFindResource("TbF_K_Whole") as string ?? "Số nguyên",
        _ => host.TryFindResource("TbM_NhomChung") as string ?? "General",
    };

    private void DatChu()
    {
        Title = Chuoi("TbF_TieuDe", "Định dạng ô bảng");
        NhanKieu.Text = Chuoi("TbF_NhanKieu", "Kiểu dữ liệu:");
        NhomDinhDang.Header = Chuoi("Ds_NhomDinhDang", "Format");
        NhomXemTruoc.Header = Chuoi("Cap_Preview", "Preview");
        NhanMau.Text = Chuoi("TbF_NhanMau", "Giá trị mẫu:");
        NhanGocDonVi.Text = Chuoi("TbF_NhanDonViGoc", "Đơn vị góc:");
        NhanMauNgay.Text = Chuoi("TbF_NhanMauNgay", "Định dạng ngày:");
        NhanSoLe.Text = Chuoi("DimSty_NhanSoThapPhan", "Decimal places");
        NhanTienTo.Text = Chuoi("TbF_NhanTienTo", "Tiền tố:");
        NhanHauTo.Text = Chuoi("TbF_NhanHauTo", "Hậu tố:");
        NghinBox.Content = Chuoi("DimSty_NhanNhomNghin", "Thousands separator");
        PhayBox.Content = Chuoi("TbF_DauPhay", "Dùng dấu phẩy làm dấu thập phân");
        PhanSoBox.Content = Chuoi("TbF_PhanSo", "Giá trị là phân số (0.5 = 50%)");
        NutOK.Content = Chuoi("TbM_NutOK", "OK");
        NutHuy.Content = Chuoi("TbM_NutHuy", "Cancel");
    }

    private void NapDanhSach()
    {
        // Items are added in enum order, so an item's index is its CellDataType value. The casts
        // in NapTuMoHinh and Kieu_Changed rely on the enum values running 0, 1, 2 and so on
        // without gaps.
        foreach (CellDataType k in System.Enum.GetValues<CellDataType>()) KieuBox.Items.Add(TenKieu(this, k));
        // The list holds 0 to 15, so a Decimals value is also its index in SoLeBox.
        for (int i = 0; i <= 15; i++) SoLeBox.Items.Add(i.ToString(System.Globalization.CultureInfo.InvariantCulture));
        foreach (string d in MauNgayGoiY) MauNgayBox.Items.Add(d);
        // The order of these four items must match CellAngleUnit, because the index is cast to and
        // from that enum.
        GocDonViBox.Items.Add(Chuoi("DimSty_Goc_Do", "Decimal degrees"));
        GocDonViBox.Items.Add(Chuoi("DimSty_Goc_DMS", "Degrees, minutes, seconds"));
        GocDonViBox.Items.Add(Chuoi("TbF_Grad", "Gradians"));
        GocDonViBox.Items.Add(Chuoi("DimSty_Goc_Rad", "Radians"));
    }

    /// <summary>Vài mẫu ngày sẵn — cho sửa tay theo cú pháp .NET: <c>yyyy-MM-dd</c>, KHÔNG phải <c>YYYY-MM-DD</c> của AutoCAD.</summary>
    private static readonly string[] MauNgayGoiY =
        ["dd/MM/yyyy", "yyyy-MM-dd", "dd-MM-yyyy", "d/M/yyyy", "MM/dd/yyyy", "dd/MM/yyyy HH:mm", "d MMMM yyyy"];

    /// <summary>Giá trị mẫu mặc định theo kiểu dữ liệu.</summary>
    private static string MauChoKieu(CellDataType k) => k switch
    {
        CellDataType.Date => "2024-02-29",
        CellDataType.Point => "1234.5,-20",         // có dấu nghìn + có phần âm để hiện hết bộ định dạng
        CellDataType.Angle => "45.5",
        CellDataType.Percentage => "12.5",
        _ => "1234.5",
    };

    /// <summary>Mẫu mặc định đang đặt trong hộp giá trị mẫu — chỉ thay khi hộp còn giữ đúng mẫu này.</summary>
    private string _mauMacDinh = "";

    /// <summary>Chống vòng lặp khi đang nạp ô từ mô hình: bỏ qua các sự kiện đổi ô.</summary>
    private bool _dangNap = true;

    private void NapTuMoHinh()
    {
        // Save and restore the flag instead of simply clearing it. When the constructor calls
        // this, the flag is already true and must stay true.
        bool dangNapCu = _dangNap;
        _dangNap = true;
        KieuBox.SelectedIndex = (int)_f.Type;
        SoLeBox.SelectedIndex = _f.Decimals;
        TienToBox.Text = _f.Prefix;
        HauToBox.Text = _f.Suffix;
        NghinBox.IsChecked = _f.Thousands;
        PhayBox.IsChecked = _f.DecimalComma;
        PhanSoBox.IsChecked = _f.PercentIsFraction;
        GocDonViBox.SelectedIndex = (int)_f.AngleUnit;
        // A pattern not in the suggestion list selects nothing. The next line still puts it in the
        // editable text.
        MauNgayBox.SelectedItem = MauNgayGoiY.Contains(_f.DateFormat) ? _f.DateFormat : null;
        MauNgayBox.Text = _f.DateFormat;    // cho sửa tay dải mẫu lạ

        CellDataType k = _f.Type;
        bool co = k is CellDataType.Angle or CellDataType.Currency or CellDataType.DecimalNumber
            or CellDataType.Percentage or CellDataType.Point or CellDataType.WholeNumber;
        Hien(NhanGocDonVi, GocDonViBox, k == CellDataType.Angle);
        Hien(NhanMauNgay, MauNgayBox, k == CellDataType.Date);
        // Whole is excluded from decimal places, and Angle is excluded from the thousands
        // separator on line 124.
        Hien(NhanSoLe, SoLeBox, k is CellDataType.Angle or CellDataType.Currency or CellDataType.DecimalNumber or CellDataType.Percentage or CellDataType.Point);
        Hien(NhanTienTo, TienToBox, co);
        Hien(NhanHauTo, HauToBox, co);
        NghinBox.Visibility = co && k != CellDataType.Angle ? Visibility.Visible : Visibility.Collapsed;
        PhayBox.Visibility = co ? Visibility.Visible : Visibility.Collapsed;
        PhanSoBox.Visibility = k == CellDataType.Percentage ? Visibility.Visible : Visibility.Collapsed;
        NhomDinhDang.Visibility = k is CellDataType.General or CellDataType.Text
            ? Visibility.Collapsed : Visibility.Visible;
        _dangNap = dangNapCu;
    }

    private static void Hien(UIElement nhan, UIElement o, bool hien)
    {
        nhan.Visibility = o.Visibility = hien ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Đẩy ô hộp thoại vào mô hình. <paramref name="mauVuaChon"/> là mẫu ngày người dùng <i>vừa chọn/gõ</i>;
    /// khi có thì dùng ngay, không đọc <c>MauNgayBox.Text</c>.</summary>
    private void DocTuO(string mauVuaChon = null)
    {
        // The chosen or typed pattern is passed in because the combo's Text can still hold the
        // earlier value while these events run.
        var mauNgay = mauVuaChon ?? MauNgayBox.Text;
        _f = _f with
        {
            Decimals = SoLeBox.SelectedIndex >= 0 ? SoLeBox.SelectedIndex : _f.Decimals,
            Prefix = TienToBox.Text ?? "",
            Suffix = HauToBox.Text ?? "",
            Thousands = NghinBox.IsChecked == true,
            DecimalComma = PhayBox.IsChecked == true,
            PercentIsFraction = PhanSoBox.IsChecked == true,
            AngleUnit = GocDonViBox.SelectedIndex >= 0 ? (CellAngleUnit)GocDonViBox.SelectedIndex : _f.AngleUnit,
            DateFormat = mauNgay,
        };
    }

    /// <summary>Đổi kiểu dữ liệu: nạp định dạng mặc định của kiểu mới và đổi giá trị mẫu nếu người dùng chưa gõ mẫu riêng.</summary>
    private void Kieu_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_dangNap || KieuBox.SelectedIndex < 0) return;
        var kieuMoi = (CellDataType)KieuBox.SelectedIndex;
        // Reselecting the current type returns here, so the user's options are not reset to
        // defaults.
        if (kieuMoi == _f.Type) return;

        // A type change replaces every option with the new type's defaults, so any prefix or
        // suffix typed before is dropped.
        _f = CellFormat.DefaultFor(kieuMoi);
        NapTuMoHinh();
        // The sample is swapped only while it is still the untouched default. A value the user
        // typed is kept.
        if (MauBox.Text == _mauMacDinh)
        {
            _dangNap = true;    // tắt TextChanged của MauBox — kẻo Field_Changed hiểu là người dùng tự gõ
            MauBox.Text = _mauMacDinh = MauChoKieu(kieuMoi);
            _dangNap = false;
        }
        CapNhat();
    }

    /// <summary>Một ô định dạng đổi: đọc lại các ô và cập nhật xem trước.</summary>
    private void Field_Changed(object sender, RoutedEventArgs e)
    {
        if (_dangNap) return;
        string mauNgayVuaChon = null;
        // Field_Changed serves several controls. Checking Source keeps selections in other combos
        // from being read as date patterns.
        if (e is SelectionChangedEventArgs se && se.AddedItems is { Count: 1 } && e.Source == MauNgayBox)
            mauNgayVuaChon = se.AddedItems[0] as string;
        else if (e.OriginalSource is TextBox tb && MauNgayBox.IsAncestorOf(tb))
            mauNgayVuaChon = tb.Text;
        DocTuO(mauNgayVuaChon);
        CapNhat();
    }

    private void CapNhat()
    {
        // A guard for a call made before the preview element is connected.
        if (XemTruocText == null) return;
        XemTruocText.Text = CellFormatter.Format(MauBox.Text, _f);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Read the fields once more so the last edit is part of the result, even if no change
        // event followed it.
        DocTuO();
        DialogResult = true;
    }
}
