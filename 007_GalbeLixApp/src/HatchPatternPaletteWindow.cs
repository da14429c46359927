using System;
using System.Collections.Generic;
using System.Linq;

using GalbeLix.Core.Commands;

namespace GalbeLix.App;

/// <summary>
/// Bảng chọn mẫu tô kiểu palette của BricsCAD Classic: bốn thẻ —
/// Cổ điển, Vật liệu, Khác, Nạp từ tệp — mỗi thẻ một lưới ảnh mẫu.
/// Chọn ở thẻ "Nạp từ tệp" thì LaMauNap bật (kiểu Custom), chọn nơi khác thì tắt.
/// </summary>
public partial class HatchPatternPaletteWindow : System.Windows.Window
{
    // _luoi theo thứ tự thẻ trái sang phải
    private readonly System.Windows.Controls.ListBox[] _luoi;

    /// <summary>
    /// Mẫu tô vừa chọn thuộc thẻ Nạp từ tệp — caller tính kiểu Custom thay vì
    /// Pre.
    /// </summary>
    public bool LaMauNap { get; private set; }
    public string TenChon { get; private set; } = "";

    /// <summary>
    /// Bảng chọn mẫu: <paramref name="hienTai"/> tô xanh sẵn (mẫu đang đặt hoặc
    /// dòng lệnh), và kiểu mở — Custom bày thẳng thẻ Nạp từ tệp.
    /// </summary>
    public HatchPatternPaletteWindow(string hienTai,
        IReadOnlyList<(string The, IReadOnlyList<string> Mau)> bang,
        HatchPatternType mo)
    {
        InitializeComponent();
        DatChu();
        _luoi = [LuoiClassic, LuoiMaterials, LuoiOther, LuoiCustom];
        int choSanh = -1;
        // Extra entries in bang beyond four tabs are ignored; fewer leave later grids empty.
        for (int i = 0; i < _luoi.Length && i < bang.Count; i++)
        {
            foreach (string ten in bang[i].Mau)
                _luoi[i].Items.Add(new OMau { Ten = ten, Hinh = HatchWindow.VeOMau(ten, 76, 56) });
            OMau? sanh = _luoi[i].Items.Cast<OMau>()
                .FirstOrDefault(x => string.Equals(x.Ten, hienTai, StringComparison.OrdinalIgnoreCase));
            // Precedence: == binds tighter than the first ==? Actually == is left-associative, so
            // this reads (mo == Custom) == (i == 3). The first matching tab wins, but a later match
            // replaces it only when it agrees with the open mode: the loaded-file tab when mo is
            // Custom, any other tab otherwise.
            if (sanh != null && (choSanh < 0 || mo == HatchPatternType.Custom == (i == 3)))
            {
                _luoi[i].SelectedItem = sanh;
                choSanh = i;
            }
        }
        // With no match choSanh stays -1, so Math.Max falls back to the first tab; Custom mode
        // always opens the loaded-file tab.
        TheTab.SelectedIndex = mo == HatchPatternType.Custom ? 3 : Math.Max(0, choSanh);
        // Set only after the grids are filled, so the SelectionChanged events raised while adding
        // items and preselecting do not reach CapNhatNutOK early.
        _sanSang = true;
        CapNhatNutOK();
    }

    private bool _sanSang;

    // Chuỗi giao diện theo ngôn ngữ cửa sổ: mặc định tiếng Việt
    private string Chuoi(string khoa, string macDinh)
        => this.TryFindResource(khoa) as string ?? macDinh;

    private void DatChu()
    {
        Title = Chuoi("HGp_TieuDe", "Bảng chọn mẫu tô");
        TheClassic.Header = Chuoi("HGp_TheClassic", "Cổ điển");
        TheMaterials.Header = Chuoi("HGp_TheMaterials", "Vật liệu");
        TheOther.Header = Chuoi("HGp_TheOther", "Khác");
        TheCustom.Header = Chuoi("HGp_TheCustom", "Nạp từ tệp");
        NutOK.Content = Chuoi("HGp_OK", "OK");
        NutHuy.Content = Chuoi("HGp_Huy", "Huỷ");
    }

    private OMau? DangChon()
        // Chọn ở lưới thẻ đang mở
        => _luoi.Select(l => l.SelectedItem as OMau)
            .FirstOrDefault(m => m != null && ReferenceEquals(_luoi[TheTab.SelectedIndex].SelectedItem, m));

    private void CapNhatNutOK() => NutOK.IsEnabled = DangChon() != null;

    /// <summary>
    /// Also wired to the TabControl, so switching tabs re-evaluates the OK button.
    /// </summary>
    private void Luoi_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_sanSang) return;
        CapNhatNutOK();
    }

    private void Luoi_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (DangChon() != null) Ok_Click(sender, e);
    }

    private void Ok_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        OMau? chon = DangChon();
        if (chon == null) return;
        TenChon = chon.Ten;
        // Index 3 is the loaded-file tab, matching the order of _luoi.
        LaMauNap = TheTab.SelectedIndex == 3;
        DialogResult = true;
    }

    private sealed class OMau
    {
        public required string Ten { get; init; }
        public required System.Windows.Controls.Canvas Hinh { get; init; }
        public override string ToString() => Ten;
    }
}
