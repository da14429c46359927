/*
 * Draws AutoSnap marker shapes and the cursor tooltip box on a SkiaSharp canvas. Ve picks one
 * shape for each snap mode, all sized from the same half-width, so every marker stays within a
 * square of side 2·half around the snap point. Cheo is the X cross that several markers share.
 * VeHop sizes its box from the text's lines and the font metrics, fills it with MauNenHop, strokes
 * a grey border, draws the text in MauChuHop and can add a small arrow. Callers own the canvas and
 * the marker paint, and no state is kept between calls.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Drafting;
using SkiaSharp;

namespace GalbeLix.Ui.Wpf;

/// <summary>
/// Dấu bắt điểm (AutoSnap marker) theo kiểu bắt điểm và hộp tooltip cạnh con trỏ.
/// </summary>
public static class DauBatDiem
{
    /// <summary>Vẽ dấu của <paramref name="kieu"/> quanh (x, y), nửa cạnh <paramref name="half"/>.</summary>
    public static void Ve(SKCanvas canvas, OsnapMode kieu, float x, float y, float half, SKPaint but)
    {
        // The full marker square, used by AppInt and the default case.
        var r = new SKRect(x - half, y - half, x + half, y + half);
        switch (kieu)
        {
            // Triangle with its apex at the top of the square and its base along the bottom edge.
            case OsnapMode.Mid:
                using (var tamGiac = new SKPath())
                {
                    tamGiac.MoveTo(x, y - half);
                    tamGiac.LineTo(x + half, y + half);
                    tamGiac.LineTo(x - half, y + half);
                    tamGiac.Close();
                    canvas.DrawPath(tamGiac, but);
                }
                break;
            case OsnapMode.Cen:
                canvas.DrawCircle(x, y, half, but);
                break;
            case OsnapMode.GeoCen:
                canvas.DrawCircle(x, y, half, but);
                canvas.DrawLine(x - half / 2, y, x + half / 2, y, but);
                canvas.DrawLine(x, y - half / 2, x, y + half / 2, but);
                break;
            // A circle with a smaller X inside; 0.7·half keeps the cross's ends close to the
            // circle.
            case OsnapMode.Node:
                canvas.DrawCircle(x, y, half, but);
                Cheo(canvas, x, y, half * 0.7f, but);
                break;
            case OsnapMode.Quad:
                using (var thoi = new SKPath())
                {
                    thoi.MoveTo(x, y - half);
                    thoi.LineTo(x + half, y);
                    thoi.LineTo(x, y + half);
                    thoi.LineTo(x - half, y);
                    thoi.Close();
                    canvas.DrawPath(thoi, but);
                }
                break;
            case OsnapMode.Int:
                Cheo(canvas, x, y, half, but);
                break;
            case OsnapMode.AppInt:
                canvas.DrawRect(r, but);
                Cheo(canvas, x, y, half, but);
                break;
            // Two overlapping squares offset along the diagonal; with half = 6 they span x −6..2
            // and −2..6, sharing the middle −2..2.
            case OsnapMode.Ins:
                canvas.DrawRect(new SKRect(x - half, y - half, x + half / 3, y + half / 3), but);
                canvas.DrawRect(new SKRect(x - half / 3, y - half / 3, x + half, y + half), but);
                break;
            // An L along the left and bottom edges, plus a smaller inner corner running from
            // left-middle to the centre and down to the bottom edge.
            case OsnapMode.Per:
                canvas.DrawLine(x - half, y - half, x - half, y + half, but);
                canvas.DrawLine(x - half, y + half, x + half, y + half, but);
                canvas.DrawLine(x - half, y, x, y, but);
                canvas.DrawLine(x, y, x, y + half, but);
                break;
            case OsnapMode.Tan:
                canvas.DrawCircle(x, y, half, but);
                canvas.DrawLine(x - half, y - half, x + half, y - half, but);
                break;
            case OsnapMode.Nea:
                Cheo(canvas, x, y, half, but);
                canvas.DrawLine(x - half, y - half, x + half, y - half, but);
                canvas.DrawLine(x - half, y + half, x + half, y + half, but);
                break;
            case OsnapMode.Ext:
                canvas.DrawLine(x - half, y, x + half, y, but);
                canvas.DrawLine(x, y - half, x, y + half, but);
                break;
            // Two parallel diagonal strokes, each shifted by half/2.
            case OsnapMode.Par:
                canvas.DrawLine(x - half, y + half / 2, x + half / 2, y - half, but);
                canvas.DrawLine(x - half / 2, y + half, x + half, y - half / 2, but);
                break;
            // Any mode without its own case gets the plain square.
            default:
                canvas.DrawRect(r, but);
                break;
        }
    }

    /// <summary>
    /// An X whose arms reach d along each axis from the centre.
    /// </summary>
    private static void Cheo(SKCanvas canvas, float x, float y, float d, SKPaint but)
    {
        canvas.DrawLine(x - d, y - d, x + d, y + d, but);
        canvas.DrawLine(x - d, y + d, x + d, y - d, but);
    }

    /// <summary>Chiều cao hộp tooltip cho phông <paramref name="font"/>: dòng chữ cộng 3 px đệm trên dưới.</summary>
    public static float CaoHop(SKFont font) => font.Metrics.Descent - font.Metrics.Ascent + 6f;

    /// <summary>Màu nền hộp: ACI đã chọn hoặc xám sáng, độ đục theo TOOLTIPTRANSPARENCY.</summary>
    public static SKColor MauNenHop(KieuTooltip kieu)
    {
        // A negative ACI means no colour was chosen. Opacity falls as transparency rises; for
        // example, DoTrongSuot 40 gives alpha round(255·60/100) = 153, and values outside 0..100
        // are clamped.
        var (r, g, b) = kieu.MauNenAci >= 0 ? AciPalette.Rgb(kieu.MauNenAci) : ((byte)236, (byte)236, (byte)236);
        return new SKColor(r, g, b, (byte)Math.Round(255 * (100 - Math.Clamp(kieu.DoTrongSuot, 0, 100)) / 100.0));
    }

    /// <summary>Màu chữ hộp: ACI đã chọn hoặc gần đen.</summary>
    public static SKColor MauChuHop(KieuTooltip kieu)
    {
        var (r, g, b) = kieu.MauChuAci >= 0 ? AciPalette.Rgb(kieu.MauChuAci) : ((byte)24, (byte)24, (byte)24);
        return new SKColor(r, g, b);
    }

    /// <summary>
    /// Hộp tooltip góc trên trái (x, y): nền, viền mảnh và chữ (mỗi '\n' một dòng); <paramref name="dam"/> thêm
    /// dấu mũi tên báo câu hỏi có tùy chọn (14 px bên phải). Trả về hộp đã vẽ.
    /// </summary>
    public static SKRect VeHop(SKCanvas canvas, string chu, float x, float y, SKFont font, bool dam, KieuTooltip kieu)
    {
        // Height is CaoHop for the first line plus one line height for each extra line. Width is
        // the widest line plus 10 px of side padding, plus 14 px when the arrow is shown. For
        // example, with ascent −12, descent 3 and two lines, caoDong is 15 and the height is 21 +
        // 15 = 36.
        var dong = chu.Split('\n');
        float caoDong = font.Metrics.Descent - font.Metrics.Ascent;
        var hop = new SKRect(x, y, x + dong.Max(d => font.MeasureText(d)) + 10f + (dam ? 14f : 0f),
            y + CaoHop(font) + caoDong * (dong.Length - 1));
        using var nen = new SKPaint { Color = MauNenHop(kieu), Style = SKPaintStyle.Fill };
        using var vien = new SKPaint { Color = new SKColor(80, 80, 80), Style = SKPaintStyle.Stroke, StrokeWidth = 1 };
        using var but = new SKPaint { Color = MauChuHop(kieu), IsAntialias = true };
        // The fill comes before the border so the stroke is not painted over.
        canvas.DrawRect(hop, nen);
        canvas.DrawRect(hop, vien);
        // Ascent is negative, so the baseline y + 3 − Ascent places the first line's top 3 px
        // below the box top.
        for (int i = 0; i < dong.Length; i++)
            canvas.DrawText(dong[i], x + 5f, y + 3f - font.Metrics.Ascent + caoDong * i, SKTextAlign.Left, font, but);
        if (dam)
        {
            // The arrow is centred 9 px in from the right edge, inside the extra 14 px reserved
            // when dam is true.
            float mx = hop.Right - 9f, my = hop.MidY;
            using var muiTen = new SKPath();
            muiTen.MoveTo(mx - 4f, my - 2f);
            muiTen.LineTo(mx + 4f, my - 2f);
            muiTen.LineTo(mx, my + 3f);
            muiTen.Close();
            canvas.DrawPath(muiTen, but);
        }
        return hop;
    }
}
