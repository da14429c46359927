/*
 * Imports named page setups into the document's page setup library from the DEMO or * token, a
 * file, or inline text. Apply picks the source, ParseContent turns text into records line by line
 * through TryParseLine, and FinishImport hands the records to Merge, which saves only names not
 * already in the library. Each line is either a pipe line such as NAME=A4|L|100 or a one-line JSON
 * object, and lines that fail to parse are dropped without a message.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using GalbeLix.Core.Document;
using GalbeLix.Core.Ui;

namespace GalbeLix.Core.Commands;

/// <summary>PSETUPIN: import page setup từ file / inline.</summary>
public sealed class PsetupInCommand : CadCommandBase
{
    public override string Name => "PSETUPIN";

    public override void Start(CommandContext ctx)
    {
        Prompt = "Đường dẫn file / DEMO(*) / NAME=A4|L|100:";
        ctx.Msg("PSETUPIN — nhập page setup từ file, DEMO/*, hoặc dòng NAME=paper|orient|scale");
    }

    public override CommandResult OnText(string text, CommandContext ctx) => Apply(ctx, text);

    public override CommandResult OnEnter(CommandContext ctx)
    {
        ctx.Msg("PSETUPIN: cần đường dẫn, DEMO/*, hoặc dòng NAME=A4|L|100.");
        return CommandResult.Continue;
    }

    public static CommandResult Apply(CommandContext ctx, string raw)
    {
        var input = raw.Trim();
        if (string.IsNullOrEmpty(input))
        {
            ctx.Msg("PSETUPIN: cần nguồn import.");
            return CommandResult.Continue;
        }

        if (IsDemoToken(input))
            return FinishImport(ctx, DemoRecords());

        var path = SaveAsCommand.NormalizePath(input);
        // Input that looks like a path must name an existing file; a missing file keeps the prompt
        // open, while a read failure ends the command with the error message.
        if (LooksLikePath(path))
        {
            if (!File.Exists(path))
            {
                ctx.Msg("PSETUPIN: file không tồn tại.");
                return CommandResult.Continue;
            }

            try
            {
                var text = File.ReadAllText(path);
                return FinishImport(ctx, ParseContent(text));
            }
            catch (Exception ex)
            {
                ctx.Msg("PSETUPIN: lỗi đọc file — " + ex.Message);
                return CommandResult.Completed;
            }
        }

        // Text that does not look like a path is still read as a file when one exists under that
        // name, before it is tried as inline page setup text.
        if (File.Exists(path))
        {
            try
            {
                var text = File.ReadAllText(path);
                return FinishImport(ctx, ParseContent(text));
            }
            catch (Exception ex)
            {
                ctx.Msg("PSETUPIN: lỗi đọc file — " + ex.Message);
                return CommandResult.Completed;
            }
        }

        // Semicolons act as line breaks here, so A=A4|L|100;B=A3|L becomes two lines parsed
        // separately in one entry.
        var inline = NormalizeInline(input);
        var inlineRecords = ParseContent(inline);
        if (inlineRecords.Count == 0)
        {
            ctx.Msg("PSETUPIN: không parse được page setup (vd NAME=A4|L|100 hoặc DEMO).");
            return CommandResult.Continue;
        }

        return FinishImport(ctx, inlineRecords);
    }

    public static CommandResult FinishImport(
        CommandContext ctx,
        IReadOnlyList<PageSetupRecord> records)
    {
        if (records.Count == 0)
        {
            ctx.Msg("PSETUPIN: không có page setup hợp lệ để nhập.");
            return CommandResult.Continue;
        }

        var (imported, skipped) = Merge(ctx.Document.PageSetups, records);
        ctx.Msg($"PSETUPIN: imported {imported}, skipped {skipped} (duplicates).");
        // Redraw is skipped when every record was skipped.
        if (imported > 0)
            ctx.Redraw();
        return CommandResult.Completed;
    }

    /// <summary>
    /// Counts each record once: a blank name, a name the library already returns, or a paper size
    /// that fails to parse marks it skipped; otherwise it is saved under its trimmed name with its
    /// orientation and optional scale.
    /// </summary>
    public static (int Imported, int Skipped) Merge(
        PageSetupLibrary library, IEnumerable<PageSetupRecord> records)
    {
        int imported = 0, skipped = 0;
        foreach (var r in records)
        {
            if (string.IsNullOrWhiteSpace(r.Name))
            {
                skipped++;
                continue;
            }

            if (library.TryGet(r.Name, out _))
            {
                skipped++;
                continue;
            }

            // The paper size is checked again here because records from DemoRecords reach Merge
            // without passing through the line parsers.
            if (!PageSetupCommand.TryParsePaperSize(r.PaperSize, out var paper))
            {
                skipped++;
                continue;
            }

            library.Save(r.Name.Trim(), paper, r.Landscape, r.Scale);
            imported++;
        }

        return (imported, skipped);
    }

    public static bool IsDemoToken(string input)
    {
        var t = input.Trim();
        return t == "*" || t.Equals("DEMO", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Two fixed records, one A4 portrait at scale 100 and one A3 landscape at scale 50, used for
    /// the DEMO and * tokens.
    /// </summary>
    public static IReadOnlyList<PageSetupRecord> DemoRecords() =>
    [
        new()
        {
            Name = "DemoA4",
            PaperSize = "A4",
            Landscape = false,
            Scale = 100.0,
        },
        new()
        {
            Name = "DemoA3L",
            PaperSize = "A3",
            Landscape = true,
            Scale = 50.0,
        },
    ];

    /// <summary>
    /// Text with '=' but no slash counts as inline setup, so A=A4|L is not a path; otherwise a
    /// directory separator, a drive prefix such as C:, a leading double backslash, or a .txt,
    /// .psetup or .json extension makes it one, so setups.psetup qualifies.
    /// </summary>
    public static bool LooksLikePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
            return false;
        if (path.Contains('=') && !path.Contains('\\') && !path.Contains('/'))
            return false;

        if (path.Contains(Path.DirectorySeparatorChar)
            || path.Contains(Path.AltDirectorySeparatorChar)
            || (path.Length >= 2 && char.IsLetter(path[0]) && path[1] == ':')
            || path.StartsWith("\\\\", StringComparison.Ordinal))
        {
            return true;
        }

        var ext = Path.GetExtension(path);
        return ext.Equals(".txt", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".psetup", StringComparison.OrdinalIgnoreCase)
            || ext.Equals(".json", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// A file in which every line is bad or commented yields an empty list.
    /// </summary>
    public static IReadOnlyList<PageSetupRecord> ParseContent(string content)
    {
        var list = new List<PageSetupRecord>();
        foreach (var rawLine in SplitLines(content))
        {
            if (TryParseLine(rawLine, out var rec))
                list.Add(rec);
        }

        return list;
    }

    public static bool TryParseLine(string line, out PageSetupRecord record)
    {
        record = new PageSetupRecord();
        var t = line.Trim();
        if (string.IsNullOrEmpty(t) || t.StartsWith('#'))
            return false;

        if (t.StartsWith('{'))
            return TryParseJsonLite(t, out record);

        return TryParsePipeLine(t, out record);
    }

    /// <summary>
    /// Accepts NAME=paper|orient[|scale] or, without a usable '=', NAME|paper|orient[|scale], where
    /// the first pipe ends the name. For Office=A4|L|100 the name is Office and the parts are A4, L
    /// and 100; parts past the third are ignored.
    /// </summary>
    public static bool TryParsePipeLine(string text, out PageSetupRecord record)
    {
        record = new PageSetupRecord();
        string name;
        string rest;

        var eq = text.IndexOf('=');
        // eq > 0 means a leading '=' is not a separator; =A4|L falls to the pipe branch with name
        // =A4 and only one remaining part, so it fails.
        if (eq > 0)
        {
            name = text[..eq].Trim();
            rest = text[(eq + 1)..].Trim();
        }
        else
        {
            var parts0 = text.Split('|', 2, StringSplitOptions.TrimEntries);
            if (parts0.Length < 2)
                return false;
            name = parts0[0];
            rest = parts0[1];
        }

        if (string.IsNullOrEmpty(name))
            return false;

        var parts = rest.Split('|', StringSplitOptions.TrimEntries);
        if (parts.Length < 2)
            return false;

        if (!PageSetupCommand.TryParsePaperSize(parts[0], out var paper))
            return false;
        if (!PageSetupCommand.TryParseOrientation(parts[1], out var landscape))
            return false;

        double? scale = null;
        // An empty third part, as in A=A4|L|, leaves the scale unset rather than failing.
        if (parts.Length >= 3 && !string.IsNullOrWhiteSpace(parts[2]))
        {
            // A scale the parser accepts but reports as null is still rejected, since a written
            // third part must give a number.
            if (!PageSetupCommand.TryParseScale(parts[2], out var s) || s is null)
                return false;
            scale = s;
        }

        record = new PageSetupRecord
        {
            Name = name,
            PaperSize = paper,
            Landscape = landscape,
            Scale = scale,
        };
        return true;
    }

    /// <summary>
    /// Matches one object with keys in the fixed order name, paper, orient and optional scale,
    /// case-insensitively; any other order fails, and text after the closing brace is ignored
    /// because the pattern is not anchored. Example:
    /// {"name":"P1","paper":"A4","orient":"L","scale":50} gives scale 50.
    /// </summary>
    public static bool TryParseJsonLite(string text, out PageSetupRecord record)
    {
        record = new PageSetupRecord();
        var m = JsonLiteRegex.Match(text);
        if (!m.Success)
            return false;

        var name = m.Groups["name"].Value.Trim();
        if (string.IsNullOrEmpty(name))
            return false;

        if (!PageSetupCommand.TryParsePaperSize(m.Groups["paper"].Value, out var paper))
            return false;
        if (!PageSetupCommand.TryParseOrientation(m.Groups["orient"].Value, out var landscape))
            return false;

        double? scale = null;
        if (m.Groups["scale"].Success && !string.IsNullOrWhiteSpace(m.Groups["scale"].Value))
        {
            // The pattern allows a minus sign, so zero and negative scales are turned away here;
            // the scale must be a bare number, not a quoted string.
            if (!double.TryParse(
                    m.Groups["scale"].Value,
                    NumberStyles.Float,
                    CultureInfo.InvariantCulture,
                    out var s) || s <= 0)
            {
                return false;
            }

            scale = s;
        }

        record = new PageSetupRecord
        {
            Name = name,
            PaperSize = paper,
            Landscape = landscape,
            Scale = scale,
        };
        return true;
    }

    private static string NormalizeInline(string input) =>
        input.Replace(';', '\n');

    /// <summary>
    /// StringReader splits on \r\n, \n and \r alike; lines are yielded lazily.
    /// </summary>
    private static IEnumerable<string> SplitLines(string content)
    {
        using var reader = new StringReader(content);
        for (var line = reader.ReadLine(); line is not null; line = reader.ReadLine())
            yield return line;
    }

    /// <summary>
    /// The named groups feed TryParseJsonLite; captured values cannot contain double quotes.
    /// </summary>
    private static readonly Regex JsonLiteRegex = new(
        """
        \{\s*"name"\s*:\s*"(?<name>[^"]+)"\s*,\s*"paper"\s*:\s*"(?<paper>[^"]+)"\s*,\s*"orient"\s*:\s*"(?<orient>[^"]+)"\s*(?:,\s*"scale"\s*:\s*(?<scale>-?\d+(?:\.\d+)?))?\s*\}
        """,
        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
}
