using System;
using System.Collections.Generic;

namespace GalbeLix.Core.Document
{
    /// <summary>Vai trò của ô trong bảng — quyết định kiểu mặc định, xem <see cref="TableCellStyle.CreateDefault"/>.</summary>
    public enum TableCellKind
    {
        Title,
        Header,
        Data
    }

    /// <summary>Một đường viền của phạm vi ô — xem <see cref="TableCellStyle.SetBorders"/>.</summary>
    public enum TableBorderSide
    {
        Top,
        Left,
        Bottom,
        Right,
        InsideHorizontal,
        InsideVertical
    }

    /// <summary>
    /// Toàn bộ thuộc tính định dạng của một ô, trừ vị trí/kích thước và nội dung văn bản.
    /// </summary>
    public sealed class TableCellStyle
    {
        /// <summary>
        /// AllSides follows the enum's declared order; OutsideSides and InsideSides split it into
        /// the four edges and the two inner lines.
        /// </summary>
        public static readonly TableBorderSide[] AllSides = (TableBorderSide[])Enum.GetValues(typeof(TableBorderSide));
        public static readonly TableBorderSide[] OutsideSides = { TableBorderSide.Top, TableBorderSide.Left, TableBorderSide.Bottom, TableBorderSide.Right };
        public static readonly TableBorderSide[] InsideSides = { TableBorderSide.InsideHorizontal, TableBorderSide.InsideVertical };

        // Màu nền theo chỉ số ACI.
        public int? FillColorIndex { get; set; }

        public TableCellAlignment Alignment { get; set; } = TableCellAlignment.TopCenter;

        /// <summary>Mã kiểu số của ô, lưu dưới dạng chuỗi — xem <see cref="GalbeLix.Core.Document.CellFormat"/>.</summary>
        public string Format { get; set; } = "General";

        public CellFormat GetCellFormat() => CellFormat.Parse(Format);
        public void SetCellFormat(CellFormat f) => Format = (f ?? CellFormat.General).ToString();

        public double MarginHorizontalMm { get; set; } = 1.5;
        public double MarginVerticalMm { get; set; } = 1.5;

        public TableCellType Type { get; set; }

        public bool MergeCells { get; set; }

        /// <summary>
        /// Default text height 250 and title height 350 are stored in mm, the same unit as the
        /// margins.
        /// </summary>
        public double TextHeightMm { get; set; } = 250;
        public int TextColorIndex { get; set; }
        public double TextAngleDeg { get; set; }
        public TableBorderStyle Top { get; set; } = new TableBorderStyle();
        public TableBorderStyle Left { get; set; } = new TableBorderStyle();
        public TableBorderStyle Bottom { get; set; } = new TableBorderStyle();
        public TableBorderStyle Right { get; set; } = new TableBorderStyle();
        public TableBorderStyle InsideHorizontal { get; set; } = new TableBorderStyle();
        public TableBorderStyle InsideVertical { get; set; } = new TableBorderStyle();

        /// <summary>
        /// Any value outside the named sides, including an out-of-range cast, falls to
        /// InsideVertical instead of throwing.
        /// </summary>
        public TableBorderStyle Border(TableBorderSide side) => side switch
        {
            TableBorderSide.Top => Top,
            TableBorderSide.Left => Left,
            TableBorderSide.Bottom => Bottom,
            TableBorderSide.Right => Right,
            TableBorderSide.InsideHorizontal => InsideHorizontal,
            _ => InsideVertical,
        };

        /// <summary>Kiểu mặc định cho ô mới chèn, theo vai trò của ô trong bảng — tiêu đề và đầu cột căn giữa, tiêu đề chữ lớn hơn và gộp ô.</summary>
        public static TableCellStyle CreateDefault(TableCellKind kind)
        {
            return kind switch
            {
                TableCellKind.Header => new TableCellStyle { Alignment = TableCellAlignment.MiddleCenter, Type = TableCellType.Header },
                TableCellKind.Title => new TableCellStyle { Alignment = TableCellAlignment.MiddleCenter, TextHeightMm = 350, MergeCells = true },
                _ => new TableCellStyle { Type = TableCellType.Data },
            };
        }

        public TableCellStyle Clone()
        {
            var c = new TableCellStyle();
            // A fresh instance already owns six border objects, and CopyFrom fills them in place,
            // so the clone shares no border with the source.
            c.CopyFrom(this);
            return c;
        }

        /// <summary>
        /// Border objects are copied field by field, never by reference, so the source and target
        /// stay independent.
        /// </summary>
        public void CopyFrom(TableCellStyle o)
        {
            FillColorIndex = o.FillColorIndex;
            Alignment = o.Alignment;
            Format = o.Format;
            Type = o.Type;
            MarginHorizontalMm = o.MarginHorizontalMm;
            MarginVerticalMm = o.MarginVerticalMm;
            MergeCells = o.MergeCells;
            TextHeightMm = o.TextHeightMm;
            TextColorIndex = o.TextColorIndex;
            TextAngleDeg = o.TextAngleDeg;
            // Borders are walked over every enum value, so a new side only needs a case in Border
            // to be copied too.
            foreach (var side in (TableBorderSide[])Enum.GetValues(typeof(TableBorderSide)))
                Border(side).CopyFrom(o.Border(side));
        }

        /// <summary>
        /// Null colour or weight keeps each border's current value; only Visible is always
        /// overwritten.
        /// </summary>
        public void SetBorders(IEnumerable<TableBorderSide> sides, bool visible, int? colorIndex = null, double? lineWeightMm = null)
        {
            foreach (var side in sides)
            {
                var b = Border(side);
                b.Visible = visible;
                if (colorIndex != null) b.ColorIndex = colorIndex.Value;
                if (lineWeightMm != null) b.LineWeightMm = lineWeightMm.Value;
            }
        }
    }

    public enum TableCellType
    {
        Title,
        Header,
        Data
    }
}
