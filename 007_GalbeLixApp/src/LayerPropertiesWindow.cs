/*
 * Supplies the custom cells and converters for a grid of drawing layers: combo boxes for each
 * layer's linetype and lineweight, a check mark for the current layer, a brush for a color index,
 * and a text form for a bounded number. Each column holds the owning LayerPropertiesWindow, which
 * supplies the item templates, the choices and the current layer. A user's pick in a combo is sent
 * back to the window's change method for that layer. Each combo's starting value is set before its
 * change handler is attached, so building a cell does not call back into the window.
 */
using System.Linq;

namespace GalbeLix.App;

internal sealed class CotKieuNetLop : System.Windows.Controls.DataGridColumn
{
    LayerPropertiesWindow cua;
    public CotKieuNetLop(LayerPropertiesWindow cua) { this.cua = cua; }

    /// <summary>
    /// The display and editing elements are the same live combo box, so a row's cell can be changed
    /// without first entering edit mode.
    /// </summary>
    protected override System.Windows.FrameworkElement GenerateElement(System.Windows.Controls.DataGridCell cell, object dataItem)
        => DungO(dataItem);
    protected override System.Windows.FrameworkElement GenerateEditingElement(System.Windows.Controls.DataGridCell cell, object dataItem)
        => DungO(dataItem);

    private System.Windows.FrameworkElement DungO(object dataItem)
    {
        // Any row item that is not a Layer gets an empty text block instead of a combo.
        if (dataItem is not GalbeLix.Core.Document.Layer lop) return new System.Windows.Controls.TextBlock();
        var hop = new System.Windows.Controls.ComboBox { FontSize = 11, Margin = new System.Windows.Thickness(1) };
        // If the PaletteCombo style cannot be found, black text keeps the items readable on the
        // default combo background.
        if (hop.TryFindResource("PaletteCombo") is System.Windows.Style kieu) hop.Style = kieu;
        else hop.Foreground = System.Windows.Media.Brushes.Black;
        hop.ItemTemplate = cua.MauKieuNet;
        bool dangNap = true;
        foreach (var ten in cua.DanhSachKieuNet(lop)) hop.Items.Add(ten);
        hop.SelectedItem = hop.Items.Cast<string>()
            .FirstOrDefault(t => string.Equals(t, lop.Linetype, System.StringComparison.OrdinalIgnoreCase));
        dangNap = false;
        hop.SelectionChanged += (_, _) =>
        {
            if (!dangNap && hop.SelectedItem is string ten) cua.DoiKieuNetLop(lop, ten);
        };
        return hop;
    }
}

internal sealed class CotDoDayNetLop : System.Windows.Controls.DataGridColumn
{
    LayerPropertiesWindow cua;
    public CotDoDayNetLop(LayerPropertiesWindow cua) { this.cua = cua; }

    protected override System.Windows.FrameworkElement GenerateElement(System.Windows.Controls.DataGridCell cell, object dataItem)
        => DungO(dataItem);
    protected override System.Windows.FrameworkElement GenerateEditingElement(System.Windows.Controls.DataGridCell cell, object dataItem)
        => DungO(dataItem);

    private System.Windows.FrameworkElement DungO(object dataItem)
    {
        if (dataItem is not GalbeLix.Core.Document.Layer lop) return new System.Windows.Controls.TextBlock();
        var hop = new System.Windows.Controls.ComboBox { FontSize = 11, Margin = new System.Windows.Thickness(1) };
        if (hop.TryFindResource("PaletteCombo") is System.Windows.Style kieu) hop.Style = kieu;
        else hop.Foreground = System.Windows.Media.Brushes.Black;
        hop.ItemTemplate = cua.MauDoDay;
        bool dangNap = true;
        // The choices are built from the layer's own weight, and ViTri picks that weight's index
        // in the list, which sets the starting selection.
        var danhSach = GalbeLix.Core.Commands.DoDayNetLop.DanhSach(lop.LineweightMm);
        foreach (double dayNet in danhSach) hop.Items.Add(dayNet);
        hop.SelectedIndex = GalbeLix.Core.Commands.DoDayNetLop.ViTri(danhSach, lop.LineweightMm);
        dangNap = false;
        hop.SelectionChanged += (_, _) =>
        {
            if (!dangNap && hop.SelectedItem is double dayNet) cua.DoiDoDayLop(lop, dayNet);
        };
        return hop;
    }
}

internal sealed class AciMauBrushConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // A value that is not an int is drawn as index 7.
        int aci = value is int sac ? sac : 7;
        // Indexes 0 and 256 get fixed black and gray brushes; every other index is looked up
        // through MainWindow.RgbCuaAci.
        System.Windows.Media.Color mau = aci switch
        {
            0 => System.Windows.Media.Colors.Black,
            256 => System.Windows.Media.Color.FromRgb(0x88, 0x88, 0x88),
            _ => MainWindow.RgbCuaAci(aci),
        };
        return new System.Windows.Media.SolidColorBrush(mau);
    }

    public object ConvertBack(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        => throw new System.NotSupportedException();
}

internal sealed class CotTrangThaiLop : System.Windows.Controls.DataGridColumn
{
    LayerPropertiesWindow cua;
    public CotTrangThaiLop(LayerPropertiesWindow cua) { this.cua = cua; }

    protected override System.Windows.FrameworkElement GenerateElement(
        System.Windows.Controls.DataGridCell cell, object dataItem)
    {
        // Only the window's current layer shows the check; other layers and non-Layer items show
        // empty text.
        bool laHienHanh = dataItem is GalbeLix.Core.Document.Layer lop && cua.LaLopHienHanh(lop);
        return new System.Windows.Controls.TextBlock
        {
            Text = laHienHanh ? "✓" : "",
            Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(0x4C, 0xC9, 0x5A)),
            FontWeight = System.Windows.FontWeights.Bold,
            HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
        };
    }
    /// <summary>
    /// Editing builds the same read-only mark, so this cell never offers an editor.
    /// </summary>
    protected override System.Windows.FrameworkElement GenerateEditingElement(
        System.Windows.Controls.DataGridCell cell, object dataItem) => GenerateElement(cell, dataItem);
}

/// <summary>Độ trong suốt của lớp trong cột DataGrid (double ↔ chuỗi).</summary>
public sealed class TrongSuotLopConverter : System.Windows.Data.IValueConverter
{
    public object Convert(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Non-double, NaN or infinite values show as 0. Invariant formatting with "0.##" turns
        // 12.345 into "12.35" and 40 into "40".
        double mm = value is double d && double.IsFinite(d) ? d : 0;
        return mm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    public object ConvertBack(object? value, System.Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Binding.DoNothing leaves the bound value unchanged when the text does not parse to a
        // finite number.
        if (value is not string chuoi || !GalbeLix.Core.Geometry.NumberInput.TryParse(chuoi, out double mm)
            || !double.IsFinite(mm))
            return System.Windows.Data.Binding.DoNothing;
        // Parsed values are held to 0–90, so 120 becomes 90 and -5 becomes 0.
        return System.Math.Clamp(mm, 0, 90);
    }
}
