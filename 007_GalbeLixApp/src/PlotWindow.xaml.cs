using System.Globalization;
using System.IO;
using GalbeLix.Core.Commands;
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.IO.Pdf;
using Microsoft.Win32;
using SkiaSharp;
using System.Windows;
using System.Windows.Media.Imaging;

namespace GalbeLix.App;

/// <summary>
/// "In bản vẽ" — the plotting front end. It edits the document's page setup and
/// prints the picked drawing area to PDF or SVG.
///
/// <para>The preview shares <c>PlotService.ComposePage</c> with the exporter: the picture
/// is drawn from the same page plan, and the numbers in the caption are its numbers.</para>
/// </summary>
public partial class PlotWindow : Window
{
    /// <summary>
    /// Area values, in the order they are listed in the combo (<c>Display</c>, <c>Extents</c>,
    /// <c>Window</c>, <c>Limits</c>).
    /// </summary>
    private static readonly string[] MaVungIn = { "Display", "Extents", "Window", "Limits" };

    /// <summary>
    /// Name of the temporary page setup that holds the settings picked by hand in this dialog.
    /// </summary>
    public const string TenCauHinhTam = "*PLOT-TAM*";

    /// <summary>Width of the preview bitmap, in pixels.</summary>
    private const int PreviewImageWidth = 900;

    private readonly ProjectDocument _doc;
    private readonly DraftingSettings _settings;
    private readonly string? _overrideBanDau;
    private bool _sanSang;

    /// <summary>
    /// "Chọn khung &lt;" — the drawing has to be seen to pick a window, so the dialog
    /// closes and records its selections here, so it can be reopened as it was.
    /// </summary>
    internal TrangThaiHopThoai? YeuCauChonKhung { get; private set; }

    /// <summary>
    /// Seam for the save dialog: when set, it supplies the output path instead of
    /// <see cref="HoiBangHopThoaiLuu"/>.
    /// </summary>
    internal Func<string?>? HoiDuongDanTep { get; set; }

    public PlotWindow(ProjectDocument doc, DraftingSettings settings) : this(doc, settings, null!)
    {
    }

    /// <summary>Path of the last file printed from this dialog, or empty.</summary>
    public string DaInRa { get; private set; } = "";

    internal PlotWindow(ProjectDocument doc, DraftingSettings settings, TrangThaiHopThoai? truoc)
    {
        // DatChu fills DichCombo and HuongCombo, which already raises ThietLap_Doi. That is
        // harmless only because _sanSang is still false and _doc is not yet assigned.
        InitializeComponent();
        DatChu();

        _doc = doc;
        _settings = settings;
        // The override in force before the dialog opened. OnClosed restores it, so the temporary
        // setup chosen while previewing does not stay active on the document.
        _overrideBanDau = doc.PageSetupOverrideName;

        foreach (string size in PageSetupCommand.SupportedPaperSizes)
            KhoGiayCombo.Items.Add(size);
        HienKhoGiay.Gan(KhoGiayCombo);
        KhoGiayCombo.SelectedIndex = 0;

        // The saved setups, plus a blank choice for setting the page by hand.
        PageSetupCombo.Items.Add(TenBangChu("Plot_CauHinhKhongDung", "(không dùng — đặt tay bên dưới)"));
        // Sorted A–Z; the temporary setup of this dialog is not listed.
        foreach (string name in doc.PageSetups.Names().OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
        {
            // The temporary setup is written by ApDungCauHinh on every preview. Listing it would
            // offer the dialog's own scratch settings as if they were a saved setup.
            if (!string.Equals(name, TenCauHinhTam, StringComparison.OrdinalIgnoreCase))
                PageSetupCombo.Items.Add(name);
        }
        PageSetupCombo.SelectedIndex = 0;

        // The common five, next to "fit to sheet". "Fit" stays selected by default.
        TiLeCombo.Items.Add(TenBangChu("Plot_TiLeVuaTrang", "Vừa trang"));
        // The order must match the TiLe switch: index 1 is 1:1, and index 5 is 1:500.
        foreach (string scale in new[] { "1:1", "1:50", "1:100", "1:200", "1:500" })
            TiLeCombo.Items.Add(scale);
        TiLeCombo.SelectedIndex = 0;

        VungInCombo.Items.Add(TenBangChu("Plot_VungIn_Display", "Màn hình đang thấy"));
        VungInCombo.Items.Add(TenBangChu("Plot_VungIn_Extents", "Toàn bộ bản vẽ"));
        VungInCombo.Items.Add(TenBangChu("Plot_VungIn_Window", "Khung tự chọn"));
        VungInCombo.Items.Add(TenBangChu("Plot_VungIn_Limits", "Giới hạn bản vẽ (LIMITS)"));
        // An unknown or empty PlotArea gives -1, which falls back to Display, the first entry.
        int viTri = Array.IndexOf(MaVungIn, PreviewCommand.NormalizePlotArea(doc.PlotArea));
        VungInCombo.SelectedIndex = viTri >= 0 ? viTri : 0;

        // The saved selections are indexes into lists that are rebuilt here. The page setups can
        // change while a window is being picked, so each index is clamped into range rather than
        // trusted.
        if (truoc is not null)
        {
            PageSetupCombo.SelectedIndex = Math.Clamp(truoc.CauHinh, 0, PageSetupCombo.Items.Count - 1);
            DichCombo.SelectedIndex      = Math.Clamp(truoc.Dich, 0, DichCombo.Items.Count - 1);
            KhoGiayCombo.SelectedIndex   = Math.Clamp(truoc.KhoGiay, 0, KhoGiayCombo.Items.Count - 1);
            HuongCombo.SelectedIndex     = Math.Clamp(truoc.Huong, 0, HuongCombo.Items.Count - 1);
            TiLeCombo.SelectedIndex      = Math.Clamp(truoc.TiLe, 0, TiLeCombo.Items.Count - 1);
        }

        // Set only after every combo has its items and selection. Adding items and setting
        // SelectedIndex above raise SelectionChanged, and those handlers return early until this
        // is true, so the document is not changed and the preview is drawn once, below.
        _sanSang = true;
        CapNhatMoCauHinh();
        VeXemTruoc();
    }

    /// <summary>Resource lookup, with the built-in text when the key is missing.</summary>
    private string TenBangChu(string khoa, string macDinh)
        => TryFindResource(khoa) as string ?? macDinh;

    private void DatChu()
    {
        Title = TenBangChu("Plot_TieuDe", "In bản vẽ");
        GioiThieu.Text = TenBangChu("Plot_GioiThieu", "Chọn đích in, khổ giấy và tỉ lệ. Khung bên phải là bản xem trước — nó do CHÍNH bộ ghi sẽ in ra vẽ, nên thấy sao in vậy.");
        NhanCauHinh.Text = TenBangChu("Plot_NhanCauHinh", "Cấu hình trang đã lưu");
        NhanDich.Text = TenBangChu("Plot_NhanDich", "Đích in");
        NhanKhoGiay.Text = TenBangChu("Plot_NhanKhoGiay", "Khổ giấy");
        NhanHuong.Text = TenBangChu("Plot_NhanHuong", "Hướng giấy");
        NhanTiLe.Text = TenBangChu("Plot_NhanTiLe", "Tỉ lệ in");
        VungInNhan.Text = TenBangChu("Plot_VungIn", "Vùng in");
        DichCombo.Items.Add(TenBangChu("Plot_DichPdf", "Tệp PDF"));
        DichCombo.Items.Add(TenBangChu("Plot_DichSvg", "Tệp SVG"));
        DichCombo.SelectedIndex = 0;
        HuongCombo.Items.Add(TenBangChu("Plot_HuongDung", "Đứng"));
        HuongCombo.Items.Add(TenBangChu("Plot_HuongNgang", "Ngang"));
        HuongCombo.SelectedIndex = 0;
        ChonKhungBtn.Content = TenBangChu("Plot_ChonKhung", "Chọn khung <");
        InBtn.Content = TenBangChu("Plot_NutIn", "In ra tệp…");
        DongBtn.Content = TenBangChu("Plot_NutDong", "Đóng");
    }

    /// <summary>
    /// Index into <see cref="MaVungIn"/> rather than into the combo's text: the VALUE is
    /// language independent, the display text is not.
    /// </summary>
    private string VungInDaChon
        => VungInCombo.SelectedIndex >= 0 && VungInCombo.SelectedIndex < MaVungIn.Length
            ? MaVungIn[VungInCombo.SelectedIndex]
            : "Display";

    private void VungIn_Doi(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // This writes the chosen area to the document immediately, not just when printing.
        if (!_sanSang) return;
        _doc.PlotArea = VungInDaChon;
        VeXemTruoc();
    }

    /// <summary>
    /// Picking a window needs the drawing. Switch the area to Window, remember the
    /// dialog's selections and close, so the caller can pick and reopen the dialog.
    /// </summary>
    private void ChonKhung_Click(object sender, RoutedEventArgs e)
    {
        // The area is switched to Window before closing, so the caller sees the request. When the
        // dialog is reopened, the constructor selects Window from doc.PlotArea.
        _doc.PlotArea = "Window";
        // Only indexes are recorded. The constructor clamps them against the lists rebuilt on
        // reopening.
        YeuCauChonKhung = new TrangThaiHopThoai(
            PageSetupCombo.SelectedIndex, DichCombo.SelectedIndex,
            KhoGiayCombo.SelectedIndex, HuongCombo.SelectedIndex, TiLeCombo.SelectedIndex);
        Close();
    }

    private void CapNhatMoCauHinh()
    {
        // A saved setup brings its own paper, orientation and scale, so those combos are disabled
        // while one is picked. The destination and the area stay editable.
        bool dungTen = TenCauHinhDaChon is not null;
        KhoGiayCombo.IsEnabled = !dungTen;
        HuongCombo.IsEnabled = !dungTen;
        TiLeCombo.IsEnabled = !dungTen;
    }

    // ------------------------------------------------------------------ what gets printed

    /// <summary>PDF is the default and the first item.</summary>
    private bool DungPdf => DichCombo.SelectedIndex == 0;

    private bool Ngang => HuongCombo.SelectedIndex == 1;

    /// <summary>
    /// A4 is used when nothing is selected.
    /// </summary>
    private string KhoGiay => KhoGiayCombo.SelectedItem as string ?? "A4";

    /// <summary>
    /// The scale denominator for the combo's index. 0 is "fit to sheet", which is null.
    /// </summary>
    private double? TiLe => TiLeCombo.SelectedIndex switch
    {
        0 => null,
        1 => 1, 2 => 50, 3 => 100, 4 => 200, 5 => 500,
        _ => null,
    };

    /// <summary>
    /// The saved setup to print with, or null for the blank choice. Index 0 is the
    /// placeholder.
    /// </summary>
    private string? TenCauHinhDaChon => PageSetupCombo.SelectedIndex > 0
        ? PageSetupCombo.SelectedItem as string
        : null;

    /// <summary>
    /// Any of the setup, destination, paper, scale or orientation combos changes what is printed.
    /// The enabled state is refreshed first, then the preview is redrawn.
    /// </summary>
    private void ThietLap_Doi(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        if (!_sanSang) return;
        CapNhatMoCauHinh();
        VeXemTruoc();
    }

    // ------------------------------------------------------------------ page setup

    /// <summary>
    /// Points the document at the page setup to print with: the picked saved setup, or the
    /// temporary setup filled from the dialog's own settings. Returns the name used.
    /// </summary>
    private string ApDungCauHinh()
    {
        string? tenDaChon = TenCauHinhDaChon;
        if (tenDaChon is not null)
        {
            _doc.PageSetupOverrideName = tenDaChon;
            return tenDaChon;
        }

        // This overwrites the temporary setup on every call, so it always reflects the combos as
        // they are now.
        _doc.PageSetups.Save(TenCauHinhTam, KhoGiay, Ngang, TiLe);
        _doc.PageSetupOverrideName = TenCauHinhTam;
        return TenCauHinhTam;
    }

    private void TraLaiCauHinh() => _doc.PageSetupOverrideName = _overrideBanDau;

    // ------------------------------------------------------------------ preview

    private void VeXemTruoc()
    {
        if (!_sanSang || XemTruoc is null) return;
        try
        {
            // The preview changes the document's active setup just as printing does, so that
            // PlotPagePlan.ForPaper sees the same page that will be exported.
            ApDungCauHinh();
            PlotPagePlan plan = PlotPagePlan.ForPaper(_doc, 500, null, null);
            // This is the aspect ratio of the page. For example, PageW 420 and PageH 297 give
            // about 1.414, so the bitmap is 900 × round(900 / 1.414) = 636 px. A zero height gives
            // a square, and the floor of 1 keeps the bitmap at least one pixel tall.
            double ty = plan.PageH > 0 ? plan.PageW / plan.PageH : 1;
            int cao = Math.Max(1, (int)Math.Round(PreviewImageWidth / Math.Max(ty, 1e-6)));

            using var bitmap = new SKBitmap(PreviewImageWidth, cao, SKColorType.Rgba8888, SKAlphaType.Premul);
            using (var canvas = new SKCanvas(bitmap))
            {
                canvas.Clear(SKColors.White);
                // This is pixels per page unit, so that the whole page width fills 900 px. For
                // example, 420 gives about 2.143. The 1e-6 floor avoids dividing by zero for an
                // empty plan.
                double tiLeVe = PreviewImageWidth / Math.Max(plan.PageW, 1e-6);
                canvas.Scale((float)tiLeVe);
                using (var sink = new SkiaPlotSink(canvas, null))
                {
                    PlotService.ComposePage(sink, _doc, plan, _settings);
                }
            }

            XemTruoc.Source = SangBitmapWpf(bitmap);
            XemTruocLoi.Visibility = Visibility.Collapsed;
            XemTruoc.Visibility = Visibility.Visible;

            string tenTrang = plan.Page?.PaperSize ?? "—";
            string tiLe = plan.Page is { ScaleDenominator: > 0 } p
                ? "1:" + p.ScaleDenominator.ToString("0.###", CultureInfo.InvariantCulture)
                : TenBangChu("Plot_TiLeVuaTrang", "Vừa trang");
            InfoText.Text = string.Format(CultureInfo.CurrentCulture,
                TenBangChu("Plot_MoTaTrangFmt", "Trang {0}{1} — tỉ lệ {2} — khung {3}×{4} mm mô hình."),
                tenTrang, Ngang ? " " + TenBangChu("Plot_TrangNgang", "ngang") : "",
                tiLe, plan.PageW.ToString("0.#", CultureInfo.CurrentCulture), plan.PageH.ToString("0.#", CultureInfo.CurrentCulture));

            var van = new List<string>();
            // An empty drawing takes priority. The empty-window warning is only checked when there
            // is something that could have been inside the window.
            if (!_doc.ActiveEntities.Any())
                van.Add(TenBangChu("Plot_ChuaCoGiDeIn", "Bản vẽ chưa có gì để in — tờ in ra sẽ chỉ có khung và khung tên."));
            else if (!PlotAreaGeometry.CoNetTrong(_doc, plan.Scope.Rect))
                van.Add(TenBangChu("Plot_KhungRong", "Khung in không có nét nào — tờ in ra sẽ chỉ có khung tên. Bấm \"Chọn khung <\" để chỉ lại."));

            KhungText.Text = MoTaKhung(plan.Scope);
            // A fallback means the requested area could not be used. The caption and the warning
            // then describe the area that was actually applied.
            if (plan.Scope.IsFallback)
                van.Add(string.Format(CultureInfo.CurrentCulture,
                    TenBangChu("Plot_LuiVungInFmt", "Vùng in '{0}' không dùng được nên đã lùi về '{1}': {2}"),
                    plan.Scope.Requested, plan.Scope.Applied, plan.Scope.FallbackReason));

            CanhBao.Text = string.Join(Environment.NewLine, van);
        }
        catch (Exception ex)
        {
            XemTruoc.Visibility = Visibility.Collapsed;
            XemTruocLoi.Visibility = Visibility.Visible;
            XemTruocLoi.Text = TenBangChu("Plot_XemTruocHong", "Không dựng được bản xem trước:") + "\n" + ex.Message;
        }
    }

    private static BitmapSource SangBitmapWpf(SKBitmap bitmap)
    {
        using var image = SKImage.FromBitmap(bitmap);
        using SKData data = image.Encode(SKEncodedImageFormat.Png, 100);
        using var stream = new MemoryStream(data.ToArray());
        var result = new BitmapImage();
        result.BeginInit();
        // OnLoad decodes the whole stream during EndInit, so the stream can be disposed when this
        // method returns. Freeze makes the image immutable so WPF can share it.
        result.CacheOption = BitmapCacheOption.OnLoad;
        result.StreamSource = stream;
        result.EndInit();
        result.Freeze();
        return result;
    }

    private string MoTaKhung(PlotAreaResolution vung)
    {
        // Window was requested but the resolver fell back, which here is taken to mean no window
        // has been picked yet. In that case the user is told how to pick one instead of being
        // shown the fallback rectangle.
        if (string.Equals(vung.Requested, "Window", StringComparison.OrdinalIgnoreCase) && vung.IsFallback)
            return TenBangChu("Plot_ChuaChonKhung", "Chưa chọn khung — bấm \"Chọn khung <\" rồi chỉ hai góc trên bản vẽ.");

        var r = vung.Rect;
        // The size is formatted with the invariant culture, while the surrounding sentence uses
        // the current culture. The unit shown is the document's unit.
        string kichThuoc = string.Format(CultureInfo.InvariantCulture, "{0:0.#}×{1:0.#}", r.Width, r.Height);
        return string.Format(CultureInfo.CurrentCulture,
            TenBangChu("Plot_KhungDangIn", "Khung đang in: {0} ({1} {2})"),
            r.Describe(), kichThuoc, _doc.Units);
    }

    // ------------------------------------------------------------------ output path

    /// <summary>Asks for the output file; null when the user cancels.</summary>
    private string? HoiBangHopThoaiLuu()
    {
        string duoi = DungPdf ? ".pdf" : ".svg";
        var dlg = new SaveFileDialog
        {
            Title = TenBangChu("Plot_LuuTieuDe", "In ra tệp"),
            DefaultExt = duoi,
            // The drawing's own name, with the right extension — not "ban-ve.pdf" every time.
            FileName = (Path.GetFileNameWithoutExtension(_doc.FilePath) is { Length: > 0 } ten ? ten : "ban-ve") + duoi,
            Filter = DungPdf
                ? TenBangChu("Plot_LocPdf", "Tệp PDF") + " (*.pdf)|*.pdf"
                : TenBangChu("Plot_LocSvg", "Tệp SVG") + " (*.svg)|*.svg",
        };
        return dlg.ShowDialog(this) == true ? dlg.FileName : null;
    }

    private void In_Click(object sender, RoutedEventArgs e)
    {
        // The seam, when set, replaces the save dialog entirely.
        string? tep = HoiDuongDanTep is not null ? HoiDuongDanTep() : HoiBangHopThoaiLuu();
        // Cancel, null or a blank path does nothing, and the document is left as it is.
        if (string.IsNullOrWhiteSpace(tep)) return;

        try
        {
            // The setup is applied again just before exporting, so the export uses the combos'
            // current state even if no preview has run since the last change.
            ApDungCauHinh();
            if (DungPdf)
                PdfPlotService.ExportActiveLevelPdf(_doc, tep, 500, settings: _settings);
            else
                PlotService.ExportActiveLevelSvg(_doc, tep, 500, settings: _settings);

            // Stay open — this dialog is the place you print from.
            DaInRa = tep;
            // The success line, followed by the export's warnings.
            InfoText.Text = string.Join(Environment.NewLine,
                new[] { string.Format(CultureInfo.CurrentCulture, TenBangChu("Plot_DaInRaFmt", "Đã in ra {0}"), tep) }
                    .Concat(_doc.ExportWarnings));
        }
        catch (Exception ex)
        {
            // Owned by this dialog, so the message is centred on it.
            MessageBox.Show(this, TenBangChu("Plot_KhongInDuoc", "Không in được:") + "\n" + ex.Message,
                TenBangChu("Plot_TieuDe", "In bản vẽ"), MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        // Undo ApDungCauHinh, which both the preview and printing call. Without this, the document
        // would keep pointing at the dialog's choice, often the temporary setup.
        TraLaiCauHinh();
        base.OnClosed(e);
    }

    /// <summary>The dialog's selections, kept while a window area is picked on the drawing.</summary>
    internal sealed record TrangThaiHopThoai(int CauHinh, int Dich, int KhoGiay, int Huong, int TiLe);
}
