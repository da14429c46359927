/*
 * Rename dialog: Hoi shows it modally under an owner window and returns the edited text only when
 * OK sets DialogResult, else null. Captions come from resources with built-in fallbacks.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace GalbeLix.App;

/// <summary>Popup đổi tên một mục; Hủy → KetQua null.</summary>
public partial class DoiTenWindow : Window
{
    private DoiTenWindow(string nhan, string tenCu)
    {
        InitializeComponent();
        DatChu();
        NhanText.Text = nhan;
        OTen.Text = tenCu;
        // Selecting all on Loaded lets typing replace the old name at once.
        Loaded += (_, _) => { OTen.SelectAll(); OTen.Focus(); };
    }

    /// <summary>
    /// A missing key or a non-string resource gives null, so the fallback is used.
    /// </summary>
    private string Chuoi(string khoa, string macDinh) => TryFindResource(khoa) as string ?? macDinh;

    private void DatChu()
    {
        Title = Chuoi("DTen_TieuDe", "Đổi tên");
        NutOK.Content = Chuoi("DTen_NutOK", "OK");
        NutHuy.Content = Chuoi("DTen_NutHuy", "Hủy");
    }

    /// KetQua null = Hủy; ngược lại là tên mới.
    public static string? Hoi(Window chu, string tenCu, string? nhan = null)
    {
        var w = new DoiTenWindow("", tenCu) { Owner = chu };
        // This replaces the empty label from the constructor; a caller-supplied nhan skips the
        // format.
        w.NhanText.Text = nhan ?? string.Format(CultureInfo.CurrentCulture,
            w.Chuoi("DTen_NhanTenMoiFmt", "Tên mới cho '{0}':"), tenCu);
        // Hủy or the title-bar close leaves DialogResult not true, giving null.
        return w.ShowDialog() == true ? w.OTen.Text : null;
    }

    /// <summary>
    /// Setting DialogResult closes the modal window and makes ShowDialog return true.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e) => DialogResult = true;
}
