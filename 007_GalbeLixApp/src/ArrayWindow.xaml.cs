using System.Globalization;
using System.Windows;

namespace GalbeLix.App;

/// <summary>
/// Hộp thoại mảng chữ nhật: nhập số hàng, số cột và khoảng cách giữa chúng cho các đối tượng
/// đang chọn.
/// </summary>
public partial class ArrayWindow : Window
{
    /// <summary>Số hàng chọn — dùng khi chạy lệnh.</summary>
    public int SoHangChon { get; private set; }

    /// <summary>Số cột chọn — dùng khi chạy lệnh.</summary>
    public int SoCotChon { get; private set; }

    /// <summary>Khoảng cách giữa hai hàng (mm).</summary>
    public double CachHangChon { get; private set; }

    /// <summary>Khoảng cách giữa hai cột (mm).</summary>
    public double CachCotChon { get; private set; }

    /// <summary>
    /// Only a count of exactly 1 uses the singular text. Any other count, including 0, goes through
    /// the format string.
    /// </summary>
    public ArrayWindow(int soVatDangChon)
    {
        InitializeComponent();
        DatChu();
        SoVatText.Text = soVatDangChon == 1
            ? Chuoi("Array_SoVatMot", "Nhân bản 1 đối tượng đang chọn thành mảng:")
            : string.Format(Chuoi("Array_SoVatNhieuFmt", "Nhân bản {0} đối tượng đang chọn thành mảng:"), soVatDangChon);
    }

    /// <summary>Đọc chuỗi từ từ điển tài nguyên đang dùng, có chuỗi dự phòng.</summary>
    private string Chuoi(string khoa, string macDinh) =>
        TryFindResource(khoa) as string ?? macDinh;

    /// <summary>Gán chuỗi theo ngôn ngữ đang dùng — gọi sau InitializeComponent.</summary>
    private void DatChu()
    {
        Title = Chuoi("Array_TieuDe", "Mảng chữ nhật");
        NhanSoHang.Text = Chuoi("Array_NhanSoHang", "Số hàng");
        NhanCachHang.Text = Chuoi("Array_NhanCachHang", "Khoảng cách hàng (mm)");
        NhanSoCot.Text = Chuoi("Array_NhanSoCot", "Số cột");
        NhanCachCot.Text = Chuoi("Array_NhanCachCot", "Khoảng cách cột (mm)");
        GhiChuGioiHan.Text = Chuoi("Array_GhiChuGioiHan", "Mảng polar và mảng theo đường cần chỉ tâm hoặc chỉ đường ngay trên bản vẽ, nên vẫn chạy ở dòng lệnh: gõ ARRAYPOLAR hoặc ARRAYPATH.");
        NutTaoMang.Content = Chuoi("Array_NutTao", "Tạo mảng");
        NutHuy.Content = Chuoi("Array_Huy", "Huỷ");
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Counts must be whole numbers in invariant culture after trimming. "2.5" and an empty box
        // fail. "-3" parses but is then rejected by the < 1 check.
        if (!DocEvrofen(SoHang.Text, out int soHang) || soHang < 1)
        {
            Loi(Chuoi("Array_LoiSoHang", "Số hàng phải là số nguyên từ 1 trở lên."));
            return;
        }
        if (!DocEvrofen(SoCot.Text, out int soCot) || soCot < 1)
        {
            Loi(Chuoi("Array_LoiSoCot", "Số cột phải là số nguyên từ 1 trở lên."));
            return;
        }
        // With 1 row × 1 column the array would produce no copies, so this case is refused even
        // though both counts are valid.
        if (soHang == 1 && soCot == 1)
        {
            Loi(Chuoi("Array_LoiMotHangMotCot", "1 hàng × 1 cột thì không có bản sao nào — tăng số hàng hoặc số cột."));
            return;
        }
        // Khoảng cách bằng 0 chỉ bị từ chối trên trục có nhiều hơn một bản.
        if (!GalbeLix.Core.Geometry.NumberInput.TryParse(CachHang.Text, out double cachHang))
        {
            Loi(Chuoi("Array_LoiCachHang", "Khoảng cách hàng phải là số."));
            return;
        }
        if (!GalbeLix.Core.Geometry.NumberInput.TryParse(CachCot.Text, out double cachCot))
        {
            Loi(Chuoi("Array_LoiCachCot", "Khoảng cách cột phải là số."));
            return;
        }
        // The test uses a 1e-9 tolerance, so a spacing that is almost zero counts as zero.
        // Negative spacings pass.
        if (soHang > 1 && Math.Abs(cachHang) < 1e-9)
        {
            Loi(Chuoi("Array_LoiCachHangKhong", "Khoảng cách hàng bằng 0 thì các hàng chồng khít lên nhau."));
            return;
        }
        if (soCot > 1 && Math.Abs(cachCot) < 1e-9)
        {
            Loi(Chuoi("Array_LoiCachCotKhong", "Khoảng cách cột bằng 0 thì các cột chồng khít lên nhau."));
            return;
        }

        // The results are assigned only once every check has passed. After a cancel they stay 0.
        SoHangChon = soHang;
        SoCotChon = soCot;
        CachHangChon = cachHang;
        CachCotChon = cachCot;
        // Setting DialogResult closes the dialog and makes ShowDialog return true.
        DialogResult = true;
    }

    private void Loi(string s) => LoiText.Text = s;

    /// <summary>
    /// NumberStyles.Integer allows surrounding whitespace and a leading sign, but not thousands
    /// separators.
    /// </summary>
    private static bool DocEvrofen(string raw, out int v) =>
        int.TryParse((raw ?? "").Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out v);
}
