using Microsoft.Win32;

using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.IO.Pdf;

using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using SkiaSharp;

using GalbeLix.Core.Drafting;
namespace GalbeLix.App;

/// <summary>
/// Hộp thoại "In nhiều khung": tìm các khung in trong bản vẽ (theo tên khối hoặc theo lớp, trong cả bản vẽ
/// hoặc trong một vùng quét), lập mỗi khung thành một trang, cho xem trước rồi in ra một tệp PDF nhiều
/// trang, mỗi trang một tệp PDF, hoặc gửi sang máy in Windows.
///
/// Việc phải chọn trên bản vẽ (khối, lớp, vùng) thì hộp thoại đóng lại và nhả <see cref="YeuCau"/> để
/// cửa sổ chính làm.
/// </summary>
public partial class InNhieuKhungWindow : Window
{
    private static readonly ThuTuTrang[] CacThuTu = [
        ThuTuTrang.ThuTuVe, ThuTuTrang.TraiPhaiTungHang, ThuTuTrang.TrenDuoiTungCot];

    private static readonly HuongGiayKhung[] CacHuong = [
        HuongGiayKhung.TuDong, HuongGiayKhung.Dung, HuongGiayKhung.Ngang];

    // 1 = chọn khối, 2 = chọn lớp, 3 = quét vùng trên bản vẽ.
    internal enum YeuCauChi { Khong, Khoi, Lop, Vung }

    /// <summary>Việc cần làm trên bản vẽ sau khi hộp thoại đóng.</summary>
    internal YeuCauChi YeuCau { get; private set; } = YeuCauChi.Khong;

    /// <summary>Những thứ người ta đã chọn, lúc nhả YeuCau — trả về để hộp thoại dựng lại giống hệt.</summary>
    internal TrangThai? GiuLai { get; private set; }

    /// <summary>Trạng thái lần trước, để mở lại vẫn còn nguyên mọi lựa chọn. Tĩnh: sống lâu hơn một lần mở.</summary>
    internal static TrangThai? LanTruoc { get; set; }

    private readonly ProjectDocument _doc;
    private readonly DraftingSettings _settings;
    private readonly bool _sanSang;
    private IReadOnlyList<TrangKhung> _cacTrang = [];

    /// <summary>Hỏi đường dẫn file PDF khi chọn "một tệp".</summary>
    internal Func<string?>? HoiDuongDanTep { get; set; }

    /// <summary>Hỏi thư mục khi chọn "mỗi trang một tệp".</summary>
    internal Func<string?>? HoiThuMuc { get; set; }

    /// <summary>
    /// Cửa gửi lệnh in. <c>null</c> thì dùng <see cref="CuaRaMayInWindows"/>.
    /// </summary>
    internal ICuaRaMayIn? CuaRaMayIn { get; set; }

    /// <summary>Trang đang xem trước, đếm từ 1; 0 nếu không có.</summary>
    internal int TrangDangXem { get; private set; }
    /// <summary>
    /// Tóm tắt của lần in gần nhất.
    /// </summary>
    public string DaInRa { get; private set; } = "";

    /// <summary>Lấy chữ từ tài nguyên; thiếu thì dùng chữ gốc.</summary>
    private string Chuoi(string khoa, string macDinh) =>
        TryFindResource(khoa) as string ?? macDinh;

    private void DatChu()
    {
        Title = Chuoi("INK_TieuDe", "In nhiều khung");
        NhomThietLap.Header = Chuoi("INK_NhomThietLap", "Thiết lập");
        DichNhan.Text = Chuoi("INK_Dich", "In ra");
        DichCombo.Items.Add(Chuoi("INK_Dich_MotTep",  "Một tệp PDF nhiều trang"));
        DichCombo.Items.Add(Chuoi("INK_Dich_MoiTrang", "Mỗi trang một tệp PDF"));
        DichCombo.Items.Add(Chuoi("INK_Dich_MayIn", "Máy in (hộp thoại in của Windows)"));
        DichCombo.SelectedIndex = 0;
        KhoGiayNhan.Text = Chuoi("INK_KhoGiay", "Khổ giấy");
        BangNetNhan.Text = Chuoi("INK_BangNet", "Bảng nét in");
        BangNetCombo.Items.Add(Chuoi("INK_BangNet_DonSac", "Đơn sắc (đen trắng)"));
        BangNetCombo.Items.Add(Chuoi("INK_BangNet_TheoMau", "Theo màu"));
        BangNetCombo.Items.Add(Chuoi("INK_BangNet_BanVe", "Giữ bảng nét của bản vẽ"));
        BangNetCombo.SelectedIndex = 0;
        NhomCachChon.Header = Chuoi("INK_NhomCachChon", "Chọn khung");
        KhoiRadio.Content = Chuoi("INK_TheoKhoi", "Khối");
        ChonKhoiBtn.Content = Chuoi("INK_Chon", "Chọn <");
        GoiYTenKhoi.Text = Chuoi("INK_GoiYTenKhoi", "Nhiều tên cách nhau bằng dấu phẩy; nhận * và ?");
        LopRadio.Content = Chuoi("INK_TheoLop", "Lớp");
        ChonLopBtn.Content = Chuoi("INK_Chon", "Chọn <");
        PhamViNhan.Text = Chuoi("INK_PhamVi", "Phạm vi");
        PhamViCombo.Items.Add(Chuoi("INK_PhamVi_CaBanVe", "Cả bản vẽ"));
        PhamViCombo.Items.Add(Chuoi("INK_PhamVi_Vung", "Trong vùng quét"));
        PhamViCombo.SelectedIndex = 0;
        QuetVungBtn.Content = Chuoi("INK_QuetVung", "Quét vùng <");
        NhomTrang.Header = Chuoi("INK_NhomTrang", "Trang in");
        HuongNhan.Text = Chuoi("INK_Huong", "Hướng giấy");
        HuongCombo.Items.Add(Chuoi("INK_Huong_TuDong", "Tự động theo khung"));
        HuongCombo.Items.Add(Chuoi("INK_Huong_Dung", "Đứng"));
        HuongCombo.Items.Add(Chuoi("INK_Huong_Ngang", "Ngang"));
        HuongCombo.SelectedIndex = 0;
        TiLeNhan.Text = Chuoi("INK_TiLe", "Tỉ lệ");
        TiLeCombo.Items.Add(Chuoi("INK_TiLe_VuaKho", "Vừa khổ giấy"));
        TiLeCombo.Items.Add(Chuoi("INK_TiLe_Tuy", "Tuỳ chọn"));
        TiLeCombo.SelectedIndex = 0;
        CanGiuaCheck.Content = Chuoi("INK_CanGiua", "Căn giữa trang (bỏ chọn: lệch từ góc dưới-trái)");
        ThuTuNhan.Text = Chuoi("INK_ThuTu", "Thứ tự trang");
        ThuTuCombo.Items.Add(Chuoi("INK_ThuTu_Ve", "Theo thứ tự vẽ"));
        ThuTuCombo.Items.Add(Chuoi("INK_ThuTu_TraiPhai", "Trái → phải, từng hàng từ trên xuống"));
        ThuTuCombo.Items.Add(Chuoi("INK_ThuTu_TrenDuoi", "Trên → dưới, từng cột từ trái sang"));
        ThuTuCombo.SelectedIndex = 1;
        InBtn.Content = Chuoi("INK_In", "In");
        DongBtn.Content = Chuoi("INK_Dong", "Đóng");
    }

    public InNhieuKhungWindow(ProjectDocument doc, DraftingSettings settings) : this(doc, settings, null) { }

    // Mở LẠI sau khi đi làm yêu-cầu — truoc == null thì lấy LanTruoc.
    internal InNhieuKhungWindow(ProjectDocument doc, DraftingSettings settings, TrangThai? truoc)
    {
        // Dựng chữ và áp trạng thái cũ trước khi bật _sanSang, để các ô đổi giữa chừng không tìm lại.
        InitializeComponent();
        _doc = doc;
        _settings = settings;
        DatChu();

        // Khổ giấy: danh sách của Core, cùng danh sách với ảnh xem trước.
        foreach (string bo in PlotPageGeometry.PaperNames)
        {
            KhoGiayCombo.Items.Add(bo);
        }

        HienKhoGiay.Gan(KhoGiayCombo);
        KhoGiayCombo.SelectedItem = "A3";
        // Lớp xếp theo tên, không phân biệt hoa thường; mặc định là lớp có nhiều khung chữ nhật nhất.
        foreach (string ten in doc.Layers.Select(l => l.Name).OrderBy(n => n, StringComparer.CurrentCultureIgnoreCase))
        {
            LopCombo.Items.Add(ten);
        }
        LopCombo.SelectedItem = LopCoNhieuKhungNhat() ?? (LopCombo.Items.Count > 0 ? LopCombo.Items[0] : null);

        TenKhoiBox.Text = GoiYTenKhoiKhung();

        // An explicit state from a reopen after a drawing pick wins over the static LanTruoc.
        var truoc_ = truoc ?? LanTruoc;
        if (truoc_ is not null) { ApTrangThai(truoc_); }

        _sanSang = true;
        CapNhatMo();
        TimLai();
    }

    /// <summary>Lớp chứa nhiều đường đa tuyến hình chữ nhật (khung) nhất; <c>null</c> nếu không có.</summary>
    private string? LopCoNhieuKhungNhat()
    {
        var dem = new Dictionary<Guid, int>();
        foreach (var duong in _doc.ActiveEntities.OfType<CadPolyline>())
        {
            // Only closed rectangular polylines count toward the default layer; the empty name and
            // zero argument are passed as they stand. A tie between layers goes to whichever
            // OrderByDescending keeps first.
            if (TimKhungIn.KhungCuaHinhChuNhat(duong, "", 0) is not null)
            {
                dem[duong.LayerId] = dem.GetValueOrDefault(duong.LayerId) + 1;
            }
        }
        if (dem.Count == 0) { return null; }

        var id = dem.OrderByDescending(p => p.Value).First().Key;
        return _doc.Layers.FirstOrDefault(l => l.Id == id)?.Name;
    }

    /// <summary>Tên khối đầu tiên trông giống khung tên (KHUNG, FRAME, TITLE); rỗng nếu không có.</summary>
    private string GoiYTenKhoiKhung()
    {
        foreach (string ten in _doc.ActiveEntities.OfType<CadBlockReference>().Select(b => b.BlockName)
                     .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Diacritics are stripped before upper-casing so Vietnamese block names with accents
            // still match the plain keywords.
            string hoa = BoDau(ten).ToUpperInvariant();
            if (hoa.Contains("KHUNG") || hoa.Contains("FRAME") || hoa.Contains("TITLE") || hoa.Contains("KHUNGTEN"))
            {
                return ten;
            }
        }
        return "";
    }

    /// <summary>Bỏ dấu tiếng Việt; Đ/đ thành D.</summary>
    private static string BoDau(string s)
    {
        var sb = new System.Text.StringBuilder();
        // FormD splits accented letters into a base letter plus combining marks, which are then
        // dropped. Đ/đ has no decomposition, so it is mapped to D by hand.
        foreach (char ch in s.Normalize(System.Text.NormalizationForm.FormD))
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                sb.Append(ch is 'Đ' or 'đ' ? 'D' : ch);
            }
        }
        return sb.ToString();
    }

    // ----- trạng thái các lựa chọn -----

    /// <summary>
    /// Ảnh những thứ người ta chọn — phải sống qua lần mở hộp thoại sau, nên là record.
    /// </summary>
    internal sealed record TrangThai(
        int Dich, string KhoGiay, int BangNet, bool TheoKhoi, string TenKhoi, string? Lop, int PhamVi,
        PlotRect? Vung, int Huong, int TiLe, string MauSo, bool CanGiua,
        string LechX, string LechY, int ThuTu);

    private TrangThai ChupTrangThai() => new(
        DichCombo.SelectedIndex, KhoGiayCombo.SelectedItem as string ?? "A3", BangNetCombo.SelectedIndex,
        KhoiRadio.IsChecked == true, TenKhoiBox.Text, LopCombo.SelectedItem as string, PhamViCombo.SelectedIndex,
        _vung, HuongCombo.SelectedIndex, TiLeCombo.SelectedIndex, TiLeBox.Text, CanGiuaCheck.IsChecked == true,
        LechXBox.Text, LechYBox.Text, ThuTuCombo.SelectedIndex);

    /// <summary>Áp trạng thái đã lưu lên các ô; chạy trước khi _sanSang bật.</summary>
    private void ApTrangThai(TrangThai t)
    {
        // Chỉ số ngoài danh sách thì kẹp lại; khổ giấy hay lớp không còn thì giữ lựa chọn hiện tại.
        DichCombo.SelectedIndex = KepChiSo(t.Dich, DichCombo);
        // Paper sizes and layers that no longer exist keep the current choice. Indices are clamped
        // by KepChiSo so a shorter list never throws.
        if (KhoGiayCombo.Items.Contains(t.KhoGiay)) { KhoGiayCombo.SelectedItem = t.KhoGiay; }
        BangNetCombo.SelectedIndex = KepChiSo(t.BangNet, BangNetCombo);
        KhoiRadio.IsChecked = t.TheoKhoi;
        LopRadio.IsChecked = !t.TheoKhoi;
        TenKhoiBox.Text = t.TenKhoi;
        if (t.Lop is not null && LopCombo.Items.Contains(t.Lop)) { LopCombo.SelectedItem = t.Lop; }
        PhamViCombo.SelectedIndex = KepChiSo(t.PhamVi, PhamViCombo);
        _vung = t.Vung;
        HuongCombo.SelectedIndex = KepChiSo(t.Huong, HuongCombo);
        TiLeCombo.SelectedIndex = KepChiSo(t.TiLe, TiLeCombo);
        TiLeBox.Text = t.MauSo;
        CanGiuaCheck.IsChecked = t.CanGiua;
        LechXBox.Text = t.LechX;
        LechYBox.Text = t.LechY;
        ThuTuCombo.SelectedIndex = KepChiSo(t.ThuTu, ThuTuCombo);
    }

    // ----- tìm lại khi ai đổi một ô -----

    private void ThietLap_Doi(object sender, RoutedEventArgs e)
    {
        if (!_sanSang) { return; }
        CapNhatMo();
        TimLai();
    }

    // Gõ tên khối thì chuyển sang tìm theo khối.
    private void TenKhoi_Doi(object sender, TextChangedEventArgs e)
    {
        if (!_sanSang) { return; }
        if (KhoiRadio.IsChecked != true) { KhoiRadio.IsChecked = true; }
        TimLai();
    }

    private void So_Doi(object sender, TextChangedEventArgs e)
    {
        if (!_sanSang) { return; }
        TimLai();
    }

    /// <summary>Chỉ mở những ô có tác dụng với lựa chọn hiện tại.</summary>
    private void CapNhatMo()
    {
        TenKhoiBox.IsEnabled = ChonKhoiBtn.IsEnabled = true;
        TiLeBox.IsEnabled = TiLeCombo.SelectedIndex == 1;
        LechXBox.IsEnabled = LechYBox.IsEnabled = !(CanGiuaCheck.IsChecked == true);
        QuetVungBtn.IsEnabled = true;
    }

    /// <summary>
    /// A comma is accepted as the decimal mark, so "1,5" and "1.5" both read as 1.5. This means
    /// thousands separators are not supported. NaN and infinity are rejected.
    /// </summary>
    private static bool DocSo(string s, out double v) => double.TryParse(
        (s ?? "").Trim().Replace(',', '.'),
        System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out v)
        && double.IsFinite(v);

    /// <summary>
    /// Đọc các ô nhập; lỗi thì ghi vào <paramref name="loi"/> và trả <c>null</c>.
    /// </summary>
    private TuyChonInNhieuKhung? DocTuyChon(List<string> loi)
    {
        double? tiLe = null;
        if (TiLeCombo.SelectedIndex == 1)
        {
            // Scale is the denominator of 1:N and must be greater than zero; zero or a negative
            // value adds an error and yields no options.
            if (DocSo(TiLeBox.Text, out double v) && v > 0) { tiLe = v; }
            else { loi.Add(Chuoi("INK_Loi_TiLe", "Tỉ lệ phải là số dương (vd 100 cho 1:100).")); }
        }

        double lechX = 0, lechY = 0;
        if (CanGiuaCheck.IsChecked != true)
        {
            // Offsets are read only when centring is off. With centring on they stay 0 whatever
            // the boxes hold.
            if (!DocSo(LechXBox.Text, out lechX) || !DocSo(LechYBox.Text, out lechY))
            {
                loi.Add(Chuoi("INK_Loi_Lech", "Lệch X/Y phải là số (mm)."));
            }
        }

        // Every error is collected before returning, so all bad fields are reported together.
        if (loi.Count > 0) { return null; }

        return new TuyChonInNhieuKhung
        {
            KhoGiay = KhoGiayCombo.SelectedItem as string ?? "A3",
            Huong = CacHuong[Math.Clamp(HuongCombo.SelectedIndex, 0, CacHuong.Length - 1)],
            TiLe = tiLe,
            CanGiua = CanGiuaCheck.IsChecked == true,
            LechXMm = lechX,
            LechYMm = lechY,
            // "Giữ bảng nét của bản vẽ" là null.
            BangNet = BangNetCombo.SelectedIndex switch
            {
                0 => "Đơn sắc",
                1 => "Theo màu",
                _ => null,
            },
        };
    }

    private PlotRect? _vung;

    /// <summary>
    /// Used only while the scope combo is on "inside swept area" (index 1). A swept area stays
    /// stored while the scope is whole drawing, so switching back restores it without sweeping
    /// again.
    /// </summary>
    private PlotRect? VungDangDung => PhamViCombo.SelectedIndex == 1 ? _vung : null;

    /// <summary>Tìm lại khung theo cách chọn hiện tại rồi lập lại danh sách trang.</summary>
    private void TimLai()
    {
        if (!_sanSang) { return; }
        var loi = new List<string>();
        var tc = DocTuyChon(loi);
        var thuTu = CacThuTu[Math.Clamp(ThuTuCombo.SelectedIndex, 0, CacThuTu.Length - 1)];

        if (PhamViCombo.SelectedIndex == 1 && _vung is null)
        {
            loi.Add(Chuoi("INK_ChuaQuetVung", "Chưa quét vùng — bấm \"Quét vùng <\" rồi chỉ hai góc trên bản vẽ."));
        }

        KetQuaTimKhung kq;
        if (KhoiRadio.IsChecked == true)
        {
            kq = TimKhungIn.TheoKhoi(_doc, TimKhungIn.TachTenKhoi(TenKhoiBox.Text), VungDangDung, thuTu);
        }
        else
        {
            kq = TimKhungIn.TheoLop(_doc, LopCombo.SelectedItem as string ?? "", VungDangDung, thuTu);
        }

        VungText.Text = _vung is { } v
            ? string.Format(System.Globalization.CultureInfo.CurrentCulture,
                Chuoi("INK_VungDaQuet", "Vùng quét: {0}"), v.Describe())
            : "";

        // No pages while input is invalid or the area scope has no area yet. The search above
        // still runs so its notes reach the warning text, but stale pages are never offered for
        // print.
        _cacTrang = tc is null || (PhamViCombo.SelectedIndex == 1 && _vung is null)
            ? [] : InNhieuKhungService.LapCacTrang(kq.Khung, tc);

        TomTatText.Text = string.Format(System.Globalization.CultureInfo.CurrentCulture,
            Chuoi("INK_TimThay", "Tìm thấy {0} khung — in ra {0} trang."), _cacTrang.Count);

        DanhSachTrang.Items.Clear();
        foreach (var t in _cacTrang)
        {
            DanhSachTrang.Items.Add(MoTaTrang(t));
        }

        // Input errors come first, then the search notes from kq.GhiChu.
        CanhBao.Text = string.Join(Environment.NewLine, loi.Concat(kq.GhiChu));
        InBtn.IsEnabled = _cacTrang.Count > 0;

        if (_cacTrang.Count > 0)
        {
            // Selecting the first page triggers DanhSach_Doi, which draws the preview. The empty
            // branch draws the blank state directly, because no selection change fires.
            DanhSachTrang.SelectedIndex = 0;
        }
        else
        {
            VeXemTruoc(-1);
        }
    }

    private string MoTaTrang(TrangKhung t) => string.Format(
        System.Globalization.CultureInfo.InvariantCulture,
        Chuoi("INK_MoTaTrang", "{0}. {1}{2} — {3:0.#}×{4:0.#} — {5} {6}, 1:{7:0.##}{8}"),
        t.SoThuTu, t.Khung.Nguon, t.Khung.SoTo is { Length: > 0 } sto ? " [" + sto + "]" : "",
        t.Khung.Rong, t.Khung.Cao, t.KhoGiay,
        t.Ngang ? Chuoi("INK_Huong_Ngang", "Ngang") : Chuoi("INK_Huong_Dung", "Đứng"),
        t.MauSo, t.VuaKho ? " " + Chuoi("INK_VuaKhoNgan", "(vừa khổ)") : "");

    private void DanhSach_Doi(object sender, SelectionChangedEventArgs e)
    {
        if (!_sanSang) { return; }
        VeXemTruoc(DanhSachTrang.SelectedIndex);
    }

    private void TrangTruoc_Click(object sender, RoutedEventArgs e)
    {
        if (DanhSachTrang.SelectedIndex > 0) { DanhSachTrang.SelectedIndex--; }
    }

    private void TrangSau_Click(object sender, RoutedEventArgs e)
    {
        if (DanhSachTrang.SelectedIndex < DanhSachTrang.Items.Count - 1) { DanhSachTrang.SelectedIndex++; }
    }

    private void VeXemTruoc(int chiSo)
    {
        TrangTruocBtn.IsEnabled = chiSo > 0;
        TrangSauBtn.IsEnabled = chiSo >= 0 && chiSo < _cacTrang.Count - 1;
        SoTrangText.Text = chiSo >= 0 ? $"{chiSo + 1} / {_cacTrang.Count}" : "0 / 0";
        // 1-based page number, so an index of -1 gives 0, meaning no page is shown.
        TrangDangXem = chiSo + 1;

        if (chiSo < 0 || chiSo >= _cacTrang.Count)
        {
            XemTruoc.Source = null;
            XemTruocLoi.Text = Chuoi("INK_KhongCoTrang", "Chưa có trang nào để xem trước.");
            XemTruocLoi.Visibility = Visibility.Visible;
            return;
        }

        try
        {
            // Preview errors are not shown here; an unreadable scale or offset falls back to
            // default options so a preview is still drawn. The same fields are reported by TimLai.
            var tc = DocTuyChon([]) ?? new TuyChonInNhieuKhung();
            XemTruoc.Source = DungAnhTrang(_cacTrang[chiSo], tc);
            XemTruocLoi.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            XemTruoc.Source = null;
            XemTruocLoi.Text = Chuoi("INK_XemTruocLoi", "Không dựng được bản xem trước:") + "\n" + ex.Message;
            XemTruocLoi.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Dựng ảnh xem trước của một trang bằng chính đường vẽ dùng khi in (cùng bảng nét, cùng bộ lọc
    /// theo khung), vẽ bằng Skia rồi đổi sang <see cref="BitmapSource"/> cho WPF.
    /// </summary>
    internal System.Windows.Media.Imaging.BitmapSource DungAnhTrang(TrangKhung trang, TuyChonInNhieuKhung tc,
                                                                    int rong = 900)
    {
        // The preview keeps the paper's aspect ratio at a fixed pixel width. Example: 900 px wide
        // on 420×297 mm paper gives round(900·297/420) = 636 px high. The floor of 1 keeps
        // SKBitmap from getting a zero height.
        int cao = Math.Max(1, (int)Math.Round(rong * trang.GiayCaoMm / trang.GiayRongMm));

        using var bm = new SKBitmap(rong, cao, SKColorType.Rgba8888, SKAlphaType.Premul);
        using (var can = new SKCanvas(bm))
        {
            can.Clear(SKColors.White);
            // One uniform scale maps page units to pixels across the width. Height needs no
            // separate factor because the bitmap height already follows the paper ratio.
            can.Scale((float)(rong / trang.PageW));   // toạ độ in → điểm ảnh, co đều

            using var sink = new SkiaPlotSink(can, null);
            // Rendering goes through ChayVoiBangNet, the same pen-table wrapper the print path
            // uses, so the preview shows the chosen plot style rather than the drawing's own
            // colours.
            InNhieuKhungService.ChayVoiBangNet(_doc, tc, () =>
                InNhieuKhungService.DungTrang(sink, _doc, trang, _settings, new BoLocTheoKhung(_doc)));
        }

        using var anh = SKImage.FromBitmap(bm);
        using var saPhieu = anh.Encode(SKEncodedImageFormat.Png, 100);
        using var luong = new MemoryStream(saPhieu.ToArray());
        var ket = new System.Windows.Media.Imaging.BitmapImage();
        ket.BeginInit();
        // OnLoad reads the whole stream during EndInit, so the image keeps no reference to the
        // MemoryStream that is disposed when this method returns. Freeze makes the bitmap
        // read-only.
        ket.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        ket.StreamSource = luong;
        ket.EndInit();
        ket.Freeze();
        return ket;
    }

    private void DongDeChi(YeuCauChi yc)
    {
        // State is captured before Close so OnClosed, which sees YeuCau already set, does not
        // overwrite LanTruoc. The caller reopens with GiuLai and merges the pick via GhepKetQua.
        GiuLai = ChupTrangThai();
        LanTruoc = GiuLai;
        YeuCau = yc;
        Close();
    }

    private void ChonKhoi_Click(object sender, RoutedEventArgs e) => DongDeChi(YeuCauChi.Khoi);

    private void ChonLop_Click(object sender, RoutedEventArgs e) => DongDeChi(YeuCauChi.Lop);

    private void QuetVung_Click(object sender, RoutedEventArgs e) => DongDeChi(YeuCauChi.Vung);

    /// <summary>
    /// Ghép kết quả chọn trên bản vẽ vào trạng thái: tên khối thêm vào danh sách, lớp thay lớp cũ,
    /// vùng thì bật phạm vi "trong vùng quét".
    /// </summary>
    internal static TrangThai GhepKetQua(TrangThai t, string? tenKhoi, string? lop, PlotRect? vung)
    {
        if (tenKhoi is not null)
        {
            // Thêm vào danh sách, không thay; tên đã khớp một mẫu có sẵn thì bỏ qua.
            var dsKhoi = TimKhungIn.TachTenKhoi(t.TenKhoi).ToList();
            if (!dsKhoi.Any(x => TimKhungIn.TaoBoKhop(x)(tenKhoi))) { dsKhoi.Add(tenKhoi); }
            t = t with { TenKhoi = string.Join(", ", dsKhoi), TheoKhoi = true };
        }
        if (lop is not null) { t = t with { Lop = lop, TheoKhoi = false }; }
        // A swept area only makes sense with the area scope, so PhamVi is forced to 1 (inside
        // swept area).
        if (vung is not null) { t = t with { Vung = vung, PhamVi = 1 }; }
        return t;
    }

    private string? HoiTepPdf()
    {
        var hop = new SaveFileDialog
        {
            Title = Chuoi("INK_TieuDe", "In nhiều khung"),
            DefaultExt = ".pdf",
            FileName = (Path.GetFileNameWithoutExtension(_doc.FilePath) is { Length: > 0 } ten ? ten
                : "ho-so") + ".pdf",
            Filter = Chuoi("INK_LocPdf", "Tệp PDF (*.pdf)|*.pdf"),
        };
        return hop.ShowDialog(this) == true ? hop.FileName : null;
    }

    private string? HoiThuMucWindows()
    {
        var hop = new OpenFolderDialog { Title = Chuoi("INK_ChonThuMuc", "Chọn thư mục lưu các tệp PDF") };
        return hop.ShowDialog(this) == true ? hop.FolderName : null;
    }

    /// <summary>
    /// In các trang đã lập ra đích đang chọn: một tệp PDF, mỗi trang một tệp PDF, hoặc máy in Windows.
    /// </summary>
    private void In_Click(object sender, RoutedEventArgs e)
    {
        if (_cacTrang.Count == 0) { return; }

        var loi = new List<string>();
        var tc = DocTuyChon(loi);
        if (tc is null)
        {
            CanhBao.Text = string.Join(Environment.NewLine, loi);
            return;
        }

        // Disabled so a second click cannot start another print while this one runs. The finally
        // block re-enables it only if pages remain, including on the early returns for a cancelled
        // dialog.
        InBtn.IsEnabled = false;   // chống bấm đúp khi đang in
        try
        {
            // In đúng các trang đang hiện trong danh sách.
            var cacTrang = _cacTrang;

            switch (DichCombo.SelectedIndex)
            {
                // Any index other than 1 or 2 is treated as a single multi-page PDF.
                default:   // một tệp PDF nhiều trang
                {
                    var duongDan = HoiDuongDanTep is not null ? HoiDuongDanTep() : HoiTepPdf();
                    if (string.IsNullOrWhiteSpace(duongDan)) { return; }
                    var soTrang = InNhieuKhungService.XuatPdfMotTep(_doc, cacTrang, duongDan!, tc, _settings, null);
                    DaInRa = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        Chuoi("INK_DaInMotTep", "Đã in {0} trang ra {1}"), soTrang, duongDan);
                    break;
                }

                case 2:   // máy in Windows, mỗi khung một tờ
                {
                    var may = CuaRaMayIn ?? new CuaRaMayInWindows();
                    // A reason not to print is shown as a warning and nothing is sent.
                    if (may.LyDoKhongInDuoc() is { } khongInDuoc) { CanhBao.Text = khongInDuoc; return; }

                    var toInRa = PrintSheetBuilder.DungTheoKhung(_doc, cacTrang, tc, _settings, null);
                    // Any nonzero result from the dialog ends without recording output or saving
                    // state.
                    if (may.HienHopThoaiVaIn(PrintSheetBuilder.GoiThanhTaiLieu(toInRa), $"ZalleTia — {_doc.Name} — {toInRa.Count}") != 0)
                    {
                        return;
                    }
                    DaInRa = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        Chuoi("INK_DaGuiMayIn", "Đã gửi {0} trang sang máy in."), toInRa.Count);
                    break;
                }

                case 1:   // mỗi trang một tệp PDF
                {
                    var thuMuc = HoiThuMuc is not null ? HoiThuMuc() : HoiThuMucWindows();
                    if (string.IsNullOrWhiteSpace(thuMuc)) { return; }
                    var tep = InNhieuKhungService.XuatPdfMoiTrangMotTep(_doc, cacTrang, thuMuc!, tc, null, _settings, null);
                    DaInRa = string.Format(System.Globalization.CultureInfo.CurrentCulture,
                        Chuoi("INK_DaInMoiTrang", "Đã in {0} trang ra {0} tệp PDF trong {1}"), tep.Count, thuMuc);
                    break;
                }
            }

            // Choices are remembered only after an output finishes; a cancel returns before this
            // line.
            LanTruoc = ChupTrangThai();
            InfoText.Text = string.Join(Environment.NewLine, new[] { DaInRa }.Concat(_doc.ExportWarnings));
        }
        catch (Exception ex)
        {
            InfoText.Text = Chuoi("INK_KhongInDuoc", "Không in được:") + " " + ex.Message;
        }
        finally
        {
            // The button is re-enabled even after an exception. It stays off when there are no
            // pages.
            InBtn.IsEnabled = _cacTrang.Count > 0;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // KHÔNG đè LanTruoc khi đi làm yêu cầu: lúc đó GiuLai đã giữ đúng những thứ vừa chọn.
        if (YeuCau == YeuCauChi.Khong) { LanTruoc = ChupTrangThai(); }
        base.OnClosed(e);
    }

    /// <summary>Kẹp chỉ số vào phạm vi các mục của ô chọn.</summary>
    internal static int KepChiSo(int i, ItemsControl c) => Math.Clamp(i, 0, Math.Max(0, c.Items.Count - 1));
}
