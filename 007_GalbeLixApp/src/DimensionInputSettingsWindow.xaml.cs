/*
 * Dialog that chooses whether dimension input shows one field or two, and exposes the choice in
 * SoO after OK. The incoming value is clamped to 0..2 and kept, so a two-field choice can be
 * written back as the original 1 or 2. Labels come from resource strings, with English text used
 * when a key is missing.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;

namespace GalbeLix.App;

public partial class DimensionInputSettingsWindow : Window
{
    private readonly int _goc;

    /// <summary>0: chỉ hiện một ô. 1, 2: hiện 2 ô.</summary>
    public int SoO { get; private set; }

    public DimensionInputSettingsWindow(int soO)
    {
        InitializeComponent();
        DatChu();
        _goc = Math.Clamp(soO, 0, 2);
        SoO = _goc;
        HienMotORadio.IsChecked = _goc == 0;
        HienHaiORadio.IsChecked = _goc != 0;
    }

    private string Chuoi(string khoa, string macDinh) =>
        TryFindResource(khoa) as string ?? macDinh;

    private void DatChu()
    {
        Title = Chuoi("Ds_TieuDeKichThuocNhap", "Dimension Input Settings");
        NhomHienThi.Header = Chuoi("Ds_NhomHienThi", "Visibility");
        HienMotORadio.Content = Chuoi("Ds_HienMotO", "Show only 1 dimension input field at a time");
        HienHaiORadio.Content = Chuoi("Ds_HienHaiO", "Show 2 dimension input fields at a time");
        NutOK.Content = Chuoi("Opt_NutOK", "OK");
        NutHuy.Content = Chuoi("Opt_NutHuy", "Cancel");
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (!IsVisible) return;
        // Example: opened with 2 and left on two fields gives 2; opened with 0 and switched to two
        // fields gives 1; one field always gives 0.
        SoO = HienMotORadio.IsChecked == true ? 0 : (_goc == 0 ? 1 : _goc);
        DialogResult = true;
    }

    private void Huy_Click(object sender, RoutedEventArgs e)
    {
        if (!IsVisible) return;
        DialogResult = false;
    }

    private void Hop_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape) return;
        // Escape is marked handled here in the preview pass, so controls inside the dialog do not
        // also react to it.
        e.Handled = true;
        if (IsVisible) DialogResult = false;
    }
}
