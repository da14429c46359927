using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using GalbeLix.Core.TuDongHoa;

namespace GalbeLix.App.TuDongHoa;

/// <summary>
/// Thẻ duyệt trong panel trợ lý cho lệnh một ứng dụng AI bên ngoài xin chạy: tóm tắt, các dòng
/// lệnh, nút Chạy / Bỏ và hạn chờ. Quyết định ra một lần: Chạy → ChapNhan, Bỏ → TuChoi, hết hạn
/// hoặc bên ngoài huỷ → HetGio; sau đó thẻ khoá lại.
/// </summary>
public class TheDuyetNgoai : Border
{
    private readonly TaskCompletionSource<QuyetDinhDuyet> _quyetDinh =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly DispatcherTimer _hetHan;
    private readonly Button _dong;
    private readonly Button _khong;
    private readonly TextBlock _trangThai;

    public TheDuyetNgoai(YeuCauChayLenh yeuCau, TimeSpan choToiDa)
        : this(yeuCau.MoTa, string.Join(Environment.NewLine, yeuCau.Dong), choToiDa,
               "TheDuyet_Chay", "Run", QuyetDinhDuyet.ChapNhan)
    {
    }

    protected TheDuyetNgoai(string tieuDe, string? noiDung, TimeSpan choToiDa,
        string khoaNutDong, string chuNutDong, QuyetDinhDuyet khiDong)
    {
        Background = new SolidColorBrush(Color.FromRgb(40, 40, 40));
        BorderBrush = TryFindResource("BrushAccent") as Brush ?? Brushes.SteelBlue;
        BorderThickness = new Thickness(1);
        CornerRadius = new CornerRadius(6);
        Padding = new Thickness(8, 6, 8, 6);
        Margin = new Thickness(0, 4, 12, 4);

        var chu = TryFindResource("BrushText") as Brush ?? Brushes.White;
        var mo = TryFindResource("BrushMuted") as Brush ?? Brushes.Gray;
        var ben = new StackPanel();
        ben.Children.Add(new TextBlock
        {
            Text = Chuoi("TheDuyet_NguonNgoai", "External AI app"),
            FontSize = 11,
            Foreground = mo
        });
        ben.Children.Add(new TextBlock { Text = tieuDe, TextWrapping = TextWrapping.Wrap, Foreground = chu });
        if (!string.IsNullOrEmpty(noiDung))
        {
            ben.Children.Add(new TextBox
            {
                Text = noiDung,
                IsReadOnly = true,
                FontFamily = new FontFamily("Consolas"),
                FontSize = 12,
                Margin = new Thickness(0, 4, 0, 6),
                Background = new SolidColorBrush(Color.FromRgb(26, 26, 26)),
                Foreground = chu,
                BorderThickness = new Thickness(1)
            });
        }

        _dong = new Button { MinWidth = 64, Height = 24, Padding = new Thickness(12, 0, 12, 0) };
        _dong.SetResourceReference(ContentControl.ContentProperty, khoaNutDong);
        if (TryFindResource(khoaNutDong) is null) _dong.Content = chuNutDong;
        _khong = new Button { MinWidth = 48, Height = 24, Padding = new Thickness(10, 0, 10, 0), Margin = new Thickness(6, 0, 0, 0) };
        _khong.Content = Chuoi("Assist_Bo", "Discard");
        _dong.Click += (_, _) => Chot(khiDong);
        _khong.Click += (_, _) => Chot(QuyetDinhDuyet.TuChoi);
        var nut = new WrapPanel();
        nut.Children.Add(_dong);
        nut.Children.Add(_khong);
        ben.Children.Add(nut);
        _trangThai = new TextBlock { FontSize = 11, Foreground = mo, Margin = new Thickness(0, 4, 0, 0) };
        ben.Children.Add(_trangThai);
        Child = ben;

        // Hết hạn chờ mà chưa ai bấm thì thẻ tự khoá với HetGio.
        _hetHan = new DispatcherTimer { Interval = choToiDa > TimeSpan.Zero ? choToiDa : TimeSpan.FromMilliseconds(1) };
        _hetHan.Tick += (_, _) => Chot(QuyetDinhDuyet.HetGio);
        _hetHan.Start();
    }

    /// <summary>Quyết định của thẻ; xong một lần là giữ nguyên.</summary>
    public Task<QuyetDinhDuyet> QuyetDinh => _quyetDinh.Task;

    /// <summary>Bên gọi đã thôi chờ (khách ngắt kết nối): khoá thẻ như hết hạn.</summary>
    public void HuyTuBenNgoai() => Chot(QuyetDinhDuyet.HetGio);

    private void Chot(QuyetDinhDuyet quyetDinh)
    {
        if (!_quyetDinh.TrySetResult(quyetDinh)) return;
        _hetHan.Stop();
        _dong.IsEnabled = false;
        _khong.IsEnabled = false;
        Opacity = 0.55;
        _trangThai.Text = quyetDinh switch
        {
            QuyetDinhDuyet.ChapNhan or QuyetDinhDuyet.Dong => Chuoi("TheDuyet_DaDuyet", "Approved."),
            QuyetDinhDuyet.TuChoi => Chuoi("TheDuyet_DaTuChoi", "Declined."),
            _ => Chuoi("TheDuyet_HetHan", "No answer in time — not run."),
        };
    }

    private string Chuoi(string khoa, string macDinh) => TryFindResource(khoa) as string ?? macDinh;
}
