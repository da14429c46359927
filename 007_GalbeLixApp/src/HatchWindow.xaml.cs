/*
 * Code-behind for a WPF hatch and gradient dialog that edits a HatchDraft and reports which
 * closing action the user picked. The constructor fills every list, loads the draft into the
 * controls, and only then enables live updates. After that, almost every control change goes
 * through Doi, which runs three steps in order: read all controls back into Draft
 * (DocODenBanNhap), apply enable rules from HatchDialogEngine (CapNhat), and redraw the preview
 * (VeXemTruoc). The _dangNap flag stops handlers from writing back while code itself is setting
 * controls. Each closing button goes through ChotVoi, which validates the input, may write system
 * variables into DraftingSettings and the session, records HanhDong and closes the dialog.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Shapes;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using Media = System.Windows.Media;

namespace GalbeLix.App;

/// <summary>
/// Hộp thoại tô mẫu.
/// </summary>
public partial class HatchWindow : Window
{
    /// <summary>
    /// Neutral grey swatch for entries with no colour of their own: "use current", by-layer (256)
    /// and by-block (0). It is frozen because the brush is a static shared by every dialog
    /// instance.
    /// </summary>
    private static readonly Media.Brush CuTrung = Frozen(new Media.SolidColorBrush(Media.Color.FromRgb(0xCC, 0xCC, 0xCC)));
    /// <summary>
    /// Swatch for the "None" background entry.
    /// </summary>
    private static readonly Media.Brush CuKhong = Frozen(Media.Brushes.Transparent);

    /// <summary>
    /// Side length, in pattern units, of the square sample frame that previews are generated in and
    /// then scaled to fit the canvas.
    /// </summary>
    private const double CanhMm = 600d;
    /// <summary>
    /// Maximum number of segments drawn in one palette thumbnail by VeOMau; any segments past this
    /// limit are dropped without a warning.
    /// </summary>
    internal const int TranDoanO = 260;
    /// <summary>
    /// Maximum number of segments drawn in the main preview; VeXemTruoc shows a warning when a
    /// pattern produces more than this.
    /// </summary>
    private const int TranDoan = 4000;
    /// <summary>
    /// Fixed pattern scale used for palette thumbnails, so every thumbnail is drawn at the same
    /// density.
    /// </summary>
    internal const double TiLeOMau = 6d;

    private readonly DraftingSettings _settings;
    private readonly HatchWindowContext _ngu;
    /// <summary>
    /// Stays false until the constructor finishes; CapNhat, VeXemTruoc, Doi and several handlers
    /// return early until then.
    /// </summary>
    private readonly bool _sanSang;
    /// <summary>
    /// Starts true so that selection and text events raised during InitializeComponent and list
    /// filling do not read half-built controls into the draft.
    /// </summary>
    private bool _dangNap = true;
    /// <summary>
    /// Whether the right-hand column of extra options is shown; MoRong_Click toggles it.
    /// </summary>
    private bool _moRong;
    /// <summary>
    /// Parse failures found by the last DocODenBanNhap; the set is cleared at the start of each
    /// read and checked by XacNhan after the draft's own validation.
    /// </summary>
    private readonly HashSet<HatchDraftError> _loiNhap = new();

    /// <summary>Kiểu, mẫu, màu, phép và mọi cấu hình tô do hộp thoại dùng.</summary>
    public HatchDraft Draft { get; }

    /// <summary>Thao tác đóng hộp thoại vừa được chọn.</summary>
    public HatchWindowAction HanhDong { get; private set; }

    /// <summary>Tên mẫu do OK trả về.</summary>
    public string PatternName { get; private set; } = "ANSI31";

    /// <summary>
    /// The order of steps matters: labels and lists must exist before NapTuBanNhap can select items
    /// in them, and _sanSang is set before _dangNap is cleared so that the first explicit CapNhat
    /// and VeXemTruoc actually run.
    /// </summary>
    public HatchWindow(DraftingSettings settings, HatchWindowContext? ngu = null)
    {
        InitializeComponent();
        _settings = settings;
        // When no context is given, a default context is used, so _ngu is never null afterwards.
        _ngu = ngu ?? new HatchWindowContext();
        // A draft supplied by the caller is edited in place; otherwise a new draft is built from
        // the settings.
        Draft = _ngu.Draft ?? HatchDraft.From(settings);
        DatChu();
        NapDanhSach();
        // These are editable combo boxes. Typed text raises the TextChanged event that bubbles up
        // from the inner text box, and picking from the list raises SelectionChanged, so both
        // events are routed to the same handler.
        foreach (var g in new[] { AngleBox, ScaleBox, GocGradientBox })
        {
            g.AddHandler(TextBoxBase.TextChangedEvent,
                new TextChangedEventHandler(delegate { Chu_Changed(); }));
            g.SelectionChanged += delegate { Chu_Changed(); };
        }
        // This runs while _dangNap is still true, so the selection events it raises do not echo
        // back into the draft.
        NapTuBanNhap();
        _sanSang = true;
        _dangNap = false;
        // Both calls are made explicitly here because the loads above were suppressed and never
        // triggered them.
        CapNhat();
        VeXemTruoc();
        // This runs after _dangNap is cleared, so the tab change reaches The_Changed, and Doi then
        // records GradientActive as true in the draft.
        if (_ngu.OpenOnGradient) TheTab.SelectedItem = TheGradient;
    }

    /// <summary>
    /// Looks up a string resource by key. If the key is missing, or the resource is not a string,
    /// the given fallback text is used instead.
    /// </summary>
    private string Chuoi(string khoa, string macDinh)
        => TryFindResource(khoa) as string ?? macDinh;

    /// <summary>
    /// Sets every caption from resources. Some keys are shared between controls: the "..." key is
    /// used for both picker buttons, the current-origin key for both origin radios, and the angle
    /// key for both angle labels.
    /// </summary>
    private void DatChu()
    {
        Title = Chuoi("HGd_TieuDe", "Tô mẫu và chuyển sắc");
        TheHatch.Header = Chuoi("HGd_TheHatch", "Tô mẫu");
        TheGradient.Header = Chuoi("HGd_TheGradient", "Chuyển sắc");
        NhomKieuMau.Header = Chuoi("HGd_NhomKieuMau", "Kiểu và mẫu");
        NhanKieu.Text = Chuoi("HGd_NhanKieu", "Kiểu:");
        NhanMau.Text = Chuoi("HGd_NhanMau", "Mẫu:");
        NhanMauSac.Text = Chuoi("HGd_NhanMauSac", "Màu:");
        NhanXemTruoc.Text = Chuoi("HGd_NhanXemTruoc", "Xem mẫu:");
        NhanMauNap.Text = Chuoi("HGd_NhanMauNap", "Mẫu nạp từ tệp:");
        NutChonMau.Content = Chuoi("HGd_ChamCham", "...");
        NutChonMauNap.Content = Chuoi("HGd_ChamCham", "...");
        NhomGocTiLe.Header = Chuoi("HGd_NhomGocTiLe", "Góc và tỉ lệ");
        NhanGoc.Text = Chuoi("HGd_NhanGoc", "Góc:");
        NhanTiLe.Text = Chuoi("HGd_NhanTiLe", "Tỉ lệ:");
        DoiBox.Content = Chuoi("HGd_Doi", "Kép (hai chiều)");
        TheoGiayBox.Content = Chuoi("HGd_TheoGiay", "Theo không gian giấy");
        NhanKhoangCach.Text = Chuoi("HGd_NhanKhoangCach", "Khoảng cách:");
        NhanBut.Text = Chuoi("HGd_NhanBut", "Bề rộng nét ISO:");
        NhomGocMau.Header = Chuoi("HGd_NhomGoc", "Gốc mẫu tô");
        GocHienHanhRadio.Content = Chuoi("HGd_GocHienHanh", "Dùng gốc hiện hành");
        GocChiDinhRadio.Content = Chuoi("HGd_GocChiDinh", "Gốc chỉ định");
        NutDatGoc.Content = Chuoi("HGd_DatGocMoi", "Bấm để đặt gốc mới");
        VeHopBaoBox.Content = Chuoi("HGd_VeHopBao", "Mặc định theo hộp bao của biên");
        LuuGocBox.Content = Chuoi("HGd_LuuGoc", "Lưu làm gốc mặc định");
        NhomBien.Header = Chuoi("HGd_NhomBien", "Biên");
        NutChonDiem.Content = Chuoi("HGd_ChonDiem", "Thêm: chỉ điểm");
        NutChonVat.Content = Chuoi("HGd_ChonVat", "Thêm: chọn đối tượng");
        NutBoBien.Content = Chuoi("HGd_BoBien", "Bỏ biên");
        NutTaoLaiBien.Content = Chuoi("HGd_TaoLaiBien", "Dựng lại biên");
        NutXemBien.Content = Chuoi("HGd_XemBien", "Xem phần đã chọn");
        NhomTuyChon.Header = Chuoi("HGd_NhomTuyChon", "Tuỳ chọn");
        ChuThichBox.Content = Chuoi("HGd_ChuThich", "Chú thích (annotative)");
        LienKetBox.Content = Chuoi("HGd_LienKet", "Liên kết biên");
        TachRiengBox.Content = Chuoi("HGd_TachRieng", "Tạo các vùng tô riêng");
        NhanThuTuVe.Text = Chuoi("HGd_NhanThuTuVe", "Thứ tự vẽ:");
        NhanLop.Text = Chuoi("HGd_NhanLop", "Lớp:");
        NhanTrongSuot.Text = Chuoi("HGd_NhanTrongSuot", "Độ trong suốt:");
        NutKeThua.Content = Chuoi("HGd_KeThua", "Kế thừa thuộc tính");
        NutXemTruoc.Content = Chuoi("HGd_XemTruocNut", "Xem trước");
        NutOK.Content = Chuoi("HGd_OK", "OK");
        NutHuy.Content = Chuoi("HGd_Huy", "Huỷ");
        CapNhatNutMoRong();
        NhomDao.Header = Chuoi("HGd_NhomDao", "Đảo");
        DaoBox.Content = Chuoi("HGd_DoDao", "Dò đảo");
        NhanKieuDao.Text = Chuoi("HGd_NhanKieuDao", "Kiểu hiển thị đảo:");
        DaoThuongRadio.Content = Chuoi("HGd_Dao_Thuong", "Thường");
        DaoVanhRadio.Content = Chuoi("HGd_Dao_VanhNgoai", "Vành ngoài");
        DaoBoQuaRadio.Content = Chuoi("HGd_Dao_BoQua", "Bỏ qua");
        NhomGiuBien.Header = Chuoi("HGd_NhomGiuBien", "Giữ lại biên");
        GiuBienBox.Content = Chuoi("HGd_GiuBien", "Giữ biên");
        NhanLoaiVat.Text = Chuoi("HGd_NhanLoaiVat", "Loại đối tượng:");
        NhomTapBien.Header = Chuoi("HGd_NhomTapBien", "Tập biên");
        NutTapMoi.Content = Chuoi("HGd_TapMoi", "Mới");
        NhomHoDung.Header = Chuoi("HGd_NhomHoDung", "Dung sai hở");
        NhanHoDung.Text = Chuoi("HGd_NhanHoDung", "Dung sai:");
        DonViHoDung.Text = Chuoi("HGd_DonVi", "đơn vị");
        NhomKeThua.Header = Chuoi("HGd_NhomKeThua", "Tuỳ chọn kế thừa");
        KeThuaHienRadio.Content = Chuoi("HGd_GocHienHanh", "Dùng gốc hiện hành");
        KeThuaNguonRadio.Content = Chuoi("HGd_KeThua_Nguon", "Dùng gốc của vùng tô nguồn");
        NhomMauGradient.Header = Chuoi("HGd_NhomMauGradient", "Màu");
        MotMauRadio.Content = Chuoi("HGd_MotMau", "Một màu");
        HaiMauRadio.Content = Chuoi("HGd_HaiMau", "Hai màu");
        NhanToi.Text = Chuoi("HGd_Toi", "Tối");
        NhanSang.Text = Chuoi("HGd_Sang", "Sáng");
        NhomKieuGradient.Header = Chuoi("HGd_NhomKieuGradient", "Kiểu chuyển sắc");
        NhomHuongGradient.Header = Chuoi("HGd_NhomHuongGradient", "Hướng");
        CanGiuaBox.Content = Chuoi("HGd_CanGiua", "Canh giữa");
        NhanGocGradient.Text = Chuoi("HGd_NhanGoc", "Góc:");
    }

    /// <summary>
    /// While the column is expanded the button shows the collapse label; otherwise it shows the
    /// expand label.
    /// </summary>
    private void CapNhatNutMoRong()
        => NutMoRong.Content = _moRong ? Chuoi("HGd_ThuGon", "<<") : Chuoi("HGd_MoRong", ">>");

    /// <summary>
    /// Builds a frozen solid brush from the palette's RGB triple for the given colour index.
    /// </summary>
    private static Media.Brush Cu(int aci)
    {
        var (r, g, b) = AciPalette.Rgb(aci);
        var b1 = new Media.SolidColorBrush(Media.Color.FromRgb(r, g, b));
        b1.Freeze();
        return b1;
    }

    private static Media.Brush Frozen(Media.Brush b)
    {
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Indexes 1–7, 0 and 256 get localized names. Any other index is shown as "ACI n", formatted
    /// with the invariant culture; for example, 30 becomes "ACI 30".
    /// </summary>
    private string TenMau(int aci) => aci switch
    {
        1 => Chuoi("HGd_Mau_Do", "Đỏ"),
        2 => Chuoi("HGd_Mau_Vang", "Vàng"),
        3 => Chuoi("HGd_Mau_Luc", "Lục"),
        4 => Chuoi("HGd_Mau_Lo", "Lam nhạt"),
        5 => Chuoi("HGd_Mau_Lam", "Lam"),
        6 => Chuoi("HGd_Mau_Tim", "Tím"),
        7 => Chuoi("HGd_Mau_Trang", "Trắng"),
        256 => Chuoi("HGd_Mau_TheoLop", "Theo lớp"),
        0 => Chuoi("HGd_Mau_TheoKhoi", "Theo khối"),
        _ => "ACI " + aci.ToString(CultureInfo.InvariantCulture),
    };

    /// <summary>
    /// Indexes 0 and 256 get the grey swatch because they stand for inherited colour rather than a
    /// fixed RGB value.
    /// </summary>
    private MauMuc MucMau(int aci)
        => new(TenMau(aci), aci, aci == 0 || aci == 256 ? CuTrung : Cu(aci));

    /// <summary>
    /// The order of items in several lists is part of the contract with DocODenBanNhap and
    /// NapTuBanNhap. A KieuBox index is cast to HatchPatternType, a MocBox index plus 1 is the
    /// extents corner (1–5), a TrongSuotBox index is the HatchTransparencyKind, LoaiVatBox index 1
    /// means Region, and LopBox index 0 means the current layer ".".
    /// </summary>
    private void NapDanhSach()
    {
        KieuBox.Items.Add(Chuoi("HGd_Kieu_DungSan", "Dựng sẵn"));
        KieuBox.Items.Add(Chuoi("HGd_Kieu_TuDat", "Người dùng tự đặt"));
        KieuBox.Items.Add(Chuoi("HGd_Kieu_TuFile", "Nạp từ tệp"));
        foreach (string ten in HatchDialogEngine.PredefinedNames())
            PatternBox.Items.Add(ten);
        foreach (string ten in HatchDialogEngine.CustomNames())
            MauNapBox.Items.Add(ten);
        // The first colour entry has a null index, meaning "use current"; reading it back sets
        // Draft.Color to null.
        MauSacBox.Items.Add(new MauMuc(
            Chuoi("HGd_Mau_HienHanh", "Dùng hiện hành"),
            null, CuTrung));
        foreach (int aci in HatchDialogEngine.ColorChoices)
            MauSacBox.Items.Add(MucMau(aci));
        // The "None" background entry uses index 0. ChonMau selects the first entry that matches,
        // so a stored background of 0 lands on this entry.
        MauNenBox.Items.Add(new MauMuc(Chuoi("HGd_Mau_Khong", "Không"), 0, CuKhong));
        foreach (int aci in HatchDialogEngine.BackgroundChoices)
            MauNenBox.Items.Add(MucMau(aci));
        foreach (int goc in HatchDialogEngine.AngleChoices)
        {
            AngleBox.Items.Add(goc.ToString(CultureInfo.InvariantCulture));
            GocGradientBox.Items.Add(goc.ToString(CultureInfo.InvariantCulture));
        }

        foreach (double tiLe in HatchDialogEngine.ScaleChoices)
            ScaleBox.Items.Add(HatchDialogEngine.FormatNumber(tiLe));
        foreach (double but in HatchDialogEngine.IsoPenWidths)
            ButBox.Items.Add(HatchDialogEngine.FormatNumber(but) + " mm");
        MocBox.Items.Add(Chuoi("HGd_Moc_DuoiTrai", "Dưới trái"));
        MocBox.Items.Add(Chuoi("HGd_Moc_DuoiPhai", "Dưới phải"));
        MocBox.Items.Add(Chuoi("HGd_Moc_TrenPhai", "Trên phải"));
        MocBox.Items.Add(Chuoi("HGd_Moc_TrenTrai", "Trên trái"));
        MocBox.Items.Add(Chuoi("HGd_Moc_Tam", "Giữa"));
        // Labels are added in DrawOrders order, so a selected index maps back through
        // DrawOrders[index]; any unlisted value gets the "not assigned" label.
        foreach (var thuTu in HatchDialogEngine.DrawOrders)
            ThuTuVeBox.Items.Add(thuTu switch
            {
                HatchDrawOrder.SendToBack => Chuoi("HGd_Ve_RaSau", "Đưa ra sau cùng"),
                HatchDrawOrder.BringToFront => Chuoi("HGd_Ve_RaTruoc", "Đưa ra trước cùng"),
                HatchDrawOrder.SendBehindBoundary => Chuoi("HGd_Ve_SauBien", "Đưa ra sau biên"),
                HatchDrawOrder.BringInFrontOfBoundary => Chuoi("HGd_Ve_TruocBien", "Đưa ra trước biên"),
                _ => Chuoi("HGd_Ve_KhongGan", "Không gán"),
            });
        LopBox.Items.Add(Chuoi("HGd_Lop_HienHanh", "Dùng hiện hành"));
        // Real layer names follow the "use current" entry, which is why NapLop skips the first
        // item when matching.
        foreach (string ten in _ngu.LayerNames)
            LopBox.Items.Add(ten);
        TrongSuotBox.Items.Add(Chuoi("HGd_TrongSuot_HienHanh", "Dùng hiện hành"));
        TrongSuotBox.Items.Add(Chuoi("HGd_Mau_TheoLop", "Theo lớp"));
        TrongSuotBox.Items.Add(Chuoi("HGd_Mau_TheoKhoi", "Theo khối"));
        TrongSuotBox.Items.Add(Chuoi("HGd_TrongSuot_GiaTri", "Theo giá trị"));
        LoaiVatBox.Items.Add(Chuoi("HGd_Vat_Polyline", "Đa tuyến"));
        LoaiVatBox.Items.Add(Chuoi("HGd_Vat_Region", "Vùng"));
        // The gradient colour boxes start with indexes 1–7 only; ChonMau appends any other stored
        // index when it is needed.
        foreach (int aci in new[] { 1, 2, 3, 4, 5, 6, 7 })
        {
            Mau1Box.Items.Add(MucMau(aci));
            Mau2Box.Items.Add(MucMau(aci));
        }
    }

    /// <summary>
    /// Selects the first item whose index equals aci. A null aci matches the "use current" entry
    /// where one exists, and clears the selection in boxes that have no such entry. A non-null
    /// index that is missing is appended first; for example, loading colour 30 adds an "ACI 30"
    /// item and selects it.
    /// </summary>
    private void ChonMau(ComboBox box, int? aci)
    {
        var mục = box.Items.OfType<MauMuc>().FirstOrDefault(m => m.Aci == aci);
        if (mục == null && aci != null)
        {
            mục = MucMau(aci.Value);
            box.Items.Add(mục);
        }

        box.SelectedItem = mục;
    }

    /// <summary>
    /// Saves and restores _dangNap instead of simply clearing it, so a load nested inside another
    /// suppressed section stays suppressed. This method is called from the constructor and after
    /// the pattern palette closes.
    /// </summary>
    private void NapTuBanNhap()
    {
        bool cu = _dangNap;
        _dangNap = true;
        var d = Draft;

        // Assumes the HatchPatternType values match KieuBox positions 0–2.
        KieuBox.SelectedIndex = (int)d.Type;
        ChonTrongBox(PatternBox, d.PredefinedName);
        ChonTrongBox(MauNapBox, d.CustomName);
        ChonMau(MauSacBox, d.Color);
        ChonMau(MauNenBox, d.Background);
        AngleBox.Text = HatchDialogEngine.FormatNumber(d.Angle);
        ScaleBox.Text = HatchDialogEngine.FormatNumber(d.Scale);
        DoiBox.IsChecked = d.Double;
        TheoGiayBox.IsChecked = d.RelativeToPaper;
        KhoangCachBox.Text = HatchDialogEngine.FormatNumber(d.Spacing);
        // The pen-width box always loads with no selection, because no pen width is read from the
        // draft here.
        ButBox.SelectedIndex = -1;
        GocHienHanhRadio.IsChecked = d.OriginKind == HatchOriginKind.CurrentOrigin;
        GocChiDinhRadio.IsChecked = d.OriginKind == HatchOriginKind.Specified;
        VeHopBaoBox.IsChecked = d.DefaultToExtents;
        // Maps corners 1–5 to indexes 0–4, clamping out-of-range values; for example, a stored 9
        // selects index 4, and 0 selects index 0.
        MocBox.SelectedIndex = Math.Clamp(d.ExtentsCorner, 1, 5) - 1;
        LuuGocBox.IsChecked = d.StoreAsDefaultOrigin;
        ChuThichBox.IsChecked = d.Annotative;
        LienKetBox.IsChecked = d.Associative;
        TachRiengBox.IsChecked = d.CreateSeparate;
        // IndexOf returns -1 for an order that is not in DrawOrders, and Math.Max turns that into
        // the first entry.
        ThuTuVeBox.SelectedIndex = Math.Max(0, HatchDialogEngine.DrawOrders.ToList().IndexOf(d.DrawOrder));
        NapLop(d.Layer);
        TrongSuotBox.SelectedIndex = (int)d.TransparencyKind;
        // The text shows the raw stored value while the slider is clamped to 0–90. A stored 120
        // therefore shows "120" with the slider at 90, and DocODenBanNhap later reports the text
        // as an error if TryParseTransparency rejects it.
        TrongSuotSoBox.Text = d.TransparencyValue.ToString(CultureInfo.InvariantCulture);
        TrongSuotSlider.Value = Math.Clamp(d.TransparencyValue, 0, 90);
        DaoBox.IsChecked = d.IslandDetection;
        DaoThuongRadio.IsChecked = d.IslandStyle == HatchIslandStyle.Normal;
        DaoVanhRadio.IsChecked = d.IslandStyle == HatchIslandStyle.Outer;
        DaoBoQuaRadio.IsChecked = d.IslandStyle == HatchIslandStyle.Ignore;
        GiuBienBox.IsChecked = d.RetainBoundaries;
        LoaiVatBox.SelectedIndex = (int)d.RetainType;
        NapTapBox();
        HoDungBox.Text = HatchDialogEngine.FormatNumber(d.GapTolerance);
        KeThuaHienRadio.IsChecked = !d.InheritSourceOrigin;
        KeThuaNguonRadio.IsChecked = d.InheritSourceOrigin;
        MotMauRadio.IsChecked = !d.GradientTwoColors;
        HaiMauRadio.IsChecked = d.GradientTwoColors;
        ChonMau(Mau1Box, d.GradientColor1);
        ChonMau(Mau2Box, d.GradientColor2);
        SacDoSlider.Value = Math.Clamp(d.GradientTint, 0, 1);
        CanGiuaBox.IsChecked = d.GradientCentered;
        GocGradientBox.Text = HatchDialogEngine.FormatNumber(d.GradientAngle);
        // Gradient swatches are built after the colour and tint controls are set, because each
        // swatch is drawn from those draft values.
        NapGradient();
        // Because _dangNap is still true, the tab change raised here does not trigger Doi.
        TheTab.SelectedIndex = d.GradientActive ? 1 : 0;

        _dangNap = cu;
    }

    /// <summary>
    /// Matches case-insensitively; when there is no match, or the name is null, the selection is
    /// cleared.
    /// </summary>
    private static void ChonTrongBox(ComboBox box, string? ten)
    {
        box.SelectedItem = box.Items.OfType<string>()
            .FirstOrDefault(x => string.Equals(x, ten, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// "." and blank names both mean the current layer at index 0. A name that is not in the list,
    /// for example a layer that no longer exists, is appended so that it can still be shown and
    /// kept.
    /// </summary>
    private void NapLop(string lop)
    {
        if (lop == "." || string.IsNullOrWhiteSpace(lop))
        {
            LopBox.SelectedIndex = 0;
            return;
        }

        // Skip(1) keeps the "use current" label from matching a layer that happens to share its
        // text.
        string? muc = LopBox.Items.OfType<string>().Skip(1)
            .FirstOrDefault(x => string.Equals(x, lop, StringComparison.OrdinalIgnoreCase));
        if (muc == null)
        {
            LopBox.Items.Add(lop);
            muc = lop;
        }

        LopBox.SelectedItem = muc;
    }

    /// <summary>
    /// Copies every control into Draft. When a text field fails to parse, the draft keeps its
    /// previous value and the error is added to _loiNhap instead, so typing an invalid value never
    /// overwrites a good one.
    /// </summary>
    private void DocODenBanNhap()
    {
        var d = Draft;
        _loiNhap.Clear();
        // With no selection (index -1), the type falls back to the first value, 0.
        d.Type = (HatchPatternType)Math.Max(0, KieuBox.SelectedIndex);
        if (PatternBox.SelectedItem is string ten) d.PredefinedName = ten;
        if (MauNapBox.SelectedItem is string napTen) d.CustomName = napTen;
        if (MauSacBox.SelectedItem is MauMuc mauSac) d.Color = mauSac.Aci;
        // A background entry with a null index is stored as 0.
        if (MauNenBox.SelectedItem is MauMuc nền) d.Background = nền.Aci ?? 0;
        if (HatchDialogEngine.TryParseAngle(AngleBox.Text, out double goc)) d.Angle = goc;
        else _loiNhap.Add(HatchDraftError.Angle);
        if (HatchDialogEngine.TryParseScale(ScaleBox.Text, out double tiLe)) d.Scale = tiLe;
        else _loiNhap.Add(HatchDraftError.Scale);
        if (HatchDialogEngine.TryParseSpacing(KhoangCachBox.Text, out double khoangCach)) d.Spacing = khoangCach;
        else _loiNhap.Add(HatchDraftError.Spacing);
        d.Double = DoiBox.IsChecked == true;
        d.RelativeToPaper = TheoGiayBox.IsChecked == true;
        d.OriginKind = GocChiDinhRadio.IsChecked == true ? HatchOriginKind.Specified : HatchOriginKind.CurrentOrigin;
        d.DefaultToExtents = VeHopBaoBox.IsChecked == true;
        d.ExtentsCorner = Math.Clamp(MocBox.SelectedIndex + 1, 1, 5);
        d.StoreAsDefaultOrigin = LuuGocBox.IsChecked == true;
        d.Annotative = ChuThichBox.IsChecked == true;
        d.Associative = LienKetBox.IsChecked == true;
        d.CreateSeparate = TachRiengBox.IsChecked == true;
        if (ThuTuVeBox.SelectedIndex >= 0)
            d.DrawOrder = HatchDialogEngine.DrawOrders[ThuTuVeBox.SelectedIndex];
        // Index 0 or no selection stores "."; any other entry stores its name.
        d.Layer = LopBox.SelectedIndex > 0 ? LopBox.SelectedItem as string ?? "." : ".";
        // Clamped to the four TrongSuotBox entries, so an empty selection (-1) becomes 0.
        d.TransparencyKind = (HatchTransparencyKind)Math.Clamp(TrongSuotBox.SelectedIndex, 0, 3);
        if (HatchDialogEngine.TryParseTransparency(TrongSuotSoBox.Text, out int trongSuot)) d.TransparencyValue = trongSuot;
        else _loiNhap.Add(HatchDraftError.Transparency);
        d.IslandDetection = DaoBox.IsChecked == true;
        // If neither the Normal nor the Ignore radio is checked, the style falls back to Outer.
        d.IslandStyle = DaoThuongRadio.IsChecked == true ? HatchIslandStyle.Normal
            : DaoBoQuaRadio.IsChecked == true ? HatchIslandStyle.Ignore : HatchIslandStyle.Outer;
        d.RetainBoundaries = GiuBienBox.IsChecked == true;
        d.RetainType = LoaiVatBox.SelectedIndex == 1 ? HatchRetainType.Region : HatchRetainType.Polyline;
        if (HatchDialogEngine.TryParseGapTolerance(HoDungBox.Text, out double hoDung)) d.GapTolerance = hoDung;
        else _loiNhap.Add(HatchDraftError.GapTolerance);
        d.InheritSourceOrigin = KeThuaNguonRadio.IsChecked == true;
        d.GradientTwoColors = HaiMauRadio.IsChecked == true;
        // Entries with a null index are skipped, so the draft keeps its previous gradient colour.
        if (Mau1Box.SelectedItem is MauMuc b1 && b1.Aci is { } c1) d.GradientColor1 = c1;
        if (Mau2Box.SelectedItem is MauMuc b2 && b2.Aci is { } c2) d.GradientColor2 = c2;
        d.GradientTint = SacDoSlider.Value;
        d.GradientCentered = CanGiuaBox.IsChecked == true;
        // Gradient entries carry a 1-based index, which is stored as the gradient name.
        if (GradientList.SelectedItem is OGradient o) d.GradientName = o.Chiso;
        // A gradient angle that fails to parse is reported with the same Angle error as the hatch
        // angle.
        if (HatchDialogEngine.TryParseAngle(GocGradientBox.Text, out double gocGradient)) d.GradientAngle = gocGradient;
        else _loiNhap.Add(HatchDraftError.Angle);
        // Tab index 1 is the gradient tab.
        d.GradientActive = TheTab.SelectedIndex == 1;
    }

    /// <summary>
    /// Enable rules depend on the draft, the number of boundaries picked so far in the session,
    /// whether drawing is in paper space, and whether an existing hatch is being edited.
    /// </summary>
    private HatchRules Luat()
        => HatchDialogEngine.Rules(Draft, _ngu.Session.Boundaries.Count, _ngu.InPaperSpace,
            _ngu.EditTarget != null);

    /// <summary>
    /// Applies the rules to the controls. Labels of disabled fields are dimmed to half opacity
    /// rather than disabled. The pick-points and select-objects buttons are enabled only when no
    /// existing hatch is being edited, and the boundary-set box only when it has more than one
    /// choice.
    /// </summary>
    private void CapNhat()
    {
        if (!_sanSang) return;
        var luat = Luat();
        PatternBox.IsEnabled = luat.PatternBox;
        NutChonMau.IsEnabled = luat.PatternPicker;
        MauNapBox.IsEnabled = luat.CustomPattern;
        NutChonMauNap.IsEnabled = luat.CustomPattern;
        AngleBox.IsEnabled = luat.Angle;
        ScaleBox.IsEnabled = luat.Scale;
        DoiBox.IsEnabled = luat.Double;
        TheoGiayBox.IsEnabled = luat.RelativeToPaper;
        KhoangCachBox.IsEnabled = luat.Spacing;
        NhanKhoangCach.Opacity = luat.Spacing ? 1.0 : 0.5;
        ButBox.IsEnabled = luat.IsoPenWidth;
        NhanBut.Opacity = luat.IsoPenWidth ? 1.0 : 0.5;
        NhanMauNap.Opacity = luat.CustomPattern ? 1.0 : 0.5;
        NutDatGoc.IsEnabled = luat.SetOrigin;
        VeHopBaoBox.IsEnabled = luat.DefaultToExtents;
        MocBox.IsEnabled = luat.ExtentsCorner;
        LuuGocBox.IsEnabled = luat.StoreAsDefaultOrigin;
        NutXemTruoc.IsEnabled = luat.Preview;
        NutBoBien.IsEnabled = luat.RemoveBoundaries;
        NutTaoLaiBien.IsEnabled = luat.RecreateBoundary;
        NutXemBien.IsEnabled = luat.ViewSelections;
        NutChonDiem.IsEnabled = _ngu.EditTarget == null;
        NutChonVat.IsEnabled = _ngu.EditTarget == null;
        TrongSuotSoBox.IsEnabled = luat.TransparencyValue;
        TrongSuotSlider.IsEnabled = luat.TransparencyValue;
        DaoThuongRadio.IsEnabled = luat.IslandStyles;
        DaoVanhRadio.IsEnabled = luat.IslandStyles;
        DaoBoQuaRadio.IsEnabled = luat.IslandStyles;
        NhanKieuDao.Opacity = luat.IslandStyles ? 1.0 : 0.5;
        LoaiVatBox.IsEnabled = luat.RetainType;
        NhanLoaiVat.Opacity = luat.RetainType ? 1.0 : 0.5;
        NutTapMoi.IsEnabled = luat.BoundarySetNew;
        TapBox.IsEnabled = TapBox.Items.Count > 1;
        Mau2Box.IsEnabled = luat.GradientColor2;
        SacDoSlider.IsEnabled = luat.GradientTint;
        NhanToi.Opacity = luat.GradientTint ? 1.0 : 0.5;
        NhanSang.Opacity = luat.GradientTint ? 1.0 : 0.5;
    }

    /// <summary>
    /// Rebuilds the preview canvas from the current draft. Any earlier warning is hidden first, and
    /// each early exit either leaves the canvas empty with a warning or shows the solid fill.
    /// </summary>
    private void VeXemTruoc()
    {
        if (!_sanSang) return;
        PreviewCanvas.Children.Clear();
        WarnText.Visibility = Visibility.Collapsed;
        string ten = Draft.PatternName;
        // Before layout, the actual size is 0, so a fixed 220×54 size is used until the canvas
        // reports a real size.
        double w = PreviewCanvas.ActualWidth > 10 ? PreviewCanvas.ActualWidth : 220;
        double h = PreviewCanvas.ActualHeight > 10 ? PreviewCanvas.ActualHeight : 54;
        // Only true colour indexes 1–255 are drawn in their own colour; "use current", by-block
        // and by-layer are previewed in light grey.
        var mau = Draft.Color is { } aci and > 0 and < 256
            ? new Media.SolidColorBrush(Media.Color.FromRgb(
                AciPalette.Rgb(aci).Item1, AciPalette.Rgb(aci).Item2, AciPalette.Rgb(aci).Item3))
            : new Media.SolidColorBrush(Media.Color.FromRgb(0xE8, 0xE8, 0xE8));
        // A predefined SOLID pattern is previewed as one filled rectangle with a 4-pixel margin,
        // in blue when no true colour index is set.
        if (ten.Equals("SOLID", StringComparison.OrdinalIgnoreCase)
            && Draft.Type == HatchPatternType.Predefined)
        {
            var tức = new Rectangle { Width = w - 8, Height = h - 8, Margin = new Thickness(4) };
            tức.Fill = Draft.Color is { } c && c > 0 && c < 256
                ? mau : new Media.SolidColorBrush(Media.Color.FromRgb(0x4E, 0xC1, 0xE0));
            PreviewCanvas.Children.Add(tức);
            return;
        }

        // Kiểu người dùng tự đặt: tỉ lệ xem trước lấy theo khoảng cách.
        double tiLe = Draft.Scale;
        // For example, scale 1 with spacing 100 gives a preview scale of 2.
        if (Draft.Type == HatchPatternType.UserDefined) tiLe = Draft.Scale * Draft.Spacing / 50.0;
        // The negated comparison also rejects NaN, because every comparison with NaN is false;
        // IsFinite rejects infinity.
        if (!(tiLe > 0) || !double.IsFinite(tiLe))
        {
            Canh("HGd_Canh_TiLeDuong", "Tỉ lệ phải là số dương — chưa xem trước được.");
            return;
        }

        // The sample area is the square frame from (0,0) to (CanhMm, CanhMm), listed corner by
        // corner.
        var khung = new List<Vec2> { new(0, 0), new(CanhMm, 0), new(CanhMm, CanhMm), new(0, CanhMm) };
        // A non-finite angle is previewed at 0 so that one bad value does not stop the preview.
        double goc = double.IsFinite(Draft.Angle) ? Draft.Angle : 0;
        List<(Vec2 A, Vec2 B)> doan;
        try
        {
            // Any exception from generation is caught below and shown as a warning together with
            // its message.
            var nguonDoan = HatchPatternGeometry.GenerateSegments(ten, khung, tiLe, goc);
            doan = new List<(Vec2, Vec2)>(nguonDoan.Count);
            foreach ((var a, var b) in nguonDoan)
                doan.Add((a, b));
            // Kiểu kép là mẫu hai lần vẽ cùng khoảng cách rồi xoay 90 độ.
            // Bản xem trước phải vẽ cả hai lớp chứ không chỉ nhánh một chiều.
            if (Draft.Type == HatchPatternType.UserDefined && Draft.Double)
                doan.AddRange(HatchPatternGeometry.GenerateSegments(ten, khung, tiLe, goc + 90));
        }
        catch (Exception ngoáiLệ)
        {
            Canh("HGd_Canh_KhongDungDuocFmt", "Không dựng được mẫu này: {0}", ngoáiLệ.Message);
            return;
        }

        if (doan.Count == 0)
        {
            Canh("HGd_Canh_KhongCoNet", "Mẫu này không sinh ra nét nào ở tỉ lệ đang đặt.");
            return;
        }

        // The square is fitted into the smaller canvas side minus 8 pixels and centred, and Y is
        // flipped because canvas Y grows downward. For example, with a 220×54 canvas: c1 = 46, t ≈
        // 0.0767, ox = 87, oy = 4, so the point (600,600) maps to (133,4).
        double c1 = Math.Min(w, h) - 8, t = c1 / CanhMm;
        double ox = (w - c1) / 2, oy = (h - c1) / 2;
        // At most TranDoan lines are added, which keeps the number of canvas children bounded for
        // dense patterns.
        int n = Math.Min(doan.Count, TranDoan);
        for (int i = 0; i < n; i++)
        {
            var (a, b) = doan[i];
            PreviewCanvas.Children.Add(new Line
            {
                X1 = ox + a.X * t, Y1 = oy + (CanhMm - a.Y) * t,
                X2 = ox + b.X * t, Y2 = oy + (CanhMm - b.Y) * t,
                Stroke = mau, StrokeThickness = 1,
            });
        }

        // The warning reports both the number drawn and the total number of segments.
        if (doan.Count > TranDoan)
            Canh("HGd_Canh_MauDayFmt", "Mẫu dày quá — xem trước chỉ vẽ {0}/{1} nét. Bản vẽ vẫn tô đủ.", TranDoan, doan.Count);
    }

    /// <summary>Dựng ảnh mẫu cho trang chọn.</summary>
    internal static Canvas VeOMau(string ten, double w, double h)
    {
        // ClipToBounds hides segments that extend past the thumbnail. A SOLID thumbnail is always
        // blue, because no colour is passed to this method.
        var canh = new Canvas { Width = w, Height = h, ClipToBounds = true };
        if (ten.Equals("SOLID", StringComparison.OrdinalIgnoreCase))
        {
            var tức = canh.Children;
            tức.Add(new Rectangle
            {
                Width = w - 6,
                Height = h - 6,
                Margin = new Thickness(3),
                Fill = new Media.SolidColorBrush(Media.Color.FromRgb(0x4E, 0xC1, 0xE0)),
            });
            return canh;
        }

        IReadOnlyList<(Vec2 A, Vec2 B)> doan;
        try
        {
            // Thumbnails use the fixed scale at angle 0. Any exception returns the empty canvas,
            // so one broken pattern only leaves its own tile blank.
            doan = HatchPatternGeometry.GenerateSegments(ten,
                new List<Vec2> { new(0, 0), new(CanhMm, 0), new(CanhMm, CanhMm), new(0, CanhMm) },
                TiLeOMau, 0);
        }
        catch
        {
            return canh;
        }

        // Uses the same fit-and-flip mapping as the main preview, with a 6-pixel margin, thinner
        // strokes and the lower TranDoanO cap, and shows no warning.
        double c1 = Math.Min(w, h) - 6, t = c1 / CanhMm;
        double ox = (w - c1) / 2, oy = (h - c1) / 2;
        var nét = new Media.SolidColorBrush(Media.Color.FromRgb(0xD8, 0xD8, 0xD8));
        int n = Math.Min(doan.Count, TranDoanO);
        for (int i = 0; i < n; i++)
        {
            var (a, b) = doan[i];
            canh.Children.Add(new Line
            {
                X1 = ox + a.X * t, Y1 = oy + (CanhMm - a.Y) * t,
                X2 = ox + b.X * t, Y2 = oy + (CanhMm - b.Y) * t,
                Stroke = nét, StrokeThickness = 0.8,
            });
        }

        return canh;
    }

    /// <summary>
    /// The resource text is used as the format string only when arguments are given, so localized
    /// messages with {0}/{1} placeholders must keep them.
    /// </summary>
    private void Canh(string khoa, string macDinh, params object[] doiSo)
    {
        WarnText.Text = doiSo.Length == 0 ? Chuoi(khoa, macDinh) : string.Format(Chuoi(khoa, macDinh), doiSo);
        WarnText.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Passed as the colour-lookup delegate to HatchDisplay.HaiMauChuyenSac.
    /// </summary>
    private static (byte R, byte G, byte B) RgbCuaAci(int aci) => AciPalette.Rgb(aci);

    /// <summary>
    /// Builds a throwaway gradient hatch with the draft's colour, one/two-colour and tint settings,
    /// only so that HatchDisplay can report the two end colours for gradient number chiso.
    /// </summary>
    private Media.Brush CuChuyenSac(int chiso)
    {
        string ten = GradientNames.FromIndex(chiso);
        var (a, b) = HatchDisplay.HaiMauChuyenSac(
            new CadHatch
            {
                IsGradient = true,
                GradientName = ten,
                GradientOneColor = !Draft.GradientTwoColors,
                GradientColorStart = Draft.GradientColor1,
                GradientColorEnd = Draft.GradientColor2,
                GradientTint = Draft.GradientTint,
            }, RgbCuaAci);
        var m1 = Media.Color.FromRgb(a.Item1, a.Item2, a.Item3);
        var m2 = Media.Color.FromRgb(b.Item1, b.Item2, b.Item3);
        Media.Brush dung;
        // Radial-family gradients use a radial brush. The two hemisphere names move both the
        // origin and the centre down to y = 0.9; all others stay centred.
        if (GradientNames.IsRadialFamily(ten))
        {
            var radial = new Media.RadialGradientBrush(m1, m2)
            {
                GradientOrigin = ten is "GR_HEMISP" or "GR_INVHEMISP"
                    ? new Point(0.5, 0.9) : new Point(0.5, 0.5),
                Center = ten is "GR_HEMISP" or "GR_INVHEMISP"
                    ? new Point(0.5, 0.9) : new Point(0.5, 0.5),
                RadiusX = 0.7,
                RadiusY = 0.9,
            };
            dung = radial;
        }
        else if (ten is "GR_CYLIN" or "GR_INVCYL" or "GR_CURVED" or "GR_INVCURVED")
        {
            var stops = new Media.GradientStopCollection();
            stops.Add(new Media.GradientStop(m1, 0));
            stops.Add(new Media.GradientStop(m2, 0.5));
            stops.Add(new Media.GradientStop(m1, 1));
            dung = new Media.LinearGradientBrush(stops, new Point(0, 0.5), new Point(1, 0.5));
        }
        else
        {
            dung = new Media.LinearGradientBrush(m1, m2, new Point(0, 0.5), new Point(1, 0.5));
        }

        // Frozen because the brush is stored in a list item and is not changed afterwards.
        dung.Freeze();
        return dung;
    }

    /// <summary>
    /// Rebuilds every swatch rather than just the selected one, because a change of colour or tint
    /// alters all of them. Suppression stops the list's selection event from reading controls back
    /// in mid-rebuild.
    /// </summary>
    private void NapGradient()
    {
        bool cu = _dangNap;
        _dangNap = true;
        GradientList.Items.Clear();
        for (int i = 1; i <= HatchDialogEngine.GradientPatterns.Count; i++)
            GradientList.Items.Add(new OGradient(i, CuChuyenSac(i)));
        // GradientName is 1-based and clamped to the list size; for example, a stored 0 selects
        // the first swatch.
        GradientList.SelectedIndex = Math.Clamp(Draft.GradientName, 1,
            HatchDialogEngine.GradientPatterns.Count) - 1;
        _dangNap = cu;
    }

    /// <summary>
    /// The common change path. It is skipped during construction and during code-driven loads;
    /// otherwise it reads, re-applies the rules and redraws, in that order, because both later
    /// steps read Draft.
    /// </summary>
    private void Doi()
    {
        if (!_sanSang || _dangNap) return;
        DocODenBanNhap();
        CapNhat();
        VeXemTruoc();
    }

    private void Chu_Changed() => Doi();

    private void So_Changed(object sender, TextChangedEventArgs e) => Doi();
    private void But_Changed(object sender, SelectionChangedEventArgs e) => Doi();
    private void Mau_Changed(object sender, SelectionChangedEventArgs e) => Doi();
    private void MauNap_Changed(object sender, SelectionChangedEventArgs e) => Doi();
    private void MauSac_Changed(object sender, SelectionChangedEventArgs e) => Doi();
    private void MauNen_Changed(object sender, SelectionChangedEventArgs e) => Doi();
    private void Moc_Changed(object sender, SelectionChangedEventArgs e) => Doi();
    private void ThuTuVe_Changed(object sender, SelectionChangedEventArgs e) => Doi();
    private void Lop_Changed(object sender, SelectionChangedEventArgs e) => Doi();

    private void NapTapBox()
    {
        bool cu = _dangNap;
        _dangNap = true;
        TapBox.Items.Clear();
        foreach (HatchBoundarySetChoice tap in HatchDialogEngine.BoundarySetChoices(_ngu.Session))
            TapBox.Items.Add(tap == HatchBoundarySetChoice.ExistingSet
                ? Chuoi("HGd_Tap_TapCoSan", "Tập hiện có") : Chuoi("HGd_Tap_HienTai", "Khung nhìn hiện tại"));
        TapBox.SelectedIndex = (int)HatchDialogEngine.SelectedBoundarySet(_ngu.Session);
        _dangNap = cu;
    }

    /// <summary>
    /// Writes the choice straight into the session instead of the draft, and skips Doi, because the
    /// boundary set has no effect on the preview or the enable rules.
    /// </summary>
    private void Tap_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_sanSang || _dangNap || TapBox.SelectedIndex < 0) return;
        HatchDialogEngine.ChooseBoundarySet(_ngu.Session, (HatchBoundarySetChoice)TapBox.SelectedIndex);
    }

    /// <summary>
    /// Closes the dialog with NewBoundarySet, writing system variables first when no existing hatch
    /// is being edited.
    /// </summary>
    private void TapMoi_Click(object sender, RoutedEventArgs e)
        => ChotVoi(HatchWindowAction.NewBoundarySet, ghiBien: true);
    private void LoaiVat_Changed(object sender, SelectionChangedEventArgs e) => Doi();
    private void Doi_Click(object sender, RoutedEventArgs e) => Doi();
    private void TheoGiay_Click(object sender, RoutedEventArgs e) => Doi();
    private void Goc_Click(object sender, RoutedEventArgs e) => Doi();
    private void VeHopBao_Click(object sender, RoutedEventArgs e) => Doi();
    private void LuuGoc_Click(object sender, RoutedEventArgs e) => Doi();
    private void ChuThich_Click(object sender, RoutedEventArgs e) => Doi();
    private void LienKet_Click(object sender, RoutedEventArgs e) => Doi();
    private void TachRieng_Click(object sender, RoutedEventArgs e) => Doi();
    private void Dao_Click(object sender, RoutedEventArgs e) => Doi();
    private void KieuDao_Click(object sender, RoutedEventArgs e) => Doi();
    private void GiuBien_Click(object sender, RoutedEventArgs e) => Doi();
    private void KeThuaGoc_Click(object sender, RoutedEventArgs e) => Doi();
    private void CanGiua_Click(object sender, RoutedEventArgs e) => Doi();

    /// <summary>
    /// Gradient colour, colour-count and tint changes rebuild the swatches from the freshly read
    /// draft but do not redraw the hatch preview.
    /// </summary>
    private void SoMau_Click(object sender, RoutedEventArgs e)
    {
        if (!_sanSang || _dangNap) return;
        DocODenBanNhap();
        NapGradient();
        CapNhat();
    }

    /// <summary>
    /// Reuses the colour handler, passing placeholder event arguments that the handler ignores.
    /// </summary>
    private void MauGradient_Changed(object sender, SelectionChangedEventArgs e)
        => SoMau_Click(sender, new());

    private void SacDo_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
        => SoMau_Click(sender, new());

    private void Gradient_Changed(object sender, SelectionChangedEventArgs e) => Doi();

    /// <summary>
    /// SelectionChanged also bubbles up from combo boxes and lists inside the tabs, so only events
    /// raised by the tab control itself count as a tab change.
    /// </summary>
    private void The_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (e.OriginalSource is not TabControl) return;
        Doi();
    }

    /// <summary>
    /// Reads the controls first so that other edits are kept, then lets Draft.SetType apply the new
    /// type. The custom-pattern box is then re-selected from the draft under suppression, so that
    /// its own handler does not read stale values back.
    /// </summary>
    private void Kieu_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_sanSang || _dangNap || KieuBox.SelectedIndex < 0) return;
        DocODenBanNhap();
        Draft.SetType((HatchPatternType)KieuBox.SelectedIndex);
        bool cu = _dangNap;
        _dangNap = true;
        ChonTrongBox(MauNapBox, Draft.CustomName);
        _dangNap = cu;
        CapNhat();
        VeXemTruoc();
    }

    private void TrongSuot_Changed(object sender, SelectionChangedEventArgs e) => Doi();

    /// <summary>
    /// When the text parses, the slider is moved under suppression so that its handler does not
    /// echo the value back into the text. Doi runs either way, so invalid text is still recorded as
    /// a transparency error.
    /// </summary>
    private void TrongSuotSo_Changed(object sender, TextChangedEventArgs e)
    {
        if (!_sanSang || _dangNap) return;
        if (HatchDialogEngine.TryParseTransparency(TrongSuotSoBox.Text, out int value))
        {
            _dangNap = true;
            TrongSuotSlider.Value = value;
            _dangNap = false;
        }

        Doi();
    }

    /// <summary>
    /// The slider value is rounded to the nearest integer for the text box; for example, 37.6
    /// becomes "38".
    /// </summary>
    private void TrongSuotSlider_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_sanSang || _dangNap) return;
        _dangNap = true;
        TrongSuotSoBox.Text = ((int)Math.Round(TrongSuotSlider.Value)).ToString(CultureInfo.InvariantCulture);
        _dangNap = false;
        Doi();
    }

    /// <summary>
    /// Shows or hides the right-hand column and updates the button label to match.
    /// </summary>
    private void MoRong_Click(object sender, RoutedEventArgs e)
    {
        _moRong = !_moRong;
        CotPhai.Visibility = _moRong ? Visibility.Visible : Visibility.Collapsed;
        CapNhatNutMoRong();
    }

    private void ChonMau_Click(object sender, RoutedEventArgs e) => MoBangChonMau(false);
    private void ChonMauNap_Click(object sender, RoutedEventArgs e) => MoBangChonMau(true);

    /// <summary>
    /// Opens the pattern palette as a child of this window; cancelling changes nothing. Controls
    /// are read first because NapTuBanNhap afterwards reloads every control from the draft, which
    /// would otherwise discard unsaved edits. The palette's answer decides whether the chosen name
    /// becomes the custom or the predefined pattern and sets the type to match.
    /// </summary>
    private void MoBangChonMau(bool thePhaiTuFile)
    {
        var hop = new HatchPatternPaletteWindow(
            thePhaiTuFile ? Draft.CustomName : Draft.PredefinedName,
            HatchDialogEngine.Palette(),
            thePhaiTuFile ? HatchPatternType.Custom : Draft.Type)
        { Owner = this };
        if (hop.ShowDialog() != true) return;
        DocODenBanNhap();
        if (hop.LaMauNap)
        {
            Draft.CustomName = hop.TenChon;
            Draft.Type = HatchPatternType.Custom;
        }
        else
        {
            Draft.PredefinedName = hop.TenChon;
            Draft.Type = HatchPatternType.Predefined;
        }

        NapTuBanNhap();
        CapNhat();
        VeXemTruoc();
    }

    /// <summary>
    /// Closes the dialog to pick a new origin without writing system variables.
    /// </summary>
    private void DatGoc_Click(object sender, RoutedEventArgs e)
        => ChotVoi(HatchWindowAction.PickOrigin, ghiBien: false);

    /// <summary>
    /// Reads the controls, then takes the first error, checking the draft's own validation before
    /// parse errors. A None result accepts the input; any other result shows a message and keeps
    /// the dialog open. Unlisted error values fall back to the angle message.
    /// </summary>
    private bool XacNhan()
    {
        DocODenBanNhap();
        var loi = Draft.Validate().Concat(_loiNhap).FirstOrDefault();
        switch (loi)
        {
            case HatchDraftError.None:
                return true;
            case HatchDraftError.Angle:
                Canh("HGd_Loi_Goc", "Góc phải là một số.");
                break;
            case HatchDraftError.Scale:
                Canh("HGd_Loi_TiLe", "Tỉ lệ phải là số lớn hơn 0.");
                break;
            case HatchDraftError.Spacing:
                Canh("HGd_Loi_KhoangCach", "Khoảng cách phải là số lớn hơn 0.");
                break;
            case HatchDraftError.GapTolerance:
                Canh("HGd_Loi_DungSai", "Dung sai hở phải là số từ 0 đến 5000.");
                break;
            case HatchDraftError.Transparency:
                Canh("HGd_Loi_TrongSuot", "Độ trong suốt phải là số nguyên từ 0 đến 90.");
                break;
            case HatchDraftError.CustomPatternMissing:
                Canh("HGd_Loi_MauNap", "Chưa có mẫu nạp từ tệp để chọn.");
                break;
            default:
                Canh("HGd_Loi_Goc", "Góc phải là một số.");
                break;
        }

        return false;
    }

    /// <summary>Ghi các biến hệ thống hoàn chỉnh mà không bắt đầu chỉ định gốc.</summary>
    public static void GhiBienHeThong(DraftingSettings s, HatchSysvarValues v,
        HatchDialogSession? phien = null)
    {
        // Copies each value into the settings, with booleans stored as 1/0. The colour index is
        // written only when the current colour is not used, and the origin mode and path only when
        // StoreOrigin is set, the path only when one is present.
        s.HpnamePath = v.Name;
        s.HpscaleValue = v.Scale;
        s.HpangValue = v.Angle;
        s.HpdoubleEnabled = v.Double ? 1 : 0;
        s.HpspaceValue = v.Spacing;
        s.HpcolorUseCurrent = v.ColorUseCurrent;
        if (!v.ColorUseCurrent) s.HpcolorCount = v.ColorIndex;
        s.HpbackgroundcolorCount = v.BackgroundColor;
        if (v.StoreOrigin)
        {
            s.HporiginmodeCount = v.OriginMode;
            if (v.OriginPath is { } gócMẫu) s.HporiginPath = gócMẫu;
        }
        s.HpannotativeEnabled = v.Annotative ? 1 : 0;
        s.HpassocEnabled = v.Associative ? 1 : 0;
        s.HpseparateEnabled = v.Separate ? 1 : 0;
        s.HpdraworderCount = v.DrawOrder;
        s.HplayerPath = v.Layer;
        s.HptransparencymodeCount = v.TransparencyMode;
        s.HptransparencyCount = v.Transparency;
        s.HptransparencyKind = v.TransparencyKind;
        s.HpislanddetectionCount = v.IslandDetection;
        s.HpboundretainEnabled = v.RetainBoundaries ? 1 : 0;
        s.HpboundCount = v.BoundType;
        s.HpgaptolValue = v.GapTolerance;
        s.HpinheritEnabled = v.InheritSourceOrigin ? 1 : 0;
        s.GfnameCount = v.GradientName;
        s.GfclrstateCount = v.GradientOneColor ? 1 : 0;
        s.Gfclr1Count = v.GradientColor1;
        s.Gfclr2Count = v.GradientColor2;
        s.GfclrlumValue = v.GradientTint;
        // This is stored inverted: a centred gradient writes 0 and an uncentred one writes 1.
        s.GfshiftCount = v.GradientCentered ? 0 : 1;
        s.GfangValue = v.GradientAngle;
        // The session, when given, also receives the pattern name, the gradient flag and the
        // one-time origin point and mode.
        if (phien != null)
        {
            phien.PatternName = v.Name;
            phien.Gradient = v.Gradient;
            phien.TransientOriginPoint = v.TransientOriginPoint;
            phien.TransientOriginMode = v.TransientOriginMode;
        }
    }

    /// <summary>
    /// Once an action is recorded, later clicks are ignored, so only the first closing action takes
    /// effect. System variables are written only when requested and only when a new hatch is being
    /// created, not an existing one edited; PatternName is updated only on that path.
    /// </summary>
    private void ChotVoi(HatchWindowAction viec, bool ghiBien)
    {
        if (HanhDong != HatchWindowAction.None) return;
        if (!XacNhan()) return;
        if (ghiBien && _ngu.EditTarget == null)
        {
            var bien = HatchDialogEngine.Sysvars(Draft);
            GhiBienHeThong(_settings, bien, _ngu.Session);
            PatternName = bien.Name;
        }

        HanhDong = viec;
        DialogResult = true;
    }

    /// <summary>
    /// OK, preview, pick points and select objects all write system variables before closing.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e) => ChotVoi(HatchWindowAction.Ok, ghiBien: true);
    private void XemTruoc_Click(object sender, RoutedEventArgs e)
        => ChotVoi(HatchWindowAction.Preview, ghiBien: true);
    private void ChonDiem_Click(object sender, RoutedEventArgs e)
        => ChotVoi(HatchWindowAction.PickPoints, ghiBien: true);
    private void ChonVat_Click(object sender, RoutedEventArgs e)
        => ChotVoi(HatchWindowAction.SelectObjects, ghiBien: true);
    /// <summary>
    /// Remove, view, inherit and recreate-boundary close the dialog without writing system
    /// variables.
    /// </summary>
    private void BoBien_Click(object sender, RoutedEventArgs e) => ChotVoi(HatchWindowAction.Remove, ghiBien: false);
    private void XemBien_Click(object sender, RoutedEventArgs e) => ChotVoi(HatchWindowAction.View, ghiBien: false);
    private void KeThua_Click(object sender, RoutedEventArgs e) => ChotVoi(HatchWindowAction.Inherit, ghiBien: false);
    private void TaoLaiBien_Click(object sender, RoutedEventArgs e)
        => ChotVoi(HatchWindowAction.RecreateBoundary, ghiBien: false);

    /// <summary>
    /// One colour-list entry: display text, colour index (null means "use current") and swatch
    /// brush.
    /// </summary>
    private sealed record MauMuc(string Ten, int? Aci, Media.Brush Cu);
    /// <summary>
    /// One gradient swatch: its 1-based gradient number and the brush it is drawn with.
    /// </summary>
    private sealed record OGradient(int Chiso, Media.Brush Cu);
}
