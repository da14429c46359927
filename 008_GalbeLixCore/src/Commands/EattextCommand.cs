/*
 * Extracts block attribute values into a new table in two steps: a typed block name, then a
 * clicked point. CaptureBlockName finds the definition, its attdefs and the block's inserts among
 * the active entities, and works out the tag list. It keeps the name, tags and inserts in fields
 * and switches the phase. OnPoint hands that state to ApplyExtractedTable. ApplyExtractedTable
 * looks the definition up again, builds a table with a header row of tags and one row per insert,
 * applies the current style and lineweight, and adds the table with undo. Start clears all the
 * state so each run begins from the name prompt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Commands;

/// <summary>
/// EATTEXT — Attribute EXTraction của AutoCAD.
///
/// Pipeline:
///   1. User pick block name.
///   2. Sample: collect tags từ attdefs của block definition (không có ATTDEF thì lấy từ AttributeValues của inserts).
///   3. Query inserts của block trong active construct.
///   4. Click chỉ điểm chèn bảng (1 điểm = góc trên-trái để nhìn thấy table).
///   5. TableCommand.NewTable với rows = insertCount + 1 header, cols = tags.Count.
///   6. Cell[0, i] = tag name; cell[1+k, i] = AttributeValues[tag] của insert k.
///
/// Layout: rows = header + N inserts (chiều dọc = có thể đếm dễ); cols = tags.
/// </summary>
public sealed class EattextCommand : CadCommandBase
{
    /// <summary>
    /// Gates OnText and OnPoint: text is only acted on in BlockName, and points only in Insertion.
    /// </summary>
    private Phase _phase;
    private enum Phase { BlockName, Insertion }
    private string? _blockName;
    private IReadOnlyList<string>? _tags;
    private IReadOnlyList<CadBlockReference>? _inserts;

    public override string Name => "EATTEXT";

    public override void Start(CommandContext ctx)
    {
        _phase = Phase.BlockName;
        _blockName = null;
        _tags = null;
        _inserts = null;
        Prompt = "Tên block:";
        ctx.Msg("EATTEXT — trích attribute từ block insert ra bảng CadTable");
    }

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        var trimmed = text.Trim();
        if (string.IsNullOrEmpty(trimmed))
        { ctx.Msg("EATTEXT: cần tên block."); return CommandResult.Continue; }
        // In the Insertion phase, typed text is ignored and only a clicked point moves the command
        // forward.
        return _phase switch { Phase.BlockName => CaptureBlockName(ctx, trimmed), _ => CommandResult.Continue };
    }

    public override CommandResult OnPoint(Vec2 point, CommandContext ctx)
    {
        // A click before a usable block has been captured does nothing, so the command keeps
        // waiting.
        if (_phase != Phase.Insertion || _blockName is null || _tags is null || _inserts is null)
            return CommandResult.Continue;

        return ApplyExtractedTable(ctx, point, _blockName, _tags, _inserts);
    }

    /// <summary>
    /// Enter cancels in either phase, so no table is made.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Cancelled;

    private CommandResult CaptureBlockName(CommandContext ctx, string blockName)
    {
        if (!ctx.Document.Blocks.TryGetValue(blockName, out var def))
        {
            ctx.Msg($"EATTEXT: không có block '{blockName}'.");
            return CommandResult.Continue;
        }

        var attdefs = AttsyncCommand.CollectAttdefs(def);
        var inserts = AttsyncCommand.FindInserts(ctx.Document.ActiveEntities, blockName);
        // The stored name is the definition's own Name, not the typed text, and
        // ApplyExtractedTable looks the definition up again with it.
        var resolvedName = def.Name;
        var tags = CollectTags(attdefs, inserts);

        // With no inserts or no tags the command ends as Completed without building a table or
        // entering the Insertion phase.
        if (inserts.Count == 0)
        {
            ctx.Msg($"EATTEXT: block {resolvedName} — 0 inserts trong construct active.");
            return CommandResult.Completed;
        }

        if (tags.Count == 0)
        {
            ctx.Msg($"EATTEXT: block {resolvedName} — {inserts.Count} inserts, " +
                    $"0 tag; không có ATTDEF hoặc AttributeValues.");
            return CommandResult.Completed;
        }

        // The fields are set only after both counts are non-zero, which is what lets OnPoint's
        // null guard pass.
        _blockName = resolvedName;
        _tags = tags;
        _inserts = inserts;
        _phase = Phase.Insertion;
        Prompt = "Chỉ góc chèn bảng (góc trên-trái):";
        ctx.Msg($"EATTEXT: block {resolvedName} — {inserts.Count} inserts, {tags.Count} tag; chọn điểm chèn bảng.");
        return CommandResult.Continue;
    }

    public static IReadOnlyList<string> CollectTags(
        IReadOnlyList<CadAttributeDef> attdefs,
        IReadOnlyList<CadBlockReference> inserts)
    {
        // When attdefs exist they alone fix the columns, in attdef order, with blank tags dropped
        // and no de-duplication.
        if (attdefs.Count > 0)
        {
            return attdefs.Select(a => a.Tag)
                          .Where(t => !string.IsNullOrWhiteSpace(t))
                          .ToList();
        }

        // Fallback: the union of all inserts' keys, de-duplicated and sorted ignoring case.
        // Inserts with keys {B, a} and {A, c} give B, a, A, c; Distinct keeps B, a, c, and sorting
        // gives a, B, c.
        return inserts.SelectMany(i => i.AttributeValues.Keys)
                      .Where(t => !string.IsNullOrWhiteSpace(t))
                      .Distinct(StringComparer.OrdinalIgnoreCase)
                      .OrderBy(t => t, StringComparer.OrdinalIgnoreCase)
                      .ToList();
    }

    public static string ResolveAttributeValue(
        CadBlockReference insert,
        string tag,
        IReadOnlyList<CadAttributeDef> attdefs)
    {
        // The insert's own value wins. Otherwise the first attdef whose tag matches ignoring case
        // supplies its DefaultValue, and with neither the cell gets an empty string.
        if (insert.AttributeValues.TryGetValue(tag, out var value))
            return value;

        return attdefs.FirstOrDefault(a => string.Equals(a.Tag, tag, StringComparison.OrdinalIgnoreCase))?.DefaultValue ?? "";
    }

    public static CadTable BuildTable(
        Vec2 insertion,
        IReadOnlyList<string> tags,
        IReadOnlyList<CadBlockReference> inserts,
        IReadOnlyList<CadAttributeDef> attdefs,
        Guid layerId,
        Guid levelId)
    {
        // One extra row for the header. For example, 3 inserts and 2 tags give a 4×2 table.
        int rows = inserts.Count + 1;
        int cols = tags.Count;
        var table = TableCommand.NewTable(insertion, rows, cols, 1000.0, 500.0, layerId, levelId);
        for (int c = 0; c < tags.Count; c++)
            table.SetCell(0, c, tags[c]);
        for (int r = 0; r < inserts.Count; r++)
            for (int c = 0; c < tags.Count; c++)
            {
                string value = ResolveAttributeValue(inserts[r], tags[c], attdefs);
                // The r + 1 offset skips the header row filled just above.
                table.SetCell(r + 1, c, value);
            }
        return table;
    }

    /// <summary>EATTEXT: trích attribute từ block insert ra bảng CadTable (có undo).</summary>
    public static CommandResult ApplyExtractedTable(
        CommandContext ctx,
        Vec2 insertion,
        string blockName,
        IReadOnlyList<string> tags,
        IReadOnlyList<CadBlockReference> inserts)
    {
        // If the definition can no longer be found by name when the point is clicked, the command
        // is cancelled and nothing is added.
        if (!ctx.Document.Blocks.TryGetValue(blockName, out var def))
        {
            ctx.Msg($"EATTEXT: không có block '{blockName}'.");
            return CommandResult.Cancelled;
        }
        var attdefs = AttsyncCommand.CollectAttdefs(def);
        var table = BuildTable(insertion, tags, inserts, attdefs,
            ctx.Document.CurrentLayerId, ctx.Document.ActiveLevelId);
        // Style and lineweight are set before AddWithUndo, so the added entity already carries
        // them.
        TableStyleCommand.ApplyCurrentStyle(table, ctx);
        LweightCommand.ApplyCurrentLineweight(table, ctx);
        ctx.AddWithUndo(table, "EATTEXT");
        ctx.Msg($"EATTEXT: block {blockName} — {inserts.Count} inserts, {tags.Count} tag; bảng {table.Rows}×{table.Cols}.");
        return CommandResult.Completed;
    }
}
