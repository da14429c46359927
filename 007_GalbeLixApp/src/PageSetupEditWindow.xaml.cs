/*
 * Edits one page setup row. The constructor loads the row's effective record, converts it with
 * FormOf and fills the combos, check boxes and text boxes; `_dangNap` stays true during that
 * filling so `Field_Changed` ignores the events it raises. Each later field change refreshes
 * enabled states and device texts, then redraws the paper preview. OK reads the fields back into a
 * `PageSetupForm` and lets `TryBuild` validate them against the original record: an error keeps
 * the window open, while success stores `KetQua` and closes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;

namespace GalbeLix.App;

/// <summary>Cửa sổ "Sửa trang in" (AutoCAD: PAGESETUP).</summary>
public partial class PageSetupEditWindow : Window
{
    /// <summary>Trang in đã hợp lệ khi bấm OK; huỷ → null.</summary>
    public PageSetupRecord? KetQua { get; private set; }

    private readonly ProjectDocument _doc;
    private readonly PageSetupManagerEngine _engine;
    private readonly PageSetupRow _hang;
    private readonly PageSetupRecord _goc;   // bản hiệu lực của hàng
    private bool _dangNap = true;            // bỏ qua TextChanged lúc dựng control

    /// <summary>
    /// Indexes match the `DeviceCombo` items added in `DatChu` (0 = localized "None", 1 = PDF, 2 =
    /// SVG), so both lists must keep the same order.
    /// </summary>
    private static readonly string[] DeviceValues = { "None", "PDF", "SVG" };

    /// <summary>
    /// Paper names map case-insensitively to width and height in mm. `ToDictionary` throws if two
    /// names differ only by case.
    /// </summary>
    private static readonly Dictionary<string, (double W, double H)> KhoGiay =
        PlotPageGeometry.Papers.ToDictionary(p => p.Name, p => (p.WidthMm, p.HeightMm),
            StringComparer.OrdinalIgnoreCase);

    public PageSetupEditWindow(ProjectDocument doc, PageSetupManagerEngine engine,
        PageSetupRow hang, string tenTieuDe)
    {
        InitializeComponent();           // nạp .xaml TRƯỚC
        _doc = doc; _engine = engine; _hang = hang;
        _goc = engine.Effective(hang);
        // `DatChu` also adds the three device items, so it must run before
        // `DeviceCombo.SelectedIndex` is set below.
        DatChu(tenTieuDe);

        foreach (var k in PageSetupCommand.SupportedPaperSizes) PaperCombo.Items.Add(k);
        HienKhoGiay.Gan(PaperCombo);
        // "Không" + các bảng kiểu in có sẵn
        StyleCombo.Items.Add(Chuoi("PgSE_Khong", "Không"));
        // Index 0 stays the "None" entry; `DocCacO` turns any index ≤ 0 into a null style table.
        foreach (string tencam in Core.Document.PlotStyleTable.BuiltInNames)
            StyleCombo.Items.Add(tencam);

        var f = PageSetupManagerEngine.FormOf(_goc);
        // An unknown device makes `FindIndex` return -1, which `Max` turns into 0 ("None"); for
        // example, "pdf" matches index 1.
        DeviceCombo.SelectedIndex = System.Math.Max(0,
            System.Array.FindIndex(DeviceValues, d => d.Equals(f.Device, StringComparison.OrdinalIgnoreCase)));
        // A paper name that is not in the supported list falls back to the first supported size.
        PaperCombo.SelectedItem = PageSetupCommand.SupportedPaperSizes.FirstOrDefault(
            k => string.Equals(k, f.Paper, StringComparison.OrdinalIgnoreCase))
            ?? PageSetupCommand.SupportedPaperSizes[0];
        (f.Landscape ? NgangRadio : DungRadio).IsChecked = true;
        NguocBox.IsChecked        = f.UpsideDown;
        VuaGiayBox.IsChecked      = f.FitToPaper;
        ScaleBox.Text             = f.ScaleText;
        CanGiuaBox.IsChecked      = f.Center;
        OffsetXBox.Text           = f.OffsetXText;
        OffsetYBox.Text           = f.OffsetYText;
        BeRongNetBox.IsChecked    = f.PlotLineweights;
        KieuInBox.IsChecked       = f.PlotStyles;
        // A style table name that is not listed is appended and selected, so its name is kept on
        // OK instead of being lost.
        if (!string.IsNullOrWhiteSpace(f.StyleTable))
        {
            int idx = StyleCombo.Items.IndexOf(f.StyleTable);
            if (idx < 0) { StyleCombo.Items.Add(f.StyleTable); idx = StyleCombo.Items.Count - 1; }
            StyleCombo.SelectedIndex = idx;
        }
        else StyleCombo.SelectedIndex = 0;

        TenValue.Text = hang.Kind != PageSetupRowKind.Named
            ? (engine.CurrentName ?? Chuoi("PgSE_KhongCo", "<Không có>"))
            : hang.Key;
        // The flag is cleared only after every field is set, so the initial refresh and preview
        // run once here, not per event.
        _dangNap = false;
        CapNhatTrangThai();
        VeXemTruoc();
    }

    /// <summary>Chuỗi lấy từ resource theo khoá, không có thì dùng chuỗi mặc định.</summary>
    private string Chuoi(string khoa, string macDinh)
        => TryFindResource(khoa) as string ?? macDinh;

    /// <summary>Gán chữ cho tiêu đề, nhóm, nhãn và nút.</summary>
    private void DatChu(string tenTieuDe)
    {
        Title = string.Format(Chuoi("PgSE_TieuDe", "Cài đặt trang in - {0}"), tenTieuDe);
        NhomPageSetup.Header = Chuoi("PgSE_NhomPageSetup", "Cài đặt trang in");
        NhanTen.Text = Chuoi("PgSE_NhanTen", "Tên:");
        NhomMayIn.Header = Chuoi("PgSE_NhomMayIn", "Máy in/Bộ vẽ");
        NhanTenMay.Text = Chuoi("PgSE_NhanTen", "Tên:");
        NhanMayIn.Text = Chuoi("PgSE_NhanMayIn", "Máy in:");
        NhanNoi.Text = Chuoi("PgSE_NhanNoi", "Vị trí:");
        NhanMoTa.Text = Chuoi("PgSE_NhanMoTa", "Mô tả:");
        NhomKhoGiay.Header = Chuoi("PgSE_NhomKhoGiay", "Khổ giấy");
        NhomLechGoc.Header = Chuoi("PgSE_NhomLechGoc", "Lệch gốc in");
        CanGiuaBox.Content = Chuoi("PgSE_CanGiuaBox", "Canh giữa tờ in");
        NhanX.Text = Chuoi("PgSE_NhanX", "X:");
        NhanY.Text = Chuoi("PgSE_NhanY", "Y:");
        DonViX.Text = DonViY.Text = DonViMm.Text = "mm";
        DauBang.Text = "=";
        NhomTiLe.Header = Chuoi("PgSE_NhomTiLe", "Tỉ lệ in");
        VuaGiayBox.Content = Chuoi("PgSE_VuaGiayBox", "Vừa khổ giấy");
        NhanTiLe.Text = Chuoi("PgSE_NhanTiLe", "Tỉ lệ:");
        DonViTiLe.Text = Chuoi("PgSE_DonViTiLe", "đơn vị");
        NhomBangKieu.Header = Chuoi("PgSE_NhomBangKieu", "Bảng kiểu in");
        KieuInBox.Content = Chuoi("PgSE_KieuInBox", "In theo kiểu in");
        NhomTuyChon.Header = Chuoi("PgSE_NhomTuyChon", "Tuỳ chọn in");
        BeRongNetBox.Content = Chuoi("PgSE_BeRongNetBox", "In bề rộng nét");
        NhomHuong.Header = Chuoi("PgSE_NhomHuong", "Hướng bản vẽ");
        DungRadio.Content = Chuoi("PgSE_HuongDung", "Đứng");
        NgangRadio.Content = Chuoi("PgSE_HuongNgang", "Ngang");
        NguocBox.Content = Chuoi("PgSE_NguocBox", "In ngược");
        NhanXemTruoc.Text = Chuoi("PgSE_NhanXemTruoc", "Xem trước khổ giấy");
        DeviceCombo.Items.Add(Chuoi("PgSE_Khong", "Không"));
        DeviceCombo.Items.Add("PDF"); DeviceCombo.Items.Add("SVG");
        NutOK.Content = Chuoi("PgSE_NutOK", "OK");
        NutHuy.Content = Chuoi("PgSE_NutHuy", "Hủy");
    }

    /// <summary>
    /// Shared handler for field events; it does nothing while the constructor is still loading
    /// values.
    /// </summary>
    private void Field_Changed(object sender, RoutedEventArgs e) { if (_dangNap) return; CapNhatTrangThai(); VeXemTruoc(); }

    /// <summary>
    /// Center disables both offsets and fit-to-paper disables scale. An index ≤ 0, including -1 for
    /// no selection, counts as no device.
    /// </summary>
    private void CapNhatTrangThai()
    {
        bool center = CanGiuaBox.IsChecked == true;
        OffsetXBox.IsEnabled = OffsetYBox.IsEnabled = !center;
        ScaleBox.IsEnabled = VuaGiayBox.IsChecked != true;
        bool none = DeviceCombo.SelectedIndex <= 0;
        string device = none ? Chuoi("PgSE_Khong", "Không") : DeviceValues[DeviceCombo.SelectedIndex];
        MayInValue.Text = device;
        NoiValue.Text = none ? Chuoi("PgSE_KhongApDung", "Không áp dụng") : Chuoi("PgSE_NoiTep", "Tệp");
        MoTaValue.Text = none
            ? Chuoi("PgSE_MoTaChuaCoThietBi", "Layout này chưa in được cho đến khi chọn thiết bị xuất.")
            : "";
    }

    /// <summary>Đọc các ô thành biểu mẫu trang in.</summary>
    private PageSetupForm DocCacO() => new(
        DeviceValues[System.Math.Clamp(DeviceCombo.SelectedIndex, 0, DeviceValues.Length - 1)],
        PaperCombo.SelectedItem as string ?? "",
        NgangRadio.IsChecked == true, NguocBox.IsChecked == true,
        VuaGiayBox.IsChecked == true, ScaleBox.Text ?? "",
        CanGiuaBox.IsChecked == true, OffsetXBox.Text ?? "", OffsetYBox.Text ?? "",
        BeRongNetBox.IsChecked == true,
        StyleCombo.SelectedIndex <= 0 ? null : StyleCombo.SelectedItem as string,
        KieuInBox.IsChecked == true);

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // `TryBuild` starts from `_goc` and applies the parsed fields; `giay` is used only when
        // the result is `None`.
        PageSetupEditError loi = PageSetupManagerEngine.TryBuild(_goc, DocCacO(), out PageSetupRecord giay);
        if (loi != PageSetupEditError.None)
        {
            // A Scale error gets the scale message, and any other error gets the offset message.
            // Focus goes to the Y box, the scale box, or otherwise the X box.
            InfoText.Text = loi == PageSetupEditError.Scale
                ? Chuoi("PgSE_LoiTiLe", "Tỉ lệ phải là số lớn hơn 0.")
                : Chuoi("PgSE_LoiLech", "Lệch gốc in phải là số.");
            (loi == PageSetupEditError.OffsetY ? OffsetYBox
                : loi == PageSetupEditError.Scale ? ScaleBox : OffsetXBox).Focus();
            return;   // GIỮ hộp thoại mở theo AutoCAD
        }
        // With the dialog shown through `ShowDialog`, setting `DialogResult` closes it and returns
        // true to the caller.
        KetQua = giay;
        DialogResult = true;
    }

    // ---------------------------------------------------------------- xem trước khổ giấy
    /// <summary>Khổ giấy đang chọn (đã lật theo Đứng/Ngang), không tra được thì A4.</summary>
    private (double W, double H) GiayDangChon()
    {
        // Example: if the A4 entry is (210, 297) and Landscape is checked, the result is (297,
        // 210). The fallback assumes an "A4" key exists.
        var ten = PaperCombo.SelectedItem as string ?? "A4";
        var (rw, rh) = KhoGiay.TryGetValue(ten, out var giay) ? giay : KhoGiay["A4"];
        return NgangRadio.IsChecked == true ? (rh, rw) : (rw, rh);
    }

    /// <summary>Vẽ phác trang: khổ giấy điều chỉnh theo tỉ lệ W/H của Canvas + khung in +
    /// ô hình bản vẽ (tâm hoặc gốc + lệch X/Y + tỉ lệ/vừa giấy). Vượt khung in → viền đỏ ⚠.</summary>
    private void VeXemTruoc()
    {
        // Each call clears and rebuilds every shape, so repeated changes never stack rectangles.
        if (PreviewCanvas == null) return;
        PreviewCanvas.Children.Clear();
        var (W, H) = GiayDangChon();
        const double le = 10;                                   // lề giả lập (mm)
        // `ActualWidth` and `ActualHeight` are 0 before layout, as during the constructor, so a
        // 330 px square is assumed.
        double cw = PreviewCanvas.ActualWidth > 10 ? PreviewCanvas.ActualWidth : 330;
        double ch = PreviewCanvas.ActualHeight > 10 ? PreviewCanvas.ActualHeight : 330;
        // Keeps 15 px padding per side. For a 330×330 canvas and 210×297 mm: k = min(300/210,
        // 300/297) ≈ 1.01, giving pw ≈ 212, ph = 300, ox ≈ 59 and oy = 15.
        double k = System.Math.Min((cw - 30) / W, (ch - 30) / H);   // px trên mm
        double pw = W * k, ph = H * k;
        double ox = (cw - pw) / 2, oy = (ch - ph) / 2;
        PreviewCanvas.Children.Add(new Rectangle { Width = pw, Height = ph,
            Fill = new SolidColorBrush(Color.FromRgb(42, 42, 42)),
            Stroke = new SolidColorBrush(Color.FromRgb(200, 200, 200)), StrokeThickness = 1,
            Margin = new Thickness(ox, oy, 0, 0) });
        // Margin in pixels. The dashed frame is at least 1 px so a tiny paper still shows it.
        double le2 = le * k;
        PreviewCanvas.Children.Add(new Rectangle { Width = System.Math.Max(pw - 2 * le2, 1),
            Height = System.Math.Max(ph - 2 * le2, 1),
            Stroke = new SolidColorBrush(Color.FromRgb(96, 96, 96)), StrokeThickness = 1,
            StrokeDashArray = new DoubleCollection { 3, 3 },
            Margin = new Thickness(ox + le2, oy + le2, 0, 0) });

        // With no points there are no extents to place, so only the paper size is reported.
        var pts = DiemKhungNhin.CuaTap(_doc, _doc.ActiveEntities).ToList();
        if (pts.Count == 0)
        {
            InfoText.Text = string.Format(
                Chuoi("PgSE_ChuaCoHinhFmt", "Giấy {0:0.#} × {1:0.#} mm. Bản vẽ chưa có hình nào."), W, H);
            return;
        }
        double minX = pts.Min(p => p.X), maxX = pts.Max(p => p.X);
        double minY = pts.Min(p => p.Y), maxY = pts.Max(p => p.Y);
        // Extents are floored at 1e-6, so a single point or an axis-aligned line still gives a
        // positive box.
        double bw = System.Math.Max(maxX - minX, 1e-6), bh = System.Math.Max(maxY - minY, 1e-6);
        double scale; string nhanScale;
        // Scale means drawing units per mm (1:scale). A typed value is used only when fit-to-paper
        // is off and the text parses as positive.
        if (VuaGiayBox.IsChecked != true && NumberInput.TryParsePositive(ScaleBox.Text, out double tiLeDoc))
        { scale = tiLeDoc; nhanScale = $"1:{tiLeDoc:0.###}"; }
        else
        {
            // vừa giấy, hoặc tỉ lệ không hợp lệ → tự vừa khung in
            scale = System.Math.Max(bw / System.Math.Max(W - 2 * le, 1),
                                    bh / System.Math.Max(H - 2 * le, 1));
            nhanScale = string.Format(Chuoi("PgSE_TuVuaKhungFmt", "tự vừa khung (≈ 1:{0:0.#})"), scale);
        }
        double dw = bw / scale * k, dh = bh / scale * k;        // ô hình bản vẽ (px)
        // By default the drawing box is centered on the whole sheet.
        double hx = ox + (pw - dw) / 2, hy = oy + (ph - dh) / 2;
        // Offsets apply only when centering is off and both texts parse as finite numbers;
        // otherwise the box stays centered.
        if (CanGiuaBox.IsChecked != true
            && NumberInput.TryParse(OffsetXBox.Text, out double du) && double.IsFinite(du)
            && NumberInput.TryParse(OffsetYBox.Text, out double dv) && double.IsFinite(dv))
        {
            // Offsets are measured from the frame's lower-left corner. Canvas Y grows downward, so
            // dv = 0 puts the box's bottom edge on the frame's bottom line.
            hx = ox + le2 + du * k;
            hy = oy + ph - le2 - dv * k - dh;                   // trục Y giấy hướng lên
        }
        // A 0.5 px tolerance keeps a box that exactly fills the frame from being flagged by
        // rounding.
        bool tran = hx < ox + le2 - 0.5 || hy < oy + le2 - 0.5
                 || hx + dw > ox + pw - le2 + 0.5 || hy + dh > oy + ph - le2 + 0.5;
        PreviewCanvas.Children.Add(new Rectangle { Width = System.Math.Max(dw, 1), Height = System.Math.Max(dh, 1),
            Stroke = new SolidColorBrush(tran ? Color.FromRgb(224, 108, 92) : Color.FromRgb(78, 193, 224)), StrokeThickness = 1.5,
            Fill = new SolidColorBrush(Color.FromArgb(48, 78, 193, 224)),
            Margin = new Thickness(hx, hy, 0, 0) });
        // Millimetre size is units divided by scale. The overflow warning is appended after the
        // formatted text.
        InfoText.Text = string.Format(
            Chuoi("PgSE_MoTaFmt", "Giấy {0:0.#} × {1:0.#} mm · tỉ lệ {2} · bản vẽ {3:0.#} × {4:0.#} đơn vị → {5:0.#} × {6:0.#} mm"),
            W, H, nhanScale, bw, bh, bw / scale, bh / scale)
            + (tran ? "   " + Chuoi("PgSE_TranLe", "⚠ TRÀN LỀ") : "");
    }
}
