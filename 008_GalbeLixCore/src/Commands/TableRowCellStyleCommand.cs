/*
 * Assigns a cell style to one table row, with undo. An empty name or a base name (Title, Header,
 * Data) becomes "", which clears the assignment. Any other name must match, ignoring case, one of
 * the named cell styles of the table's resolved style, and is stored as that style spells it. An
 * unchanged assignment returns early, so no undo entry is pushed.
 */
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

/// <summary>Gán kiểu ô cho một hàng của bảng.</summary>
public static class TableRowCellStyleCommand
{
    private const string UndoName = "TABLEDIT";

    /// <summary><paramref name="name"/> rỗng hoặc tên kiểu gốc = bỏ gán. Trả về outcome ngắn gọn.</summary>
    public static TableRowStyleOutcome Apply(CommandContext ctx, CadTable table, int row, string name)
    {
        // Row must lie in 0..Rows-1; any other index, negative included, fails before the name is
        // looked at.
        if (row < 0 || row >= table.Rows) return TableRowStyleOutcome.NoSuchRow;
        string ten = (name ?? "").Trim();
        string goc = "";
        // Base names are matched ignoring case, so "header" leaves goc as "" and clears the row's
        // assignment.
        if (ten.Length > 0 && !LaTenKieuGoc(ten))
        {
            string? named = ctx.Document.TableStyles.ResolveStyle(table.StyleName).NamedCellNames()
                .FirstOrDefault(n => string.Equals(n, ten, StringComparison.OrdinalIgnoreCase));
            if (named == null) return TableRowStyleOutcome.UnknownName;
            // Stores the style's own spelling, e.g. input "notes" matching "Notes" stores "Notes".
            goc = named;
        }
        // The comparison is ordinal, so a stored name that differs only in case counts as a
        // change.
        if (string.Equals(table.RowCellStyleName(row), goc, StringComparison.Ordinal)) return TableRowStyleOutcome.Unchanged;
        // Both snapshots are clones taken around the mutation, so undo and redo each hold a full
        // copy of the table.
        var before = (CadTable)table.CloneEntity();
        table.SetRowCellStyle(row, goc);
        var after = (CadTable)table.CloneEntity();
        ctx.PushGeometryUndo(table, before, after, UndoName);
        return TableRowStyleOutcome.Ok;
    }

    private static bool LaTenKieuGoc(string ten)
        => string.Equals(ten, "Title", StringComparison.OrdinalIgnoreCase)
        || string.Equals(ten, "Header", StringComparison.OrdinalIgnoreCase)
        || string.Equals(ten, "Data", StringComparison.OrdinalIgnoreCase);
}
