/*
 * ATTOUT collects block inserts and turns their attribute values into a Tab-delimited table with a
 * HANDLE column, a BLOCKNAME column, and one column for each tag found across all of them. It
 * writes the table through the context's ExportTextFile hook, or prints it as messages when no
 * hook is wired. ATTIN reads such a table back, through ImportTextFile or straight from disk, and
 * parses it into AttInRow records. It writes values only onto inserts in the active space whose Id
 * and block name both match a row, and only for tags the insert or its block already knows. The
 * before and after values of every changed insert go into a single undo entry. Both commands use
 * the same two header constants, so a file written by ATTOUT passes the ATTIN header check.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// <c>ATTOUT</c> — export attributes of selected block inserts to Tab-delimited text.
/// </summary>
public sealed class AttOutCommand : CadCommandBase
{
    public override string Name => "ATTOUT";

    public const string HandleColumn = "HANDLE";
    public const string BlockColumn = "BLOCKNAME";

    /// <summary>
    /// Filled once in Start and read by OnText and OnEnter. An empty list means Start found no
    /// inserts, and any later input cancels the command.
    /// </summary>
    private List<CadBlockReference> _inserts = [];

    public override void Start(CommandContext ctx)
    {
        // The inserts are fixed at Start, so changing the selection afterwards does not change
        // which inserts are exported.
        _inserts = CollectInserts(ctx.Document);
        if (_inserts.Count == 0)
        {
            ctx.Msg("ATTOUT: không có block insert nào trong không gian đang mở.");
            Prompt = "";
            return;
        }

        Prompt = "Đường dẫn file (.txt):";
        ctx.Msg($"ATTOUT — {_inserts.Count} insert; nhập đường dẫn file Tab-delimited.");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        if (_inserts.Count == 0)
        {
            return CommandResult.Cancelled;
        }
        return Export(ctx, _inserts, text);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        if (_inserts.Count == 0)
        {
            return CommandResult.Cancelled;
        }
        if (ctx.ExportTextFile is null)
        {
            // Nothing to write to and no dialog host → echo the built table instead.
            return Export(ctx, _inserts, "");
        }
        ctx.Msg("ATTOUT: nhập đường dẫn file .txt.");
        // When a file hook is wired, Enter alone keeps the command waiting for a typed path.
        return CommandResult.Continue;
    }

    /// <summary>Selected inserts, else every insert of the active space.</summary>
    public static List<CadBlockReference> CollectInserts(ProjectDocument doc)
    {
        // If the selection holds two inserts and a line, those two inserts are returned. If it
        // holds no inserts at all, every insert in the active space is used instead.
        var selected = doc.SelectedEntities().OfType<CadBlockReference>().ToList();
        return selected.Count > 0 ? selected : doc.ActiveEntities.OfType<CadBlockReference>().ToList();
    }

    /// <summary>Attdefs connected to a block (the block's own; unknown block → none).</summary>
    public static IReadOnlyList<CadAttributeDef> ResolveAttdefs(ProjectDocument doc, string blockName)
    {
        // Block attdefs only; modelspace attdefs never leak into inserts.
        return doc.Blocks.TryGetValue(blockName, out var block)
            ? AttsyncCommand.CollectAttdefs(block)
            : [];
    }

    /// <summary>Tags of every insert group, each tag once, in first-seen order.</summary>
    public static IReadOnlyList<string> CollectAllTags(ProjectDocument doc, IReadOnlyList<CadBlockReference> inserts)
    {
        var tags = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Grouping ignores case, so "Door" and "DOOR" look up attdefs once. The seen set also
        // ignores case and keeps the first spelling: groups giving TAG1, Tag2 and then tag2, TAG3
        // produce the columns TAG1, Tag2, TAG3.
        foreach (var group in inserts.GroupBy(i => i.BlockName, StringComparer.OrdinalIgnoreCase))
        {
            var defs = ResolveAttdefs(doc, group.Key);
            foreach (var tag in EattextCommand.CollectTags(defs, group.ToList()))
            {
                if (seen.Add(tag))
                {
                    tags.Add(tag);
                }
            }
        }
        return tags;
    }

    /// <summary>Tab-delimited export: <c>HANDLE</c> → <c>BLOCKNAME</c> → one column per tag.</summary>
    public static string FormatTabTable(ProjectDocument doc, IReadOnlyList<CadBlockReference> inserts)
    {
        var tags = CollectAllTags(doc, inserts);
        var sb = new StringBuilder();
        // These header names are the same constants that AttInCommand.TryParse requires in its
        // first two cells.
        sb.Append(HandleColumn).Append('\t').Append(BlockColumn);
        foreach (var tag in tags)
        {
            sb.Append('\t').Append(tag);
        }
        sb.Append('\n');

        foreach (var insert in inserts)
        {
            var defs = ResolveAttdefs(doc, insert.BlockName);
            // The Id written here is what ATTIN reads back with Guid.TryParse and matches against
            // inserts in the active space.
            sb.Append(insert.Id).Append('\t').Append(insert.BlockName);
            foreach (var tag in tags)
            {
                // Every row gets one cell for every column, including tags its own block does not
                // have, so all rows line up with the header.
                sb.Append('\t').Append(SanitizeCell(EattextCommand.ResolveAttributeValue(insert, tag, defs)));
            }
            sb.Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>Tabs and newlines inside a cell would corrupt the Tab-delimited layout.</summary>
    public static string SanitizeCell(string value) =>
        value.Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' ');

    public static CommandResult Export(CommandContext ctx, IReadOnlyList<CadBlockReference> inserts, string rawPath)
    {
        // The table is built before checking for a host, so the echo path shows the same content a
        // file would get.
        var table = FormatTabTable(ctx.Document, inserts);

        if (ctx.ExportTextFile is null)
        {
            // No file host wired — surface the table so at least it is visible.
            ctx.Msg(table.TrimEnd('\n'));
            ctx.Msg($"ATTOUT: {inserts.Count} insert (echo — App chưa wire ExportTextFile).");
            return CommandResult.Completed;
        }

        // An empty or whitespace path returns Continue, so the user can type another path without
        // restarting the command.
        var path = SaveAsCommand.NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(path))
        {
            ctx.Msg("ATTOUT: đường dẫn không hợp lệ.");
            return CommandResult.Continue;
        }
        if (!Path.HasExtension(path))
        {
            // A path with no extension gets one: "plan" becomes "plan.txt", while "plan.csv" is
            // left as typed.
            path += ".txt";
        }

        try
        {
            var dir = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(dir))
            {
                // Missing folders are created first. A bare name such as "out.txt" has an empty
                // directory part and skips this step.
                Directory.CreateDirectory(dir);
            }
            ctx.ExportTextFile(path, table);
            ctx.Msg($"ATTOUT: đã xuất {path} — {inserts.Count} insert.");
            return CommandResult.Completed;
        }
        catch (Exception ex)
        {
            // A write error ends the command (Completed), unlike an invalid path, which keeps the
            // prompt open.
            ctx.Msg("ATTOUT: lỗi — " + ex.Message);
            return CommandResult.Completed;
        }
    }
}

/// <summary>One ATTIN row: handle, declared block and tag → value assignments.</summary>
public sealed record AttInRow(Guid Handle, string BlockName, IReadOnlyDictionary<string, string> Values);

/// <summary>
/// <c>ATTIN</c> — re-import Tab-delimited attribute values onto block inserts.
/// </summary>
public sealed class AttInCommand : CadCommandBase
{
    public override string Name => "ATTIN";

    public override void Start(CommandContext ctx)
    {
        Prompt = "Đường dẫn file ATTOUT (.txt):";
        ctx.Msg("ATTIN — cập nhật attribute block từ file Tab-delimited");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var path = text.Trim();
        if (path.Length == 0)
        {
            ctx.Msg("ATTIN: cần đường dẫn file.");
            return CommandResult.Continue;
        }

        // Read and parse errors return Continue, so the user can try another path at the same
        // prompt.
        if (!TryReadContent(ctx, path, out var content, out var readError))
        {
            ctx.Msg(readError);
            return CommandResult.Continue;
        }

        if (!TryParse(content, out var rows, out var parseError))
        {
            ctx.Msg(parseError);
            return CommandResult.Continue;
        }

        // A valid header with no data rows ends the command without touching any insert or pushing
        // undo.
        if (rows.Count == 0)
        {
            ctx.Msg("ATTIN: file không có dòng dữ liệu nào.");
            return CommandResult.Completed;
        }
        return Apply(ctx, rows);
    }

    public override CommandResult OnEnter(CommandContext ctx)
    {
        ctx.Msg("ATTIN: cần đường dẫn file .txt do ATTOUT tạo ra.");
        // A path is required, so Enter alone cancels the command.
        return CommandResult.Cancelled;
    }

    public static bool TryReadContent(CommandContext ctx, string rawPath, out string content, out string error)
    {
        content = "";
        error = "";
        var path = SaveAsCommand.NormalizePath(rawPath);
        if (string.IsNullOrWhiteSpace(path))
        {
            error = "ATTIN: đường dẫn không hợp lệ.";
            return false;
        }
        try
        {
            // The host hook is used when it is wired; otherwise the file is read from disk.
            // Exceptions from either path become the returned error text.
            content = ctx.ImportTextFile is not null
                ? ctx.ImportTextFile(path)
                : File.ReadAllText(path);
            return true;
        }
        catch (Exception ex)
        {
            error = "ATTIN: lỗi đọc file — " + ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Parse a Tab-delimited ATTOUT table. The header must start with
    /// <c>HANDLE<Tab>BLOCKNAME</c>; further columns are attribute tags. Rows
    /// keep the declared <c>BLOCKNAME</c> — Apply skips a missing/mismatched insert.
    /// </summary>
    public static bool TryParse(string content, out List<AttInRow> rows, out string error)
    {
        rows = [];
        error = "";
        // Splitting on '\n' and then trimming '\r' accepts both LF and CRLF files. Blank lines are
        // dropped before the header is taken, so leading blank lines are tolerated.
        var lines = content
            .Split('\n')
            .Select(l => l.TrimEnd('\r'))
            .Where(l => l.Trim().Length > 0)
            .ToList();
        if (lines.Count == 0)
        {
            error = "ATTIN: file trống.";
            return false;
        }

        var header = lines[0].Split('\t');
        // Header cells are trimmed and compared without regard to case, so "handle\tBlockName" is
        // accepted.
        if (header.Length < 2
            || !header[0].Trim().Equals(AttOutCommand.HandleColumn, StringComparison.OrdinalIgnoreCase)
            || !header[1].Trim().Equals(AttOutCommand.BlockColumn, StringComparison.OrdinalIgnoreCase))
        {
            error = "ATTIN: dòng tiêu đề phải bắt đầu bằng HANDLE<Tab>BLOCKNAME.";
            return false;
        }

        // Tags are trimmed. If two columns share a tag, the later column overwrites the earlier
        // one in the row's dictionary.
        var tags = header.Skip(2).Select(t => t.Trim()).ToList();
        for (var i = 1; i < lines.Count; i++)
        {
            var cells = lines[i].Split('\t');
            // Lines with fewer than two cells cannot hold a handle and a block name, so they are
            // ignored.
            if (cells.Length < 2)
            {
                continue;
            }
            if (!Guid.TryParse(cells[0].Trim(), out var handle))
            {
                continue; // not a data row (stray text) → skip, relaxed parsing
            }

            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (var c = 0; c < tags.Count; c++)
            {
                if (tags[c].Length == 0)
                {
                    continue;
                }
                // Missing trailing cells become "", which clears that value on Apply. With tags A,
                // B, C and a row "guid\tBLK\tx", the row maps A=x, B="" and C="". Cells beyond the
                // tag count are ignored, and value cells are not trimmed.
                values[tags[c]] = 2 + c < cells.Length ? cells[2 + c] : "";
            }
            rows.Add(new AttInRow(handle, cells[1].Trim(), values));
        }
        return true;
    }

    /// <summary>
    /// A tag may exist on the insert or be declared by a block attdef; data for
    /// attributes not connected to the block is rejected.
    /// </summary>
    public static bool CanHoldTag(ProjectDocument doc, CadBlockReference insert, string tag) =>
        insert.AttributeValues.ContainsKey(tag)
        || AttOutCommand.ResolveAttdefs(doc, insert.BlockName).Any(a => string.Equals(a.Tag, tag, StringComparison.OrdinalIgnoreCase));

    public static CommandResult Apply(CommandContext ctx, IReadOnlyList<AttInRow> rows)
    {
        // Only inserts in the active space can be updated; rows are matched to them by Id.
        var inserts = ctx.Document.ActiveEntities.OfType<CadBlockReference>().ToDictionary(b => b.Id);
        var targets = new List<CadBlockReference>();
        var before = new List<Dictionary<string, string>>();
        var after = new List<Dictionary<string, string>>();
        var skipped = 0;
        var notConnected = 0;
        var changed = 0;

        foreach (var row in rows)
        {
            // A row is counted as skipped when its handle is not in the active space, or when the
            // insert's block name differs from the declared one, ignoring case.
            if (!inserts.TryGetValue(row.Handle, out var insert)
                || !string.Equals(insert.BlockName, row.BlockName, StringComparison.OrdinalIgnoreCase))
            {
                skipped++;
                continue;
            }

            // The copy is taken before any write to this insert, so undo restores its full
            // previous dictionary.
            var snapshot = new Dictionary<string, string>(insert.AttributeValues, StringComparer.OrdinalIgnoreCase);
            var rowChanged = false;
            foreach (var (tag, value) in row.Values)
            {
                if (!CanHoldTag(ctx.Document, insert, tag))
                {
                    // Unconnected attribute → skipped with a summary, not applied.
                    notConnected++;
                    continue;
                }
                // A value is written only when the tag is absent or the text differs by ordinal
                // comparison. The changed count is per value, not per insert.
                if (!insert.AttributeValues.TryGetValue(tag, out var current) || current != value)
                {
                    insert.AttributeValues[tag] = value;
                    changed++;
                    rowChanged = true;
                }
            }

            // Inserts whose values all matched already are left out of undo, so undo touches only
            // changed inserts.
            if (rowChanged)
            {
                targets.Add(insert);
                before.Add(snapshot);
                after.Add(new Dictionary<string, string>(insert.AttributeValues, StringComparer.OrdinalIgnoreCase));
            }
        }

        // When nothing changed, no undo entry is pushed.
        if (targets.Count == 0)
        {
            ctx.Msg($"ATTIN: không có giá trị nào thay đổi ({skipped} dòng không khớp handle/block).");
            return CommandResult.Completed;
        }

        // The values were already written in the loop above. The undo entry only swaps between the
        // stored before and after copies.
        ctx.Undo.Push(new LambdaUndo(
            "ATTIN",
            () => { RestoreValues(targets, before); ctx.Redraw(); },
            () => { RestoreValues(targets, after); ctx.Redraw(); }));
        ctx.Redraw();
        var tail = skipped > 0 ? $", {skipped} dòng không khớp" : "";
        if (notConnected > 0)
        {
            tail += $", {notConnected} tag không thuộc block";
        }
        ctx.Msg($"ATTIN: cập nhật {changed} giá trị trên {targets.Count} insert{tail}.");
        return CommandResult.Completed;
    }

    public static void RestoreValues(
        IReadOnlyList<CadBlockReference> targets,
        IReadOnlyList<Dictionary<string, string>> values)
    {
        // Targets and dictionaries are paired by index, stopping at the shorter list.
        for (var i = 0; i < targets.Count && i < values.Count; i++)
        {
            // A fresh copy is assigned each time, so later edits to the insert cannot alter the
            // stored snapshot, and undo or redo can be repeated.
            targets[i].AttributeValues = new Dictionary<string, string>(
                values[i], StringComparer.OrdinalIgnoreCase);
        }
    }
}
