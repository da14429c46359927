using System;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Sheets
{
    /// <summary>
    /// Builds the drawing-set index table from a <see cref="SheetSet"/> as a <see cref="CadTable"/>:
    /// one header row, one data row per sheet.
    /// </summary>
    public static class SheetIndexTable
    {
        /// <summary>Column headers, left→right: sheet number, sheet name, scale, drawn by, checked by, date.</summary>
        public static readonly string[] Headers =
            { "Mã tờ", "Tên tờ", "Tỉ lệ", "Người vẽ", "Người kiểm", "Ngày" };

        /// <summary>
        /// Cell sizes are in millimetres, the same unit as the markup note height.
        /// </summary>
        public const double DefaultCellWidthMm = 1600;
        public const double DefaultCellHeightMm = 400;

        /// <summary>
        /// Build a fresh <see cref="CadTable"/> for <paramref name="set"/> at
        /// <paramref name="insertion"/>. Rows = sheets + 1 header; the date renders dd/MM/yyyy when set,
        /// empty otherwise.
        /// </summary>
        public static CadTable Build(SheetSet set, Vec2 insertion,
            double cellWidthMm = DefaultCellWidthMm, double cellHeightMm = DefaultCellHeightMm)
        {
            // Three sheets give 4 rows (header plus 3) by 6 columns.
            var table = new CadTable
            {
                Insertion = insertion,
                Rows = set.Sheets.Count + 1,
                Cols = Headers.Length,
                CellWidth = cellWidthMm,
                CellHeight = cellHeightMm,
            };

            // This is called after Rows and Cols are set in the initializer, so it sees the final
            // size.
            table.EnsureCellCapacity();

            for (int c = 0; c < Headers.Length; c++)
                table.SetCell(0, c, Headers[c]);

            for (int r = 0; r < set.Sheets.Count; r++)
            {
                SheetRecord s = set.Sheets[r];
                // Row 0 holds the headers, so sheet r goes in row r + 1.
                int row = r + 1;
                // Null fields become empty cells, not the text "null".
                table.SetCell(row, 0, s.Number ?? "");
                table.SetCell(row, 1, s.Title ?? "");
                table.SetCell(row, 2, s.Scale ?? "");
                table.SetCell(row, 3, s.DrawnBy ?? "");
                table.SetCell(row, 4, s.CheckedBy ?? "");
                table.SetCell(row, 5, FormatDate(s.Date));
            }

            return table;
        }

        public static string FormatDate(DateOnly? date)
        {
            // The invariant culture keeps '/' as the separator. Day and month are zero-padded to
            // two digits. A null date gives an empty cell.
            return date?.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "";
        }
    }
}
