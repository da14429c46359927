using System.Globalization;
using System.Linq;
using System.Windows;
using GalbeLix.Core.Document;

namespace GalbeLix.App;

/// <summary>
/// Hộp thoại MLEADERSTYLE: chọn kiểu hiện hành, tạo kiểu mới từ kiểu hiện hành và sửa chiều
/// dài chân đế, chiều cao chữ, cỡ mũi tên của kiểu đang chọn. OK mới ghi vào bảng kiểu.
/// </summary>
public partial class MLeaderStyleWindow : Window
{
    private readonly MLeaderStyleLibrary _kieu;

    public MLeaderStyleWindow(MLeaderStyleLibrary kieu)
    {
        _kieu = kieu;
        _kieu.EnsureStandard();
        InitializeComponent();
        Title = Chuoi("MLSty_TieuDe", "Multileader Style Manager");
        NhanChanDe.Text = Chuoi("MLSty_ChanDe", "Landing length (mm)");
        NhanCaoChu.Text = Chuoi("MLSty_CaoChu", "Text height (mm)");
        NhanMuiTen.Text = Chuoi("MLSty_MuiTen", "Arrow size (mm)");
        NutMoi.Content = Chuoi("MLSty_Moi", "New");
        NutHuy.Content = Chuoi("MLSty_Huy", "Cancel");
        NapDanhSach(_kieu.CurrentStyleName ?? MLeaderStyleLibrary.StandardName);
    }

    private string Chuoi(string khoa, string macDinh) => TryFindResource(khoa) as string ?? macDinh;

    private void NapDanhSach(string chon)
    {
        var ten = _kieu.Names().ToList();
        DanhSach.ItemsSource = ten;
        DanhSach.SelectedItem = ten.FirstOrDefault(n => string.Equals(n, chon, System.StringComparison.OrdinalIgnoreCase)) ?? ten.FirstOrDefault();
    }

    private void DanhSach_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (DanhSach.SelectedItem is not string ten || !_kieu.Styles.TryGetValue(ten, out var k)) return;
        OChanDe.Text = k.LandingLengthMm.ToString("0.###", CultureInfo.InvariantCulture);
        OCaoChu.Text = k.TextHeightMm.ToString("0.###", CultureInfo.InvariantCulture);
        OMuiTen.Text = k.ArrowSizeMm.ToString("0.###", CultureInfo.InvariantCulture);
    }

    private void Moi_Click(object sender, RoutedEventArgs e)
    {
        var ten = TenMoi.Text.Trim();
        if (ten.Length == 0) return;
        // The new style copies the selected one: it is made current only for the copy, and the
        // current style is put back so Cancel leaves it as it was.
        var truoc = _kieu.CurrentStyleName;
        if (DanhSach.SelectedItem is string goc) _kieu.SetCurrent(goc);
        var taoDuoc = _kieu.CreateFromCurrent(ten);
        if (truoc is not null) _kieu.SetCurrent(truoc);
        if (!taoDuoc)
        {
            MessageBox.Show(this, string.Format(Chuoi("MLSty_TrungTenFmt", "A style named '{0}' already exists."), ten), Title);
            return;
        }
        TenMoi.Clear();
        NapDanhSach(ten);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (DanhSach.SelectedItem is not string ten) { DialogResult = false; return; }
        if (!So(OChanDe.Text, out var chanDe) || !So(OCaoChu.Text, out var caoChu) || !So(OMuiTen.Text, out var muiTen))
        {
            MessageBox.Show(this, Chuoi("MLSty_SoSai", "Enter positive numbers."), Title);
            return;
        }
        _kieu.Save(ten, chanDe, caoChu, muiTen);
        _kieu.SetCurrent(ten);
        DialogResult = true;
    }

    private static bool So(string chu, out double giaTri)
        => double.TryParse(chu.Trim().Replace(',', '.'), NumberStyles.Float, CultureInfo.InvariantCulture, out giaTri) && giaTri > 0;
}
