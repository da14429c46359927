using System;
using System.Windows;
using System.Windows.Media;

namespace GalbeLix.App;

public partial class MainWindow : Window
{
    /// <summary>Một mục ngôn ngữ cho combobox cài đặt bảng mục chỉ dẫn.</summary>
    private sealed partial record PaletteLanguageChoice;

    /// <summary>
    /// Một mục lớp cho combobox Lớp chính: tên gốc + nhãn hiển thị
    /// (có tiền tố On/Off) + chấm màu = màu ACI của lớp, để thấy ngay lớp đang vẽ.
    /// </summary>
    private sealed record LayerListEntry(string Name, string Label, Brush Swatch);

    /// <summary>
    /// Tag cho mỗi nhãn điều hướng tờ giấy: số tờ giấy cùng mức vẽ chứa tờ đó.
    /// </summary>
    private sealed class SheetNavTag
    {
        /// <summary>Số của tờ giấy.</summary>
        public string SheetNumber { get; init; } = "";

        /// <summary>Mức vẽ chứa tờ giấy.</summary>
        public Guid LevelId { get; init; }
    }

    /// <summary>
    /// Một mục tên lớp có chấm màu để chọn lớp cho kích thước.
    /// </summary>
    private sealed record DimLayerChoice(string Name, Brush Swatch);
}
