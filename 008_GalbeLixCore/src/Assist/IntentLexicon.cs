using System;
using System.Collections.Generic;
using System.Linq;

namespace GalbeLix.Core.Assist;

/// <summary>
/// Từ điển ý định: nhận ra <b>khái niệm</b> (loại thực thể) và <b>động từ</b>
/// trong một câu lệnh đã chuẩn hoá.
/// </summary>
/// <remarks>
/// <para>
/// Mỗi khái niệm có sẵn một bộ cách viết. Với 9 khái niệm trong
/// <see cref="FromLexiconFile"/>, các cách viết trong
/// content/architecture/i18n/lexicon.json (khóa “terms”) được thêm vào.
/// Nếu tệp thiếu hay lỗi, bộ có sẵn vẫn dùng được.
/// </para>
/// <para>
/// Mọi cách viết đều qua TextNormalizer.NormalizeForMatch(). Cách viết có ký tự
/// Latin được kiểm tra theo biên từ, còn lại so khớp chuỗi con. Cách viết dài
/// được thử trước, và một đoạn văn bản chỉ thuộc về một kết quả.
/// </para>
/// </remarks>
public static class IntentLexicon
{
    // ================================================================ concepts

    /// <summary>Khái niệm.</summary>
    public const string Wall = "wall";
    public const string Door = "door";
    public const string Window = "window";
    public const string Column = "column";
    public const string Beam = "beam";
    public const string Stair = "stair";
    public const string Space = "space";
    public const string Line = "line";
    public const string Circle = "circle";

    // ========================== concepts known only from the built-in table ===

    public const string Rectangle = "rectangle";
    public const string Polygon = "polygon";
    public const string Arc = "arc";
    public const string Polyline = "polyline";

    // ===================================================================== verbs

    /// <summary>Hành động.</summary>
    public const string VerbDraw = "draw";
    public const string VerbErase = "erase";
    public const string VerbCopy = "copy";
    public const string VerbMove = "move";
    public const string VerbUndo = "undo";

    public const string VerbRotate = "rotate";

    public const string VerbMirror = "mirror";

    /// <summary>Các khái niệm lấy thêm cách viết từ lexicon.json.</summary>
    private static readonly string[] FromLexiconFile =
    {
        "wall", "door", "window", "column", "beam", "stair", "space", "line", "circle",
    };

    /// <summary>Cách viết có sẵn của từng khái niệm.</summary>
    private static readonly (string Concept, string[] Forms)[] BuiltIn =
    {
        // ----------------------------------------------------------- architecture
        (Wall,   new[] { "tuong", "buc tuong", "vach", "wall", "walls" }),
        (Door,   new[] { "cua di", "cua", "door", "doors" }),
        (Window, new[] { "cua so", "window", "windows" }),
        (Column, new[] { "cot", "column", "columns", "pillar" }),
        (Beam,   new[] { "dam", "beam", "beams" }),
        (Stair,  new[] { "cau thang", "thang", "stair", "stairs", "staircase" }),
        (Space,  new[] { "phong", "khong gian", "space", "spaces", "room", "rooms" }),
        // ----------------------------------------------------------------- shapes
        (Line,   new[] { "duong thang", "doan thang", "duong", "net", "line", "lines" }),
        (Circle, new[] { "duong tron", "hinh tron", "vong tron", "tron", "circle", "circles" }),
        (Rectangle, new[] { "hinh chu nhat", "chu nhat", "hinh vuong", "rectangle", "rectangles", "square" }),
        (Polygon, new[] { "da giac", "polygon", "polygons" }),
        (Arc,     new[] { "cung tron", "cung", "arc", "arcs" }),
        (Polyline, new[] { "da tuyen", "duong da tuyen", "polyline", "pline" }),
    };

    /// <summary>Cách viết có sẵn của từng động từ.</summary>
    private static readonly (string Verb, string[] Forms)[] Verbs =
    {
        (VerbDraw,   new[] { "ve", "ke", "tao", "them", "dat", "chen", "dung", "xin", "bo tri", "gan", "draw", "create", "add", "make", "insert", "place", "new" }),
        (VerbErase,  new[] { "xoa", "xoa bo", "bo", "huy", "delete", "erase", "remove" }),
        (VerbCopy,   new[] { "sao chep", "nhan ban", "copy", "duplicate" }),
        (VerbMove,   new[] { "di chuyen", "doi cho", "move" }),
        (VerbUndo,   new[] { "hoan tac", "quay lai", "undo", "revert" }),
        (VerbRotate, new[] { "xoay", "quay", "rotate" }),
        (VerbMirror, new[] { "doi xung", "lat", "mirror" }),
    };

    /// <summary>
    /// Built lazily on first use and kept until Reset; each list is ordered longest form first so
    /// that FindConcepts and FirstVerb try longer spellings before their prefixes.
    /// </summary>
    private static List<(string Form, string Concept)>? _conceptForms;

    private static List<(string Form, string Concept)>? _verbForms;

    private static readonly object Gate = new();

    private static List<(string Form, string Concept)> ConceptForms
    {
        get
        {
            if (_conceptForms is not null)
            {
                return _conceptForms;
            }

            lock (Gate)
            {
                // Double-checked init: the unlocked read above is a fast path, and ??= under the
                // lock makes sure only one thread builds the list even if several saw null.
                return _conceptForms ??= BuildConceptForms();
            }
        }
    }

    private static List<(string Form, string Concept)> VerbForms
    {
        get
        {
            if (_verbForms is not null)
            {
                return _verbForms;
            }

            lock (Gate)
            {
                // Sorted by form length descending, so on a tie in position the longer form wins
                // in FirstVerb: "xoa bo" and "xoa" both start at the same index, the first one
                // checked keeps it because later forms need a strictly smaller index.
                return _verbForms ??= Verbs
                    .SelectMany(v => v.Forms.Select(f => (Form: f, Verb: v.Verb)))
                    .OrderByDescending(x => x.Form.Length)
                    .ToList();
            }
        }
    }

    private static List<(string Form, string Concept)> BuildConceptForms()
    {
        // Pairs are deduplicated after normalisation, so a lexicon.json spelling that normalises
        // to a built-in one for the same concept adds nothing; the same form under two concepts is
        // kept twice, and FindConcepts gives that text to whichever comes first.
        var canonical = new HashSet<(string Form, string Concept)>();
        var list = new List<(string Form, string Concept)>();

        static void Add(string form, string concept,
            ref HashSet<(string Form, string Concept)> seen,
            ref List<(string Form, string Concept)> output)
        {
            var normalized = TextNormalizer.NormalizeForMatch(form);
            // A form that normalises to empty is dropped; an empty form would match at every
            // index.
            if (normalized.Length == 0)
            {
                return;
            }

            if (seen.Add((normalized, concept)))
            {
                output.Add((normalized, concept));
            }
        }

        foreach (var concept in BuiltIn)
        {
            foreach (var form in concept.Forms)
            {
                Add(form, concept.Concept, ref canonical, ref list);
            }
        }

        var terms = LexiconFile.Terms;
        // Only the nine concepts in FromLexiconFile take spellings from the file; other keys under
        // "terms" are read but ignored here, though Label still uses them.
        foreach (var concept in FromLexiconFile)
        {
            if (!terms.TryGetValue(concept, out var byLang))
            {
                continue;
            }

            // Every language's value counts as a spelling, whatever the language key.
            foreach (var form in byLang.Values)
            {
                Add(form, concept, ref canonical, ref list);
            }
        }

        // OrderByDescending is a stable sort, so forms of equal length stay in insertion order:
        // built-ins first, then file terms.
        return list.OrderByDescending(x => x.Form.Length).ToList();
    }

    // =============================================================== matching

    /// <summary>Nghĩa được tìm trong văn bản, theo thứ tự xuất hiện.</summary>
    public static IReadOnlyList<ConceptHit> FindConcepts(string matchText)
    {
        if (string.IsNullOrWhiteSpace(matchText))
        {
            return Array.Empty<ConceptHit>();
        }

        // Marks characters already claimed by a hit, so with "cua so" tried before "cua", the text
        // "cua so" yields one Window hit and no Door hit inside it.
        var taken = new bool[matchText.Length];
        var hits = new List<ConceptHit>();

        foreach (var (form, concept) in ConceptForms)
        {
            var from = 0;
            while (from <= matchText.Length - form.Length)
            {
                var index = matchText.IndexOf(form, from, StringComparison.Ordinal);
                if (index < 0)
                {
                    break;
                }

                // Advance by one, not by form length, so overlapping occurrences of the same form
                // are still considered; rejected ones are then filtered by the word and overlap
                // checks.
                from = index + 1;

                // A form with Latin letters must stand alone: "net" does not match inside
                // "internet". Forms with no ASCII letters match as plain substrings.
                if (!IsWholeWord(matchText, index, form.Length))
                {
                    continue;
                }

                if (Overlaps(taken, index, form.Length))
                {
                    continue;
                }

                for (var i = index; i < index + form.Length; i++)
                {
                    taken[i] = true;
                }

                hits.Add(new ConceptHit(concept, index, form.Length, form));
            }
        }

        // Hits are found form by form, longest first; this reorders them by position in the text.
        return hits.OrderBy(h => h.Index).ToList();
    }

    /// <summary>Khái niệm xuất hiện đầu tiên trong văn bản, `null` nếu không có.</summary>
    public static string? FirstConcept(string matchText)
    {
        var hits = FindConcepts(matchText);
        return hits.Count > 0 ? hits[0].ConceptId : null;
    }

    /// <summary>Động từ xuất hiện sớm nhất trong văn bản, `null` nếu không có.</summary>
    public static string? FirstVerb(string matchText)
    {
        if (string.IsNullOrWhiteSpace(matchText))
        {
            return null;
        }

        var bestIndex = -1;
        string? bestVerb = null;

        foreach (var (form, verb) in VerbForms)
        {
            var index = matchText.IndexOf(form, StringComparison.Ordinal);
            // Only the first whole-word occurrence of each form counts; later ones cannot beat it
            // for this form.
            while (index >= 0 && IsWholeWord(matchText, index, form.Length) == false)
            {
                index = matchText.IndexOf(form, index + 1, StringComparison.Ordinal);
            }

            if (index < 0)
            {
                continue;
            }

            // Earlier position wins; on equal index the form seen first, the longer one, is kept.
            if (bestIndex >= 0 && index >= bestIndex)
            {
                continue;
            }

            bestIndex = index;
            bestVerb = verb;
        }

        return bestVerb;
    }

    // =============================================================== labels

    /// <summary>Nhãn hiển thị của một nghĩa, theo ngôn ngữ.</summary>
    public static string Label(string conceptId, string? languageCode = null)
    {
        // A non-empty label from lexicon.json for this concept and language takes priority;
        // otherwise the Vietnamese built-in label is used, and unknown ids come back unchanged.
        if (!string.IsNullOrWhiteSpace(languageCode)
            && LexiconFile.Terms.TryGetValue(conceptId, out var byLang)
            && byLang.TryGetValue(languageCode, out var label)
            && !string.IsNullOrWhiteSpace(label))
        {
            return label;
        }

        return conceptId switch
        {
            Wall   => "tường",
            Door   => "cửa đi",
            Window => "cửa sổ",
            Column => "cột",
            Beam   => "dầm",
            Stair  => "cầu thang",
            Space  => "phòng",
            Line   => "đường thẳng",
            Circle => "đường tròn",
            Rectangle => "hình chữ nhật",
            Polygon   => "đa giác",
            Arc       => "cung tròn",
            Polyline  => "đa tuyến",
            _        => conceptId,
        };
    }

    /// <summary>
    /// Từ khóa lọc của QSELECT cho một nghĩa, `null` nếu nghĩa đó không có.
    /// </summary>
    public static string? QSelectKeyword(string conceptId)
        => conceptId switch
        {
            Wall   => "WALL",
            Door   => "DOOR",
            Window => "WINDOW",
            Column => "COLUMN",
            Space  => "SPACE",
            Line   => "LINE",
            Circle => "CIRCLE",
            Arc    => "ARC",
            Polyline => "PLINE",
            _      => null,
        };

    // ============================================================ boundaries

    private static bool IsWholeWord(string text, int index, int length)
    {
        // The check looks at the matched text, not the form, but both are the same characters
        // since the match is ordinal.
        var separated = NeedsWordBoundary(text, index, length);
        if (!separated)
        {
            return true;
        }

        // Letters and digits on either side break the match, so "line2" does not match "line",
        // while punctuation or spaces do not.
        if (index > 0 && IsWordChar(text[index - 1]))
        {
            return false;
        }

        var end = index + length;
        return end >= text.Length || !IsWordChar(text[end]);
    }

    /// <summary>True nếu đoạn có ký tự Latin ASCII, khi đó phải xét biên từ.</summary>
    private static bool NeedsWordBoundary(string text, int index, int length)
    {
        for (var i = index; i < index + length; i++)
        {
            var ch = text[i];
            // Only ASCII letters count; normalised Vietnamese is expected to be unaccented, so
            // accented letters or non-Latin scripts fall back to substring matching.
            var latin = (ch is >= 'a' and <= 'z') || (ch is >= 'A' and <= 'Z');
            if (latin)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Ký tự chữ hoặc số, dùng để xét biên từ.</summary>
    private static bool IsWordChar(char ch) => char.IsLetterOrDigit(ch);

    /// <summary>True nếu đoạn trùng với một kết quả đã nhận.</summary>
    private static bool Overlaps(bool[] taken, int index, int length)
    {
        for (var i = index; i < index + length; i++)
        {
            if (taken[i])
            {
                return true;
            }
        }

        return false;
    }

    // ================================================================= reset

    /// <summary>Xóa các danh sách cách viết đã dựng.</summary>
    internal static void Reset()
    {
        // Clears both lists under the same lock used to build them; the next access rebuilds from
        // BuiltIn, Verbs and the current LexiconFile.Terms, which has its own Reset.
        lock (Gate)
        {
            _conceptForms = null;
            _verbForms = null;
        }
    }
}
