/*
 * Shows a dialog for picking a point display mode and a point size, then returns both. The
 * constructor adds one radio tile per entry of PointStyleDialogEngine.Modes to LuoiMau, and VeMau
 * draws each tile's preview. A checked tile stores its mode in _mode. OK passes _mode, the raw
 * size text and the relative/absolute choice to PointStyleDialogEngine.TryChot. On success the
 * dialog fills KetQuaMode and KetQuaPdSize and closes with true; on failure it shows the error
 * text. _dangNap stays true until the constructor ends, so the handlers ignore the events that
 * setup raises.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using GalbeLix.Core.Drafting;

namespace GalbeLix.App;

// Hộp thoại "Point Style": lưới ô mẫu chọn kiểu điểm (RadioButton cùng nhóm)
// cùng ô nhập cỡ điểm theo tỉ lệ màn hình hoặc đơn vị tuyệt đối. Kết quả trả
// về qua KetQuaMode / KetQuaPdSize.
public partial class PointStyleWindow : Window
{
    // Chỉ có nghĩa khi DialogResult = true.
    public int KetQuaMode { get; private set; }
    public double KetQuaPdSize { get; private set; }

    private int _mode;
    // Bỏ qua sự kiện Checked khi gán RadioButton.IsChecked lúc khởi tạo cửa sổ —
    // sự kiện Checked bắn đồng bộ ngay ở IsChecked = true.
    private bool _dangNap = true;

    public PointStyleWindow(int pdMode, double pdSize)
    {
        InitializeComponent();
        DatChu();
        // An incoming mode that PointDisplay rejects is replaced by 0 before any tile is marked
        // checked.
        _mode = PointDisplay.IsValidPdMode(pdMode) ? pdMode : 0;

        foreach (int m in PointStyleDialogEngine.Modes)
        {
            RadioButton o = new()
            {
                GroupName = "Mau",
                Tag = m,
                Width = MenKich,
                Height = MenKich,
                Margin = new Thickness(2),
                Content = VeMau(m),
                IsChecked = m == _mode,
                Style = (Style)FindResource("MauO"),
                Padding = new Thickness(0),
                Foreground = Brushes.White
            };
            // Each foreach iteration has its own copy of m, so every tile's handler writes the
            // mode of its own tile and not the last mode in the loop.
            o.Checked += (_, _) =>
            {
                if (!_dangNap)
                {
                    _mode = m;
                    Loi(false);
                }
            };
            LuoiMau.Children.Add(o);
        }

        (_, bool tuongDoi) = PointStyleDialogEngine.FromPdSize(pdSize);
        // Only the relative flag from FromPdSize is used here; the box text comes from FormatSize
        // applied to the raw pdSize.
        TuongDoiRadio.IsChecked = tuongDoi;
        TuyetDoiRadio.IsChecked = !tuongDoi;
        SizeBox.Text = PointStyleDialogEngine.FormatSize(pdSize);
        DatDonVi();
        // This is cleared last, so the Checked and TextChanged events raised by the assignments
        // above neither change _mode nor hide the error text.
        _dangNap = false;
    }

    private string Chuoi(string khoa, string macDinh) =>
        TryFindResource(khoa) as string ?? macDinh;

    private void DatChu()
    {
        Title = Chuoi("PTy_TieuDe", "Kiểu điểm");
        NhanKichThuoc.Text = Chuoi("PTy_KichThuoc", "Cỡ điểm:");
        TuongDoiRadio.Content = Chuoi("PTy_TuongDoi", "Đặt cỡ theo tỉ lệ màn hình");
        TuyetDoiRadio.Content = Chuoi("PTy_TuyetDoi", "Đặt cỡ theo đơn vị tuyệt đối");
        LoiText.Text = Chuoi("PTy_KhongHopLe", "Giá trị không hợp lệ.");
        NutOK.Content = Chuoi("PTy_NutOK", "OK");
        NutHuy.Content = Chuoi("PTy_NutHuy", "Hủy");
    }

    // Nhãn đơn vị/ phần trăm đổi theo cách đặt cỡ.
    private void DatDonVi()
    {
        DonViText.Text = TuongDoiRadio.IsChecked == true
            ? Chuoi("PTy_PhanTram", "%")
            : Chuoi("PTy_DonVi", "Đơn vị");
    }

    private void Loi(bool hien) =>
        LoiText.Visibility = hien ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// Switching between relative and absolute sizing updates the label to percent or units and
    /// hides any earlier error.
    /// </summary>
    private void Cach_Click(object sender, RoutedEventArgs e)
    {
        DatDonVi();
        Loi(false);
    }

    private void Size_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!_dangNap)
        {
            Loi(false);
        }
    }

    // Ô mẫu dựng bằng Canvas + Line/Ellipse/Rectangle WPF thuần, khung 40×40.
    private const double MenKich = 44;

    /// <summary>
    /// The preview is centred at (20,20) on a 40×40 canvas. Strokes run from 7 to 33, which gives
    /// 13-unit arms, and the 26-wide circle or square placed at offset 7 covers the same 7..33
    /// span. A shape with no matching case draws only its circle and/or square.
    /// </summary>
    private static UIElement VeMau(int mode)
    {
        const double gioi = 40;
        SolidColorBrush but = new(Color.FromRgb(232, 232, 232));

        // Hit testing is off so that clicks pass through the drawing to the RadioButton that hosts
        // it.
        Canvas o = new()
        {
            Width = gioi,
            Height = gioi,
            IsHitTestVisible = false
        };

        void Nut(double x1, double y1, double x2, double y2) =>
            o.Children.Add(new Line
            {
                X1 = x1,
                Y1 = y1,
                X2 = x2,
                Y2 = y2,
                Stroke = but,
                StrokeThickness = 1.2
            });

        switch (PointDisplay.BaseShape(mode))
        {
            case PointDisplay.Dot:
                Ellipse dot = new() { Width = 3, Height = 3, Fill = but };
                // The 3×3 dot is offset by half its size, so its centre lands exactly on (20,20).
                Canvas.SetLeft(dot, 20 - 1.5);
                Canvas.SetTop(dot, 20 - 1.5);
                o.Children.Add(dot);
                break;
            case PointDisplay.Cross:
                Nut(7, 20, 33, 20);
                Nut(20, 7, 20, 33);
                break;
            case PointDisplay.XCross:
                Nut(7, 7, 33, 33);
                Nut(7, 33, 33, 7);
                break;
            case PointDisplay.Vertical:
                Nut(20, 20, 20, 7);
                break;
        }

        if (PointDisplay.HasCircle(mode))
        {
            Ellipse oVong = new()
            {
                Width = 26,
                Height = 26,
                Stroke = but,
                StrokeThickness = 1.2
            };
            Canvas.SetLeft(oVong, 7);
            Canvas.SetTop(oVong, 7);
            o.Children.Add(oVong);
        }

        if (PointDisplay.HasSquare(mode))
        {
            Rectangle oHop = new()
            {
                Width = 26,
                Height = 26,
                Stroke = but,
                StrokeThickness = 1.2
            };
            Canvas.SetLeft(oHop, 7);
            Canvas.SetTop(oHop, 7);
            o.Children.Add(oHop);
        }

        return o;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // The size text is validated and converted only here, at OK; typing merely hides the
        // error.
        if (!PointStyleDialogEngine.TryChot(
                _mode,
                SizeBox.Text,
                TuongDoiRadio.IsChecked == true,
                out int mode,
                out double pdSize))
        {
            Loi(true);
            // Focusing the box and selecting all of its text lets the user retype the rejected
            // value directly.
            SizeBox.Focus();
            SizeBox.SelectAll();
            return;
        }

        KetQuaMode = mode;
        KetQuaPdSize = pdSize;
        DialogResult = true;
    }
}
