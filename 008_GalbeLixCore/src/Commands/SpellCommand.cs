/*
 * Reports words that may be misspelled in text and attribute-definition entities, and finishes at
 * once without waiting for input. Targets are the selected text or attribute-definition entities
 * if any are selected, otherwise those among the document's active entities. Each entity's text is
 * split into letter runs and numbers, and each token is judged against a case-insensitive
 * dictionary. Suspect words are then tallied by how many entities contain them, and the tally is
 * printed sorted, with a total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using GalbeLix.Core.Entities;

namespace GalbeLix.Core.Commands;

/// <summary>
/// SPELL — flag suspect words in selected/active TEXT and ATTDEF entities (AutoCAD subset).
/// </summary>
public sealed class SpellCommand : CadCommandBase
{
    /// <summary>
    /// A token is either a run of Unicode letters or digits with an optional decimal part, so
    /// "Room12.5x" yields "Room", "12.5" and "x"; punctuation and spaces are never part of a token.
    /// </summary>
    private static readonly Regex WordRegex = new(@"[\p{L}]+|\d+(?:\.\d+)?", RegexOptions.Compiled);

    public override string Name => "SPELL";

    /// <summary>
    /// The report is printed during Start and the command then releases itself, so no prompt is
    /// shown and OnEnter only matters if input still arrives.
    /// </summary>
    public override void Start(CommandContext ctx)
    {
        ctx.Msg("SPELL — kiểm tra chính tả TEXT/ATTDEF");
        EchoSpellReport(ctx);
        ctx.Commands?.ReleaseActive();
    }

    public override CommandResult OnEnter(CommandContext ctx) => CommandResult.Completed;

    /// <summary>
    /// The comparer ignores case, so "Room" and "ROOM" both match "room"; a caller-supplied set
    /// uses its own comparer instead.
    /// </summary>
    public static IReadOnlySet<string> BuiltInDictionary { get; } = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        "the", "and", "for", "with", "room", "door", "wall", "floor",
        "text", "name", "date", "note", "phòng", "cửa", "tường", "sàn",
        "tên", "ghi", "chú", "số", "mm", "ref", "no", "yes",
    };

    public static bool IsSpellableEntity(Entity entity) =>
        entity is CadText or CadAttributeDef;

    public static IReadOnlyList<Entity> GetSpellableSelected(CommandContext ctx) =>
        ctx.Document.SelectedEntities().Where(IsSpellableEntity).ToList();

    /// <summary>
    /// A selection wins over the active set only if it has at least one spellable entity; a
    /// selection of lines alone falls back to the active entities.
    /// </summary>
    public static IReadOnlyList<Entity> GetScanTargets(CommandContext ctx)
    {
        var selected = GetSpellableSelected(ctx);
        if (selected.Count > 0)
            return selected;

        return ctx.Document.ActiveEntities.Where(IsSpellableEntity).ToList();
    }

    /// <summary>
    /// Attribute definitions are checked by their default value, not their tag or prompt; any other
    /// entity type gives an empty string and so no words.
    /// </summary>
    public static string GetContent(Entity entity) => entity switch
    {
        CadText text => text.Content,
        CadAttributeDef attDef => attDef.DefaultValue,
        _ => "",
    };

    public static IEnumerable<string> SplitWords(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
            yield break;

        foreach (Match match in WordRegex.Matches(text))
        {
            if (match.Value.Length > 0)
                yield return match.Value;
        }
    }

    /// <summary>
    /// Accepts digits and dots in any arrangement, so "12.5" and "3" pass, while "" and "1a" fail.
    /// </summary>
    public static bool IsAllowedNumber(string word)
    {
        if (word.Length == 0)
            return false;

        foreach (char c in word)
        {
            if (!char.IsDigit(c) && c != '.')
                return false;
        }

        return true;
    }

    public static bool IsInDictionary(
        string word,
        IReadOnlySet<string>? dictionary = null)
    {
        var set = dictionary ?? BuiltInDictionary;
        return set.Contains(word);
    }

    /// <summary>
    /// All-caps token that is not a known word — typical OCR/CAD gibberish.
    /// </summary>
    public static bool IsAllCapsGibberish(string word)
    {
        // Words of one or two characters are never flagged this way, matching the length cut-off
        // in IsSuspectWord.
        if (word.Length < 3)
            return false;

        bool hasLetter = false;
        foreach (char c in word)
        {
            if (char.IsLetter(c))
            {
                hasLetter = true;
                if (!char.IsUpper(c))
                    return false;
            }
            else if (!char.IsDigit(c))
                return false;
        }

        return hasLetter;
    }

    /// <summary>
    /// Checks run in order, so numbers and dictionary words are cleared before length is tested;
    /// for "Room 12.5 XYZ ab", "Room" is known, "12.5" is a number, "XYZ" is flagged and "ab" is
    /// too short.
    /// </summary>
    public static bool IsSuspectWord(string word, IReadOnlySet<string>? dictionary = null)
    {
        if (string.IsNullOrEmpty(word))
            return false;
        if (IsAllowedNumber(word))
            return false;
        if (IsInDictionary(word, dictionary))
            return false;
        if (IsAllCapsGibberish(word))
            return true;
        return word.Length > 2;
    }

    /// <summary>
    /// Unique suspect word → occurrence count (entity-level, case-insensitive keys).
    /// </summary>
    public static IReadOnlyDictionary<string, int> CollectSuspectWords(
        IEnumerable<Entity> entities,
        IReadOnlySet<string>? dictionary = null)
    {
        // Maps each suspect word, ignoring case, to the number of entities containing it and the
        // spelling first seen.
        var byEntity = new Dictionary<string, (int Count, string First)>(
            StringComparer.OrdinalIgnoreCase);

        foreach (var entity in entities.Where(IsSpellableEntity))
        {
            var seenInEntity = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var word in SplitWords(GetContent(entity)))
            {
                if (!IsSuspectWord(word, dictionary))
                    continue;
                // The per-entity set means a word repeated within one entity counts once; "XYZ
                // xyz" in one entity and "Xyz" in another give a count of 2.
                if (!seenInEntity.Add(word))
                    continue;

                if (byEntity.TryGetValue(word, out var existing))
                    byEntity[word] = (existing.Count + 1, existing.First);
                else
                    byEntity[word] = (1, word);
            }
        }

        // The returned keys use the first-seen spelling, so the example above reports "XYZ: 2".
        return byEntity.ToDictionary(kv => kv.Value.First, kv => kv.Value.Count, StringComparer.OrdinalIgnoreCase);
    }

    public static void EchoSpellReport(CommandContext ctx)
    {
        var suspects = CollectSuspectWords(GetScanTargets(ctx));
        EchoSpellReport(ctx, suspects);
    }

    public static void EchoSpellReport(CommandContext ctx, IReadOnlyDictionary<string, int> suspects)
    {
        if (suspects.Count == 0)
        {
            ctx.Msg("SPELL: không có từ nghi ngờ.");
            return;
        }

        // Counts are entities, not occurrences, and the final line gives the number of distinct
        // suspect words.
        foreach (var kv in suspects.OrderBy(kv => kv.Key, StringComparer.OrdinalIgnoreCase))
            ctx.Msg($"  {kv.Key}: {kv.Value} entity");
        ctx.Msg($"  Total suspect words: {suspects.Count}");
    }
}
