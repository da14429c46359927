/*
 * Edits the drawing's text styles on a working copy, so changes reach the library only when
 * Ok_Click runs. The constructor clones every library style into _nhap and fills the list. Typing
 * in a field or moving the selection writes the input boxes back into the selected clone through
 * LuuODangSua. New, delete and make-current change only _nhap, _daXoa and _dinhLamHienTai.
 * Ok_Click then saves the clones, removes the deleted names and sets the current style. The
 * _dangNap flag stops list rebuilds and field filling from being saved back as user edits.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;

namespace GalbeLix.App;

/// <summary>
/// Hộp thoại Kiểu chữ (TEXTSTYLE): các kiểu chữ trong bản vẽ, chúng dùng font gì, cao bao
/// nhiêu, méo ra sao.
/// </summary>
public partial class TextStyleWindow : System.Windows.Window
{
    private readonly TextStyleLibrary _lib;
    /// <summary>
    /// Working copy keyed case-insensitively; it holds clones, so edits here never touch the
    /// library's own objects.
    /// </summary>
    private readonly Dictionary<string, TextStyleDefinition> _nhap;
    /// <summary>
    /// Reports whether a style name is in use; a style it reports blocks deletion, and without a
    /// delegate it reports false for every name.
    /// </summary>
    private readonly System.Func<string, bool> _dangDung;
    /// <summary>
    /// Names deleted in the dialog, removed from the library only in Ok_Click.
    /// </summary>
    private readonly HashSet<string> _daXoa = new(System.StringComparer.OrdinalIgnoreCase);
    private string? _dangChon;
    /// <summary>
    /// Style that will become current on Ok; until then it can differ from lib.CurrentStyleName.
    /// </summary>
    private string? _dinhLamHienTai;
    private bool _dangNap;
    /// <summary>Đã bấm Áp dụng → bản vẽ đổi (số kiểu đổi, hoặc kiểu-đang-dùng đổi diện mạo).</summary>
    public bool DaApDung { get; private set; }
    /// <summary>
    /// Appended to the current style's list entry; TenGoc strips it to get the key back.
    /// </summary>
    private readonly string _hauToHienTai;

    public TextStyleWindow(TextStyleLibrary lib, System.Func<string, bool>? dangDung = null)
    {
        InitializeComponent();
        _lib = lib;
        _dangDung = dangDung ?? (_ => false);
        foreach (var f in System.Windows.Media.Fonts.SystemFontFamilies
                                   .Select(x => x.Source).OrderBy(x => x, System.StringComparer.CurrentCultureIgnoreCase))
        { FontBox.Items.Add(f); }
        // Added as a routed handler so text changes bubbling up from inside FontBox also call
        // Field_Changed.
        FontBox.AddHandler(TextBox.TextChangedEvent, new System.Windows.Controls.TextChangedEventHandler(Field_Changed));
        // Set before NapDanhSach, which builds list entries with this suffix.
        _hauToHienTai = "  " + Chuoi("TextSty_HauToHienTai", "(hiện tại)");
        DatChu();
        _nhap = lib.Styles.ToDictionary(kv => kv.Key, kv => kv.Value.Clone(), System.StringComparer.OrdinalIgnoreCase);
        if (_nhap.Count == 0)
        { _nhap["Standard"] = new TextStyleDefinition { Name = "Standard", HeightMm = 0 }; }
        _dinhLamHienTai = lib.CurrentStyleName;
        NapDanhSach(lib.CurrentStyleName ?? _nhap.Keys.First());
    }

    private string Chuoi(string khoa, string macDinh) => TryFindResource(khoa) as string ?? macDinh;

    private void DatChu()
    {
        base.Title = Chuoi("TextSty_TieuDe", "Kiểu chữ");
        NhanDanhSach.Text = Chuoi("TextSty_NhanDanhSach", "Kiểu chữ trong bản vẽ");
        NutTaoMoi.Content = Chuoi("TextSty_NutTaoMoi", "Tạo mới");
        NutDatHienTai.Content = Chuoi("TextSty_NutDatHienTai", "Đặt hiện tại");
        NhomFont.Header = Chuoi("TextSty_NhomFont", "Phông chữ");
        NhomKichCo.Header = Chuoi("TextSty_NhomKichCo", "Kích thước");
        NhomHieuUng.Header = Chuoi("TextSty_NhomHieuUng", "Hiệu ứng");
        NutXoa.Content = Chuoi("TextSty_NutXoa", "Xoá");
        NutApDung.Content = Chuoi("TextSty_NutApDung", "Áp dụng");
        NhanXemTruoc.Text = Chuoi("TextSty_NhanXemTruoc", "Xem trước");
        PreviewText.Text = Chuoi("TextSty_ChuMau", "AaBbCc 123 ĐăÂô");
        NhanFont.Text = Chuoi("TextSty_NhanFont", "Tên font");
        NhanChieuCao.Text = Chuoi("TextSty_NhanChieuCao", "Chiều cao (mm) — 0 = hỏi mỗi lần");
        NhanHeSoRong.Text = Chuoi("TextSty_NhanHeSoRong", "Hệ số bề rộng");
        NhanGocNghieng.Text = Chuoi("TextSty_NhanGocNghieng", "Góc nghiêng (độ)");
        BackwardsBox.Content = Chuoi("TextSty_VietNguoc", "Viết ngược");
        UpsideDownBox.Content = Chuoi("TextSty_LonNguoc", "Lộn ngược");
        NutHuy.Content = Chuoi("TextSty_Huy", "Huỷ");
    }

    private void CapNhatDongHienTai()
    {
        NhanKieuHienTai.Text = Chuoi("TextSty_KieuHienTai", "Kiểu chữ hiện tại:")
            + " " + (_dinhLamHienTai ?? "Standard");
    }

    /// <summary>
    /// A style can be deleted only if it is not Standard, not the pending current style and not
    /// reported in use.
    /// </summary>
    private bool XoaDuoc(string? ten) => ten is not null
                                         && !ten.Equals("Standard", System.StringComparison.OrdinalIgnoreCase)
                                         && !ten.Equals(_dinhLamHienTai, System.StringComparison.OrdinalIgnoreCase)
                                         && !(_dangDung?.Invoke(ten) ?? false);

    /// <summary>
    /// Items are cleared and re-added under _dangNap so Style_Changed ignores them. The selection
    /// set afterwards does reach Style_Changed, which loads the chosen style's fields.
    /// </summary>
    private void NapDanhSach(string? chon)
    {
        _dangNap = true;
        StyleList.Items.Clear();
        foreach (var k in _nhap.Keys.OrderBy(k => k, System.StringComparer.OrdinalIgnoreCase))
        { StyleList.Items.Add(k + (k.Equals(_dinhLamHienTai, System.StringComparison.OrdinalIgnoreCase) ? _hauToHienTai : "")); }
        _dangNap = false;
        // Matches on the bare name: with the suffix, "Standard  (hiện tại)" matches chon
        // "standard".
        var muc = StyleList.Items.Cast<string>().FirstOrDefault(x => TenGoc(x).Equals(chon ?? "", System.StringComparison.OrdinalIgnoreCase));
        StyleList.SelectedItem = muc ?? StyleList.Items.Cast<string>().FirstOrDefault();
        CapNhatDongHienTai();
        NutXoa.IsEnabled = XoaDuoc(_dangChon);
    }

    private string TenGoc(string hienThi)
    {
        var i = hienThi.IndexOf(_hauToHienTai, System.StringComparison.Ordinal);
        // Entries without the suffix come back unchanged; otherwise everything before the suffix
        // is returned.
        return i < 0 ? hienThi : hienThi[..i];
    }

    // ─────────────────────────────── chọn kiểu ───────────────────────────────

    private void Style_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_dangNap) return;
        // Saves the previous style's boxes before _dangChon moves on; otherwise edits made just
        // before switching would be lost.
        LuuODangSua();
        _dangChon = (StyleList.SelectedItem as string) is { } s ? TenGoc(s) : null;
        if (_dangChon is null || !_nhap.TryGetValue(_dangChon, out var d)) return;
        _dangNap = true;
        FontBox.Text = d.FontName;
        // Invariant format keeps at most three decimals: 1.23456 shows as "1.235", 2 as "2".
        HeightBox.Text = d.HeightMm.ToString("0.###", CultureInfo.InvariantCulture);
        WidthBox.Text = d.WidthFactor.ToString("0.###", CultureInfo.InvariantCulture);
        ObliqueBox.Text = d.ObliqueAngleDeg.ToString("0.###", CultureInfo.InvariantCulture);
        BackwardsBox.IsChecked = d.Backwards;
        UpsideDownBox.IsChecked = d.UpsideDown;
        _dangNap = false;
        NutXoa.IsEnabled = XoaDuoc(_dangChon);
        VeXemTruoc();
    }

    /// Gõ vào đâu đổi đó vào kiểu đang chọn + vẽ lại xem trước.
    private void Field_Changed(object sender, RoutedEventArgs e)
    {
        if (_dangNap) return;
        LuuODangSua();
        VeXemTruoc();
    }

    /// <summary>
    /// Unparsable input keeps the old value. Height must be 0 or more and width above 0, while any
    /// oblique angle is accepted. The trimmed font name is stored even when empty.
    /// </summary>
    private void LuuODangSua()
    {
        if (_dangChon is null || !_nhap.TryGetValue(_dangChon, out var d)) return;
        d.FontName = FontBox.Text.Trim();
        if (NumberInput.TryParse(HeightBox.Text, out var h) && h >= 0) d.HeightMm = h;
        if (NumberInput.TryParse(WidthBox.Text, out var w) && w > 0) d.WidthFactor = w;
        if (NumberInput.TryParse(ObliqueBox.Text, out var ob)) d.ObliqueAngleDeg = ob;
        d.Backwards = BackwardsBox.IsChecked == true;
        d.UpsideDown = UpsideDownBox.IsChecked == true;
    }

    /// <summary>
    /// Xem trước: viết ngược = lật ngang, lộn ngược = lật dọc, góc nghiêng = xéo nghiêng.
    /// Font trong máy không có thì không đoán — báo, vì bản vẽ sẽ quay về font thay thế.
    /// </summary>
    private void VeXemTruoc()
    {
        if (PreviewText is null) return;
        WarnText.Visibility = Visibility.Collapsed;
        // An invalid width falls back to 1 and an invalid angle to 0, for the preview only.
        var rong = NumberInput.TryParse(WidthBox.Text, out var wv) && wv > 0 ? wv : 1;
        var qd = NumberInput.TryParse(ObliqueBox.Text, out var od) ? od : 0;
        var xf = new System.Windows.Media.TransformGroup();
        // Width factor 0.8 with Backwards checked gives ScaleX -0.8, a narrowed mirror image.
        xf.Children.Add(new System.Windows.Media.ScaleTransform(
            rong * (BackwardsBox.IsChecked == true ? -1 : 1),
            UpsideDownBox.IsChecked == true ? -1 : 1));
        xf.Children.Add(new System.Windows.Media.SkewTransform(-qd, 0));
        // Centre origin makes the flips and skew happen in place instead of pushing the text out
        // of view.
        PreviewText.RenderTransformOrigin = new System.Windows.Point(0.5, 0.5);
        PreviewText.RenderTransform = xf;

        var f = FontBox.Text.Trim();
        if (f.Length > 0)
        {
            // If building the FontFamily throws, the preview keeps its previous font and shows a
            // warning.
            try { PreviewText.FontFamily = new System.Windows.Media.FontFamily(f); }
            catch { Canh("TextSty_Canh_ThieuFontFmt", "Máy này không có font '{0}' — bản vẽ sẽ thay bằng font khác.", f); }
        }
        else { PreviewText.FontFamily = new System.Windows.Media.FontFamily("Segoe UI"); }

        // A negative height is never stored by LuuODangSua, so it is only warned about here.
        if (NumberInput.TryParse(HeightBox.Text, out var h) && h < 0)
        { Canh("TextSty_Canh_CaoAm", "Chiều cao không được âm."); }
    }

    private void Canh(string khoa, string macDinh, params object[] doiSo)
    {
        // string.Format runs only when arguments are given.
        WarnText.Text = doiSo.Length == 0 ? Chuoi(khoa, macDinh) : string.Format(Chuoi(khoa, macDinh), doiSo);
        WarnText.Visibility = Visibility.Visible;
    }

    private void New_Click(object sender, RoutedEventArgs e)
    {
        // Keeps pending edits before the list is rebuilt.
        LuuODangSua();
        var i = 1;
        string ten;
        // Tries Style1, Style2 and so on; the case-insensitive key check means "style1" also
        // counts as taken.
        do { ten = "Style" + i++; } while (_nhap.ContainsKey(ten));
        _nhap[ten] = new TextStyleDefinition { Name = ten, HeightMm = 0, WidthFactor = 1 };
        NapDanhSach(ten);
    }

    /// Đặt kiểu đang chọn thành kiểu hiện tại.
    private void MakeCurrent_Click(object sender, RoutedEventArgs e)
    {
        if (StyleList.SelectedItem is not string s) return;
        // Only recorded here; the library's current style changes in Ok_Click.
        _dinhLamHienTai = TenGoc(s);
        NapDanhSach(_dinhLamHienTai);
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        // Checks the deletion rule again instead of relying on the button's enabled state.
        if (!XoaDuoc(_dangChon)) return;
        var ten = _dangChon!;
        _nhap.Remove(ten);
        _daXoa.Add(ten);
        _dangChon = null;
        // Reselects the pending current style, or Standard if none is set.
        NapDanhSach(_dinhLamHienTai ?? "Standard");
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        LuuODangSua();
        // Clones again so later edits in the still-open dialog do not change what was saved.
        foreach (var d in _nhap.Values) { _lib.Save(d.Clone()); }
        // A deleted name that was recreated with New is kept, for example Style1 deleted and then
        // created again.
        foreach (var ten in _daXoa) { if (!_nhap.ContainsKey(ten)) _lib.Styles.Remove(ten); }
        _daXoa.Clear();
        if (_dinhLamHienTai is not null) { _lib.SetCurrent(_dinhLamHienTai); }
        DaApDung = true;
        // The dialog stays open after applying; the cancel button becomes a close button.
        NutHuy.Content = Chuoi("TextSty_NutDong", "Đóng");
    }
}
