/*
 * Turns a CadTable into flat drawing primitives: filled rectangles, line segments and placed text.
 * Build picks one of two paths. With no style name or no library, BuildLegacy draws a uniform grid
 * with left-justified text. Otherwise the resolved style drives BuildStyled, which adds per-row
 * fills, borders that depend on row kind, and aligned text. Rows grow downward from Insertion, so
 * the top of row r is Insertion.Y − r·CellHeight, and DiemChu places each text inside its cell
 * rectangle.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities;

public readonly record struct TableLayoutText(Vec2 Position, string Content, double HeightMm, TextJustify Justify, double RotationDeg, int ColorIndex);

public readonly record struct TableLayoutFill(Vec2 TopLeft, Vec2 BottomRight, int ColorIndex);

public sealed class TableLayout
{
    /// <summary>
    /// Cap height as a fraction of text height, used by DiemChu for top and middle alignment; for
    /// example, 4 mm text gives a 3 mm cap.
    /// </summary>
    public const double CapRatio = 0.75;

    public List<TableLayoutFill> Fills { get; } = new();
    public List<TableLayoutLine> Lines { get; } = new();
    public List<TableLayoutText> Texts { get; } = new();

    public static TableLayout Build(CadTable t, TableStyleLibrary lib)
    {
        var layout = new TableLayout();
        // A table with no rows or no columns yields an empty layout, and EnsureCellCapacity runs
        // before any cell is read below.
        if (t.Rows < 1 || t.Cols < 1) return layout;
        t.EnsureCellCapacity();

        // A null library forces the legacy grid even when a style name is set.
        if (string.IsNullOrEmpty(t.StyleName) || lib is null)
        {
            BuildLegacy(t, lib, layout);
            return layout;
        }

        var kieu = lib.ResolveStyle(t.StyleName);
        BuildStyled(t, kieu, layout);

        return layout;
    }

    /// <summary>
    /// Skips the library lookup and always takes the styled path with the given definition.
    /// </summary>
    public static TableLayout Build(CadTable t, TableStyleDefinition kieu)
    {
        var layout = new TableLayout();
        if (t.Rows < 1 || t.Cols < 1) return layout;
        t.EnsureCellCapacity();
        BuildStyled(t, kieu, layout);
        return layout;
    }

    private static void BuildLegacy(CadTable t, TableStyleLibrary? lib, TableLayout kq)
    {
        // Draws Cols+1 vertical and Rows+1 horizontal lines, all with color 0 and weight 0; for
        // example, 3 columns give 4 vertical lines.
        double bottom = t.Insertion.Y - t.TotalHeight;
        for (var c = 0; c <= t.Cols; c++)
        {
            double x = t.Insertion.X + c * t.CellWidth;
            kq.Lines.Add(new TableLayoutLine(new Vec2(x, t.Insertion.Y), new Vec2(x, bottom), 0, 0.0));
        }
        double right = t.Insertion.X + t.TotalWidth;
        for (var r = 0; r <= t.Rows; r++)
        {
            double y = t.Insertion.Y - r * t.CellHeight;
            kq.Lines.Add(new TableLayoutLine(new Vec2(t.Insertion.X, y), new Vec2(right, y), 0, 0.0));
        }
        // A single height from EffectiveTextHeightMm serves every cell in the legacy grid.
        double cao = t.EffectiveTextHeightMm(lib, 250.0);
        for (var r = 0; r < t.Rows; r++)
            for (var c = 0; c < t.Cols; c++)
            {
                string noiDung = t.GetCell(r, c);
                if (string.IsNullOrEmpty(noiDung)) continue;
                var diem = t.GetCellTextPosition(r, c, lib);
                kq.Texts.Add(new TableLayoutText(diem, noiDung, cao, TextJustify.Left, 0.0, 0));
            }
    }

    private static void BuildStyled(CadTable t, TableStyleDefinition kieu, TableLayout kq)
    {
        double Top(int cd) => t.Insertion.Y - cd * t.CellHeight;
        double Left(int co) => t.Insertion.X + co * t.CellWidth;

        // Per-row kind, style and merge flag are computed once here, because every pass below
        // reads them by row index.
        var chuKind = new string[t.Rows];
        var csTungHang = new TableCellStyle[t.Rows];
        var hrMerge = new bool[t.Rows]; // hàng này gộp ngang toàn bộ?
        for (var r = 0; r < t.Rows; r++)
        {
            var (kind, csHang, rowMerge) = t.CellStyleOfRow(r, kieu);
            chuKind[r] = kind;
            csTungHang[r] = csHang;
            // Merging needs more than one column. A row that CellStyleOfRow marks as merged uses
            // its own MergeCells, and otherwise only a row of the title kind merges, using the
            // title style's MergeCells.
            hrMerge[r] = t.Cols > 1 && (rowMerge ? csHang.MergeCells : kind == "k:" + TableCellKind.Title
                && kieu.Title.MergeCells);
        }

        double left = Left(0), right = Left(t.Cols);

        // a) Tô màu ô
        for (var r = 0; r < t.Rows; r++)
            if (csTungHang[r].FillColorIndex is { } colorIdx)
                kq.Fills.Add(new TableLayoutFill(new Vec2(left, Top(r)), new Vec2(right, Top(r + 1)), colorIdx));

        // b) Đường ngang
        for (var edge = 0; edge <= t.Rows; edge++)
        {
            // Outer edges use the first row's Top and the last row's Bottom. An edge between two
            // rows of the same kind uses the upper row's InsideHorizontal. Between different
            // kinds, the edge is drawn with the upper row's Bottom style only when that Bottom and
            // the lower row's Top are both visible.
            TableBorderStyle? detail;
            if (edge == 0) detail = Visible(csTungHang[0].Top);
            else if (edge == t.Rows) detail = Visible(csTungHang[t.Rows - 1].Bottom);
            else
            {
                var upper = csTungHang[edge - 1]; var lower = csTungHang[edge];
                detail = chuKind[edge - 1] == chuKind[edge]
                    ? Visible(upper.InsideHorizontal)
                    : upper.Bottom.Visible && lower.Top.Visible ? upper.Bottom : null;
            }
            if (detail is not null)
                kq.Lines.Add(new TableLayoutLine(new Vec2(left, Top(edge)), new Vec2(right, Top(edge)),
                    detail.ColorIndex, detail.LineWeightMm));
        }

        // c) Đường dọc
        for (var r = 0; r < t.Rows; r++)
        {
            var cs = csTungHang[r];
            bool hrGop = hrMerge[r];
            // Vertical borders are added per row segment, so the style can differ from row to row;
            // inside verticals are dropped in merged rows.
            for (var col = 0; col <= t.Cols; col++)
            {
                TableBorderStyle? detail;
                if (col == 0) detail = Visible(cs.Left);
                else if (col == t.Cols) detail = Visible(cs.Right);
                else detail = hrGop ? null : Visible(cs.InsideVertical);
                if (detail is not null)
                    kq.Lines.Add(new TableLayoutLine(new Vec2(Left(col), Top(r)), new Vec2(Left(col), Top(r + 1)),
                        detail.ColorIndex, detail.LineWeightMm));
            }
        }

        // d) Văn bản
        for (var r = 0; r < t.Rows; r++)
        {
            var cs = csTungHang[r];
            bool hrGop = hrMerge[r];
            // A positive table-level text height overrides the row style's height.
            double cao = t.TextHeightMm > 0 ? t.TextHeightMm : cs.TextHeightMm;
            var fmt = cs.GetCellFormat();
            // A merged row reads only column 0, and its text spans from the left edge to the
            // table's right edge.
            for (var col = 0; col < (hrGop ? 1 : t.Cols); col++)
            {
                var noiDung = CellFormatter.Format(t.GetCell(r, col), fmt);
                if (string.IsNullOrEmpty(noiDung)) continue;
                double l = Left(col), rr = hrGop ? right : Left(col + 1);
                var (diem, justify) = DiemChu(cs, l, rr, Top(r), Top(r + 1), cao);
                kq.Texts.Add(new TableLayoutText(diem, noiDung, cao, justify, cs.TextAngleDeg, cs.TextColorIndex));
            }
        }
    }

    /// <summary>
    /// Turns a hidden border into null so callers skip it.
    /// </summary>
    private static TableBorderStyle? Visible(TableBorderStyle b) => b.Visible ? b : null;

    /// <summary>
    /// Alignment maps to horizontal and vertical signs, and any value not listed falls to
    /// bottom-right (1, −1).
    /// </summary>
    internal static (Vec2, TextJustify) DiemChu(TableCellStyle cs, double trai, double phai,
        double yTren, double yDuoi, double cao)
    {
        (int ngang, int doc) = cs.Alignment switch
        {
            TableCellAlignment.TopLeft => (-1, 1),
            TableCellAlignment.TopCenter => (0, 1),
            TableCellAlignment.TopRight => (1, 1),
            TableCellAlignment.MiddleLeft => (-1, 0),
            TableCellAlignment.MiddleCenter => (0, 0),
            TableCellAlignment.MiddleRight => (1, 0),
            TableCellAlignment.BottomLeft => (-1, -1),
            TableCellAlignment.BottomCenter => (0, -1),
            _ => (1, -1),
        };
        double x; TextJustify xa;
        switch (ngang)
        {
            case -1: x = trai + cs.MarginHorizontalMm; xa = TextJustify.Left; break;
            case 1: x = phai - cs.MarginHorizontalMm; xa = TextJustify.Right; break;
            default: x = (trai + phai) / 2.0; xa = TextJustify.Center; break;
        }
        // Top example: yTren 100, margin 1, height 4 gives 100 − 1 − 3 = 96. Middle example: yTren
        // 100, yDuoi 90, height 4 gives 95 − 1.5 = 93.5.
        double yChu = doc switch
        {
            1 => yTren - cs.MarginVerticalMm - cao * TableLayout.CapRatio, // trên: mặt trên khối chữ = yTren − lề
            -1 => yDuoi + cs.MarginVerticalMm, // dưới: chân chữ = yDuoi + lề
            _ => (yTren + yDuoi) / 2.0 - cao * TableLayout.CapRatio / 2.0, // giữa
        };
        return (new Vec2(x, yChu), xa);
    }
}
