/*
 * Lets the user edit the drawing-window colours or the grip colours, picked by the mode passed in,
 * without touching the form until they confirm. The constructor copies the form's seven colour
 * values into private working fields. Picker, hex box and restore buttons change only those
 * fields, and each change calls NapPhanTu to refresh the swatch, the hex box and the preview. Only
 * ApDungDong_Click writes the fields back to the form. Cancel and Escape close with DialogResult
 * false and keep nothing.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalbeLix.Core;
using GalbeLix.Core.Drafting;

namespace GalbeLix.App;

public partial class OptionsColorsWindow : Window
{
    /// <summary>
    /// HienThi lists the five drawing-window elements; Grip lists only the two grip elements and
    /// hides the context label.
    /// </summary>
    public enum Che { HienThi, Grip }

    public enum PhanTuMau { Nen, ChuThap, DauBatDiem, DuongDo, Luoi, GripNen, GripVien }

    /// <summary>
    /// Packed 0xRRGGBB defaults shown and previewed while the matching nullable working field is
    /// null.
    /// </summary>
    private const int MauChuThapMacDinh = 13421772;
    private const int MauDuongDoMacDinh = 51280;
    private const int MauLuoiMacDinh = 3159622;

    private readonly OptionsForm _form;
    private readonly Che _che;
    private readonly List<PhanTuMau> _ds;
    /// <summary>
    /// True while NapPhanTu writes into HexBox, so ApDungHex ignores that text instead of parsing
    /// it back.
    /// </summary>
    private bool _dangNap;

    private string _nen;
    /// <summary>
    /// Null means the program default, which RgbHieuLuc substitutes and KhoiPhuc restores.
    /// </summary>
    private int? _chuThap, _duongDo, _luoi;
    /// <summary>
    /// Grip fields hold ACI indices, not RGB values.
    /// </summary>
    private int _dauBat, _gripNen, _gripVien;

    public OptionsColorsWindow(OptionsForm form, Che che, PhanTuMau phanTuDau)
    {
        InitializeComponent();
        _form = form;
        _che = che;
        _nen = form.MauNen; _chuThap = form.MauChuThap; _duongDo = form.MauDuongDo;
        _luoi = form.MauLuoi; _dauBat = form.MauDauBat;
        _gripNen = form.MauGripNen; _gripVien = form.MauGripVien;

        PhanTuMau[] dung = che != Che.Grip
            ? [PhanTuMau.Nen, PhanTuMau.ChuThap, PhanTuMau.DauBatDiem, PhanTuMau.DuongDo, PhanTuMau.Luoi]
            : [PhanTuMau.GripNen, PhanTuMau.GripVien];
        _ds = [.. dung];
        DatChu();
        foreach (PhanTuMau p in _ds)
            DanhSachPhanTu.Items.Add(TenPhanTu(p));
        // The handler is attached before SelectedIndex is set, so the first selection also loads
        // the swatch and preview.
        DanhSachPhanTu.SelectionChanged += (_, __) => NapPhanTu();
        // IndexOf returns -1 when the requested element is not in this mode's list, for example
        // Nen in Grip mode, and Math.Max then selects the first item.
        DanhSachPhanTu.SelectedIndex = Math.Max(0, _ds.IndexOf(phanTuDau));
    }

    /// <summary>
    /// Clamp turns a SelectedIndex of -1 (no selection) into the first element.
    /// </summary>
    public PhanTuMau PhanTuDangChon => _ds[Math.Clamp(DanhSachPhanTu.SelectedIndex, 0, _ds.Count - 1)];

    /// <summary>
    /// Falls back to the built-in text when the resource key is missing or is not a string.
    /// </summary>
    private string Chuoi(string khoa, string macDinh) => TryFindResource(khoa) as string ?? macDinh;

    private void DatChu()
    {
        Title = Chuoi("OptC_TieuDe", "Màu cửa sổ bản vẽ");
        if (_che == Che.Grip) Title = Chuoi("OptC_TieuDeGrip", "Màu ô grip");
        NhanNguCanh.Text = Chuoi("OptC_NguCanh", "Không gian mô hình 2D");
        if (_che == Che.Grip) NhanNguCanh.Visibility = Visibility.Collapsed;
        NhanDanhSach.Text = Chuoi("OptC_NhanPhanTu", "Phần tử giao diện:");
        NhanMau.Text = Chuoi("OptC_NhanMau", "Màu:");
        NhanXemTruoc.Text = Chuoi("OptC_NhanXemTruoc", "Xem trước:");
        NutMacDinh.Content = Chuoi("OptC_KhoiPhucPhanTu", "Khôi phục phần tử này");
        NutKhoiPhucTatCa.Content = Chuoi("OptC_KhoiPhucTatCa", "Khôi phục tất cả");
        NutDong.Content = Chuoi("OptC_ApDungDong", "Áp dụng và đóng");
        NutHuy.Content = Chuoi("OptC_NutHuy", "Hủy");
    }

    private string TenPhanTu(PhanTuMau p) => p switch
    {
        PhanTuMau.Nen => Chuoi("OptC_Nen", "Nền đồng nhất"),
        PhanTuMau.ChuThap => Chuoi("OptC_ChuThap", "Chữ thập"),
        PhanTuMau.DauBatDiem => Chuoi("OptC_DauBatDiem", "Dấu bắt điểm"),
        PhanTuMau.DuongDo => Chuoi("OptC_DuongDo", "Đường dò"),
        PhanTuMau.Luoi => Chuoi("OptC_Luoi", "Nét lưới"),
        PhanTuMau.GripNen => Chuoi("OptC_GripNen", "Ruột ô grip"),
        _ => Chuoi("OptC_GripVien", "Viền ô grip"),
    };

    // ---------------------------------------------------------------- màu
    private static int RgbCuaAci(int aci)
    {
        (byte r, byte g, byte b) = GalbeLix.Core.Document.AciPalette.Rgb(aci);
        // Packs the channels as 0xRRGGBB, the same layout the int colour fields use.
        return (r << 16) | (g << 8) | b;
    }

    /// <summary>
    /// These two elements store an ACI index, so they get a read-only hex box and are set through
    /// DatAci.
    /// </summary>
    private static bool LaAci(PhanTuMau p) => p is PhanTuMau.GripNen or PhanTuMau.GripVien;

    /// <summary>RGB <b>hiệu lực</b> đang áp dụng (null → mặc định).</summary>
    private int RgbHieuLuc(PhanTuMau p) => p switch
    {
        PhanTuMau.Nen => OptionsForm.GiaiMauNen(_nen) ?? 0x1E262B,
        PhanTuMau.ChuThap => _chuThap ?? MauChuThapMacDinh,
        PhanTuMau.DauBatDiem => _dauBat,
        PhanTuMau.DuongDo => _duongDo ?? MauDuongDoMacDinh,
        PhanTuMau.Luoi => _luoi ?? MauLuoiMacDinh,
        PhanTuMau.GripNen => RgbCuaAci(_gripNen),
        _ => RgbCuaAci(_gripVien),
    };

    /// <summary>
    /// Masks to 24 bits, so 0x12345678 is stored as 0x345678; grip elements fall through the switch
    /// and are ignored.
    /// </summary>
    private void Dat(PhanTuMau p, int rgb)
    {
        switch (p)
        {
            case PhanTuMau.Nen: _nen = OptionsForm.ChuoiNen(rgb); break;
            case PhanTuMau.ChuThap: _chuThap = rgb & 0xFFFFFF; break;
            case PhanTuMau.DauBatDiem: _dauBat = rgb & 0xFFFFFF; break;
            case PhanTuMau.DuongDo: _duongDo = rgb & 0xFFFFFF; break;
            case PhanTuMau.Luoi: _luoi = rgb & 0xFFFFFF; break;
        }
    }

    private void DatAci(PhanTuMau p, int aci)
    {
        // Indices outside 1..255 are dropped and leave the current value unchanged.
        if (aci is < 1 or > 255) return;
        if (p == PhanTuMau.GripNen) _gripNen = aci; else if (p == PhanTuMau.GripVien) _gripVien = aci;
    }

    /// <summary>Quay về mặc định <b>của chương trình</b>: màu số nguyên chạm lại mốc gốc, ACI lại ô 150/1.</summary>
    private void KhoiPhuc(PhanTuMau p)
    {
        switch (p)
        {
            // The default background depends on the current theme rather than on a fixed colour.
            case PhanTuMau.Nen: _nen = ColorTheme.IsDark ? "Dark" : "White"; break;
            case PhanTuMau.ChuThap: _chuThap = null; break;
            case PhanTuMau.DauBatDiem: _dauBat = 2156576; break;
            case PhanTuMau.DuongDo: _duongDo = null; break;
            case PhanTuMau.Luoi: _luoi = null; break;
            case PhanTuMau.GripNen: _gripNen = 150; break;
            case PhanTuMau.GripVien: _gripVien = 1; break;
        }
    }

    // ---------------------------------------------------------------- giao diện
    private static Brush Co(int rgb) => new SolidColorBrush(Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb));

    private void NapPhanTu()
    {
        PhanTuMau p = PhanTuDangChon;
        _dangNap = true;
        int rgb = RgbHieuLuc(p);
        OMauMau.Background = Co(rgb);
        if (LaAci(p))      // ô grip: một chuỗi ACI trần, không bọc ACI(.)
        { HexBox.Text = "ACI " + (p == PhanTuMau.GripNen ? _gripNen : _gripVien).ToString(System.Globalization.CultureInfo.InvariantCulture); HexBox.IsReadOnly = true; }
        else
        { HexBox.Text = OptionsForm.ChuoiNen(rgb); HexBox.IsReadOnly = false; }
        // Removes the red border left by a rejected hex entry.
        HexBox.ClearValue(BorderBrushProperty);
        _dangNap = false;
        VeXemTruoc();
    }

    private void VeXemTruoc()
    {
        XemTruoc.Children.Clear();
        // ActualWidth and ActualHeight are zero before the first layout, so a 330 × 178 canvas is
        // assumed then.
        double rong = Math.Max(1, XemTruoc.ActualWidth > 1 ? XemTruoc.ActualWidth : 330);
        double cao = Math.Max(1, XemTruoc.ActualHeight > 1 ? XemTruoc.ActualHeight : 178);
        KhungXemTruoc.Background = Co(RgbHieuLuc(PhanTuMau.Nen));
        if (_che == Che.HienThi)
        {
            Brush luoi = Co(RgbHieuLuc(PhanTuMau.Luoi));
            // Grid lines start at 20 and repeat every 30; a width of 330 gives x = 20, 50, …, 320,
            // which is eleven lines.
            for (double x = 20; x < rong; x += 30) Dong(x, 0, x, cao, luoi, 1);
            for (double y = 20; y < cao; y += 30) Dong(0, y, rong, y, luoi, 1);
            Brush duongDo = Co(RgbHieuLuc(PhanTuMau.DuongDo));
            XemTruoc.Children.Add(new System.Windows.Shapes.Line { X1 = 20, Y1 = cao - 40, X2 = rong - 20, Y2 = cao - 40, Stroke = duongDo, StrokeThickness = 1, StrokeDashArray = [4, 3] });
            double x0 = rong * 0.5, y0 = cao * 0.45;
            Brush chuThap = Co(RgbHieuLuc(PhanTuMau.ChuThap));
            // Each crosshair arm runs from 6 to 60 pixels out from the centre, which leaves a
            // small gap in the middle.
            Dong(x0 - 60, y0, x0 - 6, y0, chuThap, 1); Dong(x0 + 6, y0, x0 + 60, y0, chuThap, 1);
            Dong(x0, y0 - 60, x0, y0 - 6, chuThap, 1); Dong(x0, y0 + 6, x0, y0 + 60, chuThap, 1);
            System.Windows.Shapes.Rectangle bat = new() { Width = 12, Height = 12, Stroke = Co(RgbHieuLuc(PhanTuMau.DauBatDiem)), StrokeThickness = 1.5, Fill = Brushes.Transparent };
            // Top = cao − 46 with a height of 12 centres the snap marker on the tracking line at
            // cao − 40.
            Canvas.SetLeft(bat, x0 + 30); Canvas.SetTop(bat, cao - 46);
            XemTruoc.Children.Add(bat);
            return;
        }
        // Grip mode shows a single 20 × 20 square, filled with the grip fill colour and outlined
        // with the grip border colour, centred in the canvas.
        System.Windows.Shapes.Rectangle o = new() { Width = 20, Height = 20, Fill = Co(RgbHieuLuc(PhanTuMau.GripNen)), Stroke = Co(RgbHieuLuc(PhanTuMau.GripVien)), StrokeThickness = 2 };
        Canvas.SetLeft(o, rong * 0.5 - 10); Canvas.SetTop(o, cao * 0.5 - 10);
        XemTruoc.Children.Add(o);
    }

    private void Dong(double x1, double y1, double x2, double y2, Brush but, double day)
        => XemTruoc.Children.Add(new System.Windows.Shapes.Line { X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, Stroke = but, StrokeThickness = day });

    private void ChonMau_Click(object sender, RoutedEventArgs e)
    {
        // The element is captured at click time, so the colour goes to it even if the list
        // selection changes while the popup is open.
        PhanTuMau p = PhanTuDangChon;
        System.Windows.Controls.Primitives.Popup bay = new() { PlacementTarget = NutChonMau, StaysOpen = false };
        bay.Child = MainWindow.BangChonMau(aci =>
        {
            bay.IsOpen = false;
            // Grip elements keep the ACI index itself; the other elements convert it to RGB
            // through the palette.
            if (LaAci(p)) DatAci(p, aci); else if (aci is >= 1 and <= 255) Dat(p, RgbCuaAci(aci));
            NapPhanTu();
        });
        bay.IsOpen = true;
    }

    private void Hex_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    { if (e.Key != System.Windows.Input.Key.Enter) return; ApDungHex(); e.Handled = true; }

    private void Hex_LostFocus(object sender, RoutedEventArgs e) => ApDungHex();

    private bool ApDungHex()
    {
        // Returns true while loading or for the read-only grip text, so closing is not blocked by
        // text that is not meant to be parsed.
        if (_dangNap || HexBox.IsReadOnly) return true;
        string txt = HexBox.Text.Trim().TrimStart('#');
        // Accepts exactly six hex digits with an optional leading '#'. For example, "#1E262B" is
        // stored as 0x1E262B, while "FFF" gets a red border and returns false.
        if (txt.Length == 6 && int.TryParse(txt, System.Globalization.NumberStyles.HexNumber,
                System.Globalization.CultureInfo.InvariantCulture, out int rgb))
        { Dat(PhanTuDangChon, rgb); NapPhanTu(); return true; }
        HexBox.BorderBrush = Brushes.Red;
        return false;
    }

    private void MacDinh_Click(object sender, RoutedEventArgs e) { KhoiPhuc(PhanTuDangChon); NapPhanTu(); }

    private void KhoiPhucTatCa_Click(object sender, RoutedEventArgs e)
    {
        // Restores only the elements listed in the current mode; the other mode's working values
        // stay as they were.
        foreach (PhanTuMau p in _ds) KhoiPhuc(p);
        NapPhanTu();
    }

    private void ApDungDong_Click(object sender, RoutedEventArgs e)
    {
        // Commits any hex text still being typed; invalid text keeps the dialog open.
        if (!ApDungHex()) return;
        // All seven fields are written back in either mode; those this mode cannot edit still hold
        // the values copied in the constructor.
        _form.MauNen = _nen;
        _form.MauChuThap = _chuThap;
        _form.MauDuongDo = _duongDo;
        _form.MauLuoi = _luoi;
        _form.MauDauBat = _dauBat;
        _form.MauGripNen = _gripNen;
        _form.MauGripVien = _gripVien;
        // Setting DialogResult on a dialog opened with ShowDialog closes it.
        DialogResult = true;
    }

    private void Huy_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    /// <summary>
    /// PreviewKeyDown sees Escape before any child control, so it cancels from anywhere in the
    /// dialog.
    /// </summary>
    private void Hop_PreviewKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
    { if (e.Key != System.Windows.Input.Key.Escape) return; DialogResult = false; e.Handled = true; }
}
