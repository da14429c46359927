using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using GalbeLix.Core.Document;

namespace GalbeLix.App;

/// <summary>
/// Cho bộ chọn khổ giấy hiện mô tả của khổ thay vì chỉ tên.
///
/// Giá trị ghi ra vẫn là tên quốc tế "A3". Đổi cách hiện không đụng tới dữ
/// liệu đã lưu.
/// </summary>
internal static class HienKhoGiay
{
    /// <summary>Đặt mẫu hiển thị cho bộ chọn.</summary>
    public static void Gan(ComboBox o)
    {
        // Built from a factory rather than XAML so any ComboBox can be given the template in code;
        // the item itself is the binding source, passed whole to the converter.
        var vanBan = new FrameworkElementFactory(typeof(TextBlock));
        vanBan.SetBinding(TextBlock.TextProperty, new Binding { Converter = BoDoi.Mot });
        o.ItemTemplate = new DataTemplate { VisualTree = vanBan };
    }

    /// <summary>Dòng hiện cho một mục: mô tả khổ giấy nếu tên khớp, không thì giữ nguyên.</summary>
    public static string Nhan(object? muc)
    {
        if (muc is not string ten)
            return muc?.ToString() ?? "";
        // PlotPaper is compared by Name, so a miss yields a default with an empty Name; the Length
        // check below tells a miss from a match. Matching ignores case and surrounding spaces.
        PlotPaper khoGiay = PlotPageGeometry.Papers.FirstOrDefault(p => string.Equals(p.Name, ten.Trim(), StringComparison.OrdinalIgnoreCase));
        // Mục không phải khổ giấy: giữ nguyên tên.
        return khoGiay.Name is { Length: > 0 } ? khoGiay.Describe() : ten;
    }

    /// <summary>Bộ chuyển đổi dùng chung: view-model luôn giữ tên quốc tế.</summary>
    private sealed class BoDoi : IValueConverter
    {
        public static readonly BoDoi Mot = new();

        public object Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => Nhan(value);

        /// <summary>
        /// Display only: the selected value is never written back from the shown text.
        /// </summary>
        public object ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
            => Binding.DoNothing;
    }
}
