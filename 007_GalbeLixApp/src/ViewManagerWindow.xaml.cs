using System.Linq;
using System.Windows;
using GalbeLix.Core.Commands;

namespace GalbeLix.App;

/// <summary>
/// Hộp thoại VIEW: danh sách named view của bản vẽ — lưu khung nhìn hiện tại thành view mới,
/// đặt view chọn làm khung nhìn hiện tại, xoá view. Mỗi việc đi qua chính lệnh VIEW nên hoàn
/// tác được như khi gõ lệnh.
/// </summary>
public partial class ViewManagerWindow : Window
{
    private readonly CommandContext _ctx;

    /// <summary>Số việc đã làm (lưu, đặt, xoá) trong lần mở này.</summary>
    public int SoDaLam { get; private set; }

    public ViewManagerWindow(CommandContext ctx)
    {
        _ctx = ctx;
        InitializeComponent();
        Title = Chuoi("ViewMgr_TieuDe", "View Manager");
        NutMoi.Content = Chuoi("ViewMgr_Moi", "New");
        NutDatHienHanh.Content = Chuoi("ViewMgr_DatHienHanh", "Set Current");
        NutXoa.Content = Chuoi("ViewMgr_Xoa", "Delete");
        NutDong.Content = Chuoi("ViewMgr_Dong", "Close");
        NapDanhSach();
    }

    private string Chuoi(string khoa, string macDinh) => TryFindResource(khoa) as string ?? macDinh;

    private void NapDanhSach(string? chon = null)
    {
        var ten = _ctx.Document.NamedViews.Keys.OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase).ToList();
        DanhSach.ItemsSource = ten;
        DanhSach.SelectedItem = chon is null ? null : ten.FirstOrDefault(n => string.Equals(n, chon, System.StringComparison.OrdinalIgnoreCase));
        InfoText.Text = $"{ten.Count} view";
    }

    private void Moi_Click(object sender, RoutedEventArgs e)
    {
        var ten = TenMoi.Text.Trim();
        if (ten.Length == 0) return;
        NamedViewCommand.SaveView(ten, _ctx);
        SoDaLam++;
        TenMoi.Clear();
        NapDanhSach(ten);
    }

    private void DatHienHanh_Click(object sender, RoutedEventArgs e)
    {
        if (DanhSach.SelectedItem is not string ten) return;
        NamedViewCommand.RestoreView(ten, _ctx);
        SoDaLam++;
    }

    private void Xoa_Click(object sender, RoutedEventArgs e)
    {
        if (DanhSach.SelectedItem is not string ten) return;
        NamedViewCommand.DeleteView(ten, _ctx);
        SoDaLam++;
        NapDanhSach();
    }
}
