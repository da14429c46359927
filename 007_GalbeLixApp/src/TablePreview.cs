using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.App;

/// <summary>
/// Vẽ bảng xem trước — 3 cột × 10 hàng, gồm một hàng tiêu đề, các hàng dữ liệu
/// và một hàng đầu cột — đặt lên một <see cref="Canvas"/> của hộp thoại bảng.
///
/// Hình học lấy từ <see cref="TableLayout"/>, là độ hoạ bảng thật dựng trong bản vẽ;
/// mỗi vùng tô nằm dưới các đường lưới, chữ nổi lên trên cùng (yêu cầu 14.2). Bảng
/// 10 hàng này là xem trước, không phải bảng trong bản vẽ.
/// </summary>
internal static class TablePreview
{
    private static readonly Color MauMacDinh = Color.FromRgb(232, 232, 232);

    /// <summary>Số hàng của bảng xem trước (yêu cầu 17).</summary>
    public const int SoHang = 10;

    /// <summary>Số cột của bảng xem trước.</summary>
    public const int SoCot = 3;

    /// <summary>Dựng bảng xem trước từ kiểu bảng đang phác — dùng màn Kiểu bảng.</summary>
    public static void VeBang(Canvas canvas, TableStyleDefinition? kieu,
                              string tieuDe, string dauCot, string duLieu)
    {
        canvas.Children.Clear();
        // The canvas is cleared before the null check, so a missing style leaves an empty preview
        // rather than a stale one.
        if (kieu is null) return;

        string[] tieuDeO = { tieuDe, tieuDe, tieuDe };
        string[] dauCotO = { dauCot, dauCot, dauCot };
        string[] duLieuO = { duLieu, duLieu, duLieu };

        var bang = new CadTable
        {
            Rows = SoHang, Cols = SoCot,
            CellWidth = 1000.0,
            CellHeight = kieu.RowHeightMm > 0 ? kieu.RowHeightMm : 500.0,
            StyleName = "preview",
            HasTitleRow = true, HasHeaderRow = true,
            Insertion = Vec2.Zero,
        };
        // Cells must be allocated before SetCell is called below.
        bang.EnsureCellCapacity();
        // Hàng 0 tiêu đề, hàng 1 đầu cột, còn lại dữ liệu.
        for (int r = 0; r < bang.Rows; r++)
        {
            // Row kind comes from the style, so title and header rows follow its settings rather
            // than fixed indices.
            var bac = bang.KindOfRow(r, kieu);
            string[] o = bac == TableCellKind.Title ? tieuDeO
                       : bac == TableCellKind.Header ? dauCotO : duLieuO;
            for (int c = 0; c < bang.Cols; c++)
                // Tiêu đề nhiều cột đi ngang một hàng hợp nhất: bảng mẫu lặp chữ.
                bang.SetCell(r, c, bac == TableCellKind.Title && c > 0 && kieu.Title.MergeCells
                    ? "" : o[c]);
        }
        Ve(canvas, TableLayout.Build(bang, kieu), bang.TotalWidth, bang.TotalHeight);
    }

    /// <summary>Dựng một ô đơn lẻ (chữ đầu hàng tiêu đề bảng) — dùng màn Kiểu ô.</summary>
    public static void VeO(Canvas canvas, TableCellStyle? cs, string chu)
    {
        canvas.Children.Clear();
        var mau = TableCellPreview.Build(cs, chu);
        Ve(canvas, mau.Layout, mau.Width, mau.Height);
    }

    /// <summary>Khớp hình học vào vùng nhìn của Canvas rồi vẽ từng vùng, đường, chữ.
    /// Trục Y của hình học hướng lên, của WPF hướng xuống (yêu cầu 14.4).</summary>
    private static void Ve(Canvas canvas, TableLayout layout, double rong, double cao)
    {
        // Before layout ActualWidth is 0; values of 10 or less fall back to 240 so the preview
        // still gets a usable size.
        double roCv = canvas.ActualWidth > 10 ? canvas.ActualWidth : 240;
        double caoCv = canvas.ActualHeight > 10 ? canvas.ActualHeight : 240;
        const double le = 8, dem = 8;
        // Uniform scale from the tighter axis keeps proportions. For example a 240x240 canvas and
        // a 3000x5000 table give min(224/3000, 224/5000) = 0.0448.
        double k = Math.Min((roCv - le * 2) / rong, (caoCv - dem * 2) / cao);
        double ox = le + (roCv - le * 2 - rong * k) / 2;
        double oy = dem + (caoCv - dem * 2 - cao * k) / 2;
        // Y is subtracted because geometry Y grows upward and WPF Y grows downward.
        Point P(Vec2 v) => new(ox + v.X * k, oy - v.Y * k);

        // Vùng tô trước — lớp nền nằm dưới mọi đường lưới trong bản vẽ thật.
        foreach (var v in layout.Fills)
        {
            Point p0 = P(v.TopLeft), p1 = P(v.BottomRight);
            var rect = new Rectangle
            {
                Width = Math.Max(0, p1.X - p0.X),
                Height = Math.Max(0, p1.Y - p0.Y),
                Fill = new SolidColorBrush(Mau(v.ColorIndex)),
            };
            Canvas.SetLeft(rect, p0.X); Canvas.SetTop(rect, p0.Y);
            canvas.Children.Add(rect);
        }
        foreach (var d in layout.Lines)
        {
            Point p = P(d.A), q = P(d.B);
            var line = new Line
            {
                X1 = p.X, Y1 = p.Y, X2 = q.X, Y2 = q.Y,
                Stroke = new SolidColorBrush(Mau(d.ColorIndex)),
                StrokeThickness = d.LineWeightMm > 0 ? Math.Clamp(1 + d.LineWeightMm, 1, 3) : 1,
            };
            canvas.Children.Add(line);
        }
        foreach (var t in layout.Texts)
        {
            // Font size never drops below 5 so text stays legible at small scales.
            double co = Math.Max(5, t.HeightMm * k);
            var tb = new TextBlock
            {
                Text = t.Content,
                Foreground = new SolidColorBrush(Mau(t.ColorIndex)),
                FontSize = co,
                FontFamily = new FontFamily("Segoe UI"),
                TextTrimming = TextTrimming.None,
            };
            // Measuring with infinite space gives the unwrapped width needed for centre and right
            // alignment.
            tb.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
            Point p = P(t.Position);
            double baseline = tb.FontFamily.Baseline * co;
            double x = t.Justify switch
            {
                TextJustify.Center => p.X - tb.DesiredSize.Width / 2,
                TextJustify.Right => p.X - tb.DesiredSize.Width,
                _ => p.X,
            };
            Canvas.SetLeft(tb, x);
            // WPF đặt theo góc trên trái của hộp chữ; dịch lên bằng baseline để chân chữ nằm tại điểm đặt.
            Canvas.SetTop(tb, p.Y - baseline);
            if (Math.Abs(t.RotationDeg) > 1e-9)
                tb.RenderTransform = new RotateTransform(-t.RotationDeg, p.X - x, baseline);
            canvas.Children.Add(tb);
        }
    }

    private static Color Mau(int aci)
    {
        // Indices 0 and 256 have no fixed colour here, so they draw in light grey.
        if (aci == 0 || aci == 256) return MauMacDinh;   // BYLAYER/BYBLOCK
        var (r, g, b) = AciPalette.Rgb(aci);
        return Color.FromRgb(r, g, b);
    }
}
