/*
 * Manages attribute definitions inside one block definition through a phase-driven prompt:
 * BlockName, then Option, then OldTag and NewTag. OnText sends trimmed input to the handler for
 * the current phase. OnEnter lists blocks in the first phase, completes in Option and cancels
 * during a tag rename. Option L lists the attdefs, S delegates to AttsyncCommand.SyncBlockByName,
 * and T starts a rename. The rename ends in RenameTag, which changes the definition's tag, re-keys
 * the matching attribute values on every insert of that block, and pushes one undo entry.
 * _blockName and _oldTag carry state between phases, and Start resets both.
 */
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

/// <summary>BATTMAN — quản lý attribute definition trong block def.</summary>
public sealed class BattmanCommand : CadCommandBase
{
    private enum Phase { BlockName, Option, OldTag, NewTag }

    /// <summary>
    /// Drives the dispatch in OnText and OnEnter. Only Start, EnterBlock, BeginTagRename and
    /// HandleOldTag change it.
    /// </summary>
    private Phase _phase;
    /// <summary>
    /// Holds the dictionary key returned by ResolveBlockName, not necessarily the typed text, so
    /// later Blocks lookups by key succeed.
    /// </summary>
    private string? _blockName;
    /// <summary>
    /// Holds the tag exactly as stored on the definition, not as typed. It is set only in
    /// HandleOldTag.
    /// </summary>
    private string? _oldTag;

    public override string Name => "BATTMAN";

    public override void Start(CommandContext ctx)
    {
        // Resets all three fields so a rerun never continues a previous block or rename.
        _phase = Phase.BlockName;
        _blockName = null;
        _oldTag = null;
        Prompt = BlockNamePrompt();
        ctx.Msg("BATTMAN — quản lý attribute definition trong block (List / Sync / Tag rename)");
    }

    public override CommandResult OnEnter(CommandContext ctx) => _phase switch
    {
        Phase.BlockName => ListBlocksWithAttributes(ctx),
        Phase.Option => CommandResult.Completed,
        Phase.OldTag or Phase.NewTag => CommandResult.Cancelled,
        _ => CommandResult.Continue,
    };

    public override CommandResult OnText(string text, CommandContext ctx)
    {
        // Handlers receive input that is already trimmed.
        string input = text.Trim();
        return _phase switch
        {
            Phase.BlockName => HandleBlockName(ctx, input),
            Phase.Option => HandleOption(ctx, input),
            Phase.OldTag => HandleOldTag(ctx, input),
            Phase.NewTag => HandleNewTag(ctx, input),
            _ => CommandResult.Continue,
        };
    }

    private CommandResult HandleBlockName(CommandContext ctx, string input)
    {
        // Empty input, "?" and "*" list the blocks that have attdefs and leave the phase at
        // BlockName.
        if (string.IsNullOrEmpty(input) || input == "?" || input == "*")
            return ListBlocksWithAttributes(ctx);

        // A true result guarantees resolved is non-null. With input such as "Door L", the block is
        // entered and option L runs right away.
        if (TryResolveBlockAndOption(ctx.Document, input, out string? resolved, out string option))
        {
            EnterBlock(ctx, resolved!);
            if (!string.IsNullOrEmpty(option))
                return HandleOption(ctx, option);
            return CommandResult.Continue;
        }

        ctx.Msg($"BATTMAN: không có block '{input.Trim()}'.");
        return CommandResult.Continue;
    }

    private CommandResult HandleOption(CommandContext ctx, string input)
    {
        if (string.IsNullOrEmpty(input) || _blockName == null)
            return CommandResult.Continue;

        if (!TryParseOption(input, out char opt))
        {
            ctx.Msg("BATTMAN: dùng L (List), S (Sync), hoặc T (Tag rename).");
            return CommandResult.Continue;
        }

        return opt switch
        {
            'L' => ListAttributes(ctx, _blockName),
            'S' => SyncBlock(ctx, _blockName),
            'T' => BeginTagRename(ctx),
            _ => CommandResult.Continue,
        };
    }

    private CommandResult HandleOldTag(CommandContext ctx, string input)
    {
        // NormalizeTag's result is checked for emptiness here, before any lookup.
        string oldTag = AttdefCommand.NormalizeTag(input);
        if (string.IsNullOrEmpty(oldTag))
        {
            ctx.Msg("BATTMAN: tag cũ không được rỗng.");
            return CommandResult.Continue;
        }

        // The block is looked up again by its key. If it is gone, the whole command cancels rather
        // than re-prompting.
        if (_blockName == null || !ctx.Document.Blocks.TryGetValue(_blockName, out BlockDefinition? def))
        {
            ctx.Msg("BATTMAN: block không còn tồn tại.");
            return CommandResult.Cancelled;
        }

        CadAttributeDef? existing = FindAttdefByTag(def, oldTag);
        if (existing == null)
        {
            ctx.Msg($"BATTMAN: không có tag '{oldTag}' trong block {_blockName}.");
            return CommandResult.Continue;
        }

        // Keeps the definition's casing, so typing "door" against a stored "DOOR" carries "DOOR"
        // into the rename.
        _oldTag = existing.Tag;
        _phase = Phase.NewTag;
        Prompt = "Tag mới:";
        return CommandResult.Continue;
    }

    private CommandResult HandleNewTag(CommandContext ctx, string input)
    {
        if (_blockName == null || _oldTag == null)
            return CommandResult.Cancelled;

        string newTag = AttdefCommand.NormalizeTag(input);
        if (string.IsNullOrEmpty(newTag))
        {
            ctx.Msg("BATTMAN: tag mới không được rỗng.");
            return CommandResult.Continue;
        }

        // If RenameTag returns Continue, for example on a tag conflict, the phase stays NewTag and
        // the next text is tried as another new tag.
        return RenameTag(ctx, _blockName, _oldTag, newTag);
    }

    // --- Phase logic ---

    private void EnterBlock(CommandContext ctx, string blockName)
    {
        _blockName = blockName;
        _phase = Phase.Option;
        Prompt = OptionPrompt();
        // The indexer is safe here because blockName comes from ResolveBlockName, which only
        // returns existing keys.
        var attdefs = CollectAttdefs(ctx.Document.Blocks[blockName]);
        ctx.Msg($"BATTMAN: block {blockName} — {attdefs.Count} attdef.");
    }

    private CommandResult BeginTagRename(CommandContext ctx)
    {
        _phase = Phase.OldTag;
        _oldTag = null;
        Prompt = "Tag cũ:";
        ctx.Msg("BATTMAN: đổi tên tag trên CadAttributeDef trong block def.");
        return CommandResult.Continue;
    }

    // --- Pure helpers (unit-testable) ---

    public static string BlockNamePrompt() =>
        "Tên block (Enter/? = liệt kê block có ATTDEF):";

    public static string OptionPrompt() =>
        "BATTMAN [L]ist / [S]ync / [T]ag rename:";

    /// <summary>
    /// Only the first word is read, case-insensitively. "sync now" gives 'S', and "rename" gives
    /// 'T'. Anything else returns false with option set to '\0'.
    /// </summary>
    public static bool TryParseOption(string? input, out char option)
    {
        option = '\0';
        if (string.IsNullOrWhiteSpace(input)) return false;

        string token = input.Trim();
        int space = token.IndexOf(' ');
        if (space >= 0) token = token[..space];

        if (token.Equals("L", StringComparison.OrdinalIgnoreCase) ||
            token.Equals("LIST", StringComparison.OrdinalIgnoreCase)) { option = 'L'; return true; }
        if (token.Equals("S", StringComparison.OrdinalIgnoreCase) ||
            token.Equals("SYNC", StringComparison.OrdinalIgnoreCase)) { option = 'S'; return true; }
        if (token.Equals("T", StringComparison.OrdinalIgnoreCase) ||
            token.Equals("TAG", StringComparison.OrdinalIgnoreCase) ||
            token.Equals("RENAME", StringComparison.OrdinalIgnoreCase)) { option = 'T'; return true; }

        return false;
    }

    /// <summary>Resolve block case-insensitively (OB-08 / IC-02).</summary>
    public static string? ResolveBlockName(ProjectDocument doc, string? name)
    {
        if (string.IsNullOrWhiteSpace(name)) return null;
        string trimmed = name.Trim();
        // A direct key lookup on the trimmed name is tried first. On a hit, the trimmed input
        // itself is returned as the key.
        if (doc.Blocks.TryGetValue(trimmed, out BlockDefinition? blk))
            return trimmed;

        // The fallback compares, case-insensitively, against both each key and each definition's
        // Name. It returns the key of the first match in enumeration order.
        foreach (var kv in doc.Blocks)
        {
            if (string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(kv.Value.Name, name, StringComparison.OrdinalIgnoreCase))
                return kv.Key;
        }

        return null;
    }

    /// <summary>Parse <c>block</c> or <c>block option</c>.</summary>
    public static bool TryResolveBlockAndOption(
        ProjectDocument doc,
        string? input,
        out string? blockName,
        out string optionText)
    {
        blockName = null;
        optionText = "";
        string trimmed = (input ?? "").Trim();
        if (string.IsNullOrEmpty(trimmed)) return false;

        // The whole input is tried as a block name first, so a name containing spaces can resolve.
        // Only after that is the input split at the first space. For example, "Door S" yields
        // block "Door" and optionText "S".
        blockName = ResolveBlockName(doc, trimmed);
        if (blockName != null)
            return true;

        int space = trimmed.IndexOf(' ');
        if (space < 0) return false;

        string first = trimmed[..space].Trim();
        string rest = trimmed[(space + 1)..].Trim();
        blockName = ResolveBlockName(doc, first);
        if (blockName != null)
        {
            optionText = rest;
            return true;
        }

        return false;
    }

    /// <summary>Delegates to <see cref="AttsyncCommand.CollectAttdefs"/> so both commands agree.</summary>
    public static IReadOnlyList<CadAttributeDef> CollectAttdefs(BlockDefinition? def) =>
        AttsyncCommand.CollectAttdefs(def);

    /// <summary>Block defs that contain at least one CadAttributeDef (sorted by name).</summary>
    public static IReadOnlyList<string> ListBlockNamesWithAttributes(ProjectDocument doc) => doc.Blocks
        .Where(kv => CollectAttdefs(kv.Value).Count > 0)
        .Select(kv => kv.Value.Name)
        .OrderBy(n => n, StringComparer.OrdinalIgnoreCase)
        .ToList();

    /// <summary>Case-insensitive tag lookup on the normalized tag.</summary>
    public static CadAttributeDef? FindAttdefByTag(BlockDefinition? def, string? tag)
    {
        // The tag is normalized before comparing. An empty normalized tag matches nothing, and the
        // first case-insensitive match wins.
        string normalized = AttdefCommand.NormalizeTag(tag);
        if (string.IsNullOrEmpty(normalized)) return null;
        return CollectAttdefs(def).FirstOrDefault(a =>
            string.Equals(a.Tag, normalized, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>True if <paramref name="tag"/> exists on any attdef except <paramref name="except"/>.</summary>
    public static bool TagExists(BlockDefinition? def, string? tag, CadAttributeDef? except = null)
    {
        // except is compared by reference, so the attdef being renamed never counts as a conflict
        // with itself.
        string normalized = AttdefCommand.NormalizeTag(tag);
        if (string.IsNullOrEmpty(normalized)) return false;
        return CollectAttdefs(def).Any(a =>
            !ReferenceEquals(a, except) &&
            string.Equals(a.Tag, normalized, StringComparison.OrdinalIgnoreCase));
    }

    public static string FormatAttributeLine(CadAttributeDef attdef)
    {
        return $"{attdef.Tag} — prompt \"{attdef.Prompt}\" — mặc định \"{attdef.DefaultValue}\"";
    }

    public static CommandResult ListBlocksWithAttributes(CommandContext ctx)
    {
        IReadOnlyList<string> names = ListBlockNamesWithAttributes(ctx.Document);

        if (names.Count == 0)
        {
            ctx.Msg("BATTMAN: không có block nào chứa ATTDEF.");
            return CommandResult.Continue;
        }

        ctx.Msg($"BATTMAN: {names.Count} block có ATTDEF:");
        foreach (string name in names)
        {
            // The definition is found by its Name, which need not match its dictionary key.
            int count = CollectAttdefs(ctx.Document.Blocks.Values.First(b => b.Name == name)).Count;
            ctx.Msg($"  {name} ({count} attdef)");
        }

        return CommandResult.Continue;
    }

    /// <summary>Liệt kê attribute definition trên block def (giống AutoCAD -BATTMAN List).</summary>
    public static CommandResult ListAttributes(CommandContext ctx, string blockName)
    {
        // blockName is a dictionary key here, as set by EnterBlock.
        if (!ctx.Document.Blocks.TryGetValue(blockName, out BlockDefinition? def))
        {
            ctx.Msg($"BATTMAN: không có block '{blockName}'.");
            return CommandResult.Continue;
        }

        IReadOnlyList<CadAttributeDef> attdefs = CollectAttdefs(def);
        string defName = def.Name;

        // A block with no attdefs still completes the command after its report.
        if (attdefs.Count == 0)
        {
            ctx.Msg($"BATTMAN: block {defName} — 0 attdef.");
            return CommandResult.Completed;
        }

        ctx.Msg($"BATTMAN: block {defName} — {attdefs.Count} attdef:");
        foreach (CadAttributeDef attdef in attdefs)
            ctx.Msg("  " + FormatAttributeLine(attdef));

        return CommandResult.Completed;
    }

    /// <summary>Đồng bộ attdef từ block def sang mọi INSERT — delegates to ATTSYNC (AC0: identical semantics).</summary>
    public static CommandResult SyncBlock(CommandContext ctx, string blockName)
    {
        CommandResult result = AttsyncCommand.SyncBlockByName(ctx, blockName);
        // A Continue result from ATTSYNC is passed back without a redraw. Every other result
        // redraws first.
        if (result == CommandResult.Continue)
            return result;
        ctx.Redraw();
        return result;
    }

    /// <summary>Đổi tag trên drawing def attdef (pure; không đụng INSERT). 1 = đổi, 0 = no-op, -1 = conflict tag mới.</summary>
    public static int RenameTagOnDefinition(
        BlockDefinition def,
        string oldTag,
        string? newTag,
        out CadAttributeDef? renamed)
    {
        // Returns 1 when renamed and -1 when another attdef already has the new tag. It returns 0
        // when the old tag is missing or the new tag normalizes to empty.
        renamed = FindAttdefByTag(def, oldTag);
        if (renamed == null) return 0;

        string normalized = AttdefCommand.NormalizeTag(newTag);
        if (string.IsNullOrEmpty(normalized)) return 0;

        // A case-only change, such as "door" to "DOOR", still rewrites Tag but returns 0.
        if (string.Equals(renamed.Tag, normalized, StringComparison.OrdinalIgnoreCase))
        {
            renamed.Tag = normalized; // preserve display case only
            return 0;
        }

        // On a conflict the definition is left unchanged.
        if (TagExists(def, normalized, except: renamed))
            return -1;

        renamed.Tag = normalized;
        return 1;
    }

    /// <summary>Đổi key trên từng INSERT nếu còn giá trị cũ — không đụng khi insert chỉ có tag mới.</summary>
    public static int RenameTagOnInserts(
        IEnumerable<CadBlockReference> inserts,
        string oldTag,
        string newTag)
    {
        // Counts only the inserts whose dictionary actually changed, as reported by
        // TryRenameAttributeKey.
        int changed = 0;
        foreach (CadBlockReference insert in inserts)
        {
            if (TryRenameAttributeKey(insert.AttributeValues, oldTag, newTag))
                changed++;
        }

        return changed;
    }

    /// <summary>Rename dictionary key (case-insensitive old lookup). If new tag is already a different key, the old key is dropped.</summary>
    public static bool TryRenameAttributeKey(
        Dictionary<string, string> values,
        string oldTag,
        string newTag)
    {
        // Scans the keys so the stored key is found whatever its case. The first match in
        // enumeration order wins.
        string? existingKey = null;
        foreach (string key in values.Keys)
        {
            if (string.Equals(key, oldTag, StringComparison.OrdinalIgnoreCase))
            {
                existingKey = key;
                break;
            }
        }

        if (existingKey == null) return false; // no rename; insert uses new tag or lacks tag

        // A case-only rename re-keys the entry to the new casing. An exactly equal key returns
        // false and changes nothing.
        if (string.Equals(existingKey, newTag, StringComparison.OrdinalIgnoreCase))
        {
            if (!string.Equals(existingKey, newTag, StringComparison.Ordinal))
            {
                string value = values[existingKey];
                values.Remove(existingKey);
                values[newTag] = value;
                return true;
            }

            return false;
        }

        // If the new tag is already a different key, the old entry is dropped and the existing
        // new-tag value is kept. For example, {A:"1", B:"2"} renamed from A to B becomes {B:"2"}.
        if (values.Keys.Any(k => string.Equals(k, newTag, StringComparison.OrdinalIgnoreCase)))
        {
            values.Remove(existingKey);
            return true;
        }

        // The normal case moves the value under the new key.
        string transferValue = values[existingKey];
        values.Remove(existingKey);
        values[newTag] = transferValue;
        return true;
    }

    /// <summary>Đổi tag + đồng bộ attr cũ trên INSERT.</summary>
    public static CommandResult RenameTag(CommandContext ctx, string blockName, string oldTag, string newTag)
    {
        if (!ctx.Document.Blocks.TryGetValue(blockName, out BlockDefinition? def))
        {
            ctx.Msg($"BATTMAN: không có block '{blockName}'.");
            return CommandResult.Continue;
        }

        string normalizedOld = AttdefCommand.NormalizeTag(oldTag);
        string normalizedNew = AttdefCommand.NormalizeTag(newTag);
        if (string.IsNullOrEmpty(normalizedOld) || string.IsNullOrEmpty(normalizedNew))
        {
            ctx.Msg("BATTMAN: tag không hợp lệ.");
            return CommandResult.Continue;
        }

        CadAttributeDef? target = FindAttdefByTag(def, normalizedOld);
        if (target == null)
        {
            ctx.Msg($"BATTMAN: không có tag '{normalizedOld}' trong block {def.Name}.");
            return CommandResult.Continue;
        }

        // Both checks together amount to an exact ordinal match, so only an identical tag is a
        // no-op. A case-only difference goes on to the rename.
        if (string.Equals(target.Tag, normalizedNew, StringComparison.OrdinalIgnoreCase)
            && string.Equals(target.Tag, normalizedNew, StringComparison.Ordinal))
        {
            ctx.Msg($"BATTMAN: tag đã là '{normalizedNew}' — không đổi.");
            return CommandResult.Completed;
        }

        // A conflict returns Continue, so in the interactive flow the user stays in the NewTag
        // phase.
        if (TagExists(def, normalizedNew, except: target))
        {
            ctx.Msg($"BATTMAN: tag '{normalizedNew}' đã tồn tại trong block {def.Name}.");
            return CommandResult.Continue;
        }

        // Inserts are matched by the definition's Name within ActiveEntities. The list fixes the
        // set used both for the rename and for undo.
        var inserts = AttsyncCommand.FindInserts(ctx.Document.ActiveEntities, def.Name).ToList();
        string beforeTag = target.Tag;
        // Each insert's values are cloned before anything changes, so undo can restore the exact
        // earlier dictionaries.
        var beforeInserts = inserts
            .Select(i => (i, AttsyncCommand.CloneAttributeValues(i.AttributeValues)))
            .ToList();

        // The definition is renamed first. The inserts are then re-keyed from beforeTag, the
        // definition's stored casing.
        target.Tag = normalizedNew;
        int insertChanged = RenameTagOnInserts(inserts, beforeTag, normalizedNew);

        ctx.Undo.Push(new Undo.LambdaUndo("BATTMAN",
            undo: () =>
            {
                target.Tag = beforeTag;
                // A fresh clone is assigned each time, so later edits never alter the saved
                // snapshot and undo can repeat.
                foreach ((CadBlockReference insert, Dictionary<string, string> before) in beforeInserts)
                    insert.AttributeValues = AttsyncCommand.CloneAttributeValues(before);
                ctx.Redraw();
            },
            redo: () =>
            {
                target.Tag = normalizedNew;
                foreach ((CadBlockReference insert, Dictionary<string, string> before) in beforeInserts)
                {
                    // Redo restores the pre-rename snapshot and then re-runs the key rename, which
                    // reproduces the state right after the first run.
                    insert.AttributeValues = AttsyncCommand.CloneAttributeValues(before);
                    TryRenameAttributeKey(insert.AttributeValues, beforeTag, normalizedNew);
                }

                ctx.Redraw();
            }));

        ctx.Msg($"BATTMAN: đổi tag '{beforeTag}' → '{normalizedNew}' trên block {def.Name}"
            + (insertChanged > 0 ? $" ({insertChanged} insert cập nhật)." : "."));
        ctx.Redraw();
        return CommandResult.Completed;
    }
}
