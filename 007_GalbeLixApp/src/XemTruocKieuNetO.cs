using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
namespace GalbeLix.App
{
    /// <summary>
    /// Mẫu dòng cho combobox kiểu nét: một thước ngắn bên trái chữ, vẽ vạch/khe theo kiểu nét
    /// (<see cref="XemTruocKieuNet.Tinh"/>) với cùng màu chữ; nét liền thì vẽ liền.
    /// </summary>
    internal static class XemTruocKieuNetO
    {
        /// <summary>
        /// Bề ngang thước (dp).
        /// </summary>
        public const double BeRong = 60;

        /// <summary>
        /// Bề dày thước (dp) — nhỏ có chủ ý; <b>không</b> đại diện cho độ dày nét đang tra.
        /// </summary>
        public const double DoDay = 1;

        private const double Cao = 12; // đủ để nhận ra vách khe
        public const string TenPhanTu = "XemTruocKieuNet";

        /// <summary>
        /// <paramref name="layKho"/> gọi mỗi lần đổi tên — kho có thể được nạp lại giữa chừng.
        /// </summary>
        public static DataTemplate TaoMau(Func<LinetypeLibrary?> layKho)
        {
            FrameworkElementFactory stack = new FrameworkElementFactory(typeof(StackPanel));
            stack.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

            FrameworkElementFactory thuoc = new FrameworkElementFactory(typeof(Line), TenPhanTu);
            thuoc.SetValue(FrameworkElement.NameProperty, TenPhanTu);
            thuoc.SetValue(Line.X1Property, 0.0);
            thuoc.SetValue(Line.X2Property, BeRong);
            // giữa chiều cao ô
            thuoc.SetValue(Line.Y1Property, 6.5);
            thuoc.SetValue(Line.Y2Property, 6.5);
            thuoc.SetValue(FrameworkElement.WidthProperty, BeRong);
            thuoc.SetValue(FrameworkElement.HeightProperty, Cao);
            thuoc.SetValue(Shape.StrokeThicknessProperty, DoDay);
            thuoc.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
            thuoc.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            thuoc.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 6, 0)); // cách khoảng với chữ bên phải
            thuoc.SetBinding(Shape.StrokeProperty,
                new Binding { Path = new PropertyPath(TextBlock.ForegroundProperty), RelativeSource = RelativeSource.Self });
            // Without a path, the converter gets the item itself, the line type name, for the dash
            // lookup.
            thuoc.SetBinding(Shape.StrokeDashArrayProperty, new Binding { Converter = new TenRaVachKhe(layKho) });
            stack.AppendChild(thuoc);

            FrameworkElementFactory chu = new FrameworkElementFactory(typeof(TextBlock));
            // The item text is shown unchanged, with no converter.
            chu.SetBinding(TextBlock.TextProperty, new Binding());
            chu.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            stack.AppendChild(chu);

            DataTemplate mau = new DataTemplate { VisualTree = stack };
            mau.Seal();
            return mau;
        }

        /// <summary>
        /// Tên kiểu nét → mảng vạch/khe cho <c>StrokeDashArray</c> (tính theo bề dày thước); nét liền trả <c>null</c>.
        /// </summary>
        private sealed class TenRaVachKhe : IValueConverter
        {
            /// <summary>
            /// The library is fetched on every conversion rather than captured, so a library
            /// reloaded after the template was built is still used.
            /// </summary>
            private readonly Func<LinetypeLibrary?> bgf;

            public TenRaVachKhe(Func<LinetypeLibrary?> layKho) => bgf = layKho;

            public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            {
                // Items that are not strings are looked up through ToString; a null item is passed
                // on as null.
                MauNetXemTruoc mau = XemTruocKieuNet.Tinh(value as string ?? value?.ToString(), bgf(), BeRong);
                // StrokeDashArray counts in multiples of StrokeThickness, so pixel lengths are
                // divided by DoDay. With DoDay 1, a 6 px dash stays 6; at 2 it would become 3.
                // Returning null gives a solid stroke.
                return mau.LaNetLien ? null : new DoubleCollection(mau.VachKhePx.Select(px => px / DoDay));
            }

            public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
                throw new NotSupportedException();
        }
    }
}
