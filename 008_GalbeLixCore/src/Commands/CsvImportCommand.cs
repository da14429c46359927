/*
 * Imports point coordinates from a CSV file or from inline text as CadPoint entities, and adds a
 * CadText beside each point whose row has a label. The command works in two steps tracked by
 * _step. At Source, input is classified as inline data or a .csv path, read and parsed into _rows.
 * At Insertion, a picked point serves as an offset, or Enter keeps absolute coordinates. Parsing
 * is layered: ReadCsvRecords splits text into records outside quotes, SplitCsvFields splits a
 * record into unquoted fields, and TryParseRowFields turns the fields into a CsvImportRow.
 * ApplyImport adds every entity and pushes one undo entry covering all of them.
 */
using System.Globalization;
using GalbeLix.Core.Drafting;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>Read a CSV file with X,Y[,label] rows into <see cref="CadPoint"/> (+ optional <see cref="CadText"/>).</summary>
public sealed class CsvImportCommand : CadCommandBase
{
    private enum Step
    {
        Source,
        Insertion,
    }

    private Step _step;
    /// <summary>
    /// Set only after a non-empty parse, at the same time _step moves to Insertion; Start clears
    /// it.
    /// </summary>
    private IReadOnlyList<CsvImportRow>? _rows;

    /// <summary>Command name (<c>CSVIMPORT</c>).</summary>
    public override string Name => "CSVIMPORT";

    /// <inheritdoc />
    public override void Start(CommandContext ctx)
    {
        _step = Step.Source;
        _rows = null;
        Prompt = "Đường dẫn CSV hoặc inline x,y[;x2,y2]:";
        ctx.Msg("CSVIMPORT — nhập CSV điểm (X,Y[,label]) → CadPoint (+ CadText tùy chọn)");
    }

    /// <inheritdoc />
    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Typed text is used only at Source; at Insertion it is ignored.
        if (_step != Step.Source)
            return CommandResult.Continue;

        return CaptureSource(ctx, text);
    }

    /// <inheritdoc />
    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_step == Step.Source)
        {
            ctx.Msg("CSVIMPORT: nhập đường dẫn .csv hoặc inline x,y[;x2,y2].");
            return CommandResult.Continue;
        }

        // A zero offset makes each row's X,Y the absolute document coordinates.
        if (_step == Step.Insertion && _rows != null)
            return ApplyImport(ctx, _rows, Vec2.Zero);

        return CommandResult.Continue;
    }

    /// <inheritdoc />
    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        if (_step != Step.Insertion || _rows == null)
            return CommandResult.Continue;

        // The picked point is added to every row, so row (10,20) with a pick at (100,0) lands at
        // (110,20).
        return ApplyImport(ctx, _rows, point);
    }

    private CommandResult CaptureSource(CommandContext ctx, string rawInput)
    {
        string trimmed = rawInput.Trim();
        if (string.IsNullOrEmpty(trimmed))
        {
            ctx.Msg("CSVIMPORT: cần đường dẫn hoặc dữ liệu inline.");
            return CommandResult.Continue;
        }

        string body;
        // Inline data is checked before path handling, so '10,20' is parsed directly and never
        // looked up on disk.
        if (IsInlineCsvData(trimmed))
        {
            body = trimmed;
        }
        else
        {
            string? path = SaveAsCommand.NormalizePath(trimmed);
            if (string.IsNullOrWhiteSpace(path))
            {
                ctx.Msg("CSVIMPORT: đường dẫn không hợp lệ.");
                return CommandResult.Continue;
            }

            if (!IsCsvPath(path))
            {
                ctx.Msg("CSVIMPORT: file phải có đuôi .csv.");
                return CommandResult.Continue;
            }

            if (!File.Exists(path))
            {
                ctx.Msg("CSVIMPORT: file không tồn tại.");
                return CommandResult.Continue;
            }

            try
            {
                body = File.ReadAllText(path);
            }
            catch (Exception ex)
            {
                ctx.Msg("CSVIMPORT: lỗi đọc file — " + ex.Message);
                // A read error ends the command with Completed, while the checks above return
                // Continue and stay at Source.
                return CommandResult.Completed;
            }
        }

        IReadOnlyList<CsvImportRow> rows = ParseCsvRows(body);
        // A file whose records all fail to parse, such as one holding only a header, leaves the
        // command at Source.
        if (rows.Count == 0)
        {
            ctx.Msg("CSVIMPORT: không có hàng X,Y hợp lệ.");
            return CommandResult.Continue;
        }

        _rows = rows;
        _step = Step.Insertion;
        Prompt = "Điểm chèn (offset) hoặc Enter = tọa độ tuyệt đối:";
        ctx.Msg($"CSVIMPORT: {rows.Count} hàng — chọn offset hoặc Enter.");
        return CommandResult.Continue;
    }

    /// <summary>True when path ends with .csv (case-insensitive).</summary>
    public static bool IsCsvPath(string path)
        => path.EndsWith(".csv", StringComparison.OrdinalIgnoreCase);

    /// <summary>True when text looks like inline CSV data rather than a single file path.</summary>
    public static bool IsInlineCsvData(string text)
    {
        string trimmed = text.Trim();
        // Text with more than one non-blank record is never inline, so ParseCsvRows reads a
        // multi-line file body record by record.
        if (ReadCsvRecords(trimmed).Count(r => !string.IsNullOrWhiteSpace(r)) > 1)
            return false;

        // A semicolon wins over the path checks, so 'a;b.csv' counts as inline.
        if (trimmed.Contains(';'))
            return true;

        if (IsCsvPath(trimmed))
            return false;
        if (trimmed.Contains('\\') || trimmed.Contains('/'))
            return false;
        // A single line without a slash is inline only if it parses as X,Y[,label]; 'pts' fails
        // and is treated as a path.
        return TryParseRowFields(SplitCsvFields(trimmed), out _);
    }

    /// <summary>Parse CSV text (header skip + inline <c>;</c> separators).</summary>
    public static IReadOnlyList<CsvImportRow> ParseCsvRows(string raw)
    {
        if (string.IsNullOrWhiteSpace(raw))
            return Array.Empty<CsvImportRow>();

        string trimmed = raw.Trim();
        // A single-line body, including a one-line file, is split on semicolons rather than on
        // line breaks.
        if (IsInlineCsvData(trimmed))
            return ParseInlineRows(trimmed);

        List<CsvImportRow> rows = new();
        bool skippedHeader = true;
        // Records that fail TryParseRowFields, including a header such as X,Y,Label, are dropped.
        // For example, X,Y / 1,2,A / 3,4 on separate lines yields (1,2,A) and (3,4,no label).
        foreach (string record in ReadCsvRecords(trimmed))
        {
            if (string.IsNullOrWhiteSpace(record))
                continue;

            if (TryParseRowFields(SplitCsvFields(record), out CsvImportRow row))
            {
                rows.Add(row);
                skippedHeader = false;
            }
            else if (skippedHeader)
            {
                skippedHeader = false;
            }
        }

        return rows;
    }

    /// <summary>Place points and optional texts at offset from each row.</summary>
    public static CommandResult ApplyImport(CommandContext ctx, IReadOnlyList<CsvImportRow> rows, Vec2 offset)
    {
        if (rows.Count == 0)
        {
            ctx.Msg("CSVIMPORT: không có hàng X,Y hợp lệ.");
            // Empty input creates no entities and no undo entry.
            return CommandResult.Cancelled;
        }

        Guid layerId = ctx.Document.CurrentLayerId;
        Guid levelId = ctx.Document.ActiveLevelId;
        double textHeight = ctx.Document.TextStyles.GetEffectiveHeightMm(250.0);
        List<Entity> created = new();

        foreach (CsvImportRow row in rows)
        {
            Vec2 pos = new(row.X + offset.X, row.Y + offset.Y);
            CadPoint pt = new()
            {
                Position = pos,
                LayerId = layerId,
                LevelId = levelId,
            };
            ColorCommand.ApplyCurrentColor(pt, ctx);
            ctx.Document.AddEntity(pt);
            created.Add(pt);

            if (!string.IsNullOrWhiteSpace(row.Label))
            {
                CadText txt = new()
                {
                    Position = pos + new Vec2(textHeight * 0.25, textHeight * 0.5),
                    Content = row.Label.Trim(),
                    Height = textHeight,
                    LayerId = layerId,
                    LevelId = levelId,
                };
                ColorCommand.ApplyCurrentColor(txt, ctx);
                ctx.Document.AddEntity(txt);
                created.Add(txt);
            }
        }

        int pointCount = rows.Count;
        // Each row makes exactly one point, and texts are made only for non-blank labels, which
        // matches this count.
        int textCount = rows.Count(r => !string.IsNullOrWhiteSpace(r.Label));
        // Both callbacks capture the same created list: the first removes every entity in it, and
        // the second adds the same instances back. Both redraw.
        ctx.Undo.Push(new LambdaUndo(
            "CSVIMPORT",
            () =>
            {
                ctx.Document.RemoveEntities(created, true);
                ctx.Redraw();
            },
            () =>
            {
                foreach (Entity entity in created)
                    ctx.Document.AddEntity(entity);
                ctx.Redraw();
            }));

        ctx.Msg(textCount > 0
            ? $"CSVIMPORT: {pointCount} CadPoint, {textCount} CadText."
            : $"CSVIMPORT: {pointCount} CadPoint.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    private static IReadOnlyList<CsvImportRow> ParseInlineRows(string text)
    {
        List<CsvImportRow> rows = new();
        // Segments are trimmed and empty ones dropped, and segments that fail to parse are
        // skipped, so '1,2;;bad;3,4' gives two rows.
        foreach (string segment in text.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (TryParseRowFields(SplitCsvFields(segment), out CsvImportRow row))
                rows.Add(row);
        }

        return rows;
    }

    private static bool TryParseRowFields(string[] fields, out CsvImportRow row)
    {
        row = default;
        if (fields.Length < 2)
            return false;

        if (!TryParseDouble(fields[0], out double x))
            return false;
        if (!TryParseDouble(fields[1], out double y))
            return false;

        string? label = null;
        if (fields.Length >= 3)
        {
            // Fields after Y are rejoined with commas, so the unquoted row 1,2,A,B gets the label
            // 'A,B'. A blank label becomes null.
            label = string.Join(",", fields.Skip(2)).Trim();
            if (label.Length == 0)
                label = null;
        }

        row = new CsvImportRow(x, y, label);
        return true;
    }

    private static bool TryParseDouble(string raw, out double value)
    {
        string t = raw.Trim();
        // The invariant parse reads '1.5' with a dot, and NumberInput.TryParse is the fallback.
        if (double.TryParse(t, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            return true;
        return NumberInput.TryParse(t, out value);
    }

    /// <summary>
    /// Splits on CR, LF or CRLF only outside quotes, so a quoted label may span lines. Quote
    /// characters stay in the record so that SplitCsvFields still sees which commas are quoted.
    /// </summary>
    internal static IEnumerable<string> ReadCsvRecords(string text)
    {
        var current = new System.Text.StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (c == '"')
            {
                // A doubled quote inside quotes is copied as both characters and leaves the quote
                // state unchanged.
                if (inQuotes && i + 1 < text.Length && text[i + 1] == '"')
                {
                    current.Append('"');
                    current.Append('"');
                    i++;
                    continue;
                }

                inQuotes = !inQuotes;
                current.Append(c);
                continue;
            }

            if (!inQuotes && (c == '\n' || c == '\r'))
            {
                // CRLF counts as one break, but consecutive breaks still yield empty records,
                // which the callers skip.
                if (c == '\r' && i + 1 < text.Length && text[i + 1] == '\n')
                    i++;
                yield return current.ToString();
                current.Clear();
                continue;
            }

            current.Append(c);
        }

        // The last record is returned even without a trailing newline, and a trailing newline adds
        // no empty record.
        if (current.Length > 0)
            yield return current.ToString();
    }

    /// <summary>
    /// Drops the enclosing quotes, turns a doubled quote inside them into one literal quote, and
    /// keeps quoted commas in the field. For example, 1,2,"a,""b""" gives the fields 1, 2 and
    /// a,"b".
    /// </summary>
    internal static string[] SplitCsvFields(string line)
    {
        var fields = new List<string>();
        var cur = new System.Text.StringBuilder();
        bool inQuotes = false;
        for (int i = 0; i < line.Length; i++)
        {
            char ch = line[i];
            if (ch == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    cur.Append('"');
                    i++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }
            }
            else if (ch == ',' && !inQuotes)
            {
                fields.Add(cur.ToString());
                cur.Clear();
            }
            else
            {
                cur.Append(ch);
            }
        }

        // The last field is added after the loop, so the result always has at least one element;
        // an empty line gives one empty field.
        fields.Add(cur.ToString());
        return fields.ToArray();
    }

    /// <summary>One parsed CSV point row.</summary>
    public readonly record struct CsvImportRow(double X, double Y, string? Label);
}
