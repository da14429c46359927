/*
 * A WPF dialog for editing dimension styles. It works on cloned drafts and writes them back to the
 * style library, and to the open drawing when one is given, only when the changes are applied.
 * Selecting a style loads its values into the XAML fields and into extra fields built in code.
 * Every later edit writes the fields back into the selected draft and redraws a sample dimension
 * on the preview canvas. A map from each draft to its original library name lets the apply step
 * work out which styles were renamed, added or deleted. A loading flag mutes the edit handlers
 * while the code fills controls itself.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;
using MediaShapes = System.Windows.Shapes;

namespace GalbeLix.App;

public partial class DimStyleWindow : Window
{
    /// <summary>
    /// Target library; it is changed only inside ApDungThayDoi, so cancelling the dialog leaves it
    /// untouched.
    /// </summary>
    private readonly DimStyleLibrary _lib;
    /// <summary>Bản vẽ đang mở — dùng để đổi tên kiểu mà không mất hiệu lực của kích thước nó tạo ra.</summary>
    private readonly ProjectDocument? _doc;
    /// <summary>
    /// Drafts keyed by their current name, compared case-insensitively. After every rename or
    /// creation, each draft's Name equals its key.
    /// </summary>
    private readonly Dictionary<string, DimStyleDefinition> _nhap;
    /// <summary>Tên gốc của mỗi kiểu ( → null nếu kiểu mới tạo). Soát được kiểu nào bị đổi tên, thêm, xoá.</summary>
    private readonly Dictionary<string, string?> _tenGocCua;
    /// <summary>
    /// Name, without the display suffix, of the draft whose values the fields currently show.
    /// LuuODangSua writes into this draft, so it must still point at the old style when pending
    /// edits are saved.
    /// </summary>
    private string? _dangChon;
    /// <summary>
    /// Style that becomes current on apply. It is marked in the list with the suffix and cannot be
    /// deleted.
    /// </summary>
    private string? _dinhLamHienTai;
    /// <summary>
    /// True while code fills the list or the fields. Every change handler returns early in this
    /// state, so half-loaded controls are never written back into a draft.
    /// </summary>
    private bool _dangNap;
    /// <summary>
    /// Suffix appended to the current style's list entry, starting with two spaces; TenGoc strips
    /// it to recover the name.
    /// </summary>
    private readonly string _hauToHienTai;

    /// <summary>
    /// The call order matters. The suffix, the combo items and the extra fields must all exist
    /// before NapDanhSach selects a style and the fields get loaded.
    /// </summary>
    public DimStyleWindow(DimStyleLibrary lib, ProjectDocument? doc = null)
    {
        InitializeComponent();
        _lib = lib;
        _doc = doc;
        // Called before the styles are copied, so anything it adds to the library is among the
        // drafts.
        lib.EnsureStandard();
        _hauToHienTai = "  " + Chuoi("DimSty_HauToHienTai", "(hiện tại)");

        // Fills the XAML combo boxes that LuuODangSua and Style_Changed index into.
        DatChu();
        // Builds the extra fields and fills _truongThem, which every load and save loops over.
        DungTruongThem();

        // Làm việc trên bản sao; chỉ ghi vào thư viện khi bấm OK.
        _nhap = lib.Styles.ToDictionary(kv => kv.Key, kv => kv.Value.Clone(),
            StringComparer.OrdinalIgnoreCase);
        // Every existing style starts mapped to itself. New styles are later mapped to null.
        _tenGocCua = _nhap.Keys.ToDictionary(k => k, k => (string?)k, StringComparer.OrdinalIgnoreCase);
        // Falls back to "Standard" when the library has no current style name.
        _dinhLamHienTai = lib.CurrentStyleName ?? "Standard";
        // Selects the current style. Its values reach the fields through Style_Changed.
        NapDanhSach(_dinhLamHienTai);
    }

    // ---- Đa ngôn ngữ ------------------------------------------------

    /// <summary>Câu chữ — ưu tiên chuỗi của ngưới dùng, rơi về tiếng Việt khi thiếu.</summary>
    private string Chuoi(string khoa, string macDinh) =>
        TryFindResource(khoa) as string ?? macDinh;

    /// <summary>Nhãn và phần danh sách cứng trong XAML — mọi ngôn ngữ đi bằng một đường.</summary>
    private void DatChu()
    {
        // Each caption is looked up by resource key, and the literal is used when the resource is
        // missing or is not a string.
        Title = Chuoi("DimSty_TieuDe", "Kiểu kích thước");
        TabDuong.Header = Chuoi("DimSty_Tab_Duong", "Đường");
        TabKyHieu.Header = Chuoi("DimSty_Tab_KyHieu", "Ký hiệu và mũi tên");
        TabChu.Header = Chuoi("DimSty_Tab_Chu", "Chữ");
        TabVuaKhit.Header = Chuoi("DimSty_Tab_VuaKhit", "Vừa khít");
        TabDonVi.Header = Chuoi("DimSty_Tab_DonVi", "Đơn vị chính");
        NhomDuongKT.Text = Chuoi("DimSty_Nhom_DuongKT", "Đường kích thước");
        NhomDuongGiong.Text = Chuoi("DimSty_Nhom_DuongGiong", "Đường gióng");
        NhomDauMut.Text = Chuoi("DimSty_Nhom_DauMut", "Đầu mút");
        NhomChuDang.Text = Chuoi("DimSty_Nhom_ChuDang", "Dạng chữ");
        NhomChuViTri.Text = Chuoi("DimSty_Nhom_ChuViTri", "Vị trí chữ");
        NhomChuCanLe.Text = Chuoi("DimSty_Nhom_ChuCanLe", "Căn chỉnh chữ");
        NhomVuaKhit.Text = Chuoi("DimSty_Nhom_VuaKhit", "Tuỳ chọn vừa khít");
        NhomTiLe.Text = Chuoi("DimSty_Nhom_TiLe", "Tỉ lệ các thành phần kích thước");
        NhomDonViDai.Text = Chuoi("DimSty_Nhom_DonViDai", "Kích thước dài");
        NhomDonViGoc.Text = Chuoi("DimSty_Nhom_DonViGoc", "Kích thước góc");
        NhanDanhSach.Text = Chuoi("DimSty_NhanDanhSach", "Kiểu kích thước");
        NewBtn.Content = Chuoi("DimSty_NutTaoMoi", "Tạo mới");
        CurrentBtn.Content = Chuoi("DimSty_NutDatHienTai", "Đặt hiện tại");
        RenameBtn.Content = Chuoi("DimSty_NutDoiTen", "Đổi tên");
        DeleteBtn.Content = Chuoi("DimSty_NutXoa", "Xoá");
        NhanXemTruoc.Text = Chuoi("DimSty_NhanXemTruoc", "Xem trước");
        NhanCaoChu.Text = Chuoi("DimSty_NhanCaoChu", "Cao chữ (mm)");
        NhanCoDauMut.Text = Chuoi("DimSty_NhanCoDauMut", "Cỡ đầu mút (mm)");
        NhanKieuDauMut.Text = Chuoi("DimSty_NhanKieuDauMut", "Kiểu đầu mút");
        NhanGiongLui.Text = Chuoi("DimSty_NhanGiongLui", "Đường gióng lùi khỏi vật (mm)");
        NhanGiongVuot.Text = Chuoi("DimSty_NhanGiongVuot", "Đường gióng vượt (mm)");
        NhanKheChu.Text = Chuoi("DimSty_NhanKheChu", "Khe chữ (mm)");
        NhanViTriChu.Text = Chuoi("DimSty_NhanViTriChu", "Vị trí chữ");
        NhanSoThapPhan.Text = Chuoi("DimSty_NhanSoThapPhan", "Số chữ số thập phân");
        NhanHauTo.Text = Chuoi("DimSty_NhanHauTo", "Hậu tố đơn vị");
        NhanTiLe.Text = Chuoi("DimSty_NhanTiLe", "Tỉ lệ toàn kiểu (DIMSCALE)");
        NhanHeSoDo.Text = Chuoi("DimSty_NhanHeSoDo", "Hệ số đo (DIMLFAC)");
        NhanLamTron.Text = Chuoi("DimSty_NhanLamTron", "Làm tròn (mm, 0 = không)");
        SuppressTrailBox.Content = Chuoi("DimSty_BoSo0Cuoi", "Bỏ số 0 thừa cuối");
        SuppressLeadBox.Content = Chuoi("DimSty_BoSo0Dau", "Bỏ số 0 đứng đầu");
        NutOK.Content = Chuoi("DimSty_OK", "OK");
        NutHuy.Content = Chuoi("DimSty_Huy", "Huỷ");

        // Item order is the enum order: LuuODangSua casts SelectedIndex to DimArrowheadKind and
        // Style_Changed casts back. Inserting or reordering items here changes which kind is
        // stored.
        ArrowCombo.Items.Add(Chuoi("DimSty_DauMut_MuiTen", "Mũi tên đặc"));
        ArrowCombo.Items.Add(Chuoi("DimSty_DauMut_GachCheo", "Gạch chéo kiến trúc"));
        ArrowCombo.Items.Add(Chuoi("DimSty_DauMut_ChamTron", "Chấm tròn"));
        ArrowCombo.Items.Add(Chuoi("DimSty_DauMut_KhongVe", "Không vẽ"));
        // Same index-to-enum rule, here for DimTextVerticalPlacement.
        VertCombo.Items.Add(Chuoi("DimSty_ViTri_Giua", "Giữa đường kích thước"));
        VertCombo.Items.Add(Chuoi("DimSty_ViTri_Tren", "Trên đường kích thước"));
        VertCombo.Items.Add(Chuoi("DimSty_ViTri_Duoi", "Dưới đường kích thước"));
    }

    /// <summary>
    /// Rebuilds the list in sorted order and selects chon, falling back to the first entry. It
    /// selects nothing if the list is empty.
    /// </summary>
    private void NapDanhSach(string? chon)
    {
        // Muted while clearing and adding, because clearing the list also changes the selection.
        _dangNap = true;
        StyleList.Items.Clear();
        // Sorted case-insensitively, matching the comparer the drafts use.
        foreach (string ten in _nhap.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase))
            StyleList.Items.Add(ten + (string.Equals(ten, _dinhLamHienTai,
                StringComparison.OrdinalIgnoreCase) ? _hauToHienTai : ""));
        // Turned off before the selection is set, so the selection does trigger a full load of the
        // chosen style.
        _dangNap = false;
        // Compares names with the suffix stripped. A null chon is compared as "" and finds
        // nothing, which happens after a delete if the current style is gone, so the first entry
        // gets selected.
        StyleList.SelectedItem = StyleList.Items.Cast<string>().FirstOrDefault(x =>
                TenGoc(x).Equals(chon ?? "", StringComparison.OrdinalIgnoreCase))
            ?? StyleList.Items.Cast<string>().FirstOrDefault();
    }

    /// <summary>
    /// Cuts the text at the first occurrence of the suffix, e.g. "Standard" plus the suffix gives
    /// "Standard". Entries without the suffix come back unchanged.
    /// </summary>
    private string TenGoc(string hienThi)
    {
        int i = hienThi.IndexOf(_hauToHienTai, StringComparison.Ordinal);
        return i >= 0 ? hienThi.Substring(0, i) : hienThi;
    }

    /// <summary>
    /// Order matters here. The old draft gets the pending edits first, then _dangChon moves to the
    /// new selection, then the fields are refilled.
    /// </summary>
    private void Style_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_dangNap) return;
        // Still targets the previously selected draft, because _dangChon has not changed yet.
        LuuODangSua();
        // Becomes null when the selection is cleared. The fields then keep their old text but no
        // longer write anywhere.
        _dangChon = (StyleList.SelectedItem as string) is { } s ? TenGoc(s) : null;
        if (_dangChon == null || !_nhap.TryGetValue(_dangChon, out var d)) return;

        // Muted so that setting each field does not fire Field_Changed and save a mix of old and
        // new values.
        _dangNap = true;
        TextHeightBox.Text = So(d.TextHeightMm);
        ArrowSizeBox.Text = So(d.ArrowSizeMm);
        // Enum value used directly as the item index; see the order rule in DatChu.
        ArrowCombo.SelectedIndex = (int)d.ArrowheadKind;
        ExtOffsetBox.Text = So(d.ExtLineOffsetMm);
        ExtExtendBox.Text = So(d.ExtLineExtendMm);
        TextGapBox.Text = So(d.TextGapMm);
        VertCombo.SelectedIndex = (int)d.TextVerticalPlacement;
        DecimalsBox.Text = d.DecimalPlaces.ToString(CultureInfo.InvariantCulture);
        SuffixBox.Text = d.UnitSuffix;
        OverallScaleBox.Text = So(d.OverallScale);
        MeasScaleBox.Text = So(d.MeasurementScale);
        RoundingBox.Text = So(d.RoundingMm);
        SuppressTrailBox.IsChecked = d.SuppressTrailingZeros;
        SuppressLeadBox.IsChecked = d.SuppressLeadingZero;

        // Extra fields load in the order they were added in DungTruongThem.
        foreach (var truong in _truongThem) truong.Nap(d);
        _dangNap = false;
        // The delete button and the reason text depend on the newly selected style.
        CapNhatNutKieu();
        VeXemTruoc();
    }

    /// <summary>
    /// Invariant culture, at most three decimals, no trailing zeros: 2.5 gives "2.5", 1.23456 gives
    /// "1.235", 3.0 gives "3".
    /// </summary>
    private static string So(double v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// Shared by text boxes and check boxes. Each keystroke saves every field into the draft and
    /// redraws the preview.
    /// </summary>
    private void Field_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_dangNap) return;
        LuuODangSua();
        VeXemTruoc();
    }

    /// <summary>
    /// Selection counterpart of Field_Changed, also used by the combo boxes built in code.
    /// </summary>
    private void Combo_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_dangNap) return;
        LuuODangSua();
        VeXemTruoc();
    }

    /// <summary>Đưa các ô đang nhập vào kiểu được chọn. Gọi trước khi đổi kiểu và trước khi OK.</summary>
    private void LuuODangSua()
    {
        // Reads every field and writes only values that parse and pass their range check. Anything
        // else leaves the draft's previous value in place: a text height of "0" or "abc" keeps the
        // old height.
        if (_dangChon == null || !_nhap.TryGetValue(_dangChon, out var d)) return;
        // Text height must be strictly positive; an arrow size of zero is allowed.
        if (NumberInput.TryParse(TextHeightBox.Text, out double ch) && ch > 0) d.TextHeightMm = ch;
        if (NumberInput.TryParse(ArrowSizeBox.Text, out double ar) && ar >= 0) d.ArrowSizeMm = ar;
        if (ArrowCombo.SelectedIndex >= 0)
            d.ArrowheadKind = (DimArrowheadKind)ArrowCombo.SelectedIndex;
        if (NumberInput.TryParse(ExtOffsetBox.Text, out double eo) && eo >= 0) d.ExtLineOffsetMm = eo;
        if (NumberInput.TryParse(ExtExtendBox.Text, out double ee) && ee >= 0) d.ExtLineExtendMm = ee;
        if (NumberInput.TryParse(TextGapBox.Text, out double tg) && tg >= 0) d.TextGapMm = tg;
        if (VertCombo.SelectedIndex >= 0)
            d.TextVerticalPlacement = (DimTextVerticalPlacement)VertCombo.SelectedIndex;
        // Decimal places accept any non-negative integer but are capped at 8, so "12" is stored as
        // 8. Negative input is ignored.
        if (int.TryParse(DecimalsBox.Text, NumberStyles.Integer,
                CultureInfo.InvariantCulture, out int dp) && dp >= 0) d.DecimalPlaces = Math.Min(dp, 8);
        // The suffix is copied as typed, including an empty string.
        d.UnitSuffix = SuffixBox.Text;
        if (NumberInput.TryParse(OverallScaleBox.Text, out double os) && os > 0) d.OverallScale = os;
        // Only zero is refused, so a negative measurement scale is stored.
        if (NumberInput.TryParse(MeasScaleBox.Text, out double ms) && ms != 0) d.MeasurementScale = ms;
        if (NumberInput.TryParse(RoundingBox.Text, out double rd) && rd >= 0) d.RoundingMm = rd;
        // Unchecked and indeterminate both count as false.
        d.SuppressTrailingZeros = SuppressTrailBox.IsChecked == true;
        d.SuppressLeadingZero = SuppressLeadBox.IsChecked == true;
        foreach (var truong in _truongThem) truong.Luu(d);
    }

    // ---- Thêm trường lên form ------------------------------------

    /// <summary>Một chỗ điền giá trị: nạp từ kiểu lên ô và ghi từ ô về kiểu.</summary>
    private interface ITruong
    {
        /// <summary>
        /// Copies this field's value from the draft into its control.
        /// </summary>
        void Nap(DimStyleDefinition d);
        /// <summary>
        /// Copies the control's value into the draft, or leaves the draft unchanged if the value is
        /// not acceptable.
        /// </summary>
        void Luu(DimStyleDefinition d);
    }

    /// <summary>
    /// Adapter that turns a load delegate and a save delegate into an ITruong. Each delegate
    /// captures its own control.
    /// </summary>
    private sealed class TruongHam : ITruong
    {
        private readonly Action<DimStyleDefinition> _nap;
        private readonly Action<DimStyleDefinition> _luu;
        public TruongHam(Action<DimStyleDefinition> nap, Action<DimStyleDefinition> luu)
        { _nap = nap; _luu = luu; }
        public void Nap(DimStyleDefinition d) => _nap(d);
        public void Luu(DimStyleDefinition d) => _luu(d);
    }

    /// <summary>Bọc một ô nhập trong nhãn, dựng luôn thẻ <c>StackPanel</c> bên ngoài và thêm vào trang.</summary>
    private void Khoi(System.Windows.Controls.Panel dich, string khoa, string macDinh,
        UIElement dieuKhien)
    {
        // Fixed-width block with a bottom-right margin, so blocks line up when the page wraps
        // them.
        var doc = new System.Windows.Controls.StackPanel { Width = 250, Margin = new Thickness(0, 0, 10, 10) };
        // Registered under its resource key so Sap can find the block. A second field with the
        // same key would replace the first in this map.
        _khoi[khoa] = doc;
        doc.Children.Add(new System.Windows.Controls.TextBlock
        {
            Text = Chuoi(khoa, macDinh),
            Foreground = Brushes.White,
            Margin = new Thickness(0, 0, 0, 4),
            TextWrapping = TextWrapping.Wrap,
        });
        doc.Children.Add(dieuKhien);
        // Added at the end of the page; Sap reorders afterwards.
        dich.Children.Add(doc);
    }

    /// <summary>Ô số thực — chỉ ghi số hữu hạn thoả điều kiện hợp lệ.</summary>
    private void ThemSo(System.Windows.Controls.Panel dich, string khoa, string macDinh,
        Func<DimStyleDefinition, double> doc,
        Action<DimStyleDefinition, double> ghi,
        Func<double, bool> hopLe)
    {
        // Each call creates its own box, captured by both delegates below.
        var box = new System.Windows.Controls.TextBox();
        box.TextChanged += Field_Changed;
        Khoi(dich, khoa, macDinh, box);
        // Loading formats with So; saving happens only when the text parses.
        _truongThem.Add(new TruongHam(
            d => box.Text = So(doc(d)),
            d =>
            {
                // NaN and infinities are refused before hopLe runs, so validators only ever see
                // finite numbers.
                if (NumberInput.TryParse(box.Text, out double v) && double.IsFinite(v) && hopLe(v))
                    ghi(d, v);
            }));
    }

    /// <summary>Ô số nguyên — chỉ nhận đúng kiểu, vượt khoảng là bỏ qua thay vì ép về biên.</summary>
    private void ThemSoEvrofen(System.Windows.Controls.Panel dich, string khoa, string macDinh,
        Func<DimStyleDefinition, int> doc,
        Action<DimStyleDefinition, int> ghi,
        Func<int, bool> hopLe)
    {
        // Integer counterpart of ThemSo.
        var box = new System.Windows.Controls.TextBox();
        box.TextChanged += Field_Changed;
        Khoi(dich, khoa, macDinh, box);
        _truongThem.Add(new TruongHam(
            d => box.Text = doc(d).ToString(CultureInfo.InvariantCulture),
            d =>
            {
                // Out-of-range values are dropped, not clamped: with the angular range -1..8,
                // typing 9 keeps the stored value.
                if (int.TryParse(box.Text, NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out int v) && hopLe(v))
                    ghi(d, v);
            }));
    }

    /// <summary>Ô chữ — chuỗi trong ô được giao cho hàm ghi.</summary>
    private void ThemChuoi(System.Windows.Controls.Panel dich, string khoa, string macDinh,
        int doDaiToiDa,
        Func<DimStyleDefinition, string> doc,
        Action<DimStyleDefinition, string> ghi)
    {
        // Free-text field; every save hands the whole text to ghi, which decides what to keep.
        var box = new System.Windows.Controls.TextBox();
        // A limit of 0 or less leaves the box unlimited.
        if (doDaiToiDa > 0) box.MaxLength = doDaiToiDa;
        box.TextChanged += Field_Changed;
        Khoi(dich, khoa, macDinh, box);
        // The save delegate passes the text through unfiltered.
        _truongThem.Add(new TruongHam(
            d => box.Text = doc(d),
            d => ghi(d, box.Text)));
    }

    /// <summary>Hộp chọn thường — dùng chung mọi ComboBox thêm.</summary>
    private void ThemChon(System.Windows.Controls.Panel dich, string khoa, string macDinh,
        (string Khoa, string Mac)[] muc,
        Func<DimStyleDefinition, int> doc,
        Action<DimStyleDefinition, int> ghi)
    {
        // Item index equals the stored integer, so muc must be listed in enum order.
        var box = new System.Windows.Controls.ComboBox();
        // An empty key means the text is shown literally, without a resource lookup, as for the
        // unit names.
        foreach (var (k, m) in muc)
            box.Items.Add(k.Length == 0 ? m : Chuoi(k, m));
        box.SelectionChanged += Combo_Changed;
        Khoi(dich, khoa, macDinh, box);
        // On load the stored value is clamped into the item range: a stored 5 with three items
        // shows the last item. The next save then writes that clamped index.
        _truongThem.Add(new TruongHam(
            d => box.SelectedIndex = Math.Clamp(doc(d), 0, muc.Length - 1),
            d => { if (box.SelectedIndex >= 0) ghi(d, box.SelectedIndex); }));
    }

    /// <summary>Số chỉ số ACI ra tên — đủ dùng cho hiển thị trong ô nhập.</summary>
    private static string TenMau(int aci) => aci switch
    {
        0 => "BYBLOCK",
        256 => "BYLAYER",
        _ => aci.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>Bút tô cho ô vuông màu bên cạnh ô nhập.</summary>
    private static Brush CoMau(int aci)
    {
        // Values outside 1–255 get a neutral gray swatch.
        if (aci < 1 || aci > 255) return new SolidColorBrush(Color.FromRgb(122, 122, 122));
        // Palette lookup for a numbered color.
        var (r, g, b) = AciPalette.Rgb(aci);
        return new SolidColorBrush(Color.FromRgb(r, g, b));
    }

    /// <summary>Bút theo số màu ACI; ngoài 1–255 (ByBlock/ByLayer) dùng bút mặc định.</summary>
    internal static Brush ButMau(int aci, Brush macDinh) =>
        aci < 1 || aci > 255 ? macDinh : CoMau(aci);

    /// <summary>Ô nhập màu kèm ô vuông hiển thị ngay bên cạnh — xem trước mà không phải đoán mã.</summary>
    private void ThemMau(System.Windows.Controls.Panel dich, string khoa, string macDinh,
        Func<DimStyleDefinition, int> doc,
        Action<DimStyleDefinition, int> ghi)
    {
        // Narrower than the block so the color swatch fits beside the text on one row.
        var box = new System.Windows.Controls.TextBox { Width = 200 };
        var vuong = new System.Windows.Controls.Border
        {
            Width = 36, Height = 20, Margin = new Thickness(6, 0, 0, 0),
            BorderBrush = Brushes.Gray, BorderThickness = new Thickness(1),
        };
        // The swatch follows every keystroke, whether or not the value is later saved. Text that
        // does not parse shows a transparent swatch.
        box.TextChanged += (s, e) =>
        {
            vuong.Background = AciColor.TryParse(box.Text, out int aci, out _)
                ? CoMau(aci)
                : Brushes.Transparent;
            // Forwards to the shared handler so the draft and the preview update too.
            Field_Changed(s, e);
        };
        var dung = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        dung.Children.Add(box);
        dung.Children.Add(vuong);
        Khoi(dich, khoa, macDinh, dung);
        // Loading shows 0 and 256 by name and other numbers as digits. Saving writes only text
        // that AciColor.TryParse accepts.
        _truongThem.Add(new TruongHam(
            d => box.Text = TenMau(doc(d)),
            d =>
            {
                if (AciColor.TryParse(box.Text, out int aci, out _)) ghi(d, aci);
            }));
    }

    /// <summary>Ô chọn bề dày nét tính theo đơn vị mm vẫn dùng chung bộ *rút gọn* AutoCAD gợi ý.</summary>
    private void ThemDay(System.Windows.Controls.Panel dich, string khoa, string macDinh,
        Func<DimStyleDefinition, int> doc,
        Action<DimStyleDefinition, int> ghi)
    {
        // Line-weight picker whose items run index-for-index with the mat list.
        var box = new System.Windows.Controls.ComboBox();
        // The three special entries ByLayer, ByBlock and Default are stored as -3, -2 and -1, in
        // the same order as the items added below.
        var mat = new List<int> { -3, -2, -1 };
        box.Items.Add("ByLayer");
        box.Items.Add("ByBlock");
        box.Items.Add("Default");
        foreach (double mm in DoDayNetLop.BangChuan)
        {
            box.Items.Add(DoDayNetLop.Nhan(mm, "Default"));
            // Standard weights are stored in hundredths of a millimetre, e.g. 0.25 mm becomes 25.
            mat.Add((int)Math.Round(mm * 100));
        }
        // Count of fixed entries. Anything beyond this index is the one temporary entry.
        int goc = mat.Count;
        box.SelectionChanged += Combo_Changed;
        Khoi(dich, khoa, macDinh, box);
        _truongThem.Add(new TruongHam(
            d =>
            {
                // A weight not in the table gets a temporary item so it still displays. Any
                // previous temporary item is removed first, so at most one exists.
                int wt = doc(d);
                int i = mat.IndexOf(wt);
                if (i < 0)
                {
                    // Bề dày không thuộc bộ sẵn — vẫn hiện đúng giá trị, coi như thêm một mục tạm thời.
                    while (mat.Count > goc) { mat.RemoveAt(mat.Count - 1); box.Items.RemoveAt(box.Items.Count - 1); }
                    // A value of 33 appears labelled as 0.33 mm. A negative unknown value appears
                    // as its bare number.
                    mat.Add(wt);
                    box.Items.Add(wt >= 0 ? DoDayNetLop.Nhan(wt / 100.0, "Default") : wt.ToString(CultureInfo.InvariantCulture));
                    i = mat.Count - 1;
                }
                box.SelectedIndex = i;
            },
            d =>
            {
                // Bounds check keeps mat and the item list in step; no selection writes nothing.
                if (box.SelectedIndex >= 0 && box.SelectedIndex < mat.Count)
                    ghi(d, mat[box.SelectedIndex]);
            }));
    }

    /// <summary>Ô chữ tự do — gõ tên lớp, có gợi ý từ bản vẽ.</summary>
    private void ThemLop(System.Windows.Controls.Panel dich, string khoa, string macDinh,
        Func<DimStyleDefinition, string> doc,
        Action<DimStyleDefinition, string> ghi)
    {
        // Placeholder text that stands for an empty layer, meaning the part is drawn on the
        // object's own layer.
        string theoVat = Chuoi("DimSty_LopTheoVat", "(theo đối tượng)");
        var box = new System.Windows.Controls.ComboBox { IsEditable = true };
        // Always the first item, whether or not a drawing is open.
        box.Items.Add(theoVat); // rỗng = vẽ theo đối tượng
        // Layer names from the drawing, de-duplicated case-insensitively. Without a drawing only
        // the placeholder is offered.
        if (_doc != null)
            foreach (string ten in _doc.Layers.Select(l => l.Name)
                         .Distinct(StringComparer.OrdinalIgnoreCase))
                box.Items.Add(ten);
        box.SelectionChanged += Combo_Changed;
        // Typing in an editable combo raises the inner text box's TextChanged, which bubbles up
        // here. Typed names are therefore saved, not only picked ones.
        box.AddHandler(System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent,
            new System.Windows.Controls.TextChangedEventHandler(Field_Changed));
        Khoi(dich, khoa, macDinh, box);
        _truongThem.Add(new TruongHam(
            d => box.Text = string.IsNullOrEmpty(doc(d)) ? theoVat : doc(d),
            d =>
            {
                // Blank text and the placeholder both store "", so the placeholder text itself can
                // never become a layer name.
                string v = (box.Text ?? "").Trim();
                ghi(d, v.Length == 0 || v == theoVat ? "" : v);
            }));
    }

    /// <summary>
    /// Adds every code-built field to its page, then reorders each page. Sap can only find blocks
    /// that already exist.
    /// </summary>
    private void DungTruongThem()
    {
        // Đường kích thước
        ThemSo(PnlDuongKT, "DimSty_NhanDuongNho", "Đường kích thước nhô quá đường gióng (mm)",
            d => d.DimLineExtendMm, (d, v) => d.DimLineExtendMm = v, v => v >= 0);
        // Ký hiệu
        ThemSo(PnlKyHieu, "DimSty_NhanCoGach", "Cỡ gạch chéo (mm, 0 = theo cỡ đầu mút)",
            d => d.TickSizeMm, (d, v) => d.TickSizeMm = v, v => v >= 0);
        // The tick angle must lie strictly between 0 and 180 degrees; 0 and 180 are ignored.
        ThemSo(PnlKyHieu, "DimSty_NhanGocGach", "Góc gạch chéo (độ)",
            d => d.TickAngleDeg, (d, v) => d.TickAngleDeg = v, v => v > 0 && v < 180);
        // Chữ và vừa khít
        ThemChon(PnlChuCanLe, "DimSty_NhanPhuongTrong", "Phương chữ khi nằm trong hai đường gióng",
            new[] { ("DimSty_Phuong_Theo", "Theo đường kích thước"),
                    ("DimSty_Phuong_Ngang", "Luôn nằm ngang") },
            d => (int)d.TextOrientation, (d, i) => d.TextOrientation = (DimTextOrientation)i);
        // Same item keys as the previous combo, but it writes the separate outside-orientation
        // property.
        ThemChon(PnlChuCanLe, "DimSty_NhanPhuongNgoai", "Phương chữ khi nằm ngoài hai đường gióng",
            new[] { ("DimSty_Phuong_Theo", "Theo đường kích thước"),
                    ("DimSty_Phuong_Ngang", "Luôn nằm ngang") },
            d => (int)d.TextOrientationOutside, (d, i) => d.TextOrientationOutside = (DimTextOrientation)i);
        ThemChon(PnlChu, "DimSty_NhanChoDat", "Chỗ đặt chữ dọc đường kích thước",
            new[] { ("DimSty_Cho_Giua", "Ở giữa"),
                    ("DimSty_Cho_Gan1", "Gần đường gióng thứ nhất"),
                    ("DimSty_Cho_Gan2", "Gần đường gióng thứ hai"),
                    ("DimSty_Cho_Doc1", "Dọc theo đường gióng thứ nhất"),
                    ("DimSty_Cho_Doc2", "Dọc theo đường gióng thứ hai") },
            d => (int)d.TextHorizontalPlacement,
            (d, i) => d.TextHorizontalPlacement = (DimTextHorizontalPlacement)i);
        ThemChon(PnlVuaKhit, "DimSty_NhanKeoChu", "Khi kéo chữ ra khỏi chỗ mặc định",
            new[] { ("DimSty_Keo_DiTheo", "Đường kích thước đi theo chữ"),
                    ("DimSty_Keo_DuongDan", "Sinh đường dẫn nối chữ"),
                    ("DimSty_Keo_TuDo", "Chữ đi tự do, không đường dẫn") },
            d => (int)d.TextMoveMode, (d, i) => d.TextMoveMode = (DimTextMoveMode)i);
        // Chữ
        ThemChon(PnlChuDang, "DimSty_NhanNenChu", "Nền lót sau chữ",
            new[] { ("DimSty_Nen_Khong", "Không lót"),
                    ("DimSty_Nen_BanVe", "Màu nền bản vẽ"),
                    ("DimSty_Nen_Chon", "Màu chỉ định") },
            d => d.TextFillMode, (d, i) => d.TextFillMode = i);
        ThemMau(PnlChuDang, "DimSty_NhanMauNen", "Màu nền lót (số màu hoặc tên)",
            d => d.TextFillColorIndex, (d, c) => d.TextFillColorIndex = c);

        // Đơn vị chính
        ThemChuoi(PnlDonVi, "DimSty_NhanChuThay", "Chữ thay trị số đo (<> = trị số đo)", 0,
            d => d.MeasurementTextTemplate, (d, s) => d.MeasurementTextTemplate = s);

        // Empty keys, so the unit names are shown as-is in every language.
        ThemChon(PnlDonVi, "DimSty_NhanDonVi", "Đơn vị hiển thị",
            new[] { ("", "mm"), ("", "cm"), ("", "m") },
            d => (int)d.LinearUnit, (d, i) => d.LinearUnit = (DimLinearUnit)i);
        ThemChon(PnlDonVi, "DimSty_NhanNhomNghin", "Dấu nhóm hàng nghìn",
            new[] { ("DimSty_Nhom_Khong", "Không nhóm"),
                    ("DimSty_Nhom_Phay", "Dấu phẩy"),
                    ("DimSty_Nhom_Cham", "Dấu chấm"),
                    ("DimSty_Nhom_Cach", "Dấu cách") },
            d => (int)d.ThousandsSeparator, (d, i) => d.ThousandsSeparator = (DimThousandsSeparator)i);
        // Limited to one character. Only a single non-digit, non-whitespace character is stored:
        // "," is accepted, "5" or a space leaves the old separator.
        ThemChuoi(PnlDonVi, "DimSty_NhanDauThapPhan", "Dấu thập phân (một ký tự)", 1,
            d => d.DecimalSeparator.ToString(),
            (d, s) => { if (s.Length == 1 && !char.IsDigit(s[0]) && !char.IsWhiteSpace(s[0])) d.DecimalSeparator = s[0]; });
        ThemChon(PnlGoc, "DimSty_NhanDonViGoc", "Đơn vị góc",
            new[] { ("DimSty_Goc_Do", "Độ thập phân"),
                    ("DimSty_Goc_DMS", "Độ – phút – giây"),
                    ("DimSty_Goc_Rad", "Radian (rad)") },
            d => (int)d.AngularUnit, (d, i) => d.AngularUnit = (DimAngularUnit)i);
        // -1 is allowed in addition to 0–8.
        ThemSoEvrofen(PnlGoc, "DimSty_NhanSoLeGoc", "Số chữ số thập phân của góc (-1 = theo kích thước dài)",
            d => d.AngularDecimalPlaces, (d, v) => d.AngularDecimalPlaces = v,
            v => v >= -1 && v <= 8);
        ThemChon(PnlGoc, "DimSty_NhanSo0Goc", "Số 0 thừa cuối của góc",
            new[] { ("DimSty_So0_Theo", "Theo kích thước dài"),
                    ("DimSty_So0_Giu", "Giữ"),
                    ("DimSty_So0_Bo", "Bỏ") },
            d => (int)d.SuppressAngularTrailingZeros,
            (d, i) => d.SuppressAngularTrailingZeros = (DimAngularZeroSuppression)i);

        // Màu
        ThemMau(PnlDuongKT, "DimSty_NhanMauDuong", "Màu đường kích thước (số màu hoặc tên)",
            d => d.DimLineColor, (d, c) => d.DimLineColor = c);
        // Color, weight and layer fields for extension lines go into the lines page.
        ThemMau(PnlDuong, "DimSty_NhanMauGiong", "Màu đường gióng (số màu hoặc tên)",
            d => d.ExtLineColor, (d, c) => d.ExtLineColor = c);
        ThemMau(PnlChuDang, "DimSty_NhanMauChu", "Màu chữ (số màu hoặc tên)",
            d => d.TextColor, (d, c) => d.TextColor = c);

        // Bề dày
        ThemDay(PnlDuongKT, "DimSty_NhanDayDuong", "Bề dày nét đường kích thước",
            d => d.DimLineWeight, (d, c) => d.DimLineWeight = c);
        // Dimension-line and extension-line weights use separate pickers, each with its own
        // temporary entry.
        ThemDay(PnlDuong, "DimSty_NhanDayGiong", "Bề dày nét đường gióng",
            d => d.ExtLineWeight, (d, c) => d.ExtLineWeight = c);

        // Lớp
        ThemLop(PnlDuongKT, "DimSty_NhanLopDuong", "Lớp của đường kích thước",
            d => d.DimLineLayer, (d, s) => d.DimLineLayer = s);
        ThemLop(PnlDuong, "DimSty_NhanLopGiong", "Lớp của đường gióng",
            d => d.ExtLineLayer, (d, s) => d.ExtLineLayer = s);
        ThemLop(PnlChuDang, "DimSty_NhanLopChu", "Lớp của chữ kích thước",
            d => d.TextLayer, (d, s) => d.TextLayer = s);

        // Xếp lại theo nhóm AutoCAD — làm sau cùng, khi mọi ô đã được thêm vào.
        Sap(PnlDuongKT, "DimSty_NhanMauDuong", "DimSty_NhanDayDuong",
            "DimSty_NhanDuongNho", "DimSty_NhanLopDuong");
        // A string names a code-built block through _khoi; a control names the XAML StackPanel
        // that holds it. Each listed key must already be registered, or the lookup throws.
        Sap(PnlDuong, "DimSty_NhanMauGiong", "DimSty_NhanDayGiong",
            ExtExtendBox, ExtOffsetBox, "DimSty_NhanLopGiong");
        // Listed blocks come first in the given order; unlisted ones follow in their previous
        // order.
        Sap(PnlKyHieu, ArrowCombo, ArrowSizeBox, "DimSty_NhanCoGach", "DimSty_NhanGocGach");
        Sap(PnlChuDang, "DimSty_NhanMauChu", "DimSty_NhanNenChu", "DimSty_NhanMauNen",
            TextHeightBox, "DimSty_NhanLopChu");
        Sap(PnlChu, VertCombo, "DimSty_NhanChoDat", TextGapBox);
        Sap(PnlChuCanLe, "DimSty_NhanPhuongTrong", "DimSty_NhanPhuongNgoai");
        Sap(PnlVuaKhit, "DimSty_NhanKeoChu");
        // Only the overall scale is positioned here; anything else already on this page follows
        // it.
        Sap(PnlTiLe, OverallScaleBox);
        // A listed block that currently sits in another panel is detached from it and moved into
        // this page, as Sap does for every entry.
        Sap(PnlDonVi, "DimSty_NhanDonVi", DecimalsBox, "DimSty_NhanDauThapPhan",
            RoundingBox, SuffixBox, "DimSty_NhanChuThay", MeasScaleBox,
            SuppressTrailBox, "DimSty_NhanNhomNghin");
    }

    /// <summary>
    /// Created by a field initializer, which runs before the constructor body, so DungTruongThem
    /// can fill it.
    /// </summary>
    private readonly List<ITruong> _truongThem = new();
    /// <summary>Khối điều khiển của từng ô — tra ngược một lần thay vì quét lại mỗi lần xếp.</summary>
    private readonly Dictionary<string, System.Windows.Controls.StackPanel> _khoi =
        new(StringComparer.Ordinal);

    /// <summary>Xếp các khối theo thứ tự nhãn; khối không nêu tên nổi ở cuối.</summary>
    private void Sap(System.Windows.Controls.WrapPanel trang, params object[] thuTu)
    {
        // Resolves the listed blocks first, then rebuilds the page with them in front and all
        // other children after.
        var xep = new List<System.Windows.Controls.StackPanel>(thuTu.Length);
        foreach (var tra in thuTu)
        {
            // Chuỗi là khóa nhãn của ô thêm bằng code; điều khiển XAML thì lấy StackPanel bọc nó.
            var doc = tra is string khoa
                ? _khoi[khoa]
                : (System.Windows.Controls.StackPanel)((FrameworkElement)tra).Parent;
            // Each control in thuTu must have a StackPanel as its direct parent, or the cast
            // fails.
            xep.Add(doc);
        }
        // Unlisted children are collected before the page is cleared, keeping their relative
        // order.
        var phanThem = trang.Children.OfType<UIElement>().Where(u => !xep.Contains(u)).ToList();
        foreach (var doc in xep)
            (doc.Parent as System.Windows.Controls.Panel)?.Children.Remove(doc);
        // Clearing drops the listed blocks that were on this page, so every listed block is added
        // again below.
        trang.Children.Clear();
        foreach (var doc in xep) trang.Children.Add(doc);
        foreach (var u in phanThem) trang.Children.Add(u);
    }

    // ---- Xem trước --------------------------------------------------

    private void VeXemTruoc()
    {
        // Returns until the canvas exists, because edit handlers can run before it is created.
        if (PreviewCanvas == null) return;
        // Cleared even when nothing is selected, so a deleted style leaves an empty preview.
        PreviewCanvas.Children.Clear();
        if (_dangChon == null || !_nhap.TryGetValue(_dangChon, out var d)) return;

        // Before layout the actual size is 0, so defaults of 480 × 128 are used.
        double width = PreviewCanvas.ActualWidth > 10 ? PreviewCanvas.ActualWidth : 480;
        double height = PreviewCanvas.ActualHeight > 10 ? PreviewCanvas.ActualHeight : 128;

        // Một tỉ lệ mm → điểm cho cả xem trước: mẫu đo dài 3000 mm trải khít bề rộng canvas.
        double c = (width - 2 * 40) / 3000.0;

        // 40-point side margins. With width 480 the scale is 400 / 3000 ≈ 0.133 points per mm, and
        // the extension lines sit at x = 40 and x = 440.
        double ax = 40, bx = width - 40;
        // The dimension line sits at 62% of the height and the measured object at 90%: for height
        // 128 that is about 79 and 115 points.
        double y = height * 0.62;
        double yVat = height * 0.9;
        // Display color for ByBlock/ByLayer and any other value outside 1–255.
        var macDinh = new SolidColorBrush(Color.FromRgb(0xE8, 0xE8, 0xE8)); // màu hiển thị khi ByBlock/ByLayer.
        var mauVat = new SolidColorBrush(Color.FromRgb(0x7A, 0x7A, 0x7A));
        // Each part gets its own brush, falling back to the light default when its color is not a
        // plain palette number.
        var lineBrush = ButMau(d.DimLineColor, macDinh);
        var extBrush  = ButMau(d.ExtLineColor, macDinh);
        var txtBrush  = ButMau(d.TextColor, macDinh);
        // Gray baseline standing for the measured object.
        Line(ax, yVat, bx, yVat, mauVat);

        // Millimetre settings are scaled by the overall scale, then converted to points: a 1.5 mm
        // offset at scale 1 with c ≈ 0.133 gives 0.2 points.
        double eo = d.ExtLineOffsetMm * c * d.OverallScale;
        double ee = d.ExtLineExtendMm * c * d.OverallScale;
        // Extension lines run from just above the object, past the dimension line, by the extend
        // distance.
        Line(ax, yVat - eo, ax, y - ee, extBrush);
        Line(bx, yVat - eo, bx, y - ee, extBrush);

        // Text is never smaller than 8 points, so it stays readable at small scales.
        double chu = Math.Max(8, d.ScaledTextHeightMm() * c);
        double gap = d.TextGapMm * c * d.OverallScale;
        string nhan = ChuMau(d);
        // Rough text width of 0.6 × size per character: "3000" at 8 points is about 19.2 points
        // wide.
        double ch = nhan.Length * chu * 0.6;
        // Only the tick style lets the dimension line run past the extension lines, by the scaled
        // extension length.
        double ej = d.ArrowheadKind == DimArrowheadKind.GachCheo
            ? d.ScaledDimLineExtendMm() * c
            : 0;
        // Centered text splits the dimension line, leaving half the text width plus the gap clear
        // on each side of the middle.
        if (d.TextVerticalPlacement == DimTextVerticalPlacement.Giua)
        {
            double giua = (ax + bx) / 2;
            Line(ax - ej, y, giua - ch / 2 - gap, y, lineBrush);
            Line(giua + ch / 2 + gap, y, bx + ej, y, lineBrush);
        }
        else
        {
            Line(ax - ej, y, bx + ej, y, lineBrush);
        }
        // The direction is +1 at the left end and -1 at the right, so each arrow's tip touches its
        // extension line and its body lies inside.
        VeDauMut(d, ax, y, 1, c, lineBrush);
        VeDauMut(d, bx, y, -1, c, lineBrush);

        // Above: the text's top edge sits gap plus text height above the line. Below: it starts
        // gap below the line. Centered: it is centered on the line.
        double chuY = d.TextVerticalPlacement switch
        {
            DimTextVerticalPlacement.Tren => y - gap - chu,
            DimTextVerticalPlacement.Duoi => y + gap,
            _ => y - chu / 2,
        };

        // Monospaced font, which matches the 0.6-per-character width estimate well enough to
        // center the text.
        var chuKD = new System.Windows.Controls.TextBlock
        {
            Text = nhan, Foreground = txtBrush, FontSize = chu,
            FontFamily = new FontFamily("Consolas"),
        };
        // Centered horizontally between the extension lines using the estimated width.
        System.Windows.Controls.Canvas.SetLeft(chuKD, (ax + bx) / 2 - ch / 2);
        System.Windows.Controls.Canvas.SetTop(chuKD, chuY);
        PreviewCanvas.Children.Add(chuKD);
    }

    /// <summary>Chữ hiển thị trong XEM TRƯỚC dùng chung bộ làm tròn/phân cách/hậu-tố
    /// với bản vẽ thật — đổi ô nào là thấy ngay cách nó phết vào chữ.</summary>
    private static string ChuMau(DimStyleDefinition d)
    {
        // Formats the 3000 mm sample. A measurement scale of zero counts as 1, then the unit
        // factor applies: with both at 1 the value is 3000.
        double v = 3000 * (d.MeasurementScale != 0 ? d.MeasurementScale : 1) * d.UnitFactor();
        // Rounds to the nearest multiple: with RoundingMm 7, 3000 / 7 ≈ 428.57, which rounds to
        // 429, giving 3003.
        if (d.RoundingMm > 0) v = Math.Round(v / d.RoundingMm) * d.RoundingMm;
        // Fixed-point with 0–8 decimals and invariant culture, so the decimal mark is always '.':
        // 2 decimals give "3000.00".
        string chu = v.ToString("F" + Math.Clamp(d.DecimalPlaces, 0, 8),
            CultureInfo.InvariantCulture);
        // Trims only when there is a '.', so "3000" keeps its zeros while "3000.50" becomes
        // "3000.5" and "3000.00" becomes "3000".
        if (d.SuppressTrailingZeros && chu.Contains('.'))
            chu = chu.TrimEnd('0').TrimEnd('.');
        // "0.5" becomes ".5"; negative numbers and values of 1 or more are unaffected.
        if (d.SuppressLeadingZero && chu.StartsWith("0.", StringComparison.Ordinal))
            chu = chu.Substring(1);
        // Suffix appended directly, with no space added.
        return chu + d.UnitSuffix;
    }

    /// <summary>
    /// Draws one end symbol at (x, y). Direction is +1 or -1 for which way a filled arrow's body
    /// extends; k converts millimetres to points.
    /// </summary>
    private void VeDauMut(DimStyleDefinition d, double x, double y, int huong, double k, Brush but)
    {
        // Ticks are sized from the tick size and every other style from the arrow size. The result
        // is at least 3 points, so the symbol stays visible.
        double s = Math.Max(3, (d.ArrowheadKind == DimArrowheadKind.GachCheo ? d.ScaledTickSizeMm() : d.ScaledArrowSizeMm()) * k);
        switch (d.ArrowheadKind)
        {
            // Không vẽ: bỏ trống.
            case DimArrowheadKind.None:
                return;
            case DimArrowheadKind.GachCheo:
            {
                // The angle is clamped to 1–179 degrees, then converted to radians.
                double a = Math.Clamp(d.TickAngleDeg, 1, 179) * Math.PI / 180;
                // Half-length s·√2/2, so the whole tick is s·√2 long. At 45° the offsets are s/2
                // on each axis.
                double h = s * Math.Sqrt(2) / 2;
                double dx = h * Math.Cos(a), dy = h * Math.Sin(a);
                // Canvas y grows downward, so subtracting dy draws the stroke rising to the right.
                // It is drawn 2 points thick.
                Line(x - dx, y + dy, x + dx, y - dy, but, 2);
                return;
            }
            case DimArrowheadKind.ChamTron:
            {
                // A dot of diameter 0.6·s, placed through its margin so its center falls on (x,
                // y).
                var e = new MediaShapes.Ellipse { Width = s * 0.6, Height = s * 0.6, Fill = but };
                e.Margin = new Thickness(x - s * 0.3, y - s * 0.3, 0, 0);
                PreviewCanvas.Children.Add(e);
                return;
            }
            default:
            {
                // Filled triangle with its tip at (x, y), its base s away in the given direction,
                // and a half-base of 0.28·s.
                var t = new MediaShapes.Polygon { Fill = but };
                t.Points.Add(new Point(x, y));
                t.Points.Add(new Point(x + huong * s, y - s * 0.28));
                t.Points.Add(new Point(x + huong * s, y + s * 0.28));
                PreviewCanvas.Children.Add(t);
                return;
            }
        }
    }

    /// <summary>
    /// Adds one stroke to the preview canvas, 1 point thick unless given.
    /// </summary>
    private void Line(double ax, double ay, double bx, double by, Brush b, double day = 1)
    {
        var l = new MediaShapes.Line
        {
            X1 = ax, Y1 = ay, X2 = bx, Y2 = by,
            Stroke = b, StrokeThickness = day,
        };
        PreviewCanvas.Children.Add(l);
    }

    // ---- Tạo mới / đổi tên / xoá / đặt hiện tại ---------------------

    private void New_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Saves pending edits first, because the new style copies the selected draft's current
        // values.
        LuuODangSua();
        int n = 1;
        string ten;
        // Picks the first free name Dim1, Dim2 and so on. If Dim1 and Dim2 exist, the result is
        // Dim3; the check is case-insensitive.
        do { ten = $"Dim{n++}"; } while (_nhap.ContainsKey(ten));
        // Copies the selected style, or starts from defaults when nothing is selected.
        var moi = _dangChon != null && _nhap.TryGetValue(_dangChon, out var kd)
            ? kd.Clone() : new DimStyleDefinition();
        moi.Name = ten;
        _nhap[ten] = moi;
        // A null origin marks the style as new: the apply step has nothing to rename, and no
        // drawing usage is checked for it.
        _tenGocCua[ten] = null;
        NapDanhSach(ten);
    }

    /// <summary>Bật/tắt từng nút theo tình trạng kiểu đang chọn, và nêu lý do đang vô hiệu.</summary>
    private void CapNhatNutKieu()
    {
        // Renaming is allowed for any selected style; deleting depends on XoaDuocKhong.
        var chon = _dangChon;
        if (chon == null)
        {
            // With nothing selected both buttons are off and any old message is cleared.
            RenameBtn.IsEnabled = DeleteBtn.IsEnabled = false;
            VuongText.Text = "";
            return;
        }
        RenameBtn.IsEnabled = true;
        var (xoa, ly) = XoaDuocKhong(chon);
        DeleteBtn.IsEnabled = xoa;
        // Shows why deletion is blocked, or clears the message when it is allowed.
        VuongText.Text = xoa ? "" : ly ?? "";
    }

    /// <summary>
    /// Có xoá được kiểu này không, và nếu không thì vì sao. Gọi khi dựng giao diện (để vô hiệu nút)
    /// *và* ngay trước khi xoá — hai lần độc lập nên không dựa vào việc nút đã tắt.
    /// </summary>
    private (bool duoc, string? lyDo) XoaDuocKhong(string ten)
    {
        // Deletion is refused for the last remaining style, then for the current style, then for a
        // style the drawing still uses.
        if (_nhap.Count <= 1)
            return (false, Chuoi("DimSty_Vuong_KieuCuoiCung",
                "Đây là kiểu cuối cùng — bản vẽ phải còn ít nhất một kiểu kích thước."));
        // Compared case-insensitively, like every style name in this dialog.
        if (string.Equals(_dinhLamHienTai, ten, StringComparison.OrdinalIgnoreCase))
            return (false, Chuoi("DimSty_Vuong_KieuHienHanh",
                "Đây là kiểu hiện hành — đặt kiểu khác làm hiện hành trước đã."));

        // Không có bản vẽ thì không có gì để kiểm. Kiểu vừa tạo mà chưa lưu cũng không có gì để kiểm.
        string? goc = _tenGocCua.TryGetValue(ten, out var g) ? g : null;
        // Usage is counted under the original library name, since that is the name the drawing
        // still refers to until changes are applied.
        if (goc != null && _doc != null)
        {
            // Any positive count blocks deletion, and the count is shown in the message.
            int dem = DimStyleQuanLy.DemHinhDung(_doc, goc);
            if (dem > 0) return (false, string.Format(
                Chuoi("DimSty_Vuong_DangDungFmt", "Có {0} kích thước đang dùng kiểu này."), dem));
        }
        return (true, null);
    }

    private void Rename_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Works on the draft shown in the fields.
        string? ten = _dangChon;
        if (ten == null) return;
        // Pending edits go into the draft before it moves to a new key.
        LuuODangSua();
        // A null answer is treated as cancelling, and nothing changes.
        string? moi = DoiTenWindow.Hoi(this, ten);
        if (moi == null) return;
        moi = moi.Trim();
        if (moi.Length == 0)
        {
            VuongText.Text = Chuoi("DimSty_Vuong_TenTrong", "Tên kiểu không được để trống.");
            return;
        }
        // A change of letter case alone is allowed. A name held by another style is refused.
        if (!string.Equals(ten, moi, StringComparison.OrdinalIgnoreCase) && _nhap.ContainsKey(moi))
        {
            VuongText.Text = string.Format(
                Chuoi("DimSty_Vuong_TenTrungFmt", "Tên '{0}' đã có rồi."), moi);
            return;
        }
        // The draft moves under the new key but keeps its original library name, so the apply step
        // can rename it in the library or the drawing.
        var d = _nhap[ten];
        string? goc = _tenGocCua.TryGetValue(ten, out var g) ? g : null;
        _nhap.Remove(ten);
        _tenGocCua.Remove(ten);
        d.Name = moi;
        _nhap[moi] = d;
        _tenGocCua[moi] = goc;
        // The current-style marker follows the rename.
        if (string.Equals(_dinhLamHienTai, ten, StringComparison.OrdinalIgnoreCase))
            _dinhLamHienTai = moi;
        VuongText.Text = "";
        // Rebuilds the list and selects the renamed style.
        NapDanhSach(moi);
    }

    private void Delete_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        string? ten = _dangChon;
        if (ten == null) return;
        // Hai tầng, không tin "nút đã tắt" một mình.
        var (duoc, ly) = XoaDuocKhong(ten);
        // Checked again here instead of relying on the button being disabled.
        if (!duoc)
        {
            VuongText.Text = ly ?? "";
            return;
        }
        // Dropping the origin entry takes the original name out of the kept set, so the apply step
        // removes it from the library.
        _nhap.Remove(ten);
        _tenGocCua.Remove(ten);
        // Cleared first so the selection change from NapDanhSach does not try to save into the
        // removed draft.
        _dangChon = null;
        VuongText.Text = "";
        // Falls back to selecting the current style.
        NapDanhSach(_dinhLamHienTai);
    }

    private void MakeCurrent_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Reads the list selection directly and strips the suffix.
        var chon = (StyleList.SelectedItem as string) is { } s ? TenGoc(s) : null;
        if (chon == null) return;
        _dinhLamHienTai = chon;
        // Rebuilds so the suffix moves to the new current style.
        NapDanhSach(_dinhLamHienTai);
    }

    private void Ok_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // All changes are written before the dialog closes with a positive result.
        ApDungThayDoi();
        DialogResult = true;
    }

    /// <summary>
    /// Đổ mọi thay đổi trong hộp thoại vào thư viện — và, nếu có bản vẽ, vào cả bản vẽ.
    /// Tách riêng khỏi <c>Ok_Click</c> để gọi được mà không cần hiện hộp thoại.
    /// </summary>
    internal void ApDungThayDoi()
    {
        // Catches the last edits that are still only in the fields.
        LuuODangSua();

        // Kiểu đã bị xoá → gỡ khỏi thư viện; `Save` và `SetCurrent` chỉ thêm/ghi, không gỡ.
        var conGiu = new HashSet<string>(_tenGocCua.Values.Where(v => v != null)!,
            StringComparer.OrdinalIgnoreCase);
        // Library styles whose names are no longer the original of any draft are removed. Example:
        // with A and B in the library, A deleted and B renamed to C, only A is removed; B is kept
        // for the rename step. The keys are copied to a list first because the dictionary changes
        // during the loop.
        foreach (var ten in _lib.Styles.Keys.Where(k => !conGiu.Contains(k)).ToList())
            _lib.Styles.Remove(ten);

        // Đổi tên → bản vẽ phải theo tên mới, nếu không các kích thước đã vẽ mất hiệu lực.
        foreach (var (moi, goc) in _tenGocCua.ToList())
        {
            // Skips new styles and styles whose name is exactly unchanged. A rename that only
            // changes letter case still passes, because this comparison is case-sensitive.
            if (goc == null || string.Equals(goc, moi, StringComparison.Ordinal)) continue;
            // With a drawing open, the rename goes through DimStyleQuanLy.DoiTen. Otherwise the
            // library entry is moved to the new key by hand and its Name updated.
            if (_doc != null)
                DimStyleQuanLy.DoiTen(_doc, goc, moi, out _);
            else if (_lib.Styles.Remove(goc, out var kd)) { kd.Name = moi; _lib.Styles[moi] = kd; }
        }
        // Clones are saved, so the library never shares objects with this dialog's drafts.
        foreach (var d in _nhap.Values) _lib.Save(d.Clone());
        // The current style is set last, after every rename and save, so its name already exists
        // under its final spelling.
        if (_dinhLamHienTai != null)
            // Khi có bản vẽ, đặt hiện hành qua DimStyleQuanLy để bản vẽ cùng được cập nhật.
            if (_doc != null)
                DimStyleQuanLy.DatHienHanh(_doc, _dinhLamHienTai);
            else
                _lib.SetCurrent(_dinhLamHienTai);
    }
}
