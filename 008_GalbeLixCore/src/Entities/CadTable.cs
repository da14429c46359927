/*
 * Models a grid table whose top-left corner is Insertion, with rows running downward and columns
 * to the right, each cell CellWidth by CellHeight. Cell text lives in one flat row-major list, and
 * per-row style names live in a separate list that is null whenever no row has a name. Geometry
 * queries, snapping, hit testing and rectangle selection all derive from Insertion, Rows, Cols and
 * the cell size. Row styling resolves through RowCellStyleName, then KindOfRow, combined in
 * CellStyleOfRow.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using GalbeLix.Core.Document;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Entities
{
    public sealed class CadTable : Entity
    {
        public Vec2 Insertion { get; set; }
        public int Rows { get; set; }
        public int Cols { get; set; }
        public double CellWidth { get; set; } = 1000;
        public double CellHeight { get; set; } = 500;
        public string StyleName { get; set; } = "";
        /// <summary>
        /// Row-major text: cell (row, col) sits at index row * Cols + col, so with 3 columns cell
        /// (1, 2) is index 5; the list can differ from Rows * Cols in length until
        /// EnsureCellCapacity runs.
        /// </summary>
        public List<string> Cells { get; set; } = new List<string>();

        public const double DefaultCellWidthMm = 1000.0;
        public const double DefaultCellHeightMm = 500.0;
        public const double DefaultTextHeightMm = 250.0;

        public double TotalWidth => Cols * CellWidth;
        public double TotalHeight => Rows * CellHeight;

        public double TextHeightMm { get; set; }
        public bool HasTitleRow { get; set; }
        public bool HasHeaderRow { get; set; }

        // 逐行单元格样式（行样式优先级最高）：
        // 与单元格文本一样是「每一行一份」的按行数组，存各行样式名（空串 = 未指定，沿用常规逻辑）；
        // 样式名指向表格样式中的具名单元格样式。
        // 默认全空 → JSON 完全不含该字段，旧项目与未单独指定样式的表格往返恒等。
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public List<string> RowCellStyles { get; set; }

        /// <summary>
        /// Out-of-range coordinates and indexes past a short list both read as an empty string
        /// rather than throwing.
        /// </summary>
        public string GetCell(int row, int col)
        {
            if (row < 0 || row >= Rows || col < 0 || col >= Cols) return "";
            int idx = row * Cols + col;
            return idx >= 0 && idx < Cells.Count ? Cells[idx] : "";
        }

        public void SetCell(int row, int col, string value)
        {
            if (row < 0 || row >= Rows || col < 0 || col >= Cols) return;
            EnsureCellCapacity();
            Cells[row * Cols + col] = value;
        }

        /// <summary>
        /// Pads with empty strings or truncates to exactly Rows * Cols; existing entries keep their
        /// flat positions, so a changed Cols moves old text to different cells.
        /// </summary>
        public void EnsureCellCapacity()
        {
            int required = Rows * Cols;
            while (Cells.Count < required)
                Cells.Add("");
            if (Cells.Count > required)
                Cells.RemoveRange(required, Cells.Count - required);
        }

        /// <summary>
        /// Both corners hang downward from the top-left, so max.Y is below min.Y; with Insertion
        /// (0,0) and 1000 by 500 cells, row 2 col 1 gives min (1000,-1000) and max (2000,-1500).
        /// </summary>
        public (Vec2 min, Vec2 max) GetCellBounds(int row, int col)
        {
            var min = new Vec2(Insertion.X + col * CellWidth, Insertion.Y - row * CellHeight);
            var max = new Vec2(min.X + CellWidth, min.Y - CellHeight);
            return (min, max);
        }

        /// <summary>
        /// 按行类别判定；向上填写方向把显示行翻转回数据行（向上方向的标题行是最后一行）。
        /// </summary>
        public TableCellKind KindOfRow(int row, TableStyleDefinition style)
        {
            // For Up direction with Rows = 5, display row 4 becomes data row 0 and so the title; a
            // null style counts as not Up.
            int dataRow = style?.Direction == TableDirection.Up ? Rows - 1 - row : row;
            if (HasTitleRow && dataRow == 0) return TableCellKind.Title;
            // The header is data row 1 when a title row exists, otherwise data row 0.
            if (HasHeaderRow && dataRow == (HasTitleRow ? 1 : 0)) return TableCellKind.Header;
            return TableCellKind.Data;
        }

        /// <summary>本行显式指定的行样式名；未指定 / 行号越界返回空串（调用方据此走「按行类别用常规逻辑」）。</summary>
        public string RowCellStyleName(int row)
        {
            // The list may be shorter than Rows; missing and null entries both mean no explicit
            // style.
            if (RowCellStyles == null || row < 0 || row >= RowCellStyles.Count) return "";
            return RowCellStyles[row] ?? "";
        }

        /// <summary>Hàng <paramref name="row"/> (chỉ số từ 0); hàng ngoài bảng hay chưa đặt kiểu ô cho CellStyleName null.</summary>
        public CadTableRow GetRow(int row)
        {
            // Empty name becomes null on the returned row.
            var ten = RowCellStyleName(row);
            return new CadTableRow(ten.Length == 0 ? null : ten);
        }

        /// <summary>Ghi lại một hàng (chỉ số từ 0); CellStyleName null hay rỗng bỏ kiểu ô riêng của hàng.</summary>
        public void SetRow(int row, CadTableRow value) => SetRowCellStyle(row, value.CellStyleName ?? "");

        /// <summary>
        /// 设 / 清一行的样式名；
        /// 清空名字表示该行又沿用「按行类别」的常规逻辑。数组惰性建立，全空则回收为 null（保持旧项目零字段）。
        /// </summary>
        public void SetRowCellStyle(int row, string name)
        {
            // Rows outside the table are ignored; setting row 3 on a missing list creates four
            // entries, three of them empty.
            if (row < 0 || row >= Rows) return;
            if (RowCellStyles == null) RowCellStyles = [];
            while (RowCellStyles.Count <= row)
                RowCellStyles.Add("");
            RowCellStyles[row] = name ?? "";
            // Collapsing back to null lets the JsonIgnore condition drop the field again.
            if (RowCellStyles.All(string.IsNullOrEmpty))
                RowCellStyles = null;
        }

        /// <summary>本行的单元格样式：行显式指定且命中具名样式则用具名样式；否则按行类别（表头/标题/数据）用常规逻辑。返回缓存键 + 样式 + 是否具名。</summary>
        public (string key, TableCellStyle style, bool named) CellStyleOfRow(int row, TableStyleDefinition style)
        {
            var namedName = RowCellStyleName(row);
            if (!string.IsNullOrEmpty(namedName))
            {
                // A name that the style definition does not know falls through to the row-kind
                // style instead of failing; unlike KindOfRow, style must not be null here.
                var named = style.NamedCell(namedName);
                // Keys are prefixed "n:" or "k:" so named and kind styles never share a cache
                // entry, and named keys are upper-cased so names differing only in case share one.
                if (named != null) return ("n:" + namedName.ToUpperInvariant(), named, true);
            }
            var kind = KindOfRow(row, style);
            return ("k:" + kind, style.Cell(kind), false);
        }

        /// <summary>对象自身要求；0 沿用表格样式默认字高。</summary>
        public double EffectiveTextHeightMm(TableStyleLibrary tableStyles, double fallbackMm = DefaultTextHeightMm)
        {
            // A positive own height wins; otherwise the resolved table style height is used, and
            // the fallback applies only when tableStyles is null.
            return TextHeightMm > 0 ? TextHeightMm : tableStyles?.ResolveStyle(StyleName).TextHeightMm ?? fallbackMm;
        }

        public Vec2 GetCellTextPosition(int row, int col, TableStyleLibrary tableStyles = null)
        {
            var (min, _) = GetCellBounds(row, col);
            double textH = EffectiveTextHeightMm(tableStyles);
            // With 1000 by 500 cells and 250 text height, pad is 40 and the text point sits 40 +
            // 187.5 = 227.5 above the cell bottom.
            double pad = System.Math.Min(CellWidth, CellHeight) * 0.08;
            return new Vec2(min.X + pad, (min.Y - CellHeight) + pad + textH * 0.75);
        }

        public (Vec2 min, Vec2 max) GetBounds()
        {
            // Unlike GetCellBounds, this returns min as bottom-left and max as top-right.
            var min = new Vec2(Insertion.X, Insertion.Y - TotalHeight);
            var max = new Vec2(Insertion.X + TotalWidth, Insertion.Y);
            return (min, max);
        }

        public override IEnumerable<Vec2> GetSnapPoints()
        {
            var (min, max) = GetBounds();
            // Yields top-left, top-right, bottom-left, then bottom-right corners.
            yield return Insertion;
            yield return new Vec2(max.X, max.Y);
            yield return new Vec2(min.X, min.Y);
            yield return new Vec2(max.X, min.Y);
        }

        public override bool HitTest(Vec2 world, double tol)
        {
            // Tables without rows or columns are never hit; tol widens the box on every side.
            if (Rows < 1 || Cols < 1) return false;
            var (min, max) = GetBounds();
            return world.X >= min.X - tol && world.X <= max.X + tol &&
                   world.Y >= min.Y - tol && world.Y <= max.Y + tol;
        }

        public override void Transform(System.Func<Vec2, Vec2> map)
        {
            // Only the insertion point is mapped; cell sizes are not scaled or rotated.
            Insertion = map(Insertion);
        }

        protected override Entity CloneCore()
        {
            var clone = new CadTable();
            CopyBaseFieldsTo(clone);
            clone.Insertion = Insertion;
            clone.Rows = Rows;
            clone.Cols = Cols;
            clone.CellWidth = CellWidth;
            clone.CellHeight = CellHeight;
            clone.TextHeightMm = TextHeightMm;
            clone.StyleName = StyleName;
            clone.HasTitleRow = HasTitleRow;
            clone.HasHeaderRow = HasHeaderRow;
            // Lists are copied so edits to the clone do not reach the source.
            clone.RowCellStyles = RowCellStyles?.ToList();
            clone.Cells = Cells.ToList();
            return clone;
        }

        public override void ApplyGeometryFrom(Entity source)
        {
            // Copies text and row styles as well as geometry, and only when the source is another
            // table.
            base.ApplyGeometryFrom(source);
            if (source is CadTable src)
            {
                Insertion = src.Insertion;
                Rows = src.Rows;
                Cols = src.Cols;
                CellWidth = src.CellWidth;
                CellHeight = src.CellHeight;
                TextHeightMm = src.TextHeightMm;
                StyleName = src.StyleName;
                HasTitleRow = src.HasTitleRow;
                HasHeaderRow = src.HasHeaderRow;
                RowCellStyles = src.RowCellStyles?.ToList();
                Cells = src.Cells.ToList();
            }
        }

        public override bool IntersectsRect(Vec2 min, Vec2 max)
        {
            var (a, b) = GetBounds();
            // Edges touching count as overlap; min and max are expected with min below and left of
            // max.
            return b.X >= min.X && a.X <= max.X && b.Y >= min.Y && a.Y <= max.Y;
        }

        public override bool ContainedInRect(Vec2 min, Vec2 max)
        {
            var (a, b) = GetBounds();
            // Requires the whole table bounds inside the rectangle, not just an overlap.
            return a.X >= min.X && b.X <= max.X && a.Y >= min.Y && b.Y <= max.Y;
        }
    }
}
