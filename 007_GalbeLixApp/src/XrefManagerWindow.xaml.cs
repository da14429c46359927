using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Entities;

namespace GalbeLix.App;

/// <summary>
/// Quản lý tham chiếu ngoài: giới thiệu một dòng rồi tới bảng, cột TRẠNG THÁI cho biết
/// tệp còn ở đó hay không.
/// </summary>
/// <remarks>
/// <para>
/// <b>Mỗi thao tác là một lệnh riêng.</b> Bấm "Nạp lại" chỉ sửa tham chiếu đang chọn
/// chứ không động gì tới các tham chiếu còn lại, nên cửa sổ không tính toán trước một
/// kế hoạch nào cả — gọi thẳng <see cref="ExternalReferencesCommand"/> cho vừa đúng
/// dòng đang chọn.
/// </para>
/// </remarks>
public partial class XrefManagerWindow : Window
{
    private readonly CommandContext _ctx;

    // Một dòng trong bảng. `Mat` đánh dấu tham chiếu không tìm thấy tệp.
    public sealed class Dong
    {
        public string Ten { get; init; } = "";
        public string TrangThai { get; init; } = "";
        public string DuongDan { get; init; } = "";
        public bool Mat { get; init; }
    }

    public XrefManagerWindow(CommandContext ctx)
    {
        // InitializeComponent must run first, because the named elements used by DatChu are
        // unassigned until then.
        InitializeComponent();
        DatChu();
        _ctx = ctx;
        // NapLai reads _ctx, so it has to come after the assignment above.
        NapLai();
    }

    /// <summary>
    /// A resource that is missing or is not a string falls back to the built-in default text.
    /// </summary>
    private string Chuoi(string khoa, string macDinh) => TryFindResource(khoa) as string ?? macDinh;

    // Nhãn đặt từ code-behind: lấy theo tài nguyên, thiếu thì dùng chuỗi mặc định.
    private void DatChu()
    {
        Title                = Chuoi("Xref_TieuDe",       "Tham chiếu ngoài");
        GioiThieu.Text       = Chuoi("Xref_GioiThieu",
            "Bản vẽ tham chiếu từ ngoài. Cột Trạng thái cho biết tệp còn ở đó không "
            + "— tệp mất thì bản vẽ vẫn mở được, chỉ là phần đó không vẽ ra.");
        CotTen.Header        = Chuoi("Xref_CotTen",       "Tên");
        CotTrangThai.Header  = Chuoi("Xref_CotTrangThai", "Trạng thái");
        CotDuongDan.Header   = Chuoi("Xref_CotDuongDan",  "Đường dẫn");
        ReloadBtn.Content    = Chuoi("Xref_NapLai",       "Nạp lại");
        UnloadBtn.Content    = Chuoi("Xref_GoTam",        "Gỡ tạm");
        DetachBtn.Content    = Chuoi("Xref_ThaoHan",      "Tháo hẳn");
        NutDong.Content      = Chuoi("Xref_Dong",         "Đóng");
    }

    /// <summary>Số thao tác đã áp vào bản vẽ từ lúc mở — để gọi làm mới cảnh.</summary>
    public int SoDaLam { get; private set; }

    private void NapLai()
    {
        var dong = ExternalReferencesCommand.EnumerateXrefs(_ctx)
            .Select(x =>
            {
                var raw = ExternalReferencesCommand.FormatStatus(x, _ctx.Document.GocGiaiThamChieu);
                return new Dong
                {
                    Ten      = ExternalReferencesCommand.DeriveName(x),
                    TrangThai = MoTaTrangThai(raw),
                    DuongDan = x.Path,
                    Mat      = raw == "Missing",
                };
            })
            .ToList();

        // A new list replaces the old one, so the selection is cleared after every rebuild and
        // CapNhatNut disables the buttons again.
        Grid.ItemsSource = dong;

        int mat = dong.Count(d => d.Mat);
        InfoText.Text = dong.Count == 0
            ? Chuoi("Xref_KhongCoThamChieu", "Bản vẽ này không tham chiếu tệp ngoài nào.")
            : string.Format(Chuoi("Xref_SoThamChieuFmt", "{0} tham chiếu"), dong.Count)
              + (mat > 0
                    ? "   " + string.Format(Chuoi("Xref_SoTepMatFmt", "⚠ {0} tệp không tìm thấy"), mat)
                    : "");

        CapNhatNut();
    }

    // Tên nội bộ ("Loaded"/"Unloaded"/"Missing") đổi sang nhãn hiển thị; tên lạ giữ nguyên.
    private string MoTaTrangThai(string raw) => raw switch
    {
        "Loaded"   => Chuoi("Xref_TrangThaiDangNap", "Đang nạp"),
        "Unloaded" => Chuoi("Xref_TrangThaiDaGoTam", "Đã gỡ tạm"),
        "Missing"  => Chuoi("Xref_TrangThaiMatTep", "Mất tệp — không vẽ ra"),
        _          => raw,
    };

    private void Xref_Changed(object sender, SelectionChangedEventArgs e) => CapNhatNut();

    private void CapNhatNut()
    {
        // Null-conditional checks let this run even while some named element is still unassigned.
        bool chon = Grid?.SelectedItem is Dong;
        if (ReloadBtn  != null) ReloadBtn.IsEnabled  = chon;
        if (UnloadBtn  != null) UnloadBtn.IsEnabled  = chon;
        if (DetachBtn  != null) DetachBtn.IsEnabled  = chon;
    }

    /// <summary>
    /// Commands address a reference by its derived name, not by row position.
    /// </summary>
    private string? TenDangChon() => (Grid.SelectedItem as Dong)?.Ten;

    private void Reload_Click(object sender, RoutedEventArgs e)
    {
        if (TenDangChon() is not { } ten) return;
        ExternalReferencesCommand.Reload(_ctx, ten);
        // Incremented only after the command returns, so a command that throws is not counted.
        SoDaLam++;
        // Rebuilt so the status column and the counts reflect the change just made.
        NapLai();
    }

    private void Unload_Click(object sender, RoutedEventArgs e)
    {
        if (TenDangChon() is not { } ten) return;
        ExternalReferencesCommand.Unload(_ctx, ten);
        SoDaLam++;
        NapLai();
    }

    // Tháo HẲN là thao tác duy nhất trong cửa sổ này không khôi phục được —
    // Nạp lại/Gỡ tạm chỉ đổi trạng thái. Hỏi trước.
    private void Detach_Click(object sender, RoutedEventArgs e)
    {
        if (TenDangChon() is not { } ten) return;

        var traLoi = MessageBox.Show(
            string.Format(Chuoi("Xref_HoiThaoHanFmt",
                        "Tháo hẳn tham chiếu \"{0}\" khỏi bản vẽ?"), ten)
            + "\n\n" + Chuoi("Xref_HoiThaoHanGiaiThich",
                        "Phần hình do nó vẽ ra sẽ biến mất. Muốn dùng lại phải gắn lại bằng XATTACH."),
            Chuoi("Xref_TieuDe", "Tham chiếu ngoài"),
            MessageBoxButton.OKCancel,
            MessageBoxImage.Warning);
        // Cancel, or closing the box any other way, leaves the reference attached.
        if (traLoi != MessageBoxResult.OK) return;

        ExternalReferencesCommand.Detach(_ctx, ten);
        SoDaLam++;
        NapLai();
    }
}
