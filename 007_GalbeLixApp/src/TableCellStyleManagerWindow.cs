using System.Windows;
using System.Windows.Controls;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;

namespace GalbeLix.App;

/// <summary>
/// Hộp quản lý kiểu ô có tên của một kiểu bảng.
///
/// • __Đổi tên__ (<see cref="NutDoiTen"/>) — qua hộp con <see cref="TableCellStyleNameWindow"/>.
/// • __Xoá__ (<see cref="NutXoa"/>).
/// Cả hai tắt khi kiểu ô đang được dùng, kèm thông báo giải thích.
///
/// Nhãn cố định hiện đầu danh sách, mờ, không chọn được.
/// </summary>
public partial class TableCellStyleManagerWindow : Window
{
    private readonly TableStyleDefinition _kieu;
    private readonly IReadOnlyList<string> _tenCam;     // tên không được dùng khi đổi tên
    private readonly IReadOnlyList<string> _nhanCoDinh; // luôn có
    private readonly Func<string, int> _demDung;        // số chỗ đang dùng kiểu ô → 0 mới được xoá/đổi tên

    /// <param name="demDung">Đếm số chỗ đang dùng kiểu ô. Trả 0 = an toàn để đổi tên/xoá.</param>
    public TableCellStyleManagerWindow(
        TableStyleDefinition kieu,
        IReadOnlyList<string> nhanCoDinh,
        IReadOnlyList<string> tenCam,
        Func<string, int> demDung)
    {
        InitializeComponent();
        _kieu = kieu;
        _nhanCoDinh = nhanCoDinh;
        _tenCam = tenCam;
        // A null counter means every style counts as unused.
        _demDung = demDung ?? (_ => 0);
        DatChu();
        NapDanhSach();
    }

    private string Chuoi(string khoa, string macDinh) => TryFindResource(khoa) as string ?? macDinh;

    private void DatChu()
    {
        Title = Chuoi("TbKQ_TieuDe", "Quản lý kiểu ô");
        NutDoiTen.Content = Chuoi("TbKQ_NutDoiTen", "Đổi tên");
        NutXoa.Content = Chuoi("TbKQ_NutXoa", "Xoá");
        NutDong.Content = Chuoi("TbKQ_NutDong", "Đóng");
    }

    /// <summary>Tên đang chọn — <c>null</c> nếu chưa chọn hoặc chọn nhãn cố định.</summary>
    private string TenDangChon => (KieuList.SelectedItem as ListBoxItem)?.Tag as string;

    private void NapDanhSach(string chon = null)
    {
        KieuList.Items.Clear();
        string coDinh = Chuoi("TbKQ_CoDinh", "(cố định)");
        foreach (string cd in _nhanCoDinh)
            KieuList.Items.Add(new ListBoxItem { Content = cd + " " + coDinh, IsEnabled = false, Foreground = System.Windows.Media.Brushes.Gray });
        foreach (string t in _kieu.NamedCellNames())
            KieuList.Items.Add(new ListBoxItem { Content = t, Tag = t, Foreground = System.Windows.Media.Brushes.White });
        // Reselect by name, ignoring case. If chon is null, nothing is selected and both buttons
        // turn off.
        KieuList.SelectedItem = KieuList.Items.OfType<ListBoxItem>()
            .FirstOrDefault(i => chon != null && string.Equals(i.Tag as string, chon, StringComparison.OrdinalIgnoreCase));
        CapNhatNut();
    }

    /// <summary>Đổi tên/Xoá chỉ bật khi <see cref="_demDung"/> trả 0; nếu không thì hiện thông báo giải thích.</summary>
    private void CapNhatNut()
    {
        string ten = TenDangChon;
        // The counter is called only when a name is selected.
        int dung = ten != null ? _demDung(ten) : 0;
        NutDoiTen.IsEnabled = NutXoa.IsEnabled = ten != null && dung == 0;
        if (ten != null && dung > 0)
        {
            ThongBao.Text = Chuoi("TbKQ_DangDung", "Kiểu ô này đang được bảng dùng — không đổi tên hoặc xoá được.");
            ThongBao.Visibility = Visibility.Visible;
        }
        else
        {
            ThongBao.Visibility = Visibility.Collapsed;
        }
    }

    private void KieuList_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e) => CapNhatNut();

    private void DoiTen_Click(object sender, RoutedEventArgs e)
    {
        string cu = TenDangChon;
        // Check the count again at click time instead of relying only on the button state.
        if (cu == null || _demDung(cu) > 0) return;
        // The checker runs on a clone, so the name dialog can reject a name without changing the
        // real style.
        string moi = TableCellStyleNameWindow.Hoi(
            this,
            true,
            cu,
            t => KiemDoiTen(cu, t));
        if (moi == null) return;
        // The outcome is not checked here. This relies on the name dialog returning only names
        // that KiemDoiTen accepted.
        _kieu.RenameCellStyle(cu, moi, _tenCam);
        // Reload so the list shows the new name, and keep that name selected.
        NapDanhSach(moi);
    }

    /// <summary>Thử đổi tên trên bản sao, không đụng tới mô hình gốc.</summary>
    private TableStyleNameOutcome KiemDoiTen(string cu, string moi) => _kieu.Clone().RenameCellStyle(cu, moi, _tenCam);

    private void Xoa_Click(object sender, RoutedEventArgs e)
    {
        string ten = TenDangChon;
        if (ten == null || _demDung(ten) > 0) return;
        _kieu.RemoveCellStyle(ten);
        // Reload with no selection, since the deleted style is gone.
        NapDanhSach();
    }
}
