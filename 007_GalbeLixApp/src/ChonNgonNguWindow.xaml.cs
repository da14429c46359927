using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using GalbeLix.Aec.Catalog;
using GalbeLix.Core.NgonNgu;

namespace GalbeLix.App;

/// <summary>
/// Hộp chọn ngôn ngữ khi mở lần đầu: một danh sách các ngôn ngữ gói kèm và nút Tiếp tục.
/// </summary>
public partial class ChonNgonNguWindow : Window
{
    public string? MaDaChon { get; private set; }

    /// <summary>
    /// goiY is normalised once here, so the initial selection and the first text refresh use the
    /// same code; the result may be null.
    /// </summary>
    public ChonNgonNguWindow(string goiY)
    {
        InitializeComponent();
        MaDaChon = NgonNguLenh.ChuanHoa(goiY);

        // ToDictionary throws if CatalogLanguages.All has two codes that differ only by letter
        // case.
        var ten = CatalogLanguages.All.ToDictionary(l => l.Code, l => l,
                                                    StringComparer.OrdinalIgnoreCase);
        var muc = NgonNguLenh.CacMa
            .Select(m => ten.TryGetValue(m, out var l)
                ? new MucNgonNgu(m, l.Native == l.Name ? l.Native : l.Native + " — " + l.Name)
                : new MucNgonNgu(m, m))
            .ToList();
        DanhSach.ItemsSource = muc;
        // FindIndex returns -1 when the hint is null or not in the list, so Math.Max falls back to
        // the first entry.
        DanhSach.SelectedIndex = Math.Max(0, muc.FindIndex(d => d.Ma == MaDaChon));
        DanhSach.ScrollIntoView(DanhSach.SelectedItem);

        // Đổi chữ ngay khi bấm một mục, để thấy hộp ĐANG hiện viết ngôn ngữ nào
        // — không phải lúc bấm Tiếp tục.
        UiLanguageSwitcher.Apply(MaDaChon);
        DatChu();
        // Item containers don't exist yet in the constructor, so focus is moved to the selected
        // row only after Loaded.
        Loaded += (_, _) =>
            (DanhSach.ItemContainerGenerator.ContainerFromIndex(DanhSach.SelectedIndex)
                as ListBoxItem)?.Focus();
    }

    private string Chuoi(string khoa, string macDinh) =>
        TryFindResource(khoa) as string ?? macDinh;

    private void DatChu()
    {
        TieuDeText.Text = Chuoi("ChonNgonNgu_TieuDe", "Choose your language");
        Title = "ZalleTia — " + TieuDeText.Text;
        // An empty default leaves the sub-heading blank when the resource is missing.
        CauText.Text = Chuoi("ChonNgonNgu_Cau", "");
        NutTiepTuc.Content = Chuoi("ChonNgonNgu_Nut", "Continue");
        // Only "ar" and "ur" flip the dialog to right-to-left; every other code is laid out
        // left-to-right.
        FlowDirection = MaDaChon is "ar" or "ur" ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
    }

    private void DanhSach_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // SelectionChanged can fire with no selected item, and that must not clear the chosen
        // code.
        if (DanhSach.SelectedItem is not MucNgonNgu m) return;
        MaDaChon = m.Ma;
        UiLanguageSwitcher.Apply(m.Ma);
        DatChu();
    }

    /// <summary>
    /// A double-click on a row accepts it, the same as pressing Continue.
    /// </summary>
    private void DanhSach_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        => NutTiepTuc_Click(sender, e);

    private void NutTiepTuc_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private sealed record MucNgonNgu(string Ma, string HienThi)
    {
        public override string ToString() => HienThi;
    }

    /// <summary>
    /// Có nên hỏi ngôn ngữ khi khởi động không: chỉ khi chưa lưu lựa chọn nào, không bị
    /// tắt bằng biến môi trường và không chạy với tham số dòng lệnh.
    /// </summary>
    internal static bool NenHoi(string[] args)
    {
        // Đã có lựa chọn lưu ⇒ không hỏi nữa.
        var (maLuu, _) = NgonNguDaLuu.Doc();
        if (maLuu is not null) return false;

        // Biến môi trường — lối thoát khi không muốn hỏi.
        if (Environment.GetEnvironmentVariable("ZALLETIA_BO_CHON_NGON_NGU") == "1") return false;
        // Any non-empty value skips the prompt, not just "1".
        if (Environment.GetEnvironmentVariable("ZALLETIA_SNAPSHOT") is { Length: > 0 }) return false;

        // Chạy với tham số lệnh (tự động, thử) ⇒ không hỏi.
        if (args.Any(a => a.StartsWith("--", StringComparison.Ordinal))) return false;

        return true;
    }

    /// <summary>
    /// Đoán ngôn ngữ mặc định từ dấu tải về của tệp chạy, tên các thư mục cha và
    /// các tệp <c>.zip</c> phát hành nằm cạnh, cùng tên văn hoá của hệ điều hành.
    /// </summary>
    internal static string? DoanMacDinh()
    {
        return DoanMacDinh(Environment.ProcessPath, CultureInfo.InstalledUICulture.Name);
    }

    /// <param name="exe">Đường dẫn tệp chạy (thường là <see cref="Environment.ProcessPath"/>, có thể null).</param>
    /// <param name="tenVanHoa">Tên văn hoá giao diện của hệ điều hành.</param>
    internal static string? DoanMacDinh(string? exe, string tenVanHoa)
    {
        // Entries from the download marker may be null and are added as they are.
        var duong = new List<string>();
        try
        {
            if (exe is not null)
            {
                var (tep, zipTep) = GoiYNgonNgu.DocZoneIdentifier(DocZone(exe));
                duong.Add(tep);
                duong.Add(zipTep);
                // If the exe came out of a release zip that is still on disk, that zip's own
                // marker is also read, one level further back.
                if (zipTep is not null && zipTep.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
                    && File.Exists(zipTep))
                {
                    var (t2, z2) = GoiYNgonNgu.DocZoneIdentifier(DocZone(zipTep));
                    duong.Add(t2);
                    duong.Add(z2);
                }
            }
        }
        catch
        {
            // Không đọc được dấu tải về — bỏ qua, đoán theo tên thư mục.
        }
        // Up to four parent folder names that start with the product name are treated as names of
        // extracted zips, so "ZalleTia-x" becomes "ZalleTia-x.zip".
        foreach (var gúp in GoiYNgonNgu.ThuMucCha(exe, 4))
            if (gúp.StartsWith("ZalleTia", StringComparison.OrdinalIgnoreCase))
                duong.Add(gúp + ".zip");
        ThemZipCanh(exe, duong);
        return GoiYNgonNgu.Doan(duong, tenVanHoa);
    }

    /// <summary>Thêm các tệp zip phát hành nằm trong hai cấp thư mục cha của tệp chạy.</summary>
    private static void ThemZipCanh(string? exe, List<string> duong)
    {
        if (string.IsNullOrEmpty(exe)) return;
        var tram = Path.GetDirectoryName(exe);
        // The first pass starts at the parent of the exe's folder, so the exe's own folder is
        // never searched.
        for (int i = 0; i < 2; i++)
        {
            tram = string.IsNullOrEmpty(tram) ? null : Path.GetDirectoryName(tram);
            if (string.IsNullOrEmpty(tram)) return;
            List<(string Ten, DateTime Doi)> tep;
            try
            {
                // A missing or unreadable folder skips only this level; the loop keeps climbing.
                if (!Directory.Exists(tram)) continue;
                tep = Directory.EnumerateFiles(tram, "ZalleTia*.zip")
                    .Select(p => (Ten: Path.GetFileName(p), Doi: File.GetLastWriteTimeUtc(p))).ToList();
            }
            catch { continue; }
            foreach (var ten in GoiYNgonNgu.ZipCanh(tep))
            {
                duong.Add(ten);
                var (zone, zipZone) = GoiYNgonNgu.DocZoneIdentifier(DocZone(Path.Combine(tram, ten)));
                duong.Add(zone);
                duong.Add(zipZone);
            }
        }
    }

    private static string? DocZone(string tep)
    {
        try
        {
            // This reads the NTFS alternate data stream that Windows attaches to downloaded files.
            var noi = File.ReadAllText(tep + ":Zone.Identifier");
            KhoiDongTrace.Moc("Chọn ngôn ngữ: dấu tải về",
                $"{tep} | {noi.Replace("\r", "").Replace('\n', ' ')}");
            return noi;
        }
        catch (Exception dat)
        {
            KhoiDongTrace.Moc("Chọn ngôn ngữ: không đọc được dấu tải về", $"{tep} | {dat.GetType().Name}: {dat.Message}");
            return null; // không phải tệp tải về, hoặc hệ tệp không hỗ trợ luồng.
        }
    }
}
