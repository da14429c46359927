using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Shapes;
using GalbeLix.Core.Commands;
namespace GalbeLix.App
{
    /// <summary>
    /// Mẫu dòng cho combobox độ dày nét: một vệt chữ nhật bên trái chữ, cao theo độ dày nét
    /// (<see cref="DoDayNetLop.DayManHinhPx"/>) và tô cùng màu với chữ, kèm nhãn độ dày (<see cref="DoDayNetLop.Nhan"/>).
    /// </summary>
    internal static class XemTruocDoDayO
    {
        /// <summary>
        /// Bề ngang vệt minh hoạ (dp).
        /// </summary>
        public const double BeRong = 48;

        /// <summary>
        /// Chiều cao ô minh hoạ (dp).
        /// </summary>
        public const double CaoO = 10;

        public const string TenPhanTu = "XemTruocDoDay";

        /// <summary>
        /// <paramref name="macDinh"/> được gọi mỗi lần tính nhãn của một dòng.
        /// </summary>
        public static DataTemplate TaoMau(Func<string> macDinh)
        {
            FrameworkElementFactory stack = new FrameworkElementFactory(typeof(StackPanel));
            stack.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);

            // The element is named both in the factory and through NameProperty, so code can look
            // up the preview by the public TenPhanTu name.
            FrameworkElementFactory day = new FrameworkElementFactory(typeof(Rectangle), TenPhanTu);
            day.SetValue(FrameworkElement.NameProperty, TenPhanTu);
            day.SetValue(FrameworkElement.WidthProperty, BeRong);
            // The binding has no path, so the converter receives the whole item, which is the
            // weight in mm.
            day.SetBinding(FrameworkElement.HeightProperty, new Binding { Converter = DoDayRaPx.Dung });
            day.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            day.SetValue(FrameworkElement.MarginProperty, new Thickness(0, 0, 8, 0));
            day.SetValue(UIElement.SnapsToDevicePixelsProperty, true);
            // Binding to TextBlock.ForegroundProperty on the rectangle itself picks up the
            // inherited text colour, so the bar always matches the label's colour.
            day.SetBinding(Shape.FillProperty,
                new Binding { Path = new PropertyPath(TextBlock.ForegroundProperty), RelativeSource = RelativeSource.Self });
            stack.AppendChild(day);

            FrameworkElementFactory chu = new FrameworkElementFactory(typeof(TextBlock));
            chu.SetBinding(TextBlock.TextProperty, new Binding { Converter = new DoDayRaNhan(macDinh) });
            chu.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            stack.AppendChild(chu);

            DataTemplate mau = new DataTemplate { VisualTree = stack };
            // Sealing makes the template immutable, so one instance can serve every row.
            mau.Seal();
            return mau;
        }

        /// <summary>
        /// Số mm → chiều cao vệt (dp); giá trị không phải số thì coi như 0.
        /// </summary>
        internal sealed class DoDayRaPx : IValueConverter
        {
            /// <summary>
            /// The converter keeps no state, so every template shares this single instance.
            /// </summary>
            public static readonly DoDayRaPx Dung = new DoDayRaPx();

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
                DoDayNetLop.DayManHinhPx(value is double mm ? mm : 0);

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
                throw new NotSupportedException();
        }

        /// <summary>
        /// Nhãn hiển thị của một độ dày nét (mm) — <c>DoDayNetLop.Nhan</c>.
        /// </summary>
        internal sealed class DoDayRaNhan : IValueConverter
        {
            private readonly Func<string> bge;

            public DoDayRaNhan(Func<string> macDinh) => bge = macDinh;

            public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
                DoDayNetLop.Nhan(value is double mm ? mm : 0, bge());

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
                throw new NotSupportedException();
        }
    }
}
