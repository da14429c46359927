/*
 * Implements the FIND command, which searches and optionally replaces text in text, MTEXT,
 * attribute definition, leader and field entities. The instance methods form a prompt state
 * machine: the first answer either searches right away or, on the keyword R, asks for a search
 * string and then a replacement. The static helpers do the actual work. FindMatches scans the
 * active entities, SelectMatches marks the hits as selected, and ApplyReplace edits the
 * replaceable hits and pushes one undo step built from before and after clones.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GalbeLix.Core.Document;
using GalbeLix.Core.Entities;
using GalbeLix.Core.Text;
using GalbeLix.Core.Undo;

namespace GalbeLix.Core.Commands;

/// <summary>
/// FIND — tìm/thay chuỗi trong TEXT, MTEXT (Content + DisplayContent đã {Δn}),
/// ATTDEF (DefaultValue, Tag, Prompt), LEADER (Text). Bước replace: snapshot geometry → lambda undo.
/// </summary>
public sealed class FindCommand : CadCommandBase
{
    /// <summary>
    /// Prompt stages in order: SearchOrReplace comes first, and only the R keyword leads on to
    /// SearchString and then Replacement.
    /// </summary>
    private enum Step
    {
        SearchOrReplace,
        SearchString,
        Replacement,
    }

    private Step _step;
    /// <summary>
    /// Holds the needle between the SearchString and Replacement prompts; it stays null until a
    /// non-empty search string is given.
    /// </summary>
    private string? _search;

    public override string Name => "FIND";

    public override void Start(CommandContext ctx)
    {
        // Both fields are reset so a restarted command never reuses a needle from an earlier run.
        _step = Step.SearchOrReplace;
        _search = null;
        Prompt = "Chuỗi tìm [R=thay thế]:";
        ctx.Msg("FIND — tìm chuỗi trong TEXT/MTEXT/ATTDEF/LEADER/FIELD");
    }

    public override CommandResult OnText(string text, CommandContext ctx) => _step switch
    {
        Step.SearchOrReplace => OnSearchOrReplace(text, ctx),
        Step.SearchString => OnSearchString(text, ctx),
        Step.Replacement => OnReplacement(text, ctx),
        _ => CommandResult.Continue,
    };

    /// <summary>
    /// Enter cancels only at the first prompt; at the later prompts it just keeps waiting for
    /// input.
    /// </summary>
    public override CommandResult OnEnter(CommandContext ctx) =>
        _step == Step.SearchOrReplace ? CommandResult.Cancelled : CommandResult.Continue;

    private CommandResult OnSearchOrReplace(string input, CommandContext ctx)
    {
        // The keyword test runs before the empty check, so "r" or " R " switches to replace mode
        // and a literal R cannot be searched for at this prompt.
        if (IsReplaceKeyword(input))
        {
            _step = Step.SearchString;
            Prompt = "Chuỗi tìm:";
            return CommandResult.Continue;
        }

        if (string.IsNullOrEmpty(input))
        {
            ctx.Msg("FIND: nhập chuỗi tìm.");
            return CommandResult.Continue;
        }

        // Plain input searches at once and finishes the command without asking anything more.
        return ApplyFind(ctx, input);
    }

    private CommandResult OnSearchString(string input, CommandContext ctx)
    {
        if (string.IsNullOrEmpty(input))
        {
            ctx.Msg("FIND: nhập chuỗi tìm.");
            return CommandResult.Continue;
        }

        _search = input;
        _step = Step.Replacement;
        Prompt = $"Chuỗi thay thế (tìm \"{input}\"):";
        return CommandResult.Continue;
    }

    private CommandResult OnReplacement(string input, CommandContext ctx)
    {
        if (_search is null)
            return CommandResult.Cancelled;
        // An empty replacement string removes every occurrence of the needle, because
        // ReplaceAllIgnoreCase appends it verbatim.
        return ApplyReplace(ctx, _search, input);
    }

    public static bool IsReplaceKeyword(string input)
        => string.Equals(input.Trim(), "R", StringComparison.OrdinalIgnoreCase);

    /// <summary>Các chuỗi có thể tìm trên một entity (FIELD không sửa được → vẫn tìm).</summary>
    public static IEnumerable<string> GetSearchTexts(Entity entity, ProjectDocument doc, DateTime localNow)
    {
        // For multiline text both the raw Content, which holds format codes, and DisplayContent
        // are offered, so a needle can match either form. For attribute definitions only
        // DisplayText and DefaultValue are searched. Field text is computed for the given time.
        switch (entity)
        {
            case CadText t:
                yield return t.Content;
                if (t.IsMultiline)
                    yield return t.DisplayContent;
                yield break;
            case CadAttributeDef a:
                yield return a.DisplayText;
                yield return a.DefaultValue;
                yield break;
            case CadLeader l:
                yield return l.Text;
                yield break;
            case CadField f:
                yield return f.DisplayText(doc, localNow);
                yield break;
            default:
                yield break;
        }
    }

    public static bool EntityMatchesSearch(Entity entity, string needle, ProjectDocument doc, DateTime localNow)
    {
        // An empty needle matches nothing. Otherwise any yielded text that contains the needle,
        // compared ordinally without case, counts as a match.
        if (string.IsNullOrEmpty(needle))
            return false;
        return GetSearchTexts(entity, doc, localNow).Any(
            t => t.Contains(needle, StringComparison.OrdinalIgnoreCase));
    }

    public static IReadOnlyList<Entity> FindMatches(ProjectDocument doc, string needle, DateTime localNow)
    {
        var matches = new List<Entity>();
        foreach (var entity in doc.ActiveEntities)
        {
            if (EntityMatchesSearch(entity, needle, doc, localNow))
                matches.Add(entity);
        }

        return matches;
    }

    public static string DescribeMatch(Entity entity, ProjectDocument doc, DateTime localNow)
    {
        // Strings longer than 40 characters become their first 37 characters plus "...", which is
        // exactly 40; a 50-character string therefore shows as 40.
        static string Trunc(string s) => s.Length <= 40 ? s : s[..37] + "...";

        return entity switch
        {
            CadText t => $"TEXT \"{Trunc(t.DisplayContent)}\"",
            CadAttributeDef a => $"ATTDEF \"{Trunc(a.DisplayText)}\"",
            CadLeader l => $"LEADER \"{Trunc(l.Text)}\"",
            CadField f => $"FIELD \"{Trunc(f.DisplayText(doc, localNow))}\"",
            _ => entity.GetType().Name,
        };
    }

    public static CommandResult ApplyFind(CommandContext ctx, string needle, DateTime? localNow = null)
    {
        if (string.IsNullOrEmpty(needle))
        {
            ctx.Msg("FIND: nhập chuỗi tìm.");
            return CommandResult.Continue;
        }

        // The time is fixed once so that matching and the preview descriptions evaluate field text
        // at the same moment. Callers can pass a fixed time to get repeatable results.
        var now = localNow ?? DateTime.Now;
        var matches = FindMatches(ctx.Document, needle, now);
        // The previous selection is replaced by the matches; zero matches simply clears it.
        SelectMatches(ctx, matches);

        // At most three matches are described in the message, joined by "; ".
        var preview = matches
            .Take(3)
            .Select(m => DescribeMatch(m, ctx.Document, now));
        var previewStr = matches.Count > 0 ? string.Join("; ", preview) : "";
        var suffix = previewStr.Length > 0 ? $" — {previewStr}" : "";
        ctx.Msg($"FIND: {matches.Count} khớp \"{needle}\"{suffix}.");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static CommandResult ApplyReplace(
        CommandContext ctx,
        string needle,
        string replacement,
        DateTime? localNow = null)
    {
        if (string.IsNullOrEmpty(needle))
        {
            ctx.Msg("FIND: nhập chuỗi tìm.");
            return CommandResult.Continue;
        }

        var now = localNow ?? DateTime.Now;
        var matches = FindMatches(ctx.Document, needle, now);

        // Each entry keeps the live entity plus clones taken before and after the edit, which the
        // undo and redo closures copy back from.
        var snapshots = new List<(Entity Live, Entity Before, Entity After)>();
        var replaced = 0;
        foreach (var entity in matches)
        {
            // Fields and other non-replaceable matches are skipped. An entity can also match
            // without changing, for example when the needle appears only in its display text; its
            // before clone is then dropped.
            if (!IsReplaceable(entity))
                continue;

            var before = entity.CloneEntity();
            if (!ApplyReplaceToEntity(entity, needle, replacement))
                continue;

            var after = entity.CloneEntity();
            snapshots.Add((entity, before, after));
            replaced++;
        }

        // Every match is selected, including fields that could not be edited.
        SelectMatches(ctx, matches);

        // When nothing changed, no undo step is pushed.
        if (replaced == 0)
        {
            ctx.Msg($"FIND: 0 thay thế (FIELD không sửa được; {matches.Count} khớp).");
            ctx.Redraw();
            return CommandResult.Completed;
        }

        // Undo and redo copy the stored state back into the same live object instead of swapping
        // objects, so references to the entity stay valid.
        ctx.Undo.Push(new LambdaUndo(
            "FIND",
            undo: () =>
            {
                foreach (var (live, before, _) in snapshots)
                    EntityGeometry.CopyGeom(before, live);
                ctx.Redraw();
            },
            redo: () =>
            {
                foreach (var (live, _, after) in snapshots)
                    EntityGeometry.CopyGeom(after, live);
                ctx.Redraw();
            }));

        ctx.Msg($"FIND: thay {replaced} đối tượng \"{needle}\" → \"{replacement}\".");
        ctx.Redraw();
        return CommandResult.Completed;
    }

    public static bool IsReplaceable(Entity entity) =>
        entity is CadText or CadLeader or CadAttributeDef;

    public static bool ApplyReplaceToEntity(Entity entity, string needle, string replacement)
    {
        var changed = false;
        switch (entity)
        {
            case CadText t:
            {
                var next = ThayTrongChuNoiDung(t, needle, replacement);
                if (!string.Equals(next, t.Content, StringComparison.Ordinal))
                {
                    t.Content = next;
                    changed = true;
                }

                break;
            }
            case CadLeader l:
            {
                var next = ReplaceAllIgnoreCase(l.Text, needle, replacement);
                if (!string.Equals(next, l.Text, StringComparison.Ordinal))
                {
                    l.Text = next;
                    changed = true;
                }

                break;
            }
            case CadAttributeDef a:
            {
                // All three values are computed from the originals before any assignment. The
                // comparison is ordinal, so replacing "a" with "A" still counts as a change.
                var d = ReplaceAllIgnoreCase(a.DefaultValue, needle, replacement);
                var tag = ReplaceAllIgnoreCase(a.Tag, needle, replacement);
                var prompt = ReplaceAllIgnoreCase(a.Prompt, needle, replacement);
                if (!string.Equals(d, a.DefaultValue, StringComparison.Ordinal))
                {
                    a.DefaultValue = d;
                    changed = true;
                }

                if (!string.Equals(tag, a.Tag, StringComparison.Ordinal))
                {
                    a.Tag = tag;
                    changed = true;
                }

                if (!string.Equals(prompt, a.Prompt, StringComparison.Ordinal))
                {
                    a.Prompt = prompt;
                    changed = true;
                }

                break;
            }
        }

        return changed;
    }

    private static string ThayTrongChuNoiDung(CadText t, string needle, string replacement)
    {
        // Single-line text is replaced as one plain string.
        if (!t.IsMultiline)
            return ReplaceAllIgnoreCase(t.Content, needle, replacement);

        // Thay thế có thể chứa ký tự mã (\ { }) → escape trước khi ghi vào nội dung MTEXT;
        // chỉ phần văn bản (không phải mã định dạng) được thay.
        var thay = replacement.IndexOfAny(new[] { '\\', '{', '}' }) >= 0
            ? MTextFormat.Escape(replacement)
            : replacement;
        return MTextFormat.MapText(t.Content, chu => ReplaceAllIgnoreCase(chu, needle, thay));
    }

    public static string ReplaceAllIgnoreCase(string source, string oldValue, string newValue)
    {
        // An empty needle returns the source unchanged; otherwise IndexOf with an empty string
        // would keep finding index start and the loop would never end.
        if (string.IsNullOrEmpty(source) || string.IsNullOrEmpty(oldValue))
            return source;

        var sb = new StringBuilder();
        int start = 0;
        while (true)
        {
            // Scanning resumes after each replaced occurrence, so matches do not overlap and
            // inserted text is never rescanned. For example, "aaa" with "aa"→"b" finds i=0,
            // appends "b" and sets start=2, then finds nothing and appends "a", giving "ba".
            int i = source.IndexOf(oldValue, start, StringComparison.OrdinalIgnoreCase);
            if (i < 0)
            {
                sb.Append(source, start, source.Length - start);
                break;
            }

            sb.Append(source, start, i - start);
            sb.Append(newValue);
            start = i + oldValue.Length;
        }

        return sb.ToString();
    }

    private static void SelectMatches(CommandContext ctx, IReadOnlyList<Entity> matches)
    {
        // Clearing first ensures that only the current matches end up selected.
        ctx.Document.ClearSelection();
        foreach (var entity in matches)
            entity.IsSelected = true;
    }
}

/// <summary>Một kết quả tìm: entity, kiểu chữ và chuỗi khớp.</summary>
public sealed record FindHit(Entity Entity, FindTextTypes Type, string Text);

/// <summary>Tùy chọn của một lần tìm.</summary>
public sealed class FindOptions
{
    /// <summary>Các kiểu chữ cần tìm.</summary>
    public FindTextTypes Types { get; set; } = FindTextTypes.All;

    /// <summary>
    /// MatchCase, WholeWords, UseWildcards and InSelection start false, while MatchDiacritics,
    /// SearchBlocks and IgnoreHidden start true.
    /// </summary>
    public bool MatchCase { get; set; }

    public bool WholeWords { get; set; }

    public bool MatchDiacritics { get; set; } = true;

    public bool SearchBlocks { get; set; } = true;
    
    public bool IgnoreHidden { get; set; } = true;

    public bool UseWildcards { get; set; }

    public bool InSelection { get; set; }
}
