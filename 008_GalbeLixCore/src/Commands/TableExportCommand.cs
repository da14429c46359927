/*
 * Exports the text of one CadTable as CSV. The table comes from a single preselected CadTable or,
 * if there is none, from a pick, after which the next text entry is taken as the file path.
 * ApplyExport builds the CSV and writes it through the context's ExportTextFile callback when one
 * is set. When none is set, it echoes the CSV to the message line instead.
 */
using System.Text;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>TABLEEXPORT — export CadTable cell contents as CSV (App writes file when wired).</summary>
public sealed class TableExportCommand : CadCommandBase
{
    private enum Step { Pick, Path }

    private Step _step;
    private CadTable? _target;

    public override string Name => "TABLEEXPORT";

    public override void Start(CommandContext ctx)
    {
        // Exactly one selected CadTable skips the pick step; zero, or two or more, fall back to
        // picking.
        _target = GetPreselectedTable(ctx.Document);
        if (_target != null)
        {
            _step = Step.Path;
            Prompt = "Đường dẫn file CSV:";
            ctx.Msg($"TABLEEXPORT — bảng {_target.Rows}×{_target.Cols}.");
            return;
        }

        _step = Step.Pick;
        _target = null;
        Prompt = "Chọn CadTable:";
        ctx.Msg("TABLEEXPORT — xuất nội dung CadTable ra CSV");
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_step != Step.Pick)
            return CommandResult.Continue;

        // A miss or a hit on a non-table entity keeps the command waiting for another pick.
        CadTable? table = TableditCommand.TryPickTable(point, ctx, out _);
        if (table == null)
            return CommandResult.Continue;

        _target = table;
        _step = Step.Path;
        Prompt = "Đường dẫn file CSV:";
        ctx.Msg($"TABLEEXPORT — bảng {table.Rows}×{table.Cols}.");
        return CommandResult.Continue;
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_step != Step.Path || _target == null)
            return CommandResult.Continue;
        return ApplyExport(ctx, _target, text);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_step == Step.Pick)
            return CommandResult.Cancelled;
        if (_step == Step.Path && _target != null)
        {
            // With no file writer, Enter exports at once by echoing the CSV; with one, a path must
            // still be typed.
            if (ctx.ExportTextFile == null)
                return ApplyExport(ctx, _target, "");
            ctx.Msg("TABLEEXPORT: nhập đường dẫn file (.csv).");
            return CommandResult.Continue;
        }
        return CommandResult.Continue;
    }

    public static CadTable? GetPreselectedTable(Document.ProjectDocument doc)
    {
        List<CadTable> selected = doc.SelectedEntities().OfType<CadTable>().ToList();
        return selected.Count == 1 ? selected[0] : null;
    }

    public static string FormatCsv(CadTable table)
    {
        table.EnsureCellCapacity();
        var sb = new StringBuilder();
        // Each row becomes one line of comma-joined escaped cells, so a 2×3 table yields two lines
        // of three fields, each ended by the newline that AppendLine adds.
        for (int r = 0; r < table.Rows; r++)
        {
            var cols = new string[table.Cols];
            for (int c = 0; c < table.Cols; c++)
                cols[c] = EscapeCsvCell(table.GetCell(r, c));
            sb.AppendLine(string.Join(",", cols));
        }
        return sb.ToString();
    }

    public static CommandResult ApplyExport(CommandContext ctx, CadTable table, string rawPath)
    {
        string csv = FormatCsv(table);
        int rows = table.Rows;

        if (ctx.ExportTextFile == null)
        {
            // Headless: no file writer wired — echo the CSV instead.
            EchoCsv(ctx, csv, rows);
            return CommandResult.Completed;
        }

        string path = SaveAsCommand.NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("TABLEEXPORT: đường dẫn không hợp lệ.");
            // A bad or non-.csv path keeps the command open so the user can type another.
            return CommandResult.Continue;
        }

        if (!IsCsvPath(path))
        {
            ctx.Msg("TABLEEXPORT: file phải có đuôi .csv.");
            return CommandResult.Continue;
        }

        try
        {
            string? dir = Path.GetDirectoryName(path);
            // Creates the parent folder first when the path names one.
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            ctx.ExportTextFile(path, csv);
            ctx.Msg($"TABLEEXPORT: đã xuất {path} ({rows} hàng).");
            return CommandResult.Completed;
        }
        catch (Exception ex)
        {
            ctx.Msg("TABLEEXPORT: lỗi — " + ex.Message);
            return CommandResult.Completed;   // I/O error ends the command
        }
    }

    public static void EchoCsv(CommandContext ctx, string csv, int rowCount)
    {
        // Trailing line breaks are dropped so the echo does not end with an empty line, and an
        // empty result prints only the summary.
        string trimmed = csv.TrimEnd('\r', '\n');
        if (trimmed.Length > 0)
            ctx.Msg(trimmed);
        ctx.Msg($"TABLEEXPORT: {rowCount} hàng (echo CSV — App chưa wire ExportTextFile).");
    }

    public static bool IsCsvPath(string path) =>
        path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase);

    internal static string EscapeCsvCell(string value) => CsvGhi.O(value);
}
