/*
 * Shows a dialog that edits three pointer-input settings, each stored as a small integer. The
 * constructor normalises the incoming values, stores them, and checks the matching radio button in
 * each group. OK reads the groups back into the properties. Cancel and Escape close the dialog
 * with false and leave the normalised values in place. Labels come from resources, with English
 * fallbacks.
 */
using System.Windows;
using System.Windows.Input;

namespace GalbeLix.App;

// Cửa sổ cấu hình nhập liệu con trỏ.
// Giá trị trả về: DinhDang 0=Độ/Khoảng cách (Polar), 1=X,Y (Decac);
// ToaDo 0=Tương đối, 1=Tuyệt đối; HienThi 0=Khi gõ dữ liệu, 1=Khi lệnh
// hỏi điểm, 2=Mọi lúc.
public partial class PointerInputSettingsWindow : Window
{
    public int DinhDang { get; private set; }
    public int ToaDo { get; private set; }
    public int HienThi { get; private set; }

    public PointerInputSettingsWindow(int dinhDang, int toaDo, int hienThi)
    {
        InitializeComponent();
        DatChu();
        // Any value other than 1 becomes 0, so 2 or -1 both select the first option.
        DinhDang = dinhDang == 1 ? 1 : 0;
        ToaDo = toaDo == 1 ? 1 : 0;
        // Out-of-range values are clamped, so 5 becomes 2 and -3 becomes 0.
        HienThi = Math.Clamp(hienThi, 0, 2);
        DinhDangCucRadio.IsChecked = DinhDang == 0;
        DinhDangDecacRadio.IsChecked = DinhDang == 1;
        ToaDoTuongDoiRadio.IsChecked = ToaDo == 0;
        ToaDoTuyetDoiRadio.IsChecked = ToaDo == 1;
        HienKhiGoRadio.IsChecked = HienThi == 0;
        HienKhiHoiRadio.IsChecked = HienThi == 1;
        HienMoiLucRadio.IsChecked = HienThi == 2;
    }

    private string Chuoi(string khoa, string macDinh) =>
        TryFindResource(khoa) as string ?? macDinh;

    private void DatChu()
    {
        Title = Chuoi("Ds_TieuDeConTro", "Pointer Input Settings");
        NhomDinhDang.Header = Chuoi("Ds_NhomDinhDang", "Format");
        DinhDangCucRadio.Content = Chuoi("Ds_DinhDangCuc", "Polar format");
        DinhDangDecacRadio.Content = Chuoi("Ds_DinhDangDecac", "Cartesian format");
        NhomToaDo.Header = Chuoi("Ds_NhomToaDo", "Coordinates");
        ToaDoTuongDoiRadio.Content = Chuoi("Ds_ToaDoTuongDoi", "Relative coordinates");
        ToaDoTuyetDoiRadio.Content = Chuoi("Ds_ToaDoTuyetDoi", "Absolute coordinates");
        NhomHienThi.Header = Chuoi("Ds_NhomHienThi", "Visibility");
        HienKhiGoRadio.Content = Chuoi("Ds_HienKhiGo", "As soon as I type coordinate data");
        HienKhiHoiRadio.Content = Chuoi("Ds_HienKhiHoi", "When a command asks for a point");
        HienMoiLucRadio.Content = Chuoi("Ds_HienMoiLuc", "Always - even when not in command");
        NutOK.Content = Chuoi("Opt_NutOK", "OK");
        NutHuy.Content = Chuoi("Opt_NutHuy", "Cancel");
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // WPF throws when DialogResult is set on a window that is not shown as a dialog, so hidden
        // windows return early.
        if (!IsVisible)
        {
            return;
        }

        DinhDang = DinhDangDecacRadio.IsChecked == true ? 1 : 0;
        ToaDo = ToaDoTuyetDoiRadio.IsChecked == true ? 1 : 0;
        // The checks are made in order: "always" gives 2, otherwise "when asked" gives 1, and
        // anything else falls back to 0.
        HienThi = HienMoiLucRadio.IsChecked == true ? 2
            : HienKhiHoiRadio.IsChecked == true ? 1 : 0;
        DialogResult = true;
    }

    private void Huy_Click(object sender, RoutedEventArgs e)
    {
        if (!IsVisible)
        {
            return;
        }

        DialogResult = false;
    }

    private void Hop_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        // The key is marked handled even when the window is hidden, so Escape never travels
        // further.
        e.Handled = true;
        if (IsVisible)
        {
            DialogResult = false;
        }
    }
}
