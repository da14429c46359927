using System.Linq;

namespace GalbeLix.App;

/// <summary>Nạp hoặc nạp lại kiểu nét từ tệp định nghĩa — chọn kiểu, OK trả về hộp thoại.</summary>
public partial class LinetypeLoadWindow : System.Windows.Window
{
    /// <summary>Tệp kiểu nét dựng sẵn kèm chương trình.</summary>
    public const string TenKhoDungSan = "zalletia.lin";

    /// <summary>
    /// Null means the built-in file named by TenKhoDungSan is used.
    /// </summary>
    string? _tep;

    /// <summary>Kiểu nét đã chọn nạp (khi OK).</summary>
    public System.Collections.Generic.IReadOnlyList<GalbeLix.Core.Document.LinetypeDefinition> DaChon { get; private set; }
        = System.Array.Empty<GalbeLix.Core.Document.LinetypeDefinition>();

    /// <summary>Nguồn chọn tệp thay cho hộp thoại mở tệp (khi được gán).</summary>
    internal static System.Func<string?>? ChonTep { get; set; }

    public LinetypeLoadWindow()
    {
        InitializeComponent();
        DatChu();
        NapDanhSach();
    }

    /// <summary>
    /// Falls back to the default text when the resource is missing or is not a string.
    /// </summary>
    string Chuoi(string khoa, string macDinh) => TryFindResource(khoa) as string ?? macDinh;

    private void DatChu()
    {
        Title = Chuoi("Ltn_TieuDe", "Nạp hoặc nạp lại kiểu nét");
        NutTep.Content = Chuoi("Ltn_NutTep", "Tệp...");
        NhanCoTheNap.Text = Chuoi("Ltn_NhanCoTheNap", "Kiểu nét có thể nạp");
        CotTen.Header = Chuoi("Ltn_CotTen", "Kiểu nét");
        CotMoTa.Header = Chuoi("Ltn_CotMoTa", "Mô tả");
        NutOK.Content = Chuoi("Ltn_NutOK", "OK");
        NutHuy.Content = Chuoi("Ltn_NutHuy", "Hủy");
    }

    /// <summary>Nạp lại danh sách kiểu nét từ tệp đang chọn.</summary>
    private void NapDanhSach()
    {
        // Clears the list before refilling it, so switching files never mixes entries from two
        // files.
        TepBox.Text = _tep ?? TenKhoDungSan;
        DanhSach.Items.Clear();
        foreach (var kieu in GalbeLix.Core.Commands.LinetypeDraft.CoTheNap(_tep))
            DanhSach.Items.Add(kieu);
    }

    private void Tep_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        string? duongDan;
        // When ChonTep is set, it replaces the open-file dialog entirely and no window is shown.
        if (ChonTep is { } chonTepKhac) duongDan = chonTepKhac();
        else
        {
            var hopThoai = new Microsoft.Win32.OpenFileDialog { Filter = $"{Chuoi("Ltn_LocTep", "Tệp định nghĩa kiểu nét")} (*.lin)|*.lin" };
            duongDan = hopThoai.ShowDialog(this) == true ? hopThoai.FileName : null;
        }
        // A cancelled or blank choice keeps the current file and list unchanged.
        if (string.IsNullOrWhiteSpace(duongDan)) return;
        _tep = duongDan;
        NapDanhSach();
    }

    private void Ok_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Copies the selection at OK time. With nothing selected, OK still closes and returns an
        // empty list.
        DaChon = DanhSach.SelectedItems.Cast<GalbeLix.Core.Document.LinetypeDefinition>().ToList();
        DialogResult = true;
    }
}
