/*
 * Shows a command history as a read-only, wrapping, monospaced text view on a dark background,
 * built entirely in code. The constructor fills the box once with the given text and scrolls to
 * the bottom after the window loads. Append then adds one line at a time and keeps the view on the
 * newest line.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace GalbeLix.App;

/// <summary>
/// Giao diện Terminal — cho bảng điều khiển nhật ký lệnh để xem lại lịch sử vẽ vẽ.
/// </summary>
public sealed class CommandTextWindow : Window
{
    private readonly TextBox _box;

    public CommandTextWindow(string history)
    {
        Title = "ZalleTia — Text Window";
        Width = 720;
        Height = 420;
        Background = new SolidColorBrush(Color.FromRgb(0x1e, 0x1e, 0x1e));

        // A null history is shown as an empty box.
        _box = new TextBox
        {
            Text = history ?? "",
            IsReadOnly = true,
            TextWrapping = TextWrapping.Wrap,
            AcceptsReturn = true,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Background = System.Windows.Media.Brushes.Transparent,
            Foreground = new SolidColorBrush(Color.FromRgb(0xd0, 0xd0, 0xd0)),
            CaretBrush = System.Windows.Media.Brushes.White,
            BorderThickness = new Thickness(0),
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 12,
            Padding = new Thickness(8)
        };
        Content = _box;
        Loaded += (_, _) => _box.ScrollToEnd();
    }

    /// <summary>Thêm dòng lệnh.</summary>
    public void Append(string line)
    {
        // Each line ends with the platform newline, so the next Append starts on its own line.
        _box.AppendText(line + Environment.NewLine);
        _box.ScrollToEnd();
    }
}
