using System.Globalization;
using System.Windows;

namespace GalbeLix.App;

/// <summary>
/// Hộp thoại gắn tham chiếu — dùng chung cho ẢNH và BẢN VẼ, quyết bằng tham số
/// <c>laAnh</c> của hàm dựng.
/// </summary>
public partial class AttachRefWindow : Window
{
    private readonly string _boLoc;
    private bool _sanSang; // hộp thoại dựng xong? (sự kiện của ô tích có thể bắn trong InitializeComponent)

    /// <summary>Đường dẫn tệp người dùng chọn — dùng khi chạy lệnh.</summary>
    public string DuongDanTep { get; private set; } = "";

    /// <summary>Tỉ lệ chèn ( &gt; 0 ).</summary>
    public double TyLeChon { get; private set; } = 1;

    /// <summary>Điểm chèn. <c>null</c> = chỉ người dùng điểm trên màn hình.</summary>
    public (double x, double y)? DiemChen { get; private set; }

    /// <summary>
    /// laAnh selects only the title and the file filter. The fields and the checks are the same for
    /// images and drawings.
    /// </summary>
    public AttachRefWindow(bool laAnh)
    {
        InitializeComponent();
        DatChu();

        // Tiêu đề và bộ lọc theo ngôn ngữ đang dùng; bộ lọc tách riêng theo loại tham chiếu.
        if (laAnh) Title = Chuoi("Attach_TieuDeAnh", "Gắn ảnh tham chiếu"); else
           Title = Chuoi("Attach_TieuDeBanVe", "Gắn bản vẽ tham chiếu");
        TieuDe.Text = Title;
        string s_Anh = laAnh ? Chuoi("Attach_LocAnh", "Ảnh") : Chuoi("Attach_LocBanVe", "Bản vẽ");
        string s_DinhDang = laAnh
            ? "(*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp"
            : "(*.dwg;*.dxf;*.zalletia.json)|*.dwg;*.dxf;*.zalletia.json";
        // OpenFileDialog expects description|pattern pairs joined by "|". The result has two
        // entries: the type-specific patterns and an "all files" entry.
        _boLoc = s_Anh + " " + s_DinhDang + "|" + Chuoi("Attach_LocTatCa", "Tất cả") + " (*.*)|*.*";

        // This is set only after the title and filter exist. The explicit call that follows
        // applies the initial checked state, because any Checked event raised during
        // InitializeComponent was ignored.
        _sanSang = true;
        CapNhatOToaDo();
    }

    /// <summary>Đọc chuỗi từ từ điển tài nguyên đang dùng, có chuỗi dự phòng.</summary>
    private string Chuoi(string khoa, string macDinh) =>
        TryFindResource(khoa) as string ?? macDinh;

    /// <summary>
    /// Gán chuỗi theo ngôn ngữ đang dùng — gọi sau InitializeComponent (control phải đã tồn tại
    /// mới gán được Content).
    /// </summary>
    private void DatChu()
    {
        DuyetBtn.Content = Chuoi("Attach_Duyet", "Duyệt…");
        NhanTyLe.Text = Chuoi("Attach_NhanTyLe", "Tỉ lệ:");
        ChiTrenManHinh.Content = Chuoi("Attach_ChiTrenManHinh", "Chỉ điểm chèn trên màn hình");
        NhanX.Text = Chuoi("Attach_NhanX", "X:");
        NhanY.Text = Chuoi("Attach_NhanY", "Y:");
        OkBtn.Content = Chuoi("Attach_Gan", "Gắn");
        NutHuy.Content = Chuoi("Attach_Huy", "Huỷ");
    }

    private void Duyet_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new Microsoft.Win32.OpenFileDialog { Filter = _boLoc };
        if (dlg.ShowDialog() == true)
            DuongDan.Text = dlg.FileName; // hiện thẳng vào ô
    }

    private void ChiTrenManHinh_Doi(object sender, RoutedEventArgs e)
    {
        // OToaDo is declared after the check box in XAML, so it may still be null when this fires
        // during InitializeComponent.
        if (!_sanSang) return;
        CapNhatOToaDo();
    }

    /// <summary>Bỏ tích thì mở ô nhập toạ độ; tích lại thì khoá chúng.</summary>
    private void CapNhatOToaDo() =>
        OToaDo.IsEnabled = ChiTrenManHinh.IsChecked != true;

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Quotes around a pasted path are stripped after trimming. Whether the file exists is not
        // checked here.
        string path = (DuongDan.Text ?? "").Trim().Trim('"');
        if (path.Length == 0)
        {
            // Every error message in this dialog, not only scale errors, goes to the LoiTyLe text
            // block.
            LoiTyLe.Text = Chuoi("Attach_LoiChuaChonTep", "Chưa chọn tệp.");
            return;
        }

        // Invariant is tried first, so "1.5" works under any culture. Float does not allow
        // thousands separators, so "1,5" fails invariant and is then accepted under a
        // comma-decimal current culture.
        if (!double.TryParse((TyLe.Text ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double tyLe) &&
            !double.TryParse((TyLe.Text ?? "").Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out tyLe))
        {
            LoiTyLe.Text = Chuoi("Attach_LoiTyLeKhongPhaiSo", "Tỉ lệ phải là số.");
            return;
        }
        // Zero and negative scales are rejected here.
        if (tyLe <= 0)
        {
            LoiTyLe.Text = Chuoi("Attach_LoiTyLeAm", "Tỉ lệ phải lớn hơn 0.");
            return;
        }

        // When the box is ticked, DiemChen is left null, which means the point is picked on
        // screen.
        if (ChiTrenManHinh.IsChecked != true)
        {
            // Y is parsed only if X parsed. A failure in either field shows the same message.
            if (!DocSo(ToaDoX.Text, out double x) || !DocSo(ToaDoY.Text, out double y))
            {
                LoiTyLe.Text = Chuoi("Attach_LoiToaDo", "Toạ độ điểm chèn phải là số.");
                return;
            }
            DiemChen = (x, y);
        }

        // The path and scale are published only after all checks pass, so a cancelled dialog
        // leaves "" and 1.
        DuongDanTep = path;
        TyLeChon = tyLe;
        DialogResult = true;
    }

    // Invariant trước, CurrentCulture sau; xén trắng trước vì TextBox giữ nguyên dấu cách
    // người dùng gõ.
    private static bool DocSo(string s, out double v)
    {
        if (!double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out v))
            return double.TryParse((s ?? "").Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out v);
        return true;
    }
}
