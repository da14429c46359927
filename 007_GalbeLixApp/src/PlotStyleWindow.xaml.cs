/*
 * Edits a plot-style table as 255 grid rows, one for each color index from 1 to 255. Each row
 * shows the screen color from PlotAciPalette.ToPaperRgb and has two text cells, one for plot color
 * and one for lineweight. The constructor builds the rows and, if it is given a table, fills them
 * through NapTuBang; the reload button refills them from the built-in table chosen in BangCombo.
 * OK parses the rows into a new PlotStyleTable in BangChon, while the remove button sets BangChon
 * to null, and both close with DialogResult true.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using GalbeLix.Core.Document;
using GalbeLix.IO.Pdf;

namespace GalbeLix.App;

/// <summary>
/// The plot-style (.ctb) editor: load a built-in table, view 255 rows, edit the in-print half.
/// </summary>
public partial class PlotStyleWindow : Window
{
    /// <summary>
    /// This is set only at the end of the constructor, so Bang_Changed returns early for selection
    /// changes raised while the window is still being built, such as setting SelectedIndex to 0.
    /// </summary>
    private readonly bool _sanSang;

    /// <summary>The table to plot with, or null when the user removed it.</summary>
    public PlotStyleTable? BangChon { get; private set; }

    /// <summary>
    /// This same list becomes the grid's ItemsSource, so edits made in the grid are stored on these
    /// objects.
    /// </summary>
    private readonly List<Dong> _dong = new();

    public PlotStyleWindow(PlotStyleTable? dangDung)
    {
        InitializeComponent();
        DatChu();
        foreach (var ten in PlotStyleTable.BuiltInNames) BangCombo.Items.Add(ten);
        BangCombo.SelectedIndex = 0;

        // Index 0 gets no row.
        for (int i = 1; i <= 255; i++)
        {
            var m = PlotAciPalette.ToPaperRgb(i);
            _dong.Add(new Dong
            {
                ChiSo = i,
                MauManHinh = new SolidColorBrush(Color.FromRgb(m.R, m.G, m.B)),
            });
        }
        if (dangDung != null) NapTuBang(dangDung);
        Bang.ItemsSource = _dong;
        _sanSang = true;
    }

    /// <summary>
    /// This returns the resource for khoa when it exists and is a string, and falls back to macDinh
    /// otherwise.
    /// </summary>
    private string Chuoi(string khoa, string macDinh)
        => TryFindResource(khoa) as string ?? macDinh;

    private void DatChu()
    {
        Title = Chuoi("PlotSty_TieuDe", "Bảng nét in");
        NhanBangDungSan.Text = Chuoi("PlotSty_NhanBangDungSan", "Bảng dựng sẵn:");
        ApBtn.Content = Chuoi("PlotSty_NutNapLai", "Nạp lại từ bảng này");
        ApBtn.ToolTip = Chuoi("PlotSty_Tip_NapLai", "Ghi đè mọi dòng đang sửa bằng bảng dựng sẵn đã chọn");
        NhanGiaiThich.Text = Chuoi("PlotSty_NhanGiaiThich",
            "Bảng nét in đứng SAU chuỗi đối tượng → lớp → mặc định: để trống một ô nghĩa là giữ nguyên thứ đối tượng đã có, không phải đặt về 0.");
        CotMau.Header = Chuoi("PlotSty_CotMau", "Màu");
        CotManHinh.Header = Chuoi("PlotSty_CotManHinh", "Trên màn hình");
        CotMauIn.Header = Chuoi("PlotSty_CotMauIn", "Màu in (#rrggbb, trống = theo đối tượng)");
        CotBeDay.Header = Chuoi("PlotSty_CotBeDay", "Bề dày mm (trống = theo đối tượng)");
        NutBoBang.Content = Chuoi("PlotSty_NutBoBang", "Bỏ bảng nét");
        ToolTipService.SetToolTip(NutBoBang, Chuoi("PlotSty_Tip_BoBang", "Bản vẽ quay về in như khi chưa có bảng nét nào"));
        NutOK.Content = Chuoi("PlotSty_OK", "OK");
        NutHuy.Content = Chuoi("PlotSty_Huy", "Huỷ");
    }

    private void NapTuBang(PlotStyleTable bang)
    {
        foreach (var d in _dong)
        {
            // A missing entry, a null plot color or a lineweight of 0 or less leaves the cell
            // blank. For example, 0.25 mm shows as "0.25", and the invariant culture keeps a dot
            // as the decimal separator.
            var dong = bang.Lookup(d.ChiSo);
            d.MauIn = dong?.PlotColor?.ToHex() ?? "";
            d.BeDay = dong != null && dong.LineweightMm > 0
                ? dong.LineweightMm.ToString("0.###", CultureInfo.InvariantCulture) : "";
        }
        // The grid has to be refreshed by hand because Dong raises no change notifications.
        Bang.Items.Refresh();
    }

    private void Bang_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_sanSang) return;
    }

    private void NapLaiTuBang_Click(object sender, RoutedEventArgs e)
    {
        var bang = BangCombo.SelectedItem is string ten ? PlotStyleTable.CreateBuiltIn(ten) : null;
        if (bang == null) { LoiText.Text = Chuoi("PlotSty_Loi_KhongCoBang", "Không có bảng dựng sẵn nào tên đó."); return; }
        LoiText.Text = "";
        NapTuBang(bang);
    }

    private void BoBang_Click(object sender, RoutedEventArgs e)
    {
        BangChon = null;
        DialogResult = true;
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // Any cell still being edited is committed first, so its text reaches its Dong before the
        // rows are read.
        Bang.CommitEdit(DataGridEditingUnit.Row, true);
        var bang = new PlotStyleTable { Name = BangCombo.SelectedItem as string ?? Chuoi("PlotSty_TenTuyChinh", "Tuỳ chỉnh") };
        foreach (var d in _dong)
        {
            var mau = (d.MauIn ?? "").Trim();
            var beDay = (d.BeDay ?? "").Trim();
            // A row with both cells blank adds no entry.
            if (mau.Length == 0 && beDay.Length == 0) continue;

            PlotRgb? rgb = null;
            if (mau.Length > 0)
            {
                // The first invalid row stops the save, shows the message in LoiText and leaves
                // the dialog open.
                if (!PlotRgb.TryParseHex(mau, out var parsed)) { Loi(d.ChiSo, "PlotSty_Loi_MauFmt", "màu '{0}' không đọc được — dùng dạng #rrggbb.", mau); return; }
                rgb = parsed;
            }
            // A blank lineweight stays 0, which NapTuBang shows as blank again when the table is
            // reloaded.
            double beDayMm = 0;
            if (beDay.Length > 0 && (!double.TryParse(beDay, NumberStyles.Float, CultureInfo.InvariantCulture, out beDayMm) || beDayMm < 0))
            { Loi(d.ChiSo, "PlotSty_Loi_BeDayFmt", "bề dày '{0}' phải là số không âm.", beDay); return; }

            bang.SetEntry(new PlotStyleEntry
            {
                ColorIndex = d.ChiSo,
                PlotColor = rgb,
                LineweightMm = beDayMm,
            });
        }
        // A table with no entries is returned as null, which has the same effect as removing the
        // table.
        BangChon = bang.Entries.Count > 0 ? bang : null;
        DialogResult = true;
    }

    /// <summary>
    /// The message for khoa is formatted with doiSo, then placed after the color index using the
    /// PlotSty_Loi_DongFmt pattern.
    /// </summary>
    private void Loi(int chiSo, string khoa, string macDinh, params object[] doiSo)
        => LoiText.Text = string.Format(Chuoi("PlotSty_Loi_DongFmt", "Màu {0}: {1}"), chiSo,
            doiSo.Length == 0 ? Chuoi(khoa, macDinh) : string.Format(Chuoi(khoa, macDinh), doiSo));

    /// <summary>
    /// Each instance is one editable grid row; ChiSo and MauManHinh are fixed once the row is
    /// created.
    /// </summary>
    private sealed class Dong
    {
        public required int ChiSo { get; init; }
        public required Brush MauManHinh { get; init; }
        public string MauIn { get; set; } = "";
        public string BeDay { get; set; } = "";
    }
}
