namespace GalbeLix.Core.Entities
{
    /// <summary>
    /// Mô hình xem trước ô bảng — tính qua đúng <see cref="TableLayout.Build"/> mà canvas và
    /// file DXF cùng dùng, nên xem trước = bản vẽ thật.
    /// </summary>
    public readonly record struct TableCellPreviewModel(TableLayout Layout, double Width, double Height);

    /// <summary>Pha khuôn ô thành bảng 2×2 và dàn thử qua TableLayout.Build.</summary>
    public static class TableCellPreview
    {
        public static TableCellPreviewModel Build(GalbeLix.Core.Document.TableCellStyle cs, string nhan)
        {
            // One style row of 500 mm matches CellHeight, so the preview keeps its proportions.
            var src = new GalbeLix.Core.Document.TableStyleDefinition { RowHeightMm = 500 };
            src.Data.CopyFrom(cs);
            // Merging is turned off even when the source style merges cells, so all four cells lay
            // out separately.
            src.Data.MergeCells = false; // ô 1×1 thuần — không dàn gộp
            var t = new CadTable { Rows = 2, Cols = 2, CellWidth = 1000, CellHeight = 500,
                StyleName = "preview", Insertion = Geometry.Vec2.Zero };
            // Cells must be allocated before the four indexed writes below.
            t.EnsureCellCapacity();
            var mau = MauGiaTri(cs.GetCellFormat(), nhan);
            // All four cells get the same sample text, so each one shows the style the same way.
            for (int i = 0; i < 4; i++) t.Cells[i] = mau;
            // The size comes from the table after layout has been built.
            return new TableCellPreviewModel(TableLayout.Build(t, src), t.TotalWidth, t.TotalHeight);
        }

        /// <summary>Giá trị mẫu theo kiểu ô.</summary>
        internal static string MauGiaTri(GalbeLix.Core.Document.CellFormat f, string nhan) => f.Type switch
        {
            GalbeLix.Core.Document.CellDataType.Date => "2024-02-29",
            GalbeLix.Core.Document.CellDataType.Point => "1234.5, 678.9",
            // Phần trăm: dạng phân số hay số phần trăm tùy kiểu lưu.
            GalbeLix.Core.Document.CellDataType.Percentage => f.PercentIsFraction ? "0.25" : "25",
            GalbeLix.Core.Document.CellDataType.General or GalbeLix.Core.Document.CellDataType.Text => nhan,
            GalbeLix.Core.Document.CellDataType.Angle => "45.5",
            GalbeLix.Core.Document.CellDataType.WholeNumber => "1234",
            _ => "1234.5",
        };
    }
}
