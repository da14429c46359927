/*
 * Shows a modal dialog that lists the blocks of a ProjectDocument, filters them by the search box,
 * draws a line preview of the selected block, and on OK exposes BlockName, TiLe and GocDo. The
 * constructor sets the labels and then calls NapDanhSach, which caches the sorted names; LocLai
 * rebuilds the list from that cache. Choosing a row raises Block_Changed, which strips the count
 * suffix with TenGoc and redraws through VeXemTruoc. VeMotVat is static and is also used by
 * InsertPaletteWindow.TaoHinh, so both windows split entities into segments the same way.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using M = System.Math;

namespace GalbeLix.App;

/// <summary>
/// Hộp thoại tham số lệnh INSERT: chọn khối, nhập tỉ lệ và góc xoay, xem trước hình khối.
/// Bấm OK xong thì chỉ điểm chèn trên bản vẽ.
/// </summary>
public partial class InsertBlockWindow : Window
{
    private readonly ProjectDocument _doc;
    /// <summary>
    /// Starts as an empty list, so a LocLai call made before NapDanhSach iterates nothing and never
    /// reads _doc.
    /// </summary>
    private List<string> _ten = new();

    public string BlockName { get; private set; } = "";
    public double TiLe { get; private set; } = 1.0;
    public double GocDo { get; private set; }

    public InsertBlockWindow(ProjectDocument doc)
    {
        // InitializeComponent must run first because DatChu writes to controls it creates.
        InitializeComponent();
        DatChu();
        _doc = doc;
        NapDanhSach();
    }

    private string Chuoi(string khoa, string macDinh) => TryFindResource(khoa) as string ?? macDinh;

    private void DatChu()
    {
        Title = Chuoi("Ins_TieuDe", "Chèn khối");
        NhanDanhSach.Text   = Chuoi("Ins_NhanDanhSach", "Khối trong bản vẽ");
        SearchBox.ToolTip   = Chuoi("Ins_LocToolTip", "Gõ để lọc theo tên");
        NhanXemTruoc.Text   = Chuoi("Ins_XemTruoc", "Xem trước");
        NhanTyLe.Text       = Chuoi("Ins_NhanTyLe", "Tỉ lệ");
        NhanGoc.Text        = Chuoi("Ins_NhanGoc", "Góc xoay (độ)");
        NhanNhacChiDiem.Text = Chuoi("Ins_NhacChiDiem", "OK rồi chỉ điểm chèn trên bản vẽ.");
        NutOK.Content       = Chuoi("Ins_OK", "OK");
        NutHuy.Content      = Chuoi("Ins_Huy", "Huỷ");
    }

    private void NapDanhSach()
    {
        // The names are sorted once here, so filtering only has to skip entries and never
        // re-sorts.
        _ten = _doc.Blocks.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToList();
        LocLai();
    }

    private void Search_Changed(object sender, TextChangedEventArgs e) => LocLai();

    private void LocLai()
    {
        // BlockList is null until InitializeComponent has created it, so an early call does
        // nothing.
        if (BlockList == null) return;
        string tuKhoa = SearchBox?.Text?.Trim() ?? "";
        BlockList.Items.Clear();
        foreach (var ten in _ten)
        {
            // An empty keyword keeps every name. Otherwise the match is a case-insensitive
            // substring, so "door" keeps "Door_A".
            if (tuKhoa.Length > 0 && ten.IndexOf(tuKhoa, StringComparison.OrdinalIgnoreCase) < 0) continue;
            int soNet = _doc.Blocks[ten].Entities.Count;
            // The two spaces and the opening parenthesis form the suffix that TenGoc searches for
            // when it recovers the name.
            BlockList.Items.Add($"{ten}  ({soNet})");
        }
        // Setting the selection raises Block_Changed, which draws the preview. An empty list
        // clears the preview instead.
        if (BlockList.Items.Count > 0) BlockList.SelectedIndex = 0;
        else VeXemTruoc(null);
    }

    /// <summary>Lấy tên khối từ chuỗi hiển thị: bỏ phần số nét ở cuối dòng.</summary>
    private static string TenGoc(string hienThi)
    {
        // The last occurrence is used, so a name that itself contains "  (" survives. For example,
        // "X  (1)  (5)" becomes "X  (1)".
        int i = hienThi.LastIndexOf("  (", StringComparison.Ordinal);
        return i < 0 ? hienThi : hienThi.Substring(0, i);
    }

    private void Block_Changed(object sender, SelectionChangedEventArgs e)
    {
        string? ten = BlockList.SelectedItem is string hienThi ? TenGoc(hienThi) : null;
        VeXemTruoc(ten);
    }

    private void VeXemTruoc(string? ten)
    {
        if (PreviewCanvas == null) return;
        PreviewCanvas.Children.Clear();
        // Covers both no selection and a name that is no longer a key in Blocks.
        if (ten == null || !_doc.Blocks.TryGetValue(ten, out var def))
        {
            InfoText.Text = _ten.Count == 0
                ? Chuoi("Ins_ChuaCoKhoi", "Bản vẽ chưa có khối nào. Dùng lệnh BLOCK để tạo.")
                : Chuoi("Ins_KhongKhopTuKhoa", "Không có khối nào khớp từ khoá.");
            return;
        }

        var diem = DiemKhungNhin.CuaTap(_doc, def.Entities).ToList();
        if (diem.Count == 0)
        {
            InfoText.Text = string.Format(Chuoi("Ins_KhoiRongFmt", "{0}: khối rỗng, không có gì để vẽ."), ten);
            return;
        }
        double minX = diem.Min(p => p.X), maxX = diem.Max(p => p.X);
        double minY = diem.Min(p => p.Y), maxY = diem.Max(p => p.Y);
        // The 1e-6 floor prevents a division by zero for flat blocks. For a line from (0,0) to
        // (10,0), srcH is 1e-6, so the height ratio is huge and k is set by the width alone.
        double srcW = M.Max(maxX - minX, 1e-6), srcH = M.Max(maxY - minY, 1e-6);
        // ActualWidth and ActualHeight are 0 before layout, so the fixed 360 × 198 size is used
        // until the canvas has been measured.
        double W = PreviewCanvas.ActualWidth > 10 ? PreviewCanvas.ActualWidth : 360;
        double H = PreviewCanvas.ActualHeight > 10 ? PreviewCanvas.ActualHeight : 198;
        // The 24 leaves a 12-unit margin on each side. For a 100 × 50 block in 360 × 198, k =
        // min(3.36, 3.48) = 3.36.
        double k = M.Min((W - 24.0) / srcW, (H - 24.0) / srcH);
        double dx = (W - srcW * k) / 2 - minX * k;
        // Screen Y grows downward, so the offset flips the drawing: minY maps to the lower edge of
        // the centred box and maxY to its upper edge. With minX = 0 and k = 3.36, dx = (360 − 336)
        // / 2 = 12.
        double dy = (H + srcH * k) / 2 + minY * k;

        var but = new SolidColorBrush(Color.FromRgb(232, 232, 232));
        void Doan(Vec2 a, Vec2 b)
        {
            Point Pt(Vec2 p) => new(dx + p.X * k, dy - p.Y * k);
            var p1 = Pt(a);
            var p2 = Pt(b);
            PreviewCanvas.Children.Add(new Line { X1 = p1.X, Y1 = p1.Y, X2 = p2.X, Y2 = p2.Y, Stroke = but, StrokeThickness = 1.0 });
        }

        foreach (var ent in def.Entities)
            VeMotVat(ent, Doan);
        // The reported size uses the clamped srcW and srcH, so a flat block shows 0 for its thin
        // side.
        InfoText.Text = string.Format(
            Chuoi("Ins_MoTaKhoiFmt", "{0}: {1} nét, {2:0.#} × {3:0.#} đơn vị bản vẽ."),
            ten, def.Entities.Count, srcW, srcH);
    }

    /// <summary>Tách một đối tượng thành các đoạn thẳng và gọi <paramref name="doan"/> cho từng đoạn.</summary>
    internal static void VeMotVat(Entity ent, Action<Vec2, Vec2> doan)
    {
        switch (ent)
        {
            case CadLine d:
                doan(d.Start, d.End);
                break;
            case CadCircle c:
            {
                // The circle becomes a 32-sided polygon. The last chord ends at angle 2π, which
                // closes it at the start point.
                const int N = 32;
                Vec2 P(double t) => new(c.Center.X + c.Radius * M.Cos(t), c.Center.Y + c.Radius * M.Sin(t));
                for (int i = 0; i < N; i++) doan(P(i * 2 * M.PI / N), P((i + 1) * 2 * M.PI / N));
                break;
            }
            case CadArc a:
            {
                var cung = a.SamplePoints(24);
                for (int i = 0; i + 1 < cung.Count; i++) doan(cung[i], cung[i + 1]);
                break;
            }
            case CadPolyline plu:
            {
                for (int i = 0; i + 1 < plu.Vertices.Count; i++) doan(plu.Vertices[i], plu.Vertices[i + 1]);
                // The closing segment is added only for more than two vertices; with exactly two
                // it would just retrace the one segment.
                if (plu.IsClosed && plu.Vertices.Count > 2) doan(plu.Vertices[^1], plu.Vertices[0]);
                break;
            }
            default:
            {
                // Any other entity is drawn by joining its snap points in the order they are
                // returned.
                var d = ent.GetSnapPoints().ToList();
                for (int i = 0; i + 1 < d.Count; i++) doan(d[i], d[i + 1]);
                break;
            }
        }
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        if (BlockList.SelectedItem is not string item)
        {
            InfoText.Text = Chuoi("Ins_ChuaChonKhoi", "Chọn một khối trước đã.");
            return;
        }
        BlockName = TenGoc(item);
        // A scale that cannot be parsed, or is not positive, falls back to 1.0. An angle that
        // cannot be parsed falls back to 0.
        TiLe = NumberInput.TryParse(ScaleBox.Text, out var t) && t > 0 ? t : 1.0;
        GocDo = NumberInput.TryParse(AngleBox.Text, out var g) ? g : 0.0;
        // Setting DialogResult closes the dialog when it was opened with ShowDialog, and
        // ShowDialog then returns true.
        DialogResult = true;
    }
}
