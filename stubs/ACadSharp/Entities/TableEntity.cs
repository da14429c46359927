// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.IO;

namespace ACadSharp.Entities;

/// <summary>
/// A table (ACAD_TABLE): an insert of the block that draws it, with row heights (141),
/// column widths (142) and each cell's shown text (302).
/// </summary>
[Attributes.DxfName("ACAD_TABLE")]
public sealed class TableEntity : Insert
{
    public List<Row> Rows { get; } = new();
    public List<Column> Columns { get; } = new();

    public sealed class Row
    {
        public double Height { get; set; }
        public List<Cell> Cells { get; } = new();
    }

    public sealed class Column
    {
        public double Width { get; set; }
    }

    public sealed class Cell
    {
        public CellContent? Content { get; set; }
    }

    public sealed class CellContent
    {
        public CellValue? CadValue { get; set; }
    }

    public sealed class CellValue
    {
        public object? Value { get; set; }
        public string FormattedValue { get; set; } = "";
    }

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        m.S(100, "AcDbTable");
        var block = m.H(343, Block);
        if (m.Reading && block != null) Block = block;
        int nr = m.I(91, Rows.Count), nc = m.I(92, Columns.Count);
        if (!m.Reading)
        {
            foreach (var r in Rows) m.D(141, r.Height);
            foreach (var c in Columns) m.D(142, c.Width);
            foreach (var cell in Rows.SelectMany(r => r.Cells)) { m.I(171, 1); m.S(302, cell.Content?.CadValue?.FormattedValue); }
            return;
        }
        Rows.Clear();
        Columns.Clear();
        for (int i = 0; i < nc; i++) Columns.Add(new Column { Width = m.D(142, 0) });
        for (int i = 0; i < nr; i++)
        {
            var row = new Row { Height = m.D(141, 0) };
            for (int j = 0; j < nc && m.Has(302); j++)
            {
                string text = m.S(302, "");
                // In this stub a cell's value is always the raw group 302 text, so a number or
                // date comes back as a string, unlike ACadSharp, which reads a typed cell value.
                row.Cells.Add(new Cell { Content = new CellContent { CadValue = new CellValue { Value = text, FormattedValue = text } } });
            }
            Rows.Add(row);
        }
    }
}
