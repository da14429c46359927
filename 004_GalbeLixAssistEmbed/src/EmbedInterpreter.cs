/*
 * Maps free text in any language to one drawing intent by embedding it and comparing it with each
 * template sentence, then rewrites the request as a fixed Vietnamese command and hands that to a
 * RuleInterpreter for the actual parameters. BestIntent scores the query against template vectors
 * that are computed once, lazily, and shared by all calls. TryInterpret then applies the
 * similarity, margin and erase-word gates before ToCanonicalVietnamese pulls lengths, sizes,
 * coordinates or a layer name out of the text. A failed gate, a missing number or a failed rule
 * parse yields null.
 */
using System.Globalization;
using System.Text.RegularExpressions;
using GalbeLix.Core.Assist;
using GalbeLix.Core.Geometry;

namespace GalbeLix.Assist.Embed;

/// <summary>
/// 语义向量意图层 — 把用户的话与模板库做余弦相似度匹配，取最近的 intent，再复用 <see cref="RuleInterpreter"/>
/// 解出参数。
/// </summary>
public sealed class EmbedInterpreter : IIntentInterpreter
{
    /// <summary>
    /// Lowest best-template score accepted for a non-destructive intent.
    /// </summary>
    public const double MinSimilarity = 0.885;
    /// <summary>
    /// Least lead the best score must hold over the best template of any other intent; e.g. 0.910
    /// against 0.907 leads by 0.003 and is rejected.
    /// </summary>
    public const double MinMargin = 0.004;
    /// <summary>
    /// Leads from MinMargin up to but below this are accepted with an extra warning.
    /// </summary>
    public const double NarrowMargin = 0.02;
    /// <summary>
    /// Stricter score floor used instead of MinSimilarity for the erase intents listed in
    /// IsDestructive.
    /// </summary>
    public const double MinSimilarityDestructive = 0.93;

    /// <summary>
    /// Whether the text mentions something to erase.
    /// </summary>
    private static bool NamesSomethingToErase(string raw)
    {
        var normalized = TextNormalizer.NormalizeForMatch(raw);
        // Any concept the lexicon recognises is enough; otherwise fall back to the multilingual
        // words for "all" in AllWordsAnyLanguage.
        if (IntentLexicon.FirstConcept(normalized) != null)
        {
            return true;
        }
        // Checking both the normalised and the raw text lets a word match in whichever form it
        // appears; the comparison is a substring test, not a whole-word one.
        return AllWordsAnyLanguage.Any(w =>
            normalized.Contains(w, StringComparison.OrdinalIgnoreCase) ||
            raw.Contains(w, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// The six erase intents; these get the higher threshold and the erase-word check.
    /// </summary>
    private static bool IsDestructive(string intent)
        => intent is IntentTemplateBank.EraseWall or IntentTemplateBank.EraseDoor or IntentTemplateBank.EraseWindow
            or IntentTemplateBank.EraseColumn or IntentTemplateBank.EraseAll
            or IntentTemplateBank.EraseLayer;

    private readonly E5Embedder _embedder;
    private readonly IReadOnlyList<IntentTemplate> _templates;
    /// <summary>
    /// Filled on first access to Value; ExecutionAndPublication makes concurrent first callers wait
    /// for one computation instead of embedding the library twice.
    /// </summary>
    private readonly Lazy<float[][]> _templateVectors;
    private readonly RuleInterpreter _rules = new();

    private EmbedInterpreter(E5Embedder embedder, IReadOnlyList<IntentTemplate> templates)
    {
        _embedder = embedder;
        _templates = templates;
        // Templates go through the same Embed as queries, so both carry the same prefix and their
        // dot products are comparable; index i here matches _templates[i].
        _templateVectors = new Lazy<float[][]>(
            () => templates.Select(t => embedder.Embed(t.Text)).ToArray(),
            LazyThreadSafetyMode.ExecutionAndPublication);
    }

    public string Name => "embed";

    /// <summary>Builds the interpreter, or returns null when the model is not in place.</summary>
    public static EmbedInterpreter? TryCreate(IReadOnlyList<IntentTemplate>? templates = null)
        => TryCreate(ModelLocator.Locate, templates);

    /// <summary>Builds against the paths that <paramref name="locate"/> returns.</summary>
    public static EmbedInterpreter? TryCreate(Func<EmbedModelPaths?> locate, IReadOnlyList<IntentTemplate>? templates = null)
    {
        // locate runs once; a null path or a load failure gives null here, with the reason left in
        // E5Embedder.LastLoadError.
        var embedder = E5Embedder.TryLoadAt(locate());
        return embedder is null ? null : new EmbedInterpreter(embedder, templates ?? IntentTemplateBank.All);
    }

    /// <summary>Builds from an already-loaded embedder.</summary>
    public static EmbedInterpreter From(E5Embedder embedder, IReadOnlyList<IntentTemplate>? templates = null)
        => new(embedder, templates ?? IntentTemplateBank.All);

    /// <summary>Embeds the template library without interpreting anything — a startup hiccup would otherwise be charged to the first drawing.</summary>
    public void Warmup() => _ = _templateVectors.Value;

    /// <summary>
    /// Gates in order: non-blank text, a known intent with enough margin, the similarity floor,
    /// erase words for destructive intents, a buildable canonical command and finally a successful
    /// rule parse.
    /// </summary>
    public AssistReply? TryInterpret(AssistRequest req)
    {
        if (string.IsNullOrWhiteSpace(req.Text)) return null;

        var (intent, similarity, margin) = BestIntent(req.Text);
        // intent is null only when the template list is empty.
        if (intent is null || margin < MinMargin) return null;

        // 破坏性动作 (擦除) 误匹配代价极高, 相似度门槛更高
        var clearsForeign = IsDestructive(intent);
        // e.g. an erase_wall match at 0.92 fails here, while a wall_length match at 0.92 passes.
        if (similarity < (clearsForeign ? MinSimilarityDestructive : MinSimilarity)) return null;

        // Destructive intents also need the text itself to name something to erase.
        if (clearsForeign && !NamesSomethingToErase(req.Text)) return null;

        // 把识别出来的 intent + 参数抽出数值后合成一句规范越南语指令, 再交给 RuleInterpreter 解出参数
        var canonical = ToCanonicalVietnamese(intent, req);
        if (canonical is null) return null;

        // Only the text is swapped; every other field of the request reaches the rule interpreter
        // unchanged.
        var parsed = _rules.TryInterpret(req with { Text = canonical });
        if (parsed is null) return null;

        var warnings = new List<string>(parsed.Warnings) { $"hiểu qua mô hình nhúng (giống {similarity:0.00})" };
        if (margin < NarrowMargin) warnings.Add("câu này nằm gần giữa hai ý — đọc kỹ khối lệnh trước khi bấm Chạy");
        // Confidence never exceeds the similarity, so a weak match cannot report the rule parser's
        // full confidence.
        return parsed with { Source = "embed:" + intent, Confidence = Math.Min(parsed.Confidence, similarity), Warnings = warnings };
    }

    /// <summary>
    /// The most similar template and its margin over every other intent.
    /// </summary>
    internal (string? Intent, double Similarity, double Margin) BestIntent(string text)
    {
        // The first call here may embed the whole template library.
        var templateVectors = _templateVectors.Value;
        if (templateVectors.Length == 0) return (null, 0, 0);

        var query = _embedder.Embed(text);
        // Strict > keeps the earliest template on ties.
        var best = 0;
        var bestScore = double.MinValue;
        for (var i = 0; i < templateVectors.Length; i++)
        {
            var score = E5Embedder.Similarity(query, templateVectors[i]);
            if (score > bestScore) { bestScore = score; best = i; }
        }

        var intent = _templates[best].Intent;
        var runnerUp = double.MinValue;
        // The runner-up skips every template of the winning intent, so paraphrases of one intent
        // never shrink its own margin.
        for (var i = 0; i < templateVectors.Length; i++)
        {
            if (_templates[i].Intent == intent) continue;
            var score = E5Embedder.Similarity(query, templateVectors[i]);
            if (score > runnerUp) runnerUp = score;
        }
        // With only one intent in the library there is no runner-up, and the margin is taken as
        // 1.0, which always passes MinMargin; e.g. best 0.912 against a best other-intent 0.900
        // gives 0.012, accepted with the narrow warning.
        var margin = runnerUp == double.MinValue ? 1.0 : bestScore - runnerUp;
        return (intent, bestScore, margin);
    }

    /// <summary>
    /// Words for all, every or entire in several languages, used by NamesSomethingToErase when the
    /// lexicon finds nothing.
    /// </summary>
    private static readonly string[] AllWordsAnyLanguage =
    [
        "het", "tat ca", "toan bo", "moi", "sach", "all", "every", "everything", "entire", "whole", // vi, en
        "كل", "جميع", "все", "весь", "すべて", "全部", "全て", "모든", "전체", // ar ru ja zh ko
        "todos", "todas", "alle", "tutti", "tout", "tous", // es de it fr fr
        "ทั้งหมด", "सभी"];

    /// <summary>
    /// Case-insensitive; takes the first word after "lop" or "layer", limited to ASCII letters,
    /// digits, underscore and hyphen.
    /// </summary>
    private static readonly Regex LayerName = new(@"(?:lop|layer)\s+(?<name>[a-z0-9_\-]+)", RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

    /// <summary>
    /// Returns null when the intent needs a number or point the text does not hold; erase and undo
    /// intents ignore the text and return fixed commands.
    /// </summary>
    private string? ToCanonicalVietnamese(string intent, AssistRequest req)
    {
        var raw = TextNormalizer.NormalizeForMatch(req.Text);
        var all = UnitParser.Extract(raw);
        // Sizes and radii are positive by definition.
        var measures = all.Where(m => m.Millimeters > 0).ToList();
        // Coordinates are read from the normalised text; Pt(i) needs at least i+1 of them, so each
        // use sits behind a count check.
        var coords = ReadCoordinates(raw);

        // "0.####" with the invariant culture always writes a dot decimal and at most four
        // decimals, so 1234.56789 becomes 1234.5679 and no comma appears that would blur the x,y
        // separator.
        string Pt(int index) => coords[index].X.ToString("0.####", CultureInfo.InvariantCulture) + "," +
                           coords[index].Y.ToString("0.####", CultureInfo.InvariantCulture);
        // Empty when no such point exists, which makes the start point optional.
        string From(int index) => coords.Count > index ? " từ " + Pt(index) : "";

        switch (intent)
        {
            case IntentTemplateBank.WallLength:
            {
                var len = UnitParser.PickLength(measures);
                return len is null ? null : ("vẽ tường dài " + FormatLength(len.Value.Millimeters) + "mm" + From(0));
            }
            case IntentTemplateBank.LineLength:
            {
                var len = UnitParser.PickLength(measures);
                return len is null ? null : ("vẽ đường thẳng dài " + FormatLength(len.Value.Millimeters) + "mm" + From(0));
            }
            case IntentTemplateBank.RoomSize:
            {
                var size = UnitParser.PickSize(measures);
                // Item1 and Item2 keep the order PickSize returns; e.g. 4000 and 3000 give "vẽ
                // phòng 4000mm x 3000mm".
                return size is null ? null : $"vẽ phòng {FormatLength(size.Value.Item1)}mm x {FormatLength(size.Value.Item2)}mm";
            }
            case IntentTemplateBank.RectSize:
            {
                var size = UnitParser.PickSize(measures);
                return size is null ? null : $"vẽ hình chữ nhật {FormatLength(size.Value.Item1)}mm x {FormatLength(size.Value.Item2)}mm";
            }
            case IntentTemplateBank.CircleRadius:
            {
                var r = UnitParser.PickRadius(measures);
                if (r is null) return null;
                var radius = FormatLength(r.Value.Millimeters);
                // With a point, it becomes the centre; otherwise the command carries only the
                // radius.
                return coords.Count >= 1
                    ? $"vẽ đường tròn tâm {Pt(0)} bán kính {radius}mm"
                    : "vẽ đường tròn bán kính " + radius + "mm";
            }
            case IntentTemplateBank.LineTwoPoint:
                // Needs two points; any further ones are ignored.
                return coords.Count < 2 ? null : "vẽ đường thẳng từ " + Pt(0) + " đến " + Pt(1);
            case IntentTemplateBank.Polygon:
            {
                // The sides-count is the first unit-less whole number from 3 to 1024.
                var sides = UnitParser.Extract(raw).FirstOrDefault(m => !m.HasUnit && m.RawValue is >= 3 and <= 1024 && m.RawValue == Math.Floor(m.RawValue));
                // Any match from the filter above has RawValue of at least 3, so this fires only
                // on the FirstOrDefault fallback.
                if (sides.RawValue < 3) return null;
                // The polygon's radius is the first positive length past the sides-count.
                var radius = UnitParser.Extract(raw).FirstOrDefault(m => m.Index > sides.Index && m.Millimeters > 0);
                // The radius must be positive and come later in the text than the side count; a
                // length written before the count is not used.
                if (radius.Millimeters <= 0) return null;
                // The side count passed the whole-number check, so the int cast drops nothing; 6
                // prints as 6.
                return $"vẽ đa giác {(int)sides.RawValue} cạnh bán kính {radius.Millimeters.ToString("0.####", CultureInfo.InvariantCulture)}mm";
            }
            case IntentTemplateBank.ColumnAt:
                return coords.Count < 1 ? null : "đặt cột tại " + Pt(0);
            case IntentTemplateBank.DoorAt:
                // Doors and windows still resolve without a point, unlike columns.
                return coords.Count < 1 ? "chèn cửa" : "chèn cửa tại " + Pt(0);
            case IntentTemplateBank.WindowAt:
                return coords.Count < 1 ? "chèn cửa sổ" : "chèn cửa sổ tại " + Pt(0);
            case IntentTemplateBank.EraseLayer:
            {
                var match = LayerName.Match(raw);
                // e.g. a layer named dim after "layer" becomes "xoá mọi thứ trên lớp DIM".
                return match.Success ? "xoá mọi thứ trên lớp " + match.Groups["name"].Value.ToUpperInvariant() : null;
            }
            // Erase commands are fixed text; the target comes from the intent, not from words in
            // the request.
            case IntentTemplateBank.EraseWall:   return "xoá hết tường";
            case IntentTemplateBank.EraseDoor:   return "xoá hết cửa đi";
            case IntentTemplateBank.EraseWindow: return "xoá hết cửa sổ";
            case IntentTemplateBank.EraseColumn: return "xoá hết cột";
            case IntentTemplateBank.EraseAll:    return "xoá hết tất cả";
            case IntentTemplateBank.Undo:        return "hoàn tác";
            // Intents unknown to this switch give null, so TryInterpret declines them.
            default:                             return null;
        }
    }

    private static IReadOnlyList<Vec2> ReadCoordinates(string text) => CoordinateReader.Read(text);

    /// <summary>
    /// Same format as Pt, so lengths and coordinates print alike; e.g. 5000.0 gives "5000".
    /// </summary>
    internal static string FormatLength(double mm) => mm.ToString("0.####", CultureInfo.InvariantCulture);
}
