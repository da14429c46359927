namespace GalbeLix.App;

/// <summary>
/// Hộp thoại <b>Sửa kiểu bảng</b>. Sửa <b>Bảng</b> (hướng, cao hàng) và các kiểu ô <b>Tiêu đề - Đầu
/// cột - Dữ liệu</b> cùng các kiểu ô tạo thêm; gồm thanh bảng mẫu, thẻ Chung (màu nền, canh lề
/// 9 vị trí, định dạng, loại ô, lề, gộp ô), thẻ Chữ và thẻ Viền (bề dày, màu, theo nhóm cạnh hoặc
/// từng cạnh), kèm xem trước bảng và xem trước kiểu ô.
/// </summary>
public partial class TableStyleModifyWindow
{
    /// <summary>Kiểu bảng đang sửa, trả về khi OK.</summary>
    public GalbeLix.Core.Document.TableStyleDefinition Ket { get; }

    private readonly System.Func<GalbeLix.Core.Entities.CadTable?>? _bangMau;
    private readonly System.Func<string, int>? _demDungKieuO;

    /// <summary>true khi đang đổ mẫu vào ô nhập - bỏ qua sự kiện.</summary>
    private bool _dangNap = true;

    /// <summary>Ô chuẩn đang sửa (khi <see cref="_tenO"/> là <c>null</c>).</summary>
    private GalbeLix.Core.Document.TableCellKind _kind;

    /// <summary>Tên kiểu ô tạo thêm đang sửa, <c>null</c> khi đang sửa một trong ba ô chuẩn.</summary>
    private string? _tenO;

    private string _chuTieuDe = "";
    private string _chuDauCot = "";
    private string _chuDuLieu = "";

    /// <summary>Bề dày nét theo đúng thứ tự hộp bề dày, <c>0</c> = <i>Theo bảng</i>; còn lại là các nét
    /// chuẩn tính bằng mm.</summary>
    private static readonly double[] BeDayChuan =
        [0, 0.05, 0.09, 0.13, 0.15, 0.18, 0.20, 0.25, 0.30, 0.35, 0.40, 0.50,
         0.53, 0.60, 0.70, 0.80, 0.90, 1.00, 1.06, 1.20, 1.40, 1.58, 2.00, 2.11];

    /// <summary>Khởi tạo hộp thoại đổ mẫu bảng. Nhãn lấy từ khóa <c>TbM_*</c> để đổi ngôn ngữ.</summary>
    /// <param name="ban">Kiểu bảng cần sửa (được sửa trực tiếp và trả về qua <see cref="Ket"/>).</param>
    /// <param name="bangMau">Trả bảng đang chọn trong bản vẽ (mẫu cỡ chữ, cao hàng), hoặc <c>null</c>. Nút
    /// <i>Chọn bảng để lấy mẫu</i> bị tắt khi không có bảng.</param>
    /// <param name="demDungKieuO">Đếm số bảng đang dùng kiểu ô có tên đó; chuyển cho hộp quản lý kiểu ô.</param>
    public TableStyleModifyWindow(GalbeLix.Core.Document.TableStyleDefinition ban,
        System.Func<GalbeLix.Core.Entities.CadTable?>? bangMau = null,
        System.Func<string, int>? demDungKieuO = null)
    {
        InitializeComponent();
        Ket = ban;
        _bangMau = bangMau;
        _demDungKieuO = demDungKieuO;
        DatChu();
        NapDanhSachO();
        RowHeightBox.Text = Dang(ban.RowHeightMm);
        // The two items added in DatChu map to TableDirection by position, 0 Xuống then 1 Lên, so
        // the cast back in Huong_Changed depends on that order.
        HuongBox.SelectedIndex = (int)ban.Direction;
        // Passing null selects a standard cell by _kind, which still holds its default value here,
        // so the dialog opens on the cell at index 0 of KieuOBox.
        NapKieuO(null);
        // Loading ends here, before NapODangChon: that method keeps the flag as it finds it, so it
        // must see false or every later edit would stay ignored.
        _dangNap = false;
        NapODangChon();
        Loaded += (_, _) => VeXemTruoc();
    }

    /// <summary>Chuỗi tài nguyên theo khóa <c>TbM_*</c>; không có thì trả
    /// <paramref name="macDinh"/> - chữ tiếng Việt gốc.</summary>
    private string Chuoi(string khoa, string macDinh) =>
        TryFindResource(khoa) as string ?? macDinh;

    /// <summary>Tiêu đề hộp thoại và nhãn các điều khiển theo ngôn ngữ hiện hành.</summary>
    private void DatChu()
    {
        Title = Chuoi("TbM_TieuDe", "Sửa kiểu bảng:") + " " + Ket.Name;
        _chuTieuDe = Chuoi("TbM_ChuTieuDe", "Tiêu đề");
        _chuDauCot = Chuoi("TbM_ChuDauCot", "Đầu cột");
        _chuDuLieu = Chuoi("TbM_ChuDuLieu", "Dữ liệu");
        NhomBangMau.Header = Chuoi("TbM_NhomBangMau", "Bảng mẫu");
        NhanBangMau.Text = Chuoi("TbM_NhanBangMau", "Chọn bảng để lấy mẫu:");
        NutChonBang.Content = "…";
        NutChonBang.ToolTip = Chuoi("TbM_NhanBangMau", "Chọn bảng để lấy mẫu:");
        NhomChung.Header = Chuoi("TbM_NhomChung", "Chung");
        NhanHuong.Text = Chuoi("TbM_NhanHuong", "Hướng bảng:");
        NhanCaoHang.Text = Chuoi("TbM_NhanCaoHang", "Cao hàng (mm)");
        NhomKieuO.Header = Chuoi("TbM_NhomKieuO", "Kiểu ô");
        NhomXemTruocO.Header = Chuoi("TbM_NhomXemTruocO", "Xem trước kiểu ô");
        HuongBox.Items.Add(Chuoi("TbM_Xuong", "Xuống"));
        HuongBox.Items.Add(Chuoi("TbM_Len", "Lên"));
        NutTaoKieuO.Content = "+";
        NutTaoKieuO.ToolTip = Chuoi("TbM_NutTaoKieuO", "Tạo kiểu ô mới");
        NutQuanLyKieuO.Content = "…";
        NutQuanLyKieuO.ToolTip = Chuoi("TbM_NutQuanLyKieuO", "Quản lý kiểu ô");
        TheChung.Header = Chuoi("TbM_TheChung", "Chung");
        TheChu.Header = Chuoi("TbM_TheChu", "Chữ");
        TheVien.Header = Chuoi("TbM_TheVien", "Đường viền");
        NhomTinhChat.Header = Chuoi("TbM_NhomTinhChat", "Thuộc tính");
        NhanNen.Text = Chuoi("TbM_NhanNen", "Màu nền:");
        NhanCanLe.Text = Chuoi("TbM_NhanCanLe", "Canh lề:");
        NhanDinhDang.Text = Chuoi("TbM_NhanDinhDang", "Định dạng:");
        DinhDangText.Text = Chuoi("TbM_DinhDangChung", "Chung");
        NutDinhDang.Content = "…";
        NutDinhDang.ToolTip = Chuoi("TbM_NhanDinhDang", "Định dạng:");
        NhanLoai.Text = Chuoi("TbM_NhanLoai", "Loại:");
        LoaiBox.Items.Add(_chuDuLieu);
        LoaiBox.Items.Add(Chuoi("TbM_Nhan", "Nhãn"));
        NhomLe.Header = Chuoi("TbM_NhomLe", "Lề");
        NhanLeNgang.Text = Chuoi("TbM_NhanLeNgang", "Ngang:");
        NhanLeDoc.Text = Chuoi("TbM_NhanLeDoc", "Dọc:");
        GopBox.Content = Chuoi("TbM_GopO", "Gộp ô khi tạo hàng/cột");
        NhanCaoChu.Text = Chuoi("TbM_NhanCaoChu", "Cao chữ (mm)");
        NhanMauChu.Text = Chuoi("TbM_NhanMauChu", "Màu chữ:");
        NhanGocChu.Text = Chuoi("TbM_NhanGocChu", "Góc chữ:");
        NhanDayVien.Text = Chuoi("TbM_NhanDayVien", "Bề dày nét:");
        NhanMauVien.Text = Chuoi("TbM_NhanMauVien", "Màu:");
        VienTatCa.Content = Chuoi("TbM_VienTatCa", "Tất cả");
        VienNgoai.Content = Chuoi("TbM_VienNgoai", "Ngoài");
        VienTrong.Content = Chuoi("TbM_VienTrong", "Trong");
        VienKhong.Content = Chuoi("TbM_Khong", "Không");
        VienTren.Content = Chuoi("TbM_VienTren", "Trên");
        VienDuoi.Content = Chuoi("TbM_VienDuoi", "Dưới");
        VienTrai.Content = Chuoi("TbM_VienTrai", "Trái");
        VienPhai.Content = Chuoi("TbM_VienPhai", "Phải");
        NutOK.Content = Chuoi("TbM_NutOK", "OK");
        NutHuy.Content = Chuoi("TbM_NutHuy", "Huỷ");
    }

    /// <summary>Một mục chọn màu - tên hiện + chỉ số ACI; chỉ số <c>null</c> là mục <i>Không</i>
    /// (không tô), <c>0</c> là <i>Theo bảng</i>, xem <see cref="DanhSachMau"/>.</summary>
    private sealed record MauMuc(string Ten, int? Aci)
    {
        public override string ToString() => Ten;
    }

    /// <summary>Đổ mẫu vào các hộp chọn: canh lề, màu nền, màu chữ, màu viền và bề dày nét.</summary>
    private void NapDanhSachO()
    {
        CanLeBox.Items.Add(Chuoi("TbM_CL_TrenTrai", "Trên-Trái"));
        CanLeBox.Items.Add(Chuoi("TbM_CL_TrenGiua", "Trên-Giữa"));
        CanLeBox.Items.Add(Chuoi("TbM_CL_TrenPhai", "Trên-Phải"));
        CanLeBox.Items.Add(Chuoi("TbM_CL_GiuaTrai", "Giữa-Trái"));
        CanLeBox.Items.Add(Chuoi("TbM_CL_GiuaGiua", "Giữa-Giữa"));
        CanLeBox.Items.Add(Chuoi("TbM_CL_GiuaPhai", "Giữa-Phải"));
        CanLeBox.Items.Add(Chuoi("TbM_CL_DuoiTrai", "Dưới-Trái"));
        CanLeBox.Items.Add(Chuoi("TbM_CL_DuoiGiua", "Dưới-Giữa"));
        CanLeBox.Items.Add(Chuoi("TbM_CL_DuoiPhai", "Dưới-Phải"));
        foreach (var muc in DanhSachMau(coKhong: true)) NenBox.Items.Add(muc);
        foreach (var muc in DanhSachMau(coKhong: false))
        {
            MauChuBox.Items.Add(muc);
            MauVienBox.Items.Add(muc);
        }
        foreach (var be in BeDayChuan)
            DayVienBox.Items.Add(be == 0
                ? Chuoi("TbM_MauTheoBang", "Theo bảng")
                : be.ToString("0.00", System.Globalization.CultureInfo.CurrentCulture) + " mm");
    }

    /// <summary>Danh sách màu chọn - mục đầu rồi bảy màu ACI 1..7. <paramref name="coKhong"/> thì mục đầu
    /// là <b>Không</b> (không tô), ngược lại là <b>Theo bảng</b> (ACI 0).</summary>
    private List<MauMuc> DanhSachMau(bool coKhong) =>
    [
        coKhong ? new MauMuc(Chuoi("TbM_Khong", "Không"), null) : new MauMuc(Chuoi("TbM_MauTheoBang", "Theo bảng"), 0),
        new MauMuc(Chuoi("TbM_MauDo", "Đỏ"), 1),
        new MauMuc(Chuoi("TbM_MauVang", "Vàng"), 2),
        new MauMuc(Chuoi("TbM_MauLuc", "Lục"), 3),
        new MauMuc(Chuoi("TbM_MauLo", "Lam nhạt"), 4),
        new MauMuc(Chuoi("TbM_MauXanh", "Lam"), 5),
        new MauMuc(Chuoi("TbM_MauTim", "Tím"), 6),
        new MauMuc(Chuoi("TbM_MauTrang", "Trắng"), 7),
    ];

    private static string Dang(double v) => v.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Chọn trong hộp màu mục mang đúng chỉ số <paramref name="aci"/>.
    /// Giá trị không có trong danh sách được thêm vào hộp.</summary>
    private static void ChonMau(System.Windows.Controls.ComboBox box, int? aci)
    {
        var muc = box.Items.OfType<MauMuc>().FirstOrDefault(m => m.Aci == aci);
        if (muc == null) box.Items.Add(muc = new MauMuc("ACI " + aci, aci));
        box.SelectedItem = muc;
    }

    /// <summary>Kiểu ô đang sửa (một trong ba ô chuẩn hoặc ô tạo thêm theo tên).</summary>
    private GalbeLix.Core.Document.TableCellStyle Cs =>
        _tenO == null ? Ket.Cell(_kind) : (Ket.NamedCell(_tenO) ?? Ket.Data);

    /// <summary>Tên không được dùng cho kiểu ô tạo thêm: tên ba ô chuẩn theo ngôn ngữ hiện hành và tên gốc.</summary>
    private string[] TenCamKieuO() => [ _chuDuLieu, _chuDauCot, _chuTieuDe, "Data", "Header", "Title" ];

    /// <summary>Đổ hộp chọn kiểu ô: ba ô chuẩn trước, kiểu tạo thêm sau; chọn <paramref name="chon"/> (tên ô
    /// mới tạo) bằng so khớp không phân biệt hoa thường, không có thì theo kiểu đang sửa. Bỏ qua sự kiện.</summary>
    private void NapKieuO(string? chon)
    {
        var coCu = _dangNap;
        _dangNap = true;
        KieuOBox.Items.Clear();
        KieuOBox.Items.Add(_chuDuLieu);   // Data       - Dữ liệu
        KieuOBox.Items.Add(_chuDauCot);   // Header     - Đầu cột
        KieuOBox.Items.Add(_chuTieuDe);   // Title      - Tiêu đề

        var ten = Ket.NamedCellNames();
        foreach (var t in ten) KieuOBox.Items.Add(t);
        if (chon != null && Ket.NamedCell(chon) != null)
        {
            // First cannot throw here because NamedCell found the name just above, assuming both
            // lookups compare names the same way.
            _tenO = ten.First(t => string.Equals(t, chon, System.StringComparison.OrdinalIgnoreCase));
            // Named styles start at index 3 because the three standard cells are always added
            // first; _tenO is taken from the stored list so its casing matches the item text.
            KieuOBox.SelectedIndex = 3 + ten.ToList().IndexOf(_tenO);
        }
        else { _tenO = null; KieuOBox.SelectedIndex = (int)_kind; }
        // Restore rather than clear the flag, so a call made while the constructor is still
        // loading leaves _dangNap true until the constructor itself clears it.
        _dangNap = coCu;
    }

    /// <summary>Đổ các hộp thuộc tính theo ô đang sửa (<see cref="Cs"/>).</summary>
    private void NapODangChon()
    {
        var coCu = _dangNap;
        _dangNap = true;
        var o = Cs;
        ChonMau(NenBox, o.FillColorIndex);
        CanLeBox.SelectedIndex = (int)o.Alignment;
        LoaiBox.SelectedIndex = (int)o.Type;
        LeNgangBox.Text = Dang(o.MarginHorizontalMm);
        LeDocBox.Text = Dang(o.MarginVerticalMm);
        GopBox.IsChecked = o.MergeCells;
        DinhDangText.Text = TableCellFormatWindow.TenKieu(this, o.GetCellFormat().Type);
        TextHeightBox.Text = Dang(o.TextHeightMm);
        ChonMau(MauChuBox, o.TextColorIndex);
        GocChuBox.Text = Dang(o.TextAngleDeg);
        // The border boxes show only the top edge; the other edges may differ, and a border action
        // applies the shown colour and weight to every side it touches.
        ChonMau(MauVienBox, o.Top.ColorIndex);
        DayVienBox.SelectedIndex = IndexBeDay(o.Top.LineWeightMm);
        NapNutVien();
        _dangNap = coCu;
    }

    /// <summary>Chỉ số bề dày trong hộp; nét không chuẩn thì rơi về <i>Theo bảng</i>.</summary>
    private static int IndexBeDay(double mm)
    {
        // The tolerance absorbs floating error from stored weights; for example 0.2500000001 still
        // matches 0.25 at index 7.
        int i = Array.FindIndex(BeDayChuan, w => Math.Abs(w - mm) < 1e-6);
        // A weight outside the list shows as "Theo bảng"; it is not stored back unless a border
        // button is pressed.
        return i >= 0 ? i : 0;
    }

    /// <summary>Đặt bốn nút cạnh viền theo ô đang sửa.</summary>
    private void NapNutVien()
    {
        var o = Cs;
        VienTren.IsChecked = o.Top.Visible;
        VienDuoi.IsChecked = o.Bottom.Visible;
        VienTrai.IsChecked = o.Left.Visible;
        VienPhai.IsChecked = o.Right.Visible;
    }

    /// <summary>Ghi giá trị các hộp thuộc tính vào ô đang sửa. Bỏ qua số không hiểu hoặc ngoài miền - hay gặp
    /// khi đang gõ dở.</summary>
    private void LuuODangSua()
    {
        var o = Cs;
        // A null Aci is the "Không" entry in the fill list, meaning no fill; unlike text colour it
        // is stored as null, not 0.
        o.FillColorIndex = (NenBox.SelectedItem as MauMuc)?.Aci;
        if (CanLeBox.SelectedIndex >= 0) o.Alignment = (GalbeLix.Core.Document.TableCellAlignment)CanLeBox.SelectedIndex;
        if (LoaiBox.SelectedIndex >= 0) o.Type = (GalbeLix.Core.Document.TableCellType)LoaiBox.SelectedIndex;
        // Values that fail to parse or fall outside the range are skipped rather than rejected, so
        // a half-typed number such as "-" or "" keeps the last good value.
        if (GalbeLix.Core.Geometry.NumberInput.TryParse(LeNgangBox.Text, out var lx) && lx >= 0) o.MarginHorizontalMm = lx;
        if (GalbeLix.Core.Geometry.NumberInput.TryParse(LeDocBox.Text, out var ly) && ly >= 0) o.MarginVerticalMm = ly;
        o.MergeCells = GopBox.IsChecked == true;
        if (GalbeLix.Core.Geometry.NumberInput.TryParse(TextHeightBox.Text, out var th) && th > 0) o.TextHeightMm = th;
        // The text colour list has no null entry, so ?? 0 only guards against a null Aci and maps
        // it to "Theo bảng".
        if (MauChuBox.SelectedItem is MauMuc mc) o.TextColorIndex = mc.Aci ?? 0;
        if (GalbeLix.Core.Geometry.NumberInput.TryParse(GocChuBox.Text, out var goc)) o.TextAngleDeg = goc;
        // The row height belongs to the whole table but is saved with each cell save, so any field
        // change also writes it.
        if (GalbeLix.Core.Geometry.NumberInput.TryParse(RowHeightBox.Text, out var rh) && rh > 0) Ket.RowHeightMm = rh;
    }

    // ─── Bắt sự kiện ─────────────────────────────────────────────────────────────────────────
    private void Field_Changed(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_dangNap) return;
        LuuODangSua();
        VeXemTruoc();
    }

    /// <summary>Đổi kiểu ô đang sửa: lưu ô cũ rồi đổ thuộc tính ô mới.</summary>
    private void KieuO_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_dangNap || KieuOBox.SelectedIndex < 0) return;
        // SelectionChanged fires after the selection has moved, but _tenO and _kind still point at
        // the old cell, so this save still writes the old cell's values.
        LuuODangSua();                          // lưu ô cũ trước khi sang ô khác
        if (KieuOBox.SelectedIndex < 3)         // ba ô chuẩn liền đầu: 0 Dữ liệu, 1 Đầu cột, 2 Tiêu đề
        {
            _tenO = null;
            _kind = (GalbeLix.Core.Document.TableCellKind)KieuOBox.SelectedIndex;
        }
        else _tenO = KieuOBox.SelectedItem as string;
        NapODangChon();
        VeXemTruoc();
    }

    /// <summary>Hỏi tên kiểu ô mới rồi tạo nó từ ô đang sửa - ô mới mang mọi thuộc tính của ô nguồn.
    /// Tên được thử trên bản sao của kiểu bảng để hộp nhập tự báo lỗi; thành công thì chọn ô mới.</summary>
    private void TaoKieuO_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        LuuODangSua();                          // ô nguồn mang số mới nhất
        var nguon = Cs;
        var cam = TenCamKieuO();
        if (TableCellStyleNameWindow.Hoi(this, false, "", ten =>
                Ket.Clone().CreateCellStyle(ten, nguon, cam)) is not { } r1) return;
        // Any outcome other than Ok leaves the dialog on the current cell without reloading.
        if (Ket.CreateCellStyle(r1, nguon, cam) != GalbeLix.Core.Commands.TableStyleNameOutcome.Ok) return;
        NapKieuO(r1);
        NapODangChon();
        VeXemTruoc();
    }

    /// <summary>Mở hộp quản lý kiểu ô. Sau khi đóng, chọn lại kiểu ô đang sửa theo tên (hoặc theo ô chuẩn)
    /// rồi vẽ lại.</summary>
    private void QuanLyKieuO_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        LuuODangSua();
        new TableCellStyleManagerWindow(Ket,
            [_chuDuLieu, _chuDauCot, _chuTieuDe],
            TenCamKieuO(), _demDungKieuO) { Owner = this }.ShowDialog();
        // The manager may rename or delete the named style being edited; if _tenO no longer
        // exists, NapKieuO falls back to the standard cell given by _kind.
        NapKieuO(_tenO);
        NapODangChon();
        VeXemTruoc();
    }

    /// <summary>Mở hộp chọn định dạng cho ô đang sửa và ghi lựa chọn vào ô đó - mỗi ô giữ định dạng riêng.</summary>
    private void DinhDang_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_dangNap) return;
        LuuODangSua();
        var hop = new TableCellFormatWindow(Cs.GetCellFormat()) { Owner = this };
        if (hop.ShowDialog() != true) return;
        Cs.SetCellFormat(hop.Ket);
        // The flag is set around this write only to silence events from the label change;
        // DinhDangText is a TextBlock, so no field handler runs from it today.
        var coCu = _dangNap;
        _dangNap = true;
        DinhDangText.Text = TableCellFormatWindow.TenKieu(this, hop.Ket.Type);
        _dangNap = coCu;
        VeXemTruoc();
    }

    private void Huong_Changed(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (_dangNap || HuongBox.SelectedIndex < 0) return;
        Ket.Direction = (GalbeLix.Core.Document.TableDirection)HuongBox.SelectedIndex;
        VeXemTruoc();
    }

    /// <summary>
    /// Both canvases share this handler, so resizing either one redraws both previews.
    /// </summary>
    private void Preview_SizeChanged(object sender, System.Windows.SizeChangedEventArgs e) => VeXemTruoc();

    // ─── Đường viền ──────────────────────────────────────────────────────────────────────────
    /// <summary>Màu (mặc định 0) và bề dày nét viền đang chọn trong các hộp.</summary>
    private (int Aci, double Be) ThuocTinhVien()
    {
        int aci = (MauVienBox.SelectedItem as MauMuc)?.Aci ?? 0;
        // Index 0 is the 0 entry, "Theo bảng", so the box order and BeDayChuan must stay matched.
        double be = DayVienBox.SelectedIndex >= 0 ? BeDayChuan[DayVienBox.SelectedIndex] : 0;
        return (aci, be);
    }

    /// <summary>Nhóm nút <i>Tất cả - Ngoài - Trong - Không</i>. Mỗi nút áp màu và bề dày nét đang chọn
    /// cho nhóm cạnh tương ứng (<i>Không</i> tắt mọi cạnh), xong vẽ lại.</summary>
    private void VienNhom_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_dangNap) return;
        LuuODangSua();
        var (aci, be) = ThuocTinhVien();
        if (sender == VienKhong)
            Cs.SetBorders(GalbeLix.Core.Document.TableCellStyle.AllSides, false);
        else if (sender == VienTatCa)
            Cs.SetBorders(GalbeLix.Core.Document.TableCellStyle.AllSides, true, aci, be);
        else if (sender == VienNgoai)
            Cs.SetBorders(GalbeLix.Core.Document.TableCellStyle.OutsideSides, true, aci, be);
        else if (sender == VienTrong)
            Cs.SetBorders(GalbeLix.Core.Document.TableCellStyle.InsideSides, true, aci, be);
        NapNutVien();
        VeXemTruoc();
    }

    /// <summary>Bật/tắt từng cạnh theo nút; khi bật, cạnh nhận màu và bề dày nét đang chọn.</summary>
    private void VienCanh_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Only the toggled side changes; when it is switched off, its colour and weight are passed
        // as nothing new.
        if (_dangNap || sender is not System.Windows.Controls.Primitives.ToggleButton nut) return;
        LuuODangSua();
        var canh = nut == VienTren ? GalbeLix.Core.Document.TableBorderSide.Top
            : nut == VienDuoi ? GalbeLix.Core.Document.TableBorderSide.Bottom
            : nut == VienTrai ? GalbeLix.Core.Document.TableBorderSide.Left
            : GalbeLix.Core.Document.TableBorderSide.Right;
        var (aci, be) = ThuocTinhVien();
        if (nut.IsChecked == true)
            Cs.SetBorders([canh], true, aci, be);
        else
            Cs.SetBorders([canh], false);
        VeXemTruoc();
    }

    /// <summary>Lấy mẫu cao hàng và cỡ chữ từ bảng đang chọn trong bản vẽ; các thuộc tính khác giữ nguyên.</summary>
    private void ChonBangMau_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var bang = _bangMau?.Invoke();
        if (bang == null) return;
        // Only positive sizes from the sample table are copied; zero or negative values keep the
        // current settings.
        if (bang.CellHeight > 0) Ket.RowHeightMm = bang.CellHeight;
        if (bang.TextHeightMm > 0) Ket.TextHeightMm = bang.TextHeightMm;
        // The flag stops RowHeightBox's TextChanged from calling LuuODangSua, which would write
        // the old cell boxes back over the sampled text height before NapODangChon refreshes them.
        _dangNap = true;
        RowHeightBox.Text = Dang(Ket.RowHeightMm);
        _dangNap = false;
        NapODangChon();
        VeXemTruoc();
    }

    private void VeXemTruoc()
    {
        // Các điều khiển chưa gắn xong khi đang nạp giao diện thì bỏ qua.
        if (PreviewCanvas == null || CellPreviewCanvas == null || WarnText == null) return;
        TablePreview.VeBang(PreviewCanvas, Ket, _chuTieuDe, _chuDauCot, _chuDuLieu);
        TablePreview.VeO(CellPreviewCanvas, Cs, _chuDuLieu);
        // The sample callback runs on every redraw so the button tracks the drawing's current
        // selection; a slow callback slows every keystroke.
        NutChonBang.IsEnabled = _bangMau?.Invoke() != null;
        // Equal heights also warn: text 5 mm in a 5 mm row leaves no room for margins.
        if (new[] { Ket.Title, Ket.Header, Ket.Data }.Concat(Ket.NamedCells.Values).Any(c => c.TextHeightMm >= Ket.RowHeightMm))
        {
            WarnText.Text = Chuoi("TbM_CanhTranO", "Cỡ chữ lớn hơn hoặc bằng chiều cao hàng — chữ sẽ tràn ra khỏi ô.");
            WarnText.Visibility = System.Windows.Visibility.Visible;
        }
        else
            WarnText.Visibility = System.Windows.Visibility.Collapsed;
    }

    private void Ok_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // The last edit is saved again here in case its change event did not fire, for example
        // while the dialog was still loading.
        LuuODangSua();
        DialogResult = true;
    }
}
