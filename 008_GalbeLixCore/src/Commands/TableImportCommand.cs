/*
 * Builds a CadTable from CSV and inserts it at a picked point. TryResolveCsvContent takes the
 * first text entry and treats it, in this order, as semicolon-separated test rows, a file path, or
 * raw CSV. ParseCsv splits the result into rows of cells, and AdvanceToInsertion stores them and
 * moves to the point step. ApplyImport then sizes the table from the longest row, applies the
 * current style and commits the table with undo.
 */
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>TABLEIMPORT — build a CadTable from CSV text/path, then insert at one point.</summary>
public sealed class TableImportCommand : CadCommandBase
{
    private enum Step { CsvInput, Insertion }

    private Step _step;
    /// <summary>
    /// Parsed rows kept between the text step and the point step; rows may differ in length.
    /// </summary>
    private string[][]? _cells;

    public override string Name => "TABLEIMPORT";

    public override void Start(CommandContext ctx)
    {
        _step = Step.CsvInput;
        _cells = null;
        Prompt = "Đường dẫn CSV hoặc dán nội dung (test: hàng cách nhau bằng ;):";
        ctx.Msg("TABLEIMPORT — nhập CSV → chọn điểm chèn CadTable");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_step != Step.CsvInput)
            return CommandResult.Continue;

        if (!TryResolveCsvContent(text, ctx, out string content, out string error))
        {
            ctx.Msg(error);
            return CommandResult.Continue;
        }

        string[][] cells = ParseCsv(content);
        return AdvanceToInsertion(ctx, cells);
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_step != Step.Insertion || _cells == null)
            return CommandResult.Continue;

        return ApplyImport(ctx, point, _cells);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_step == Step.CsvInput)
        {
            ctx.Msg("TABLEIMPORT: nhập đường dẫn .csv hoặc dán nội dung CSV.");
            return CommandResult.Continue;
        }
        if (_step == Step.Insertion)
            return CommandResult.Cancelled;
        return CommandResult.Continue;
    }

    /// <summary>Parse CSV (escaped quotes, commas). Newlines inside quoted cells preserved.</summary>
    public static string[][] ParseCsv(string csv)
    {
        if (string.IsNullOrEmpty(csv))
            return Array.Empty<string[]>();

        var rows = new List<string[]>();
        var cells = new List<string>();
        var sb = new System.Text.StringBuilder();
        bool inQuotes = false;

        // Single-pass state machine. Outside quotes, a comma ends a cell, LF ends a row and CR is
        // dropped. Inside quotes every character is kept, commas and line breaks included, and a
        // doubled quote stands for one quote.
        for (int i = 0; i < csv.Length; i++)
        {
            char ch = csv[i];
            if (inQuotes)
            {
                if (ch == '"')
                {
                    if (i + 1 < csv.Length && csv[i + 1] == '"')
                    {
                        sb.Append('"');
                        i++;
                    }
                    else
                        inQuotes = false;
                }
                else
                    sb.Append(ch);
                continue;
            }

            // A quote opens quoted mode anywhere in a cell, so ab"c" reads as abc.
            if (ch == '"')
            {
                inQuotes = true;
                continue;
            }
            if (ch == ',')
            {
                cells.Add(sb.ToString());
                sb.Clear();
                continue;
            }
            if (ch == '\r')
                continue;
            if (ch == '\n')
            {
                cells.Add(sb.ToString());
                sb.Clear();
                rows.Add(cells.ToArray());
                cells.Clear();
                continue;
            }
            sb.Append(ch);
        }

        cells.Add(sb.ToString());
        // The final row is added when it has several cells or some text, or when it would be the
        // only row. So "a\nb" gives two rows, "a\n" gives one with no trailing empty row, and
        // non-empty input always yields at least one row.
        if (cells.Count > 1 || sb.Length > 0 || rows.Count == 0)
            rows.Add(cells.ToArray());

        return rows.ToArray();
    }

    public static CadTable BuildTableFromCells(Vec2 insertion, string[][] cells, Guid layerId, Guid levelId)
    {
        if (cells.Length == 0)
            throw new ArgumentException("TABLEIMPORT: CSV không có hàng.", nameof(cells));

        int rows = cells.Length;
        // The column count is the longest row, and shorter rows are padded with empty cells: rows
        // of 3 and 1 cells give a 3-column table whose second row holds one value and two blanks.
        int cols = cells.Max(r => r.Length);
        // Starts from fixed 1000 × 500 cell sizes; ApplyImport applies the current table style
        // afterwards.
        var table = TableCommand.NewTable(insertion, rows, cols, 1000.0, 500.0, layerId, levelId);
        for (int r = 0; r < rows; r++)
        {
            string[] row = cells[r];
            for (int c = 0; c < cols; c++)
                table.SetCell(r, c, c < row.Length ? row[c] : "");
        }
        return table;
    }

    public static bool TryResolveCsvContent(string raw, CommandContext ctx, out string content, out string error)
    {
        content = "";
        error = "";
        string trimmed = raw.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            error = "TABLEIMPORT: CSV trống.";
            return false;
        }

        // Semicolon rows are checked first, so "a,b;c,d" becomes the two lines a,b and c,d. Text
        // that also counts as a path is not split.
        if (IsInlineTestRows(trimmed))
        {
            content = string.Join(Environment.NewLine, trimmed.Split(';'));
            return true;
        }

        if (IsCsvPathInput(trimmed))
            return TryReadCsvFile(trimmed, ctx, out content, out error);

        // Anything else is taken as the CSV text itself.
        content = trimmed;
        return true;
    }

    public static CommandResult ApplyImport(CommandContext ctx, Vec2 insertion, string[][] cells)
    {
        // Checked again because this public method can be called with cells that did not pass
        // through AdvanceToInsertion.
        if (cells.Length == 0)
        {
            ctx.Msg("TABLEIMPORT: CSV không có hàng.");
            return CommandResult.Continue;
        }

        CadTable table = BuildTableFromCells(insertion, cells,
            ctx.Document.CurrentLayerId, ctx.Document.ActiveLevelId);
        // Style the imported table before commit.
        TableStyleCommand.ApplyCurrentStyle(table, ctx);
        ctx.AddWithUndo(table, "TABLEIMPORT");
        ctx.Msg($"TABLEIMPORT — bảng {table.Rows}×{table.Cols} tại ({insertion.X:0.###}, {insertion.Y:0.###}).");
        return CommandResult.Completed;
    }

    private CommandResult AdvanceToInsertion(CommandContext ctx, string[][] cells)
    {
        if (cells.Length == 0)
        {
            ctx.Msg("TABLEIMPORT: CSV không có hàng.");
            return CommandResult.Continue;
        }

        _cells = cells;
        _step = Step.Insertion;
        int cols = cells.Max(r => r.Length);
        Prompt = "Chỉ góc chèn bảng (góc trên-trái):";
        ctx.Msg($"TABLEIMPORT — {cells.Length} hàng × {cols} cột.");
        return CommandResult.Continue;
    }

    private static bool IsInlineTestRows(string text) =>
        text.Contains(';') && !IsCsvPathInput(text);

    /// <summary>
    /// Counts as a path when it ends in .csv, or when it is under 260 characters, has no comma and
    /// names an existing file.
    /// </summary>
    private static bool IsCsvPathInput(string text) =>
        TableExportCommand.IsCsvPath(text) || (text.Length < 260 && !text.Contains(',') && File.Exists(text));

    private static bool TryReadCsvFile(string rawPath, CommandContext ctx, out string content, out string error)
    {
        content = "";
        error = "";
        string path = SaveAsCommand.NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(path))
        {
            error = "TABLEIMPORT: đường dẫn không hợp lệ.";
            return false;
        }

        // A name without .csv is accepted only if that file exists.
        if (!TableExportCommand.IsCsvPath(path) && !File.Exists(path))
        {
            error = "TABLEIMPORT: file phải có đuôi .csv.";
            return false;
        }

        try
        {
            // The context's import callback is used when set.
            content = ctx.ImportTextFile != null
                ? ctx.ImportTextFile(path)
                : File.ReadAllText(path);   // Headless: direct file read.
            return true;
        }
        catch (Exception ex)
        {
            error = "TABLEIMPORT: lỗi đọc file — " + ex.Message;
            return false;
        }
    }
}
