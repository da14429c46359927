/*
 * Turns one typed sentence into one of three replies: a spoken tip, a clarifying question, or a
 * command script made of command-line tokens. TryInterpret normalizes the text once and reads the
 * first verb, first concept, coordinates and measures once. It then hands those values to a fixed
 * chain of Try* rules, and the first rule that returns a non-null reply wins. Shape rules build
 * their tokens through N and Pt with invariant formatting and fill a missing start point from
 * Origin. Before emitting a script they screen sizes through RejectIfNegative,
 * AskMetreOrMillimetre and SizeWarnings. The class keeps no state between calls, and a null result
 * means no rule matched.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Core.Assist;

/// <summary>
/// Built-in, always-on intent interpreter — the AI-neutral core.
///
/// It is a hand-tuned grammar over the designer's OWN wording: a verb, a construction
/// word, coordinates to the millimetre, a length with a unit. Every shape is written as
/// the numeric tokens the COMMAND LINE accepts — never as curve-picking gestures — so the
/// result is deterministic across window sizes, DPI and themes, and a plain-text command
/// stream can reproduce the drawing exactly.
///
/// RESTRAINT: when the sentence is ambiguous the rule engine ASKS
/// rather than guesses. Guessing is the documented cause of “mất niềm tin vào AI”.
/// </summary>
public sealed class RuleInterpreter : IIntentInterpreter
{
    /// <summary>
    /// Every tag string this class attaches to a reply also begins with this word, as in
    /// "rule:polygon" or "rule:tip-trim".
    /// </summary>
    public string Name => "rule";

    /// <summary>Below this a length is almost certainly a missing metre/millimetre sign.</summary>
    private const double TinyMm = 10.0;

    /// <summary>Above this is almost certainly a typo (200,000 m is nobody's drawing).</summary>
    private const double HugeMm = 200_000.0;

    /// <summary>
    /// Returns the first reply produced by the rule chain. If nothing matches, it asks when the
    /// sentence looks like a question, and otherwise returns null.
    /// </summary>
    public AssistReply? TryInterpret(AssistRequest req)
    {
        // Every phrase tested below is lowercase and unaccented ("lam sao", "ve tuong"), so all
        // matching runs on this normalized copy and never on req.Text itself.
        var text = TextNormalizer.NormalizeForMatch(req.Text);
        // Input that is blank after normalization returns null straight away, before any rule or
        // the question fallback can answer it.
        if (text.Length == 0)
        {
            return null;
        }

        // Verb and concept are the first ones the lexicon finds, and each is null when the
        // sentence names none. Most rules compare them with plain string equality, so a null never
        // matches a case.
        var verb = IntentLexicon.FirstVerb(text);
        var concept = IntentLexicon.FirstConcept(text);
        var coords = ReadCoordinates(text);
        // The four readings are shared by every rule, so the order of the chain below decides
        // priority. TryMeasureOrDim runs before the shape rules so "do khoang cach" never draws.
        // TryTwoPoint runs before TryLinear, so two coordinates win over a stated length.
        // TryPointToCommand runs last, so a tool tip answers only sentences that no other rule
        // claimed.
        var measures = UnitParser.Extract(text);

        // Non-drawing intents first. They must win over a bare concept match.
        var reply = TryHelp(text)
            ?? TryChitChat(text)
            ?? TryFileOps(text)
            ?? TryLayer(text)
            ?? TrySave(text)
            ?? TryZoom(text)
            ?? TryUndo(text, verb)
            ?? TryMoveCopy(req, text, verb)
            ?? TryRotate(req, text, verb, measures)
            ?? TryErase(text, verb, concept)
            ?? TryMeasureOrDim(text, coords)
            ?? TryOpeningNeedsPoint(text, verb, concept, coords)
            ?? TryColumn(req, verb, concept, coords)
            ?? TryRoom(req, text, verb, concept, measures)
            ?? TryArc(verb, concept, coords)
            ?? TryTwoPoint(req, verb, concept, coords)
            ?? TryPolygon(req, verb, concept, coords, measures)
            ?? TryRectangle(req, text, verb, concept, coords, measures)
            ?? TryCircle(req, verb, concept, coords, measures)
            ?? TryLinear(req, text, verb, concept, coords, measures)
            ?? TryPointToCommand(text);

        // A rule that asks counts as a match here too; only a null lets the chain continue.
        if (reply is not null)
        {
            return reply;
        }

        // An unmatched sentence still gets an answer when it reads as a question, so the person is
        // not met with silence.
        if (IsQuestion(text))
        {
            return AssistReply.Ask(
                "Đây là câu hỏi chứ không phải việc vẽ, mà tôi chưa biết trả lời. Thử F1 để mở trợ giúp, hoặc gõ tên lệnh cần tra.",
                "rule:question-unknown");
        }

        // Null is the only "no rule applied" signal this interpreter gives.
        return null;
    }

    /// <summary>
    /// “Lệnh gì để…”, “làm sao…”, “how to…” — a how-to question about a known tool.
    /// </summary>
    private static AssistReply? TryHelp(string text)
    {
        // The how-to phrases are tested as plain substrings, not whole words, so they match
        // anywhere in the normalized sentence.
        bool asksHow = text.Contains("lenh gi") || text.Contains("lam sao") || text.Contains("the nao")
            || text.Contains("cach nao") || text.Contains("which command") || text.Contains("how do i")
            || text.Contains("how to");
        // Without a how-to phrase, the topic words below are never checked here. TryPointToCommand
        // can still answer them later in the chain.
        if (!asksHow)
        {
            return null;
        }

        // Topics are checked in order: trim, then wall cleanup, then dimension. The first one
        // whose substring appears wins.
        if (text.Contains("cat") || text.Contains("thua") || text.Contains("trim"))
        {
            return AssistReply.Say(
                "TRIM (gõ tắt TR). Chọn nét làm biên → Enter → bấm vào phần cần bỏ. Giữ Shift lúc bấm thì thành kéo dài thay vì cắt.",
                "rule:help-trim");
        }

        if (text.Contains("dinh") || text.Contains("giao") || text.Contains("noi tuong") || text.Contains("cleanup"))
        {
            return AssistReply.Say(
                "WALLCLEANUP (gõ tắt WCLEAN) — kéo tim tường về đúng nút giao để hai bức dính vào nhau.",
                "rule:help-wallcleanup");
        }

        // Both a "do" and a size word are needed, so "lam sao do" alone does not pick the
        // dimension tip.
        if (text.Contains("do") && (text.Contains("kich thuoc") || text.Contains("dimension")))
        {
            return AssistReply.Say(
                "DIMLINEAR cho kích thước thẳng: chỉ hai điểm gốc rồi kéo ra chỗ đặt chữ.",
                "rule:help-dim");
        }

        // A how-to question on any other topic returns null. "lam sao" and "the nao" are also in
        // QuestionPhrases, so if no later rule matches, the sentence still ends at the question
        // fallback.
        return null;
    }

    /// <summary>
    /// These are matched as ordinal substrings in IsQuestion, not as whole words.
    /// </summary>
    private static readonly string[] QuestionPhrases =
    {
        "tai sao", "vi sao", "sao lai", "sao toi", "sao minh", "sao no", "la gi", "the nao", "lam sao",
        "cach nao", "co the", "duoc khong", "why", "what is", "what's", "how do", "how to", "how can", "can i",
    };

    /// <summary>
    /// A sentence counts as a question if it contains any phrase from QuestionPhrases, or if it
    /// ends in '?' and holds at least one letter.
    /// </summary>
    private static bool IsQuestion(string text)
    {
        if (QuestionPhrases.Any(phrase => text.Contains(phrase, StringComparison.Ordinal)))
        {
            return true;
        }

        if (text.EndsWith('?'))
        {
            // The letter test keeps "?" or "123?" from counting as a question; only text with at
            // least one letter qualifies.
            return text.Any(char.IsLetter);
        }

        return false;
    }

    /// <summary>
    /// “Trim cắt net thừa”, “cách nối hai tường” — the exact conversational language that
    /// used to fall through to the request-help reply.
    /// Only matched when the sentence names a construction tool, so a free-form question
    /// still reaches the LLM tier.
    /// </summary>
    private static AssistReply? TryPointToCommand(string text)
    {
        // Tips are checked top to bottom and the first match wins. Whole-word tests keep a short
        // keyword from firing inside a longer word.
        if (ContainsWord(text, "offset") || text.Contains("song song cach"))
        {
            return AssistReply.Say(
                "OFFSET (gõ tắt O). Nhập khoảng → chọn nét → bấm về phía muốn tạo bản song song.",
                "rule:tip-offset");
        }

        // "cat" is tested as a whole word here, unlike the substring test in TryHelp, so a word
        // that merely contains those letters does not trigger the trim tip.
        if (text.Contains("cat net thua") || ContainsWord(text, "trim") || ContainsWord(text, "cat"))
        {
            return AssistReply.Say(
                "TRIM (gõ tắt TR). Chọn nét làm biên → Enter → bấm vào phần cần bỏ.",
                "rule:tip-trim");
        }

        if (text.Contains("noi hai tuong") || text.Contains("noi tuong") || ContainsWord(text, "wclean"))
        {
            return AssistReply.Say(
                "WALLCLEANUP (gõ tắt WCLEAN) — kéo tim tường về đúng nút giao để hai bức dính vào nhau.",
                "rule:tip-wallcleanup");
        }

        if (text.Contains("cach nhau") || ContainsWord(text, "array") || ContainsWord(text, "mang"))
        {
            return AssistReply.Say(
                "ARRAY (gõ tắt AR) cho dãy lặp: chọn đối tượng → chọn kiểu R (chữ nhật) → nhập số hàng/cột và khoảng cách.",
                "rule:tip-array");
        }

        // "in" only matches as a standalone word, so it does not fire inside words such as "print"
        // or "line".
        if (ContainsWord(text, "in") || ContainsWord(text, "print") || ContainsWord(text, "pdf") || ContainsWord(text, "plot"))
        {
            return AssistReply.Say(
                "PLOT (Ctrl+P) để in hoặc xuất tệp. Muốn xuất ảnh vector thì dùng EXPORT.",
                "rule:tip-plot");
        }

        if (ContainsWord(text, "osnap") || ContainsWord(text, "bat diem") || ContainsWord(text, "diem giua")
            || ContainsWord(text, "trung diem") || ContainsWord(text, "diem cuoi"))
        {
            // Any one of the snap phrases is enough. The reply points to OSNAP without changing
            // any setting.
            return AssistReply.Say(
                "OSNAP (F3 bật/tắt) — bắt điểm tự động. Gõ OSNAP để chọn kiểu bắt: đầu nét, trung điểm, tâm, giao nhau, vuông góc.",
                "rule:tip-osnap");
        }

        if (ContainsWord(text, "phim tat") || ContainsWord(text, "shortcut") || ContainsWord(text, "go tat"))
        {
            return AssistReply.Say(
                "Gõ tắt hay dùng: L đường thẳng · PL đa tuyến · C đường tròn · REC chữ nhật · A cung · TR cắt · EX kéo dài · O offset · M di chuyển · CO sao chép.",
                "rule:tip-shortcuts");
        }

        if (ContainsWord(text, "bo goc") || ContainsWord(text, "fillet"))
        {
            return AssistReply.Say(
                "FILLET (gõ tắt F). Nhập R rồi bán kính → chọn hai nét cần bo.",
                "rule:tip-fillet");
        }

        if (ContainsWord(text, "vat goc") || ContainsWord(text, "chamfer"))
        {
            return AssistReply.Say(
                "CHAMFER (gõ tắt CHA). Nhập D rồi hai khoảng vát → chọn hai nét.",
                "rule:tip-chamfer");
        }

        if (ContainsWord(text, "keo dai") || ContainsWord(text, "noi dai") || ContainsWord(text, "extend"))
        {
            return AssistReply.Say(
                "EXTEND (gõ tắt EX). Chọn nét làm biên → Enter → bấm vào nét cần kéo tới đó. Muốn kéo theo số đo thì dùng LENGTHEN.",
                "rule:tip-extend");
        }

        if (ContainsWord(text, "pha khoi") || ContainsWord(text, "ra khoi") || ContainsWord(text, "explode"))
        {
            // Explains EXPLODE only. Breaking a block apart is never scripted here, because that
            // would need a selection.
            return AssistReply.Say(
                "EXPLODE (gõ tắt X) — rã khối thành các nét rời.",
                "rule:tip-explode");
        }

        if (ContainsWord(text, "gom lai") || ContainsWord(text, "thanh khoi") || ContainsWord(text, "tao khoi") || ContainsWord(text, "block"))
        {
            return AssistReply.Say(
                "BLOCK (gõ tắt B) — chọn đối tượng, đặt tên và điểm chèn để gói thành một khối.",
                "rule:tip-block");
        }

        // "bóm tường" in the wild is OFFSET.
        if (ContainsWord(text, "bom ra") || ContainsWord(text, "bom tuong") || ContainsWord(text, "day ra"))
        {
            // This runs after the plain OFFSET test above, so the slang phrasing only reaches this
            // branch when neither "offset" nor "song song cach" appears.
            return AssistReply.Say(
                "OFFSET (gõ tắt O) — nhập khoảng rồi chọn nét và bấm về phía muốn đẩy ra.",
                "rule:tip-offset-slang");
        }

        // "don dep / don sach / reset" does NOT mean one command — PURGE cleans unused
        // blocks and layers, NEW starts a clean drawing, ERASE removes the selection.
        // Saying so ends the wrong-command guesswork.
        if (ContainsWord(text, "don dep") || ContainsWord(text, "don sach")
            || ContainsWord(text, "reset") || ContainsWord(text, "clear") || ContainsWord(text, "lam gon"))
        {
            // The reply lists three commands instead of running one, because these words do not
            // pick out a single action.
            return AssistReply.Say(
                "\"Dọn\" có ba nghĩa khác nhau — chọn đúng cái bạn cần: PURGE bỏ style và block thừa (không đụng hình); ERASE xoá đối tượng đang chọn; NEW mở bản vẽ trắng.",
                "rule:tip-cleanup");
        }

        if (ContainsWord(text, "bon cau") || ContainsWord(text, "chau rua") || ContainsWord(text, "bon tam") || ContainsWord(text, "giuong ngu") || ContainsWord(text, "ban an") || ContainsWord(text, "ban lam viec") || ContainsWord(text, "ghe sofa") || ContainsWord(text, "tu bep") || ContainsWord(text, "tu quan ao") || ContainsWord(text, "o cam dien"))
        {
            // Any one furniture or fixture phrase sends the person to the object library; no
            // insert command is scripted.
            return AssistReply.Say(
                "Ký hiệu nội thất và thiết bị nằm ở panel Thư viện đối tượng (Ctrl+3) — gõ tên vào ô tìm rồi kéo vào bản vẽ. Hoặc dùng lệnh INSERT.",
                "rule:tip-library");
        }

        if (ContainsWord(text, "cau thang") || ContainsWord(text, "stair") || ContainsWord(text, "staircase"))
        {
            // The reply names STAIR but leaves the start and end points to clicks, since this
            // branch reads no coordinates.
            return AssistReply.Say(
                "STAIR — gõ lệnh rồi bấm điểm đầu và điểm cuối vế thang trên bản vẽ.",
                "rule:tip-stair");
        }

        // No tool named → no answer, so the designer's sentence reaches the LLM tier
        // instead of confidently describing the wrong command.
        return null;
    }

    // ------------------------------------------------------- two-point construction

    private static AssistReply? TryTwoPoint(
        AssistRequest req, string? verb, string? concept, IReadOnlyList<Vec2> coords)
    {
        // At least two parsed coordinates are needed; with fewer, TryLinear may still draw from a
        // length.
        if (coords.Count < 2)
        {
            return null;
        }

        // Only a draw verb together with a line, wall or beam concept is handled. The same
        // sentence without "draw" falls through to later rules.
        bool isLine = concept is "line" or "wall" or "beam";
        if (!isLine || verb != "draw")
        {
            return null;
        }

        // The command word is chosen by concept, and any concept other than wall or beam becomes
        // LINE.
        var (cmd, label) = concept switch
        {
            "wall" => ("WALL", "tường"),
            "beam" => ("BEAM", "dầm"),
            _ => ("LINE", "đường thẳng"),
        };

        // Length is measured only between the first two points and is shown only in the two-point
        // summary. For example, (0,0) to (3000,4000) gives 5000.
        double length = (coords[1] - coords[0]).Length;
        // Coincident first two points are refused even when a third point follows, so a chain
        // never starts with a zero-length segment.
        if (length < 1e-6)
        {
            return AssistReply.Ask(
                $"Hai diem trung nhau ({Pt(coords[0])}) nen khong co gi de ve. Cho hai diem khac nhau.",
                "rule:same-point",
                $"ve {label} tu {Pt(coords[0])} den 5000,0");
        }

        // Chained points form ONE polyline — drawing two separate LINEs between three
        // points is never what a sentence with three coordinates means.
        var tokens = new List<string> { cmd };
        // Every parsed point is added in sentence order. For example, 0,0 5000,0 5000,3000 gives
        // three point tokens after the command word, and "(ENTER)" then ends the chain.
        tokens.AddRange(coords.Select(Pt));
        tokens.Add("(ENTER)");

        // With more than two points the summary counts the points; with exactly two it gives both
        // ends and the measured length.
        string summary = coords.Count > 2
            ? $"vẽ {label} nối {coords.Count} điểm liên tiếp"
            : $"vẽ {label} từ {Pt(coords[0])} đến {Pt(coords[1])} — dài {N(length)} mm";

        // The tag follows the command word, for example "rule:wall-two-point".
        return AssistReply.FromScript(
            CommandScript.Of(summary, tokens.ToArray()),
            confidence: 0.95,
            $"rule:{cmd.ToLowerInvariant()}-two-point");
    }

    // ------------------------------------------------------------------ polygon

    private static AssistReply? TryPolygon(
        AssistRequest req,
        string? verb,
        string? concept,
        IReadOnlyList<Vec2> coords,
        IReadOnlyList<Measure> measures)
    {
        // Only a draw verb with the polygon concept is handled here.
        if (concept != "polygon" || verb != "draw")
        {
            return null;
        }

        // Labelled first ("6 cạnh"), else the first bare whole number from 3 to 1024.
        var sides = UnitParser.WithLabel(measures, MeasureLabel.Count);
        // With no "canh"-style label, the first number that has no unit and no label, is whole,
        // and lies between 3 and 1024 is taken as the side count.
        if (sides is null)
        {
            foreach (var m in measures)
            {
                if (!m.HasUnit && m.Label == MeasureLabel.Unlabeled
                    && m.RawValue >= 3 && m.RawValue <= 1024 && m.RawValue == Math.Floor(m.RawValue))
                {
                    sides = m;
                    break;
                }
            }
        }

        // This catches a labelled count that is out of range or fractional, such as "2 canh" or
        // "6.5 canh", as well as the case where no count was found.
        if (sides is null or { RawValue: < 3 or > 1024 } || sides.Value.RawValue != Math.Floor(sides.Value.RawValue))
        {
            // Three is the smallest closed figure; a non-integer is not a side count at
            // all.
            var stated = sides;
            // When no count was found at all, the first positive number without a unit is quoted
            // back to the person as the bad count.
            if (stated is null)
            {
                foreach (var m in measures)
                {
                    if (!m.HasUnit && m.RawValue > 0)
                    {
                        stated = m;
                        break;
                    }
                }
            }

            // A number that was stated but is unusable gets a question. With no number at all the
            // rule returns null, so later rules run.
            if (stated is { RawValue: > 0 })
            {
                return AssistReply.Ask(
                    $"Đa giác đều phải từ 3 đến 1024 cạnh — câu này ghi {N(stated.Value.RawValue)}.",
                    "rule:polygon-bad-sides",
                    "vẽ đa giác 6 cạnh bán kính 500");
            }

            return null;
        }

        // A labelled radius wins. Otherwise the first positive measure placed after the side count
        // is used, so in "6 canh 500" the 500 becomes the radius.
        var radius = UnitParser.WithLabel(measures, MeasureLabel.Radius);
        if (radius is null)
        {
            foreach (var m in measures)
            {
                if (m.Index > sides.Value.Index && m.Millimeters > 0)
                {
                    radius = m;
                    break;
                }
            }
        }

        // Without a radius nothing is drawn, and the chain continues.
        if (radius is null or { Millimeters: <= 0 })
        {
            return null;
        }

        // The first coordinate is the centre. Without one, Origin supplies a point along with a
        // note saying where it came from.
        var (center, notes) = coords.Count > 0 ? (coords[0], (IReadOnlyList<string>)Array.Empty<string>()) : Origin(req);

        double r = radius.Value.Millimeters;
        // The cast cannot drop a fraction, because the count was already checked to be a whole
        // number.
        int sideCount = (int)sides.Value.RawValue;
        // Tokens run POLYGON, count, centre, "I", radius; the "I" matches the inscribed wording in
        // the summary.
        return AssistReply.FromScript(
            CommandScript.Of(
                $"vẽ đa giác đều {sideCount} cạnh, nội tiếp bán kính {N(r)} mm, "
                    + $"tâm {Pt(center)}",
                "POLYGON", sideCount.ToString(CultureInfo.InvariantCulture), Pt(center), "I", N(r)),
            confidence: 0.9,
            "rule:polygon",
            notes);
    }

    // ---------------------------------------------------------------- rectangle

    private static AssistReply? TryRectangle(
        AssistRequest req,
        string text,
        string? verb,
        string? concept,
        IReadOnlyList<Vec2> coords,
        IReadOnlyList<Measure> measures)
    {
        // Only a draw verb with the rectangle concept is handled here.
        if (concept != "rectangle" || verb != "draw")
        {
            return null;
        }

        // Two corners beat a width/height pair — it is the exact shape the sentence gave.
        if (coords.Count >= 2)
        {
            // With two or more coordinates, the first two are used as opposite corners and any
            // extra points are ignored.
            return AssistReply.FromScript(
                CommandScript.Of(
                    $"vẽ hình chữ nhật hai góc {Pt(coords[0])} và {Pt(coords[1])}",
                    "RECTANG", Pt(coords[0]), Pt(coords[1])),
                confidence: 0.95,
                "rule:rect-two-corner");
        }

        // When coordinates are missing, width and height come from the measures.
        var size = UnitParser.PickSize(measures);
        // With no size pair, a square word lets a single measure set both sides. For example,
        // "hinh vuong 3m" gives two equal sides.
        if (size is null && (ContainsWord(text, "vuong") || ContainsWord(text, "square")))
        {
            // "hình vuông 3m" → apply the side to both sides.
            var one = measures.FirstOrDefault(m => m.Millimeters > 0);
            // The Millimeters check covers both a FirstOrDefault with no match and a zero reading,
            // so neither becomes a square.
            if (one.Millimeters > 0)
            {
                size = (one.Millimeters, one.Millimeters);
            }
        }

        if (size is null)
        {
            return null;
        }

        var (w, h) = size.Value;
        // The corner and its note come from Origin, because the sentence gave no coordinate in
        // this branch.
        var (corner, origin) = Origin(req);

        // A non-positive width or height is refused with a question before the unit check runs.
        var rejected = RejectIfNegative(w, h);
        if (rejected is not null)
        {
            return rejected;
        }

        // Two bare numbers that are both under 100 stop here with a metre-or-millimetre question
        // instead of drawing.
        var metreAsk = AskMetreOrMillimetre(measures, w, h, "chữ nhật");
        if (metreAsk is not null)
        {
            return metreAsk;
        }

        // The second corner is written relative to the first. A 4000 × 3000 rectangle at 0,0 gives
        // "0,0" and then "@4000,3000".
        return AssistReply.FromScript(
            CommandScript.Of(
                $"vẽ hình chữ nhật {N(w)} × {N(h)} mm, góc dưới trái tại {Pt(corner)}",
                "RECTANG", Pt(corner), "@" + N(w) + "," + N(h)),
            confidence: 0.9,
            "rule:rect-wxh",
            SizeWarnings(origin, w, h));
    }

    // ------------------------------------------------------------------- circle

    private static AssistReply? TryCircle(
        AssistRequest req, string? verb, string? concept, IReadOnlyList<Vec2> coords, IReadOnlyList<Measure> measures)
    {
        // Only a draw verb with the circle concept is handled here.
        if (concept != "circle" || verb != "draw")
        {
            return null;
        }

        // The note and the centre are taken from Origin only when the sentence gave no coordinate;
        // the first coordinate always wins.
        var notes = coords.Count > 0 ? (IReadOnlyList<string>)Array.Empty<string>() : Origin(req).notes;
        var center = coords.Count > 0 ? coords[0] : Origin(req).point;

        // A measure labelled as a diameter wins over any radius. A diameter of 1000 becomes the
        // radius token 500.
        var diameter = UnitParser.WithLabel(measures, MeasureLabel.Diameter);
        if (diameter is not null && diameter.Value.Millimeters > 0)
        {
            // CIRCLE takes a radius; never claim "diameter" when that is not the
            // token list actually run.
            double r = diameter.Value.Millimeters / 2;
            return AssistReply.FromScript(
                CommandScript.Of(
                    $"vẽ đường tròn tâm {Pt(center)}, đường kính {N(diameter.Value.Millimeters)} mm " +
                    $"(bán kính {N(r)} mm)",
                    "CIRCLE", Pt(center), N(r)),
                confidence: 0.9,
                "rule:circle-diameter",
                notes);
        }

        // Without a diameter, a radius must be found. If none is, the rule returns null.
        var radius = UnitParser.PickRadius(measures);
        if (radius is null)
        {
            return null;
        }

        // A zero or negative radius gets the shared size question instead of a script.
        var rejected = RejectIfNegative(radius.Value.Millimeters);
        if (rejected is not null)
        {
            return rejected;
        }

        // The centre note, if any, is passed through SizeWarnings so the tiny and huge checks are
        // added on top of it.
        return AssistReply.FromScript(
            CommandScript.Of(
                $"vẽ đường tròn tâm {Pt(center)}, bán kính {N(radius.Value.Millimeters)} mm",
                "CIRCLE", Pt(center), N(radius.Value.Millimeters)),
            confidence: 0.9,
            "rule:circle",
            SizeWarnings(notes, radius.Value.Millimeters));
    }

    // ------------------------------------------------------------- linear shapes

    private static AssistReply? TryLinear(
        AssistRequest req,
        string text,
        string? verb,
        string? concept,
        IReadOnlyList<Vec2> coords,
        IReadOnlyList<Measure> measures)
    {
        // This uses the same concept set as TryTwoPoint, which runs first and claims every case
        // with two or more coordinates. So this rule only sees zero or one coordinate.
        bool isLinear = concept is "line" or "wall" or "beam";
        if (!isLinear || verb != "draw")
        {
            return null;
        }

        // The length and an optional thickness note come from PickLength; the thickness never
        // becomes a token.
        var (length, thicknessNote) = PickLength(measures);
        // A length that is missing or zero ends the rule, so TryPolygon and TryRectangle never see
        // a bare line request with no size.
        if (length.Millimeters <= 0)
        {
            // No length at all → nothing to draw.
            return null;
        }

        // The angle flag decides whether the horizontal-direction note is added.
        var angleFromToken = ReadAngle(text);
        double angle = angleFromToken.value;
        bool angleWasExplicit = angleFromToken.explicitAngle;

        // A single coordinate is the start point; otherwise Origin supplies one together with its
        // note.
        var (start, origin) = coords.Count > 0 ? (coords[0], (IReadOnlyList<string>)Array.Empty<string>()) : Origin(req);
        var notes = origin;
        // When the sentence gave no direction, it is drawn horizontally, and a note says so.
        if (!angleWasExplicit)
        {
            notes = notes.Concat(new[] { "câu không nói phương nên lấy phương ngang (0°)" }).ToArray();
        }

        if (thicknessNote is not null)
        {
            notes = notes.Concat(new[] { thicknessNote }).ToArray();
        }

        // The wall label shows the current wall thickness from the request, not any thickness
        // written in the sentence.
        var (cmd, label) = concept switch
        {
            "wall" => ("WALL", "tường dày " + N(req.WallThicknessMm)),
            "beam" => ("BEAM", "dầm"),
            _ => ("LINE", "đường thẳng"),
        };

        // The negative-size check runs after the notes are built but before any token is written.
        var rejected = RejectIfNegative(length.Millimeters);
        if (rejected is not null)
        {
            return rejected;
        }

        // The end point is written in polar form, relative to the start. If the length reads as
        // 5000 mm with the word "doc", the tokens are start, "@5000<90" and "(ENTER)".
        return AssistReply.FromScript(
            CommandScript.Of(
                $"vẽ {label} dài {N(length.Millimeters)} mm, phương {N(angle)}°, bắt đầu từ {Pt(start)}",
                cmd, Pt(start), "@" + N(length.Millimeters) + "<" + N(angle), "(ENTER)"),
            confidence: 0.9,
            $"rule:{cmd.ToLowerInvariant()}-length",
            SizeWarnings(notes, length.Millimeters));
    }

    /// <summary>
    /// The sentence's length, plus the thickness note when there is one.
    /// </summary>
    private static (Measure length, string? thicknessNote) PickLength(IReadOnlyList<Measure> measures)
    {
        // With no length found, a default Measure goes back to TryLinear, whose Millimeters check
        // then ends the rule.
        var length = UnitParser.PickLength(measures);
        if (length is null)
        {
            return (default, null);
        }

        // A thickness in the sentence only produces a note that points to WALLSTYLE; the drawn
        // thickness stays as it is.
        var thickness = UnitParser.WithLabel(measures, MeasureLabel.Thickness);
        string? thicknessNote = thickness is null
            ? null
            : "câu có nói bề dày " + N(thickness.Value.Millimeters) + " — bề dày lấy theo style hiện hành, đổi bằng lệnh WALLSTYLE";

        return (length.Value, thicknessNote);
    }

    // ---------------------------------------------------------------- helpers

    /// <summary>
    /// The last point the designer dropped, else the origin — and a line that says
    /// which, because either one is a guess the designer may not have intended.
    /// </summary>
    private static (Vec2 point, IReadOnlyList<string> notes) Origin(AssistRequest req)
    {
        // The request's last point wins and is named in the note, so the person can see where the
        // shape starts.
        if (req.LastPoint is { } last)
        {
            return (last, new[] { "nối tiếp từ điểm vừa dùng " + Pt(last) });
        }

        // Without a last point the origin is used, and the note says so.
        return (new Vec2(0, 0), new[] { "bản vẽ chưa có điểm nào nên lấy gốc 0,0" });
    }

    /// <summary>
    /// Settles "4x3" in favour of a question when BOTH readings are sane. "4x3" is 4 m
    /// by 3 m or 4 mm by 3 mm — better to ask once than to guess.
    /// </summary>
    private static AssistReply? AskMetreOrMillimetre(
        IReadOnlyList<Measure> measures, double w, double h, string what)
    {
        // Only positive numbers without a unit count; one number with a unit is enough to break
        // the tie.
        int bare = measures.Where(m => m.Millimeters > 0 && !m.HasUnit).Count();
        // w and h are in millimetres, so "4x3" reads here as 4 and 3. A value of 100 or more is
        // taken to be millimetres already.
        bool bothReadable = w < 100 && h < 100;

        // "4x3" with no units asks, offering both readings as suggestions. "4000x3000" or "4m x
        // 3m" does not ask.
        return bare >= 2 && bothReadable
            ? AssistReply.Ask(
                $"\"{N(w)}x{N(h)}\" là {N(w)}m × {N(h)}m hay {N(w)}mm × {N(h)}mm? " +
                "Gõ kèm đơn vị cho chắc.",
                "rule:ambiguous-unit",
                $"vẽ {what} {N(w)}m x {N(h)}m", $"vẽ {what} {N(w)}mm x {N(h)}mm")
            : null;
    }

    /// <summary>
    /// A zero or negative size is not a request the renderer can act on, so ask
    /// instead of running it.
    /// </summary>
    private static AssistReply? RejectIfNegative(params double[] values)
    {
        // Zero counts as invalid along with negatives. An empty argument list passes, because All
        // is true on nothing.
        if (values.All(v => v > 0))
        {
            return null;
        }

        return AssistReply.Ask(
            "Kích thước phải lớn hơn 0. Muốn vẽ về phía ngược lại thì đổi phương " +
            "thay vì dùng số âm — ví dụ \"vẽ tường dài 5m góc 180\".",
            "rule:negative-size",
            "vẽ tường dài 5m góc 180");
    }

    /// <summary>
    /// A few designers work in metres with a bare number ("vẽ tường 4m x 3m" is
    /// normal), and an extremely wide drawing is often a typo. Neither blocks the
    /// draw — they ride along as preview notes.
    /// </summary>
    private static IReadOnlyList<string> SizeWarnings(
        IReadOnlyList<string> warnings, params double[] values)
    {
        // The incoming notes are copied first, so the caller's list is never changed and the size
        // notes are added after it.
        var outList = new List<string>(warnings);

        // One note covers every value below 10 mm, however many of them there are.
        if (values.Any(v => v > 0 && v < TinyMm))
        {
            outList.Add($"kích thước dưới {N(TinyMm)} mm — nếu ý là mét thì gõ thêm chữ m (ví dụ \"4m x 3m\")");
        }

        // The tiny and huge notes are independent, so mixed sizes can add both.
        if (values.Any(v => v > HugeMm))
        {
            outList.Add($"kích thước trên {N(HugeMm / 1000)} m — kiểm lại xem có gõ thừa số không");
        }

        return outList;
    }

    /// <summary>
    /// The concept is known but no size was given: ask for it in the designer's own
    /// terms instead of guessing.
    /// </summary>
    public static AssistReply? TryNudge(string text, string? concept, IReadOnlyList<Measure> measures)
    {
        // A public helper that TryInterpret does not call. It returns null when there is no
        // concept or when any positive measure exists.
        if (concept is null || measures.Any(m => m.Millimeters > 0))
        {
            return null;
        }

        // The same lexicon label appears in both the question and the suggested sentences.
        var label = IntentLexicon.Label(concept);
        // Only the concepts listed here get a nudge. Arc, polygon and any other concept give null.
        return concept switch
        {
            "wall" or "line" or "beam" => AssistReply.Ask(
                $"Vẽ {label} dài bao nhiêu?", "rule:nudge-" + concept,
                $"vẽ {label} dài 5m", $"vẽ {label} từ 0,0 đến 5000,0"),
            "circle" => AssistReply.Ask(
                "Đường tròn bán kính bao nhiêu?", "rule:nudge-circle", "vẽ đường tròn bán kính 1m"),
            "rectangle" => AssistReply.Ask(
                "Hình chữ nhật rộng bao nhiêu, cao bao nhiêu?", "rule:nudge-rect",
                "vẽ chữ nhật 4m x 3m"),
            "space" => AssistReply.Ask(
                "Phòng rộng bao nhiêu, dài bao nhiêu?", "rule:nudge-space", "vẽ phòng 4m x 3m"),
            "column" => AssistReply.Ask(
                "Đặt cột ở toạ độ nào?", "rule:nudge-column", "đặt cột tại 2000,2000"),
            "door" or "window" => AssistReply.Ask(
                $"Chèn {label} tại điểm nào trên tường?", "rule:nudge-" + concept,
                $"chèn {label} tại 2000,0"),
            _ => null,
        };
    }

    // --------------------------------------------------- conversation & ops

    /// <summary>
    /// "Cảm ơn", "xin chào", "hủy" — saying nothing to a greeting looks exactly like the
    /// app is broken.
    /// </summary>
    private static AssistReply? TryChitChat(string text)
    {
        // Each check needs a short sentence that contains one of the words. The default limit is
        // four words, and some checks use a tighter limit.
        if (IsMostlyJust(text, new[] { "cam on", "thanks", "thank you", "tks" }))
        {
            return AssistReply.Say("Không có gì. Cần vẽ gì nữa cứ gõ.", "rule:thanks");
        }

        // Greetings are limited to three words, so "chao" inside a longer drawing request does not
        // count as a greeting.
        if (IsMostlyJust(text, new[] { "xin chao", "chao", "hello", "hi", "alo" }, 3))
        {
            return AssistReply.Say(
                "Chào bạn. Gõ điều muốn vẽ bằng lời thường — ví dụ \"vẽ tường dài 5m\".",
                "rule:hello");
        }

        // The reply only explains how to cancel; no script is run.
        if (IsMostlyJust(text, new[] { "huy", "thoi", "dung lai", "cancel", "stop" }, 3))
        {
            return AssistReply.Say(
                "Bấm Esc để huỷ lệnh đang chạy. Muốn bỏ khối lệnh đang chờ thì bấm nút Bỏ.",
                "rule:cancel");
        }

        if (IsMostlyJust(text, new[] { "sai roi", "khong phai", "nham roi", "wrong", "not that" }))
        {
            return AssistReply.Say(
                "Xin lỗi. Sửa thẳng vào khối lệnh rồi bấm Chạy, hoặc gõ lại câu rõ hơn — " +
                "ví dụ thêm toạ độ và đơn vị (\"vẽ tường từ 0,0 dài 5m\").",
                "rule:wrong");
        }

        if (IsMostlyJust(text, new[] { "lam lai", "thu lai", "again", "retry" }, 3))
        {
            return AssistReply.Say(
                "Ctrl+Z để lùi lại, rồi gõ câu mới. Hoặc sửa khối lệnh cũ rồi bấm Chạy lần nữa.",
                "rule:retry");
        }

        // The two-word limit keeps a sentence that starts with "ok" and goes on into a drawing
        // request out of this branch.
        if (IsMostlyJust(text, new[] { "ok", "duoc roi", "dung roi", "yes" }, 2))
        {
            return AssistReply.Say("Rõ. Bấm Chạy ở khối lệnh phía trên để vẽ.", "rule:ack");
        }

        return null;
    }

    private static AssistReply? TryFileOps(string text)
    {
        // File commands are explained, not scripted, because each needs a dialog or a path.
        if (IsMostlyJust(text, new[] { "mo file", "mo ban ve", "open file", "open drawing" }))
        {
            return AssistReply.Say("OPEN (Ctrl+O) — chọn tệp .zalletia.json hoặc bản vẽ để mở.", "rule:tip-open");
        }

        if (IsMostlyJust(text, new[] { "dong ban ve", "dong file", "close drawing" }))
        {
            return AssistReply.Say("CLOSE — đóng bản vẽ hiện tại; sẽ hỏi lưu nếu còn thay đổi.", "rule:tip-close");
        }

        if (IsMostlyJust(text, new[] { "thoat", "quit", "exit" }))
        {
            return AssistReply.Say("QUIT (Ctrl+Q) — thoát chương trình; sẽ hỏi lưu nếu còn thay đổi.", "rule:tip-quit");
        }

        if (IsMostlyJust(text, new[] { "ban ve moi", "tao ban ve moi", "new drawing", "new file" }))
        {
            return AssistReply.Say("NEW (Ctrl+N) — mở một bản vẽ trắng.", "rule:tip-new");
        }

        return null;
    }

    private static AssistReply? TryLayer(string text)
    {
        // Nothing happens here unless "layer" or "lop" appears as a whole word.
        if (!ContainsWord(text, "layer") && !ContainsWord(text, "lop"))
        {
            return null;
        }

        // "layer DOOR" names a layer; a bare "layer" is a question about the layer panel.
        var name = ReadLayerName(text);

        // "xoá layer DOOR" must never fall into the LAYOFF reply.
        if (ContainsWord(text, "xoa") || ContainsWord(text, "delete") || IsDrawRequest(text, "layer", "lop"))
        {
            // Erase wording returns null so that TryErase, later in the chain, can erase by layer.
            // A draw request with "lop" after the shape also returns null so the shape rules can
            // draw it.
            return null;
        }

        // Checks run in order: lock, then hide, then create, then set current. The first verb
        // found decides the reply.
        if (ContainsWord(text, "khoa") || ContainsWord(text, "lock"))
        {
            return AssistReply.Say(
                "LAYER — mở bảng lớp rồi bật khoá cho lớp " + (name ?? "cần khoá") +
                ". Lớp đã khoá thì thấy nhưng không sửa được.",
                "rule:tip-layer-lock");
        }

        if (ContainsWord(text, "an") || ContainsWord(text, "tat") || ContainsWord(text, "hide") || ContainsWord(text, "off"))
        {
            return AssistReply.Say(
                "LAYOFF — bấm vào một đối tượng thuộc lớp " + name +
                " để tắt cả lớp đó. LAYON bật lại tất cả.",
                "rule:tip-layer-off");
        }

        // Creating a layer needs the panel, so a tip is returned instead of a script.
        if (ContainsWord(text, "tao") || ContainsWord(text, "them") || ContainsWord(text, "moi") || ContainsWord(text, "create") || ContainsWord(text, "new"))
        {
            return AssistReply.Say(
                "LAYER — mở bảng lớp rồi bấm Create để thêm lớp mới (đặt tên, màu, nét).",
                "rule:tip-layer-new");
        }

        // A script is made only when a layer name was read; otherwise the general layer tip below
        // answers.
        if ((ContainsWord(text, "doi") || ContainsWord(text, "chuyen") || ContainsWord(text, "sang") || ContainsWord(text, "set") || ContainsWord(text, "current")) && name is not null)
        {
            return AssistReply.FromScript(
                CommandScript.Of("đặt lớp hiện hành thành " + name, "CLAYER", name),
                confidence: 0.85,
                "rule:layer-current");
        }

        // The word "layer" alone, with no action, reaches this panel tip.
        return AssistReply.Say(
            "LAYER mở bảng lớp: thêm, đổi màu, khoá, ẩn. CLAYER đặt lớp hiện hành.",
            "rule:tip-layer");
    }

    private static AssistReply? TrySave(string text)
    {
        // The sentence must be short and contain a save word; a longer sentence that merely
        // mentions saving falls through.
        if (!IsMostlyJust(text, new[] { "luu", "save", "luu lai", "save as" }))
        {
            return null;
        }

        // "lưu ý" is "note this" — not a save request.
        if (ContainsWord(text, "luu y"))
        {
            return null;
        }

        // Save-as wording is checked before plain save, so "save as" never becomes QSAVE.
        if (ContainsWord(text, "luu thanh") || ContainsWord(text, "save as") || ContainsWord(text, "duoi ten khac"))
        {
            return AssistReply.FromScript(
                CommandScript.Of("lưu bản vẽ ra tệp khác — lệnh sẽ hỏi đường dẫn", "SAVEAS"),
                confidence: 0.85,
                "rule:saveas");
        }

        // QSAVE takes no extra tokens in this script.
        return AssistReply.FromScript(
            CommandScript.Of("lưu bản vẽ hiện tại", "QSAVE"),
            confidence: 0.9,
            "rule:save");
    }

    private static AssistReply? TryZoom(string text)
    {
        // Up to five words are allowed. Every zoom wording gives the same extents zoom.
        if (!IsMostlyJust(text, new[] { "zoom", "phong to", "thu nho", "xem toan bo" }, 5))
        {
            return null;
        }

        return AssistReply.FromScript(
            CommandScript.Of("thu phóng để thấy toàn bộ bản vẽ", "ZOOM", "E"),
            confidence: 0.9,
            "rule:zoom-extents");
    }

    private static AssistReply? TryMoveCopy(AssistRequest req, string text, string? verb)
    {
        // Only the move and copy verbs reach this rule.
        if (verb is not ("move" or "copy"))
        {
            return null;
        }

        bool copy = verb == "copy";
        string cmd = copy ? "COPY" : "MOVE";
        string label = copy ? "sao chép" : "di chuyển";

        // A missing distance or direction gets a question before the selection is checked.
        var delta = ReadDisplacement(text);
        if (delta is null)
        {
            return AssistReply.Ask(
                $"{label} đi đâu? Nói rõ hướng và khoảng — ví dụ \"{label} sang phải 2m\".",
                "rule:movecopy-needs-delta",
                $"{label} sang phải 2m", $"{label} lên trên 1m");
        }

        // With nothing selected, the rule asks instead of scripting a command with no objects.
        if (req.SelectedCount == 0)
        {
            return AssistReply.Ask(
                $"Chưa chọn đối tượng nào. Chọn trên bản vẽ trước rồi gõ lại câu {label} này.",
                "rule:movecopy-needs-selection");
        }

        var (dx, dy) = delta.Value;
        // The base is "0,0" and the second point is relative to it, so the offset is exactly the
        // typed distance. For example, "sang phai 2m" gives (2000, 0) when 2m reads as 2000 mm.
        return AssistReply.FromScript(
            CommandScript.Of(
                $"{label} {req.SelectedCount} đối tượng đang chọn đi ({N(dx)}, {N(dy)}) mm",
                cmd, "0,0", "@" + N(dx) + "," + N(dy)),
            confidence: 0.9,
            "rule:" + cmd.ToLowerInvariant());
    }

    private static AssistReply? TryRotate(
        AssistRequest req, string text, string? verb, IReadOnlyList<Measure> measures)
    {
        if (verb != "rotate")
        {
            return null;
        }

        // A rotate sentence with no angle returns null, so later rules can still claim it.
        var (angle, hasAngle) = ReadAngle(text);
        if (!hasAngle)
        {
            return null;
        }

        if (req.SelectedCount == 0)
        {
            return AssistReply.Ask(
                "Chưa chọn đối tượng nào. Chọn trên bản vẽ trước rồi gõ lại câu xoay này.",
                "rule:rotate-needs-selection");
        }

        // The pivot is always the origin, and a note says so.
        return AssistReply.FromScript(
            CommandScript.Of(
                $"xoay {req.SelectedCount} đối tượng đang chọn {N(angle)}° quanh gốc 0,0",
                "ROTATE", "0,0", N(angle)),
            confidence: 0.9,
            "rule:rotate",
            new List<string> { "tâm xoay lấy ở gốc 0,0 — muốn tâm khác thì gõ thẳng lệnh ROTATE" });
    }

    private static AssistReply? TryUndo(string text, string? verb)
    {
        if (verb != "undo")
        {
            return null;
        }

        // Exactly one step is undone, whatever the rest of the sentence says.
        return AssistReply.FromScript(
            CommandScript.Of("hoàn tác bước vừa rồi", "UNDO", "1"),
            confidence: 1.0,
            "rule:undo");
    }

    /// <summary>
    /// Erase by layer, by kind, or everything — QSELECT picks the objects and hands
    /// them to ERASE. Without a scope word the designer is asked first.
    /// </summary>
    private static AssistReply? TryErase(string text, string? verb, string? concept)
    {
        // Only the erase verb reaches this rule.
        if (verb != "erase")
        {
            return null;
        }

        // A named layer wins: everything on it is erased.
        var layer = ReadLayerName(text);
        if (layer is not null)
        {
            // A layer name found by ReadLayerName wins over any concept, so "xoa tuong tren lop A"
            // erases the whole layer.
            return AssistReply.FromScript(
                CommandScript.Of(
                    "xoá mọi đối tượng trên lớp " + layer,
                    "QSELECT", "ALL", layer, "ERASE", "(ENTER)"),
                confidence: 0.9,
                "rule:erase-layer");
        }

        // Without a concept the target is either everything or unknown, and HasAllWord decides
        // which.
        if (concept is null)
        {
            // AllWords is matched by HasAllWord. Without a scope word ("het", "all", ...) the rule
            // asks what to erase instead of clearing the drawing.
            if (!HasAllWord(text))
            {
                // Without a scope word nothing is erased; the rule asks instead.
                return AssistReply.Ask(
                    "Xoá cái gì? Chọn đối tượng trên bản vẽ rồi bấm Delete, hoặc nói rõ loại cần xoá.",
                    "rule:erase-what",
                    "xoá hết tường", "xoá hết cửa", "xoá mọi thứ trên lớp DIM");
            }

            // Erasing everything gets a lower confidence and a warning note that Ctrl+Z restores
            // it.
            return AssistReply.FromScript(
                CommandScript.Of(
                    "chọn TOÀN BỘ đối tượng trong bản vẽ rồi xoá",
                    "QSELECT", "ALL", "(ENTER)", "ERASE", "(ENTER)"),
                confidence: 0.8,
                "rule:erase-everything",
                new List<string>
                {
                    "câu này xoá SẠCH bản vẽ, không chừa thứ gì — Ctrl+Z lấy lại được",
                });
        }

        // A concept with no QSELECT keyword returns null, so later rules can take the sentence.
        string? objectType = IntentLexicon.QSelectKeyword(concept);
        if (objectType is null)
        {
            return null;
        }

        // Even a named kind needs a scope word before everything of that kind is erased.
        if (!HasAllWord(text))
        {
            return AssistReply.Ask(
                "Xoá " + IntentLexicon.Label(concept) + " nào? Chọn trên bản vẽ rồi bấm Delete, hoặc gõ rõ là xoá tất cả.",
                "rule:erase-needs-scope",
                "xoá hết " + IntentLexicon.Label(concept));
        }

        return AssistReply.FromScript(
            CommandScript.Of(
                "chọn toàn bộ " + IntentLexicon.Label(concept) + " rồi xoá",
                "QSELECT", objectType, "(ENTER)", "ERASE", "(ENTER)"),
            confidence: 0.9,
            "rule:erase-all");
    }

    /// <summary>
    /// No numeric token exists for WHERE a door or window starts. Silently running the
    /// bare keyword strands the designer at a canvas prompt with nothing to click —
    /// the single worst failure mode for a commanded CAD command.
    /// </summary>
    private static AssistReply? TryOpeningNeedsPoint(
        string text, string? verb, string? concept, IReadOnlyList<Vec2> coords)
    {
        // Doors and windows are caught here, before TryColumn and the shape rules, so they never
        // fall into a generic draw.
        if (concept is not ("door" or "window"))
        {
            return null;
        }

        if (verb != "draw")
        {
            return null;
        }

        string cmd = concept == "door" ? "DOOR" : "WINDOW";
        string label = IntentLexicon.Label(concept);

        // Only the first coordinate is used; the summary says the opening attaches to the wall
        // nearest that point.
        if (coords.Count > 0)
        {
            return AssistReply.FromScript(
                CommandScript.Of(
                    $"chèn {label} tại {Pt(coords[0])} — bám vào bức tường gần điểm đó",
                    cmd, Pt(coords[0])),
                confidence: 0.85,
                "rule:opening-at-point");
        }

        // Without a point the rule asks instead of returning null, so the bare keyword is never
        // run.
        return AssistReply.Ask(
            $"{label} nằm trên bức tường nào? Gõ toạ độ điểm trên tường (ví dụ 2000,0), " +
            $"hoặc gõ {cmd} rồi bấm thẳng lên tường.",
            "rule:opening-needs-point",
            $"chèn {label} tại 2000,0");
    }

    private static AssistReply? TryColumn(
        AssistRequest req, string? verb, string? concept, IReadOnlyList<Vec2> coords)
    {
        if (concept != "column" || verb != "draw")
        {
            return null;
        }

        if (coords.Count == 0)
        {
            // No place in the sentence → leave it to the later rules.
            return null;
        }

        // Only the first coordinate places the column.
        return AssistReply.FromScript(
            CommandScript.Of("đặt cột tại " + Pt(coords[0]), "COLUMN", Pt(coords[0])),
            confidence: 0.9,
            "rule:column-at-point");
    }

    private static AssistReply? TryRoom(
        AssistRequest req,
        string text,
        string? verb,
        string? concept,
        IReadOnlyList<Measure> measures)
    {
        // Only a draw verb with the space concept is handled here.
        if (concept != "space" || verb != "draw")
        {
            return null;
        }

        // A square from its area alone — "hình vuông 36 m2".
        if (ContainsWord(text, "vuong") || ContainsWord(text, "m2") || ContainsWord(text, "square"))
        {
            // With a square or area word, fewer than two positive measures means an area alone.
            // For example, "phong vuong 36 m2" asks for the sides.
            var candidates = measures.Where(m => m.Millimeters > 0).Count();
            if (candidates < 2)
            {
                return AssistReply.Ask(
                    "Biết diện tích thì chưa dựng được hình — cho biết chiều rộng và chiều dài.",
                    "rule:room-needs-two-sides",
                    "vẽ phòng 4m x 5m", "vẽ phòng 5m x 4m");
            }
        }

        // Two or more measures continue to the normal width-by-height path.
        var size = UnitParser.PickSize(measures);
        if (size is null)
        {
            return null;
        }

        var (w, h) = size.Value;

        // A non-positive side gets the size question before the unit question.
        var rejected = RejectIfNegative(w, h);
        if (rejected is not null)
        {
            return rejected;
        }

        // Bare small numbers such as "phong 4x3" stop here with the metre-or-millimetre question.
        var metreAsk = AskMetreOrMillimetre(measures, w, h, "phòng");
        if (metreAsk is not null)
        {
            return metreAsk;
        }
        // The room is one WALL command through five points, with the last point back on the first.
        // A 4000 × 3000 room at 0,0 passes through (4000,0), (4000,3000), (0,3000) and (0,0).
        var (origin, notes) = Origin(req);

        // An empty room has no native type yet, so it is built as a closed WALL
        // boundary.
        return AssistReply.FromScript(
            CommandScript.Of(
                $"vây 4 bức tường dày {N(req.WallThicknessMm)} thành phòng {N(w)} × {N(h)} mm, " +
                $"góc dưới trái tại {Pt(origin)}",
                "WALL", Pt(origin), "@" + N(w) + ",0", "@0," + N(h), "@-" + N(w) + ",0", "@0,-" + N(h), "(ENTER)"),
            confidence: 0.9,
            "rule:room-wxh",
            SizeWarnings(notes, w, h));
    }

    /// <summary>
    /// A dimension or a distance between two points; without both points, ask for them.
    /// </summary>
    private static AssistReply? TryMeasureOrDim(string text, IReadOnlyList<Vec2> coords)
    {
        // Dimension and measure words are tested separately, because the reply and the command
        // differ.
        bool wantsDim = ContainsWord(text, "kich thuoc") || ContainsWord(text, "dimension") || ContainsWord(text, "dimlinear");
        bool wantsMeasure = ContainsWord(text, "khoang cach") || ContainsWord(text, "do dai") || ContainsWord(text, "distance") || ContainsWord(text, "measure");

        // A draw request whose shape comes before these words returns null, leaving it to the
        // shape rules.
        if ((!wantsDim && !wantsMeasure) || IsDrawRequest(text, "kich thuoc", "dimension", "dimlinear", "khoang cach", "do dai", "distance", "measure"))
        {
            return null;
        }

        // With fewer than two points the rule asks, and the wording and suggestion follow
        // whichever intent was detected.
        if (coords.Count < 2)
        {
            return AssistReply.Ask(
                wantsDim
                    ? "Ghi kích thước giữa hai điểm nào? Ví dụ: ghi kích thước từ 0,0 đến 5000,0."
                    : "Đo từ điểm nào tới điểm nào? Ví dụ: đo khoảng cách từ 0,0 đến 5000,0.",
                "rule:measure-needs-points",
                wantsDim ? "ghi kích thước từ 0,0 đến 5000,0" : "đo khoảng cách từ 0,0 đến 5000,0");
        }

        // When both kinds of word appear, the dimension wins over the distance measure.
        if (wantsDim)
        {
            return AssistReply.FromScript(
                CommandScript.Of("ghi kích thước thẳng giữa " + Pt(coords[0]) + " và " + Pt(coords[1]),
                    "DIMLINEAR", Pt(coords[0]), Pt(coords[1])),
                confidence: 0.9,
                "rule:dimlinear",
                new List<string> { "bấm tiếp trên bản vẽ để đặt chỗ cho đường kích thước" });
        }

        // DIST only reports a distance; the summary makes clear that nothing is drawn.
        return AssistReply.FromScript(
            CommandScript.Of($"đo khoảng cách từ {Pt(coords[0])} tới {Pt(coords[1])} — chỉ đo, không vẽ gì",
                "DIST", Pt(coords[0]), Pt(coords[1])),
            confidence: 0.9,
            "rule:dist");
    }

    private static AssistReply? TryArc(string? verb, string? concept, IReadOnlyList<Vec2> coords)
    {
        // Only the arc concept reaches this rule.
        if (concept != "arc")
        {
            return null;
        }

        if (verb != "draw")
        {
            return null;
        }

        // Fewer than three points gets a question with a three-point example.
        if (coords.Count < 3)
        {
            return AssistReply.Ask(
                "Cung cần ba điểm: đầu, một điểm giữa, và cuối. Ví dụ: vẽ cung từ 0,0 qua 1000,500 đến 2000,0.",
                "rule:arc-needs-three-points",
                "vẽ cung từ 0,0 qua 1000,500 đến 2000,0");
        }

        // The first three coordinates are used in sentence order as start, through-point and end;
        // any further points are ignored.
        return AssistReply.FromScript(
            CommandScript.Of(
                $"vẽ cung qua ba điểm {Pt(coords[0])} · {Pt(coords[1])} · {Pt(coords[2])}",
                "ARC", Pt(coords[0]), Pt(coords[1]), Pt(coords[2])),
            confidence: 0.9,
            "rule:arc-three-point");
    }

    // --------------------------------------------------------------- parsing

    /// <summary>True when the sentence is short and holds one of the words.</summary>
    private static bool IsMostlyJust(string text, string[] words, int maxWords = 4)
    {
        // "hello world" is a greeting; "cam on nha tho duc ba" is not.
        return CountWords(text) <= maxWords && ContainsWord(text, words);
    }

    /// <summary>
    /// Counts runs of letters or digits, so "5000,0" counts as two words and any punctuation splits
    /// words.
    /// </summary>
    private static int CountWords(string text)
    {
        int count = 0;
        bool inWord = false;
        foreach (char ch in text)
        {
            // Any character that is not a letter or digit ends the current word.
            if (char.IsLetterOrDigit(ch))
            {
                if (!inWord)
                {
                    count++;
                    inWord = true;
                }
            }
            else
            {
                inWord = false;
            }
        }

        return count;
    }

    /// <summary>Whole-word match, so "ve" never matches inside a longer word.</summary>
    private static bool ContainsWord(string text, params string[] words)
    {
        // Returns true as soon as any one of the words appears as a whole word.
        foreach (var word in words)
        {
            // Uses an ordinal search, so matching is exact and case-sensitive on the normalized
            // text.
            int index = text.IndexOf(word, StringComparison.Ordinal);
            while (index >= 0)
            {
                // A hit counts only if there is no letter or digit on either side. For example,
                // "ve" inside "vet" fails the right-hand check.
                bool leftOk = index == 0 || !char.IsLetterOrDigit(text[index - 1]);
                int end = index + word.Length;
                bool rightOk = end >= text.Length || !char.IsLetterOrDigit(text[end]);
                if (leftOk && rightOk)
                {
                    return true;
                }

                // The search restarts one character further on, so a bad hit inside a longer word
                // does not hide a good hit later in the text.
                index = text.IndexOf(word, index + 1, StringComparison.Ordinal);
            }
        }

        return false;
    }

    /// <summary>
    /// Two forms are accepted: a keyword followed by a number (group a, as in "goc 45"), or a
    /// number followed by a degree word or sign (group b, as in "30 do"). Negative and decimal
    /// values are allowed.
    /// </summary>
    private static readonly Regex AnglePhrase = new(
        @"(?:goc|angle|nghieng)\s*(?<a>-?\d+(?:\.\d+)?)|(?<b>-?\d+(?:\.\d+)?)\s*(?:do\b|degree|degrees|°)",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// "moi " keeps its trailing space because an entry ending in a space is tested with Contains,
    /// not ContainsWord.
    /// </summary>
    private static readonly string[] AllWords = { "het", "tat ca", "toan bo", "moi ", "all", "every", "everything" };

    /// <summary>
    /// Entries ending in a space are matched as substrings and all others as whole words.
    /// </summary>
    private static bool HasAllWord(string text) =>
        AllWords.Any(w => w.EndsWith(' ') ? text.Contains(w) : ContainsWord(text, w));

    /// <summary>"ve tuong dai 5m tren lop A": a draw verb and a drawable concept named before any of
    /// <paramref name="later"/>, so "tao lop tuong" stays a layer request.</summary>
    private static bool IsDrawRequest(string text, params string[] later) =>
        IntentLexicon.FirstVerb(text) == "draw"
        && IntentLexicon.FindConcepts(text) is [var hit, ..]
        && hit.ConceptId is "line" or "wall" or "beam" or "rectangle" or "circle"
            or "polygon" or "space" or "column" or "arc" or "door" or "window"
        && !ContainsWord(text[..hit.Index], later);

    /// <summary>Reads "xoa het tren lop DIM" → "DIM".</summary>
    private static string? ReadLayerName(string text)
    {
        // Only the first "lop" or "layer" followed by a name is read. The name may hold only
        // letters, digits, underscore and hyphen, and is upper-cased, so "lop dim" gives "DIM".
        var m = Regex.Match(text, @"(?:lop|layer)\s+(?<name>[a-z0-9_\-]+)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
        return m.Success ? m.Groups["name"].Value.ToUpperInvariant() : null;
    }

    private static (double dx, double dy)? ReadDisplacement(string text)
    {
        // Units are extracted again from the text, and the first positive measure is the distance.
        var m = UnitParser.Extract(text).FirstOrDefault(x => x.Millimeters > 0);
        if (m.Millimeters <= 0)
        {
            return null;
        }

        double d = m.Millimeters;
        // Directions are checked in order: right, left, up, down. The first one found decides the
        // axis and the sign.
        if (ContainsWord(text, "phai", "right"))
        {
            return (d, 0);
        }

        if (ContainsWord(text, "trai", "left"))
        {
            return (-d, 0);
        }

        if (ContainsWord(text, "len", "tren", "up"))
        {
            return (0, d);
        }

        if (ContainsWord(text, "xuong", "duoi", "down"))
        {
            return (0, -d);
        }

        // A distance with no direction word returns null, so TryMoveCopy asks.
        return null;
    }

    /// <summary>
    /// Thin wrapper, so the rules use a single source of coordinates.
    /// </summary>
    private static IReadOnlyList<Vec2> ReadCoordinates(string text) => CoordinateReader.Read(text);

    /// <summary>
    /// "goc 45" / "45 do" → 45; "thang dung" → 90; "ngang" → 0. The flag says whether
    /// the sentence named a direction at all.
    /// </summary>
    private static (double value, bool explicitAngle) ReadAngle(string text)
    {
        // An explicit number wins over the vertical and horizontal words.
        var m = AnglePhrase.Match(text);
        // The number is parsed with invariant culture, so "22.5" reads the same on every system
        // locale.
        if (m.Success && double.TryParse(
            (m.Groups["a"].Success ? m.Groups["a"].Value : m.Groups["b"].Value),
            NumberStyles.Float,
            CultureInfo.InvariantCulture,
            out var value))
        {
            return (value, true);
        }

        // The vertical words are plain substring tests and are checked before the horizontal ones.
        if (text.Contains("thang dung") || text.Contains("doc") || text.Contains("vertical"))
        {
            return (90, true);
        }

        if (text.Contains("ngang") || text.Contains("horizontal"))
        {
            return (0, true);
        }

        // The default is 0 degrees, with the flag false, so TryLinear can add its
        // horizontal-direction note.
        return (0, false);
    }

    /// <summary>
    /// Formats with at most four decimals and no grouping, always using a dot. For example, 1000
    /// gives "1000", 2.5 gives "2.5" and 1/3 gives "0.3333".
    /// </summary>
    private static string N(double value) => value.ToString("0.####", CultureInfo.InvariantCulture);

    /// <summary>
    /// The comma separates X and Y, which is why N must never use a comma as its decimal mark.
    /// </summary>
    private static string Pt(Vec2 p) => N(p.X) + "," + N(p.Y);
}
