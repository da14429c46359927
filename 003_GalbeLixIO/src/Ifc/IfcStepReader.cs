using System.Globalization;
using System.Text;

namespace GalbeLix.IO.Ifc;

/// <summary>
/// One STEP literal (an attribute value). Immutable, cheap to
/// copy. Every typed accessor is forgiving: a malformed cell yields a neutral
/// default and never throws, because the caller's contract is "one bad
/// element is skipped, the rest of the model still appears".
/// </summary>
public sealed class StepValue
{
    /// <summary>
    /// One shared empty list, so Items is never null for scalar kinds.
    /// </summary>
    private static readonly IReadOnlyList<StepValue> NoItems = Array.Empty<StepValue>();

    /// <summary>
    /// Singletons: $ and * carry no payload, so one instance of each serves every occurrence.
    /// </summary>
    public static readonly StepValue Unset = new(StepValueKind.Unset);
    public static readonly StepValue Inherited = new(StepValueKind.Inherited);

    public StepValueKind Kind { get; private init; }

    /// <summary>Text content for Text/Enum/Typed (type name).</summary>
    public string Text { get; private init; } = "";

    public double Number { get; private init; }
    public int Ref { get; private init; }
    public IReadOnlyList<StepValue> Items { get; private init; } = NoItems;

    private StepValue(StepValueKind kind) => Kind = kind;

    public static StepValue FromRef(int id) => new(StepValueKind.Ref) { Ref = id };
    public static StepValue FromText(string s) => new(StepValueKind.Text) { Text = s };
    public static StepValue FromNumber(double v) => new(StepValueKind.Number) { Number = v };
    public static StepValue FromEnum(string name) => new(StepValueKind.Enum) { Text = name };
    public static StepValue FromList(List<StepValue> items) => new(StepValueKind.List) { Items = items };
    public static StepValue FromTyped(string type, List<StepValue> items) => new(StepValueKind.Typed) { Text = type, Items = items };

    /// <summary>
    /// Inherited (*) also counts as unset, because the attribute has no value of its own in this
    /// instance.
    /// </summary>
    public bool IsUnset => Kind is StepValueKind.Unset or StepValueKind.Inherited;

    public double AsNumber(double fallback = 0) => Kind switch
    {
        StepValueKind.Number => Number,

        // IFCLENGTHMEASURE(2500.0) and friends are typed values wrapping a real.
        StepValueKind.Typed when Items.Count == 1 => Items[0].AsNumber(fallback),

        _ => fallback,
    };

    public int AsInt(int fallback = 0)
    {
        // NaN as the probe fallback separates a genuine 0 in the file from a missing or
        // non-numeric cell.
        double d = AsNumber(double.NaN);
        // Math.Round rounds half to even, e.g. 2.5 -> 2, 3.5 -> 4, 3.7 -> 4.
        return double.IsNaN(d) ? fallback : (int)Math.Round(d);
    }

    /// <summary>
    /// Enums stay as their <c>BARE_NAME</c>; text loses its quotes.
    /// </summary>
    public string AsText(string fallback = "") => Kind switch
    {
        StepValueKind.Text => Text,
        StepValueKind.Enum => Text,
        StepValueKind.Typed when Items.Count == 1 => Items[0].AsText(fallback),
        StepValueKind.Number => Number.ToString("0.###########", CultureInfo.InvariantCulture),
        _ => fallback
    };

    /// <summary>
    /// Rebuilds the Part 21 spelling for diagnostics; the default arm renders a Typed value as
    /// NAME(items).
    /// </summary>
    public override string ToString() => Kind switch
    {
        StepValueKind.Unset => "$",
        StepValueKind.Inherited => "*",
        StepValueKind.Ref => "#" + Ref.ToString(CultureInfo.InvariantCulture),
        StepValueKind.Text => "'" + Text + "'",
        StepValueKind.Enum => "." + Text + ".",
        StepValueKind.Number => Number.ToString("0.###########", CultureInfo.InvariantCulture),
        StepValueKind.List => "(" + string.Join(",", Items) + ")",
        _ => Text + "(" + string.Join(",", Items) + ")"
    };
}

/// <summary>
/// One STEP instance: either a plain <c>#i=TYPE(args);</c> or a
/// complex instance such as <c>#i=(IFCBSPLINECURVE(…) IFCBSPLINECURVEWITHKNOTS(…));</c>
/// whose <see cref="Parts"/> hold the constituent subtypes and whose
/// <see cref="Type"/> is empty.
/// </summary>
public sealed class StepEntity
{
    /// <summary>
    /// Parts starts empty; only the reader's complex-instance path sets it through init.
    /// </summary>
    public StepEntity(int id, string type, IReadOnlyList<StepValue> args)
    {
        Id = id;
        Type = type;
        Args = args;
        Parts = Array.Empty<StepEntity>();
    }

    public int Id { get; }

    /// <summary>Upper-cased keyword; empty for a complex instance (use <see cref="Parts"/>).</summary>
    public string Type { get; }

    public IReadOnlyList<StepValue> Args { get; }

    /// <summary>Constituent subtypes of a complex instance; empty for a plain one.</summary>
    public IReadOnlyList<StepEntity> Parts { get; init; }

    /// <summary>True for <c>#i=(IFCA(...) IFCB(...));</c> complex instances.</summary>
    public bool IsComplex => Parts.Count > 0;

    /// <summary>
    /// Positional argument, or <see cref="StepValue.Unset"/> when the producer
    /// omitted it (the common case: trailing optional attributes).
    /// </summary>
    public StepValue Arg(int index) => index >= 0 && index < Args.Count ? Args[index] : StepValue.Unset;

    /// <summary>
    /// A complex instance prints as "#12=()" because both its Type and Args are empty.
    /// </summary>
    public override string ToString() =>
        "#" + Id.ToString(CultureInfo.InvariantCulture) + "=" + Type + "(" + string.Join(",", Args) + ")";
}

/// <summary>
/// A parsed STEP Part 21 file.
///
/// <para>
/// Complex instances <c>#i=(IFCA(...) IFCB(...))</c> are kept (stored with
/// Type="") but are not indexed by type.
/// </para>
/// </summary>
public sealed class StepFile
{
    private readonly Dictionary<int, StepEntity> _byId;
    private readonly Dictionary<string, List<StepEntity>> _byType;

    internal StepFile(
        Dictionary<int, StepEntity> byId,
        List<StepEntity> header,
        string schema,
        List<string> warnings)
    {
        _byId = byId;
        Header = header;
        Schema = schema;
        Warnings = warnings;

        // Ordinal comparison: the reader upper-cases every keyword, so lookups must pass
        // upper-case names.
        _byType = new Dictionary<string, List<StepEntity>>(StringComparer.Ordinal);
        foreach (StepEntity e in byId.Values)
        {
            if (e.Type.Length == 0)
            {
                continue; // complex instance — not indexed by type
            }
            if (!_byType.TryGetValue(e.Type, out List<StepEntity> list))
            {
                _byType[e.Type] = list = new List<StepEntity>();
            }
            list.Add(e);
        }
        // Stable, file-order iteration per type (Dictionary is unordered).
        foreach (List<StepEntity> list in _byType.Values)
        {
            // Ids are unique dictionary keys, so this sort has no ties.
            list.Sort((a, b) => a.Id.CompareTo(b.Id));
        }
    }

    public IReadOnlyList<StepEntity> Header { get; }

    /// <summary>
    /// FILE_SCHEMA name, upper-cased: <see cref="Schema"/> is "IFC4",
    /// "IFC2X3", or occasionally "IFC4X3_ADD2". Empty when the HEADER has no
    /// FILE_SCHEMA.
    /// </summary>
    public string Schema { get; }

    /// <summary>
    /// Data section instances only (HEADER entities are exposed through
    /// <see cref="Header"/> alone). <see cref="StepEntity.Id"/> is the key.
    /// </summary>
    public IReadOnlyDictionary<int, StepEntity> Entities => _byId;

    /// <summary>Per-file diagnostics (StepReader.Warn) — malformed literals, escape oddities, duplicate ids. Never thrown.</summary>
    public IReadOnlyList<string> Warnings { get; }

    public int Count => _byId.Count;

    /// <summary>
    /// Ids &lt;= 0 are never looked up; 0 is what ReadInteger yields when digits are missing.
    /// </summary>
    public StepEntity Get(int id) => id > 0 && _byId.TryGetValue(id, out StepEntity e) ? e : null;

    /// <summary>Dereference a <c>#ref</c> value; null for anything else.</summary>
    public StepEntity Get(StepValue value) => value.Kind == StepValueKind.Ref ? Get(value.Ref) : null;

    /// <summary>
    /// Instances by exact keyword, upper-cased ("IFCWALLSTANDARDCASE").
    /// </summary>
    public IReadOnlyList<StepEntity> OfType(string type) =>
        _byType.TryGetValue(type, out List<StepEntity> list) ? list : new List<StepEntity>();

    /// <summary>
    /// Merges several types into one id-ordered sequence; a type listed twice yields its instances
    /// twice.
    /// </summary>
    public IEnumerable<StepEntity> OfAnyType(params string[] types) =>
        types.SelectMany(OfType).OrderBy(e => e.Id);

    /// <summary>
    /// Header records all carry Id 0, so they are found by keyword and the first match wins.
    /// </summary>
    public StepEntity HeaderRecord(string name) =>
        Header.FirstOrDefault(h => string.Equals(h.Type, name, StringComparison.Ordinal));
}

/// <summary>
/// Part 21 tokenizer/parser.
///
/// <para>VALUES: strings (with \X\ and \X2... escapes), numbers (incl. exponents),
/// enums (.TRUE. .ELEMENT.), logicals, instance refs, typed values
/// (IFCLENGTHMEASURE(2500.)), lists, $ and *.</para>
/// </summary>
public sealed class StepReader
{
    /// <summary>A broken file can produce hundreds of parse problems; keep 50 plus a count.</summary>
    private const int MaxWarnings = 50;

    /// <summary>
    /// The first definition of an id wins; later duplicates only add a warning.
    /// </summary>
    private readonly Dictionary<int, StepEntity> _byId = new();
    private readonly List<StepEntity> _header = new();
    private readonly List<string> _warnings = new();
    private readonly string _s;
    /// <summary>
    /// Single forward cursor into _s, shared by every scanning method.
    /// </summary>
    private int _i;
    /// <summary>
    /// Warnings beyond MaxWarnings are only counted here and reported as one summary line at the
    /// end.
    /// </summary>
    private int _suppressed;

    private enum Section { None, Header, Data }

    /// <summary>
    /// Null text parses as an empty file instead of throwing.
    /// </summary>
    private StepReader(string text) => _s = text ?? "";

    public static StepFile Parse(string text) => new StepReader(text).Run();

    /// <summary>
    /// File.ReadAllText still detects a byte-order mark if the file has one.
    /// </summary>
    public static StepFile ParseFile(string path) =>
        Parse(File.ReadAllText(path, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)));

    // ─────────────────────────── driver ───────────────────────────

    private StepFile Run()
    {
        var section = Section.None;

        // Each pass consumes at least one character, so damaged input cannot loop forever; only
        // end of text stops it.
        while (true)
        {
            SkipTrivia();
            if (_i >= _s.Length)
            {
                break;
            }
            char c = _s[_i];

            if (c == ';') { _i++; continue; }                 // stray terminator
            if (c == '#') { ReadInstance(section); continue; } // #123=…; in either section

            // Anything other than '#' or ';' must start a keyword: a section marker or a header
            // record.
            string kw = ReadKeyword();
            if (kw.Length == 0)
            {
                // An unknown leading character drops the whole record instead of stopping the
                // parse.
                Warn($"Ký tự lạ '{_s[_i]}' ở vị trí {_i} — bỏ qua tới dấu chấm phẩy kế.");
                SkipToSemicolon();
                continue;
            }

            SkipTrivia();
            switch (kw)
            {
                // A marker counts only when ';' follows it after trivia; otherwise the word falls
                // through and is treated as a record keyword.
                case "HEADER" or "DATA" when Peek(';'):
                    section = kw == "HEADER" ? Section.Header : Section.Data;
                    _i++;
                    continue;
                case "ENDSEC" when Peek(';'):
                    section = Section.None;
                    _i++;
                    continue;
                // The file's opening and closing tokens carry no content.
                case "ISO-10303-21" or "END-ISO-10303-21" when Peek(';'):
                    _i++;
                    continue;
            }

            // A HEADER record: FILE_DESCRIPTION((…),'2;1'); FILE_SCHEMA(('IFC4'));
            // Keyword records outside HEADER are read and dropped.
            if (Peek('('))
            {
                List<StepValue> args = ReadArgList();
                SkipTrivia();
                if (Peek(';'))
                {
                    _i++;
                }
                if (section == Section.Header)
                {
                    // Header records get Id 0 and live only in _header, so they never collide with
                    // data ids.
                    _header.Add(new StepEntity(0, kw, args));
                }
                continue;
            }

            // A keyword with neither '(' nor a recognised marker is dropped up to the next ';'.
            SkipToSemicolon();
        }

        // The schema is read after the whole file, so FILE_SCHEMA is found wherever it sits in
        // HEADER.
        string schema = ReadSchemaName();
        if (_suppressed > 0)
        {
            _warnings.Add($"(…và {_suppressed} cảnh báo cú pháp nữa không liệt kê.)");
        }
        return new StepFile(_byId, _header, schema, _warnings);
    }

    /// <summary>
    /// Upper-cased FILE_SCHEMA name. The record's single attribute is a LIST
    /// of one or more strings (STEP permits more than one schema per file);
    /// this returns the first. Empty when the HEADER has no FILE_SCHEMA.
    /// </summary>
    private string ReadSchemaName()
    {
        StepEntity record = _header.FirstOrDefault(h => h.Type == "FILE_SCHEMA");
        if (record == null)
        {
            return "";
        }
        StepValue first = record.Arg(0);
        // FILE_SCHEMA(('IFC4')) holds a list; a bare string attribute is accepted as is.
        if (first.Kind == StepValueKind.List && first.Items.Count > 0)
        {
            first = first.Items[0];
        }
        // Normalised, e.g. ' ifc2x3 ' -> "IFC2X3".
        return first.AsText("").Trim().ToUpperInvariant();
    }

    private void ReadInstance(Section section)
    {
        int start = _i;
        _i++; // '#'
        // Missing digits give id 0; such an instance can still be stored, but Get(int) never
        // returns it.
        int id = ReadInteger();
        SkipTrivia();
        if (!Peek('='))
        {
            Warn($"Thiếu dấu '=' sau #{id} (vị trí {start}).");
            SkipToSemicolon();
            return;
        }
        _i++;
        SkipTrivia();

        StepEntity entity;

        // Complex instance: #id=(IFCA(...) IFCB(...));
        // The constituent parts are kept and the owner's Type is empty.
        if (Peek('('))
        {
            List<StepEntity> parts = ReadComplexParts(id);
            // Every part carries the owner's id; the owner itself has no Type and no Args.
            entity = new StepEntity(id, "", System.Array.Empty<StepValue>()) { Parts = parts };
        }
        else
        {
            string type = ReadKeyword().ToUpperInvariant();
            SkipTrivia();
            if (type.Length == 0 || !Peek('('))
            {
                Warn($"#{id} không đúng dạng '#N=TYPE(...);' — bỏ qua.");
                SkipToSemicolon();
                return;
            }
            entity = new StepEntity(id, type, ReadArgList());
        }

        // Without a ';' after the arguments, trailing junk up to the next ';' is skipped but the
        // entity is kept.
        SkipTrivia();
        if (Peek(';'))
        {
            _i++;
        }
        else
        {
            SkipToSemicolon();
        }

        // Instances are kept only outside HEADER; one seen in HEADER is dropped.
        if (section != Section.Data && section != Section.None)
        {
            return;
        }
        // The later definition was still parsed so the cursor moves past it, then it is discarded.
        if (!_byId.TryAdd(id, entity))
        {
            Warn($"#{id} được định nghĩa nhiều hơn một lần — giữ bản đầu.");
        }
    }

    /// <summary>
    /// <c>(IFCA(…) IFCB(…))</c> at a complex instance's definition
    /// point. Part 21's complex-instance form: the constituent subtypes are
    /// listed back to back with their own attribute lists. They are kept and
    /// exposed through <see cref="StepEntity.Parts"/>.
    /// </summary>
    private List<StepEntity> ReadComplexParts(int id)
    {
        // "#5=();" yields no parts, so IsComplex is false even though Type is empty.
        var parts = new List<StepEntity>();
        _i++; // outer '('

        while (true)
        {
            SkipTrivia();
            if (_i >= _s.Length)
            {
                break;
            }
            if (Peek(')'))
            {
                _i++;
                break;
            }
            // Commas between parts are skipped.
            if (Peek(','))
            {
                _i++;
                continue;
            }

            string type = ReadKeyword().ToUpperInvariant();
            SkipTrivia();
            if (type.Length == 0 || !Peek('('))
            {
                Warn($"#{id}: thực thể phức hợp có phần không đọc được — bỏ qua phần đó.");
                if (_i < _s.Length)
                {
                    // Skip one character so the loop advances past an unreadable part.
                    _i++;
                }
                continue;
            }
            parts.Add(new StepEntity(id, type, ReadArgList()));
        }
        return parts;
    }

    private List<StepValue> ReadArgList()
    {
        var args = new List<StepValue>();
        // Callers only enter here with _s[_i] == '('.
        _i++; // '('
        SkipTrivia();
        if (Peek(')'))
        {
            _i++;
            return args; // ()
        }
        // An unterminated list ends at end of text and keeps whatever values were read.
        while (_i < _s.Length)
        {
            args.Add(ReadValue());
            SkipTrivia();
            if (_i >= _s.Length)
            {
                break;
            }
            char c = _s[_i];
            if (c == ',')
            {
                _i++;
            }
            else if (c == ')')
            {
                _i++;
                break;
            }
            else
            {
                // The unexpected character is dropped and reading continues with the next value.
                Warn($"Ký tự '{c}' không mong đợi trong danh sách đối số (vị trí {_i}).");
                _i++;
            }
        }
        return args;
    }

    private StepValue ReadValue()
    {
        SkipTrivia();
        if (_i >= _s.Length)
        {
            // End of text in the middle of a list reads as $.
            return StepValue.Unset;
        }
        char c = _s[_i];
        switch (c)
        {
            case '$':
                _i++;
                return StepValue.Unset;
            case '*':
                _i++;
                return StepValue.Inherited;
            case '#':
                _i++;
                return StepValue.FromRef(ReadInteger());
            case '\'':
                return StepValue.FromText(ReadText());
            case '(':
                return StepValue.FromList(ReadArgList());
            case '.':
                return ReadEnum();
        }
        // A leading '.' was already taken as an enum, so ".5" never reaches the number scan.
        if (c == '-' || c == '+' || char.IsAsciiDigit(c))
        {
            return ReadNumber();
        }
        if (char.IsAsciiLetter(c) || c == '_')
        {
            // Typed value: IFCLENGTHMEASURE(2500.) — keep type and inner list.
            string type = ReadKeyword().ToUpperInvariant();
            SkipTrivia();
            if (Peek('('))
            {
                return StepValue.FromTyped(type, ReadArgList());
            }
            // A bare word value is not legal Part 21, but never crash on one.
            return StepValue.FromText(type);
        }
        Warn($"Giá trị không đọc được, bắt đầu bằng '{c}' (vị trí {_i}).");
        // Consume the bad character so the caller's loop advances.
        _i++;
        return StepValue.Unset;
    }

    // ─────────────────────────── literals ───────────────────────────

    /// <summary>Enum between dots: <c>.ELEMENT.</c>; the stored name has no dots.</summary>
    private StepValue ReadEnum()
    {
        _i++; // opening '.'
        int start = _i;
        while (_i < _s.Length && _s[_i] != '.')
        {
            _i++;
        }
        // ".T." stores "T"; an enum with no closing dot takes the rest of the text as its name.
        string name = _s[start.._i];
        if (_i < _s.Length)
        {
            _i++; // closing '.'
        }
        return StepValue.FromEnum(name);
    }

    /// <summary>
    /// Forgiving number scan: optional sign, digits, optional fraction and
    /// exponent. Anything unparseable becomes 0 with a warning — a NaN or a
    /// thrown FormatException here would break the reader's no-crash contract.
    /// </summary>
    private StepValue ReadNumber()
    {
        int start = _i;
        if (Peek('-') || Peek('+'))
        {
            _i++;
        }
        // Digits and dots are scanned in any order; "1.2.3" then fails TryParse and becomes 0.
        while (_i < _s.Length && (char.IsAsciiDigit(_s[_i]) || _s[_i] == '.'))
        {
            _i++;
        }
        if (_i < _s.Length && (_s[_i] == 'E' || _s[_i] == 'e'))
        {
            _i++;
            if (_i < _s.Length && (_s[_i] == '-' || _s[_i] == '+'))
            {
                _i++;
            }
            while (_i < _s.Length && char.IsAsciiDigit(_s[_i]))
            {
                _i++;
            }
        }
        string raw = _s[start.._i];
        // NumberStyles.Float accepts "2500." and "1.5E-3"; a lone "-" fails and becomes 0.
        if (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
        {
            return StepValue.FromNumber(d);
        }
        Warn($"Số không đọc được: '{raw}'.");
        return StepValue.FromNumber(0);
    }

    /// <summary>
    /// 'text' with STEP escapes: ISO 10303-21 clause 6.4.3.6.
    /// <c>''</c> a quote; <c>\\</c> backslash; \S\c a char + 0x80 (latin1);
    /// \X\hh a hex byte; \X2\…\X0\ hex UCS-2; \X4\…\X0\ hex UTF-32; \P…\ code page.
    /// 16-bit groups decode as UTF-16 code units (surrogate pairs arrive as
    /// two groups and re-pair fine).
    /// </summary>
    private string ReadText()
    {
        _i++; // opening quote
        var sb = new StringBuilder();

        while (_i < _s.Length)
        {
            char c = _s[_i];
            if (c == '\'')
            {
                // A doubled quote is an embedded quote: 'it''s' -> it's.
                if (_i + 1 < _s.Length && _s[_i + 1] == '\'')
                {
                    sb.Append('\'');
                    _i += 2;
                    continue;
                }
                _i++; // closing quote
                return sb.ToString();
            }
            // A backslash as the last character is appended literally.
            if (c == '\\' && _i + 1 < _s.Length && TryReadEscape(sb))
            {
                continue;
            }
            sb.Append(c);
            _i++;
        }

        Warn("Chuỗi không có nháy đóng — đọc tới hết tệp.");
        return sb.ToString();
    }

    /// <summary>
    /// Decodes one escape starting at the backslash (<c>_s[_i] == '\\'</c>).
    /// Returns false for an unrecognized sequence, which then
    /// appends literally. <c>\P</c> directives carry no text and are dropped.
    /// </summary>
    private bool TryReadEscape(StringBuilder sb)
    {
        char code = _s[_i + 1];

        if (code == '\\') // \\ -> single backslash
        {
            sb.Append('\\');
            _i += 2;
            return true;
        }

        // \S\c — the character c shifted up by 128.
        if ((code == 'S' || code == 's') && _i + 3 < _s.Length && _s[_i + 2] == '\\')
        {
            // e.g. \S\D -> 'D' (0x44) + 128 = 0xC4.
            sb.Append((char)(_s[_i + 3] + 128));
            _i += 4;
            return true;
        }

        // \X\hh
        if ((code == 'X' || code == 'x') && _i + 3 < _s.Length && _s[_i + 2] == '\\')
        {
            // Takes up to two hex digits; with fewer, or non-hex ones, this falls through and the
            // backslash is appended literally.
            string hex = _s.Substring(_i + 3, Math.Min(2, _s.Length - _i - 3));
            if (hex.Length == 2 && int.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out int code2))
            {
                // The byte maps to the same code point, e.g. \X\41 -> 'A'.
                sb.Append((char)code2);
                _i += 5;
                return true;
            }
        }

        // \X2\hhhh…\X0\ or \X4\hhhhhhhh…\X0\
        if ((code == 'X' || code == 'x') && _i + 3 < _s.Length &&
            (_s[_i + 2] == '2'
                || _s[_i + 2] == '4')
            && _s[_i + 3] == '\\')
        {
            // Four hex digits per UTF-16 unit for \X2\, eight per code point for \X4\.
            int width = _s[_i + 2] == '2'
                ? 4
                : 8;
            int k = _i + 4;
            // Only whole groups are read; a shorter tail or a backslash stops the loop.
            while (k + width <= _s.Length)
            {
                if (_s[k] == '\\')
                {
                    break;
                }
                if (!uint.TryParse(_s.Substring(k, width), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint unit))
                {
                    break;
                }

                if (width == 4)
                {
                    sb.Append((char)unit);
                }
                else
                {
                    // Values above U+10FFFF are clamped to it.
                    sb.Append(char.ConvertFromUtf32((int)Math.Min(unit, 0x10FFFFu)));
                }
                k += width;
            }

            // Expect the \X0\ terminator, but do not escalate to a crash if
            // the producer got this slightly wrong.
            if (k + 3 < _s.Length && _s[k] == '\\' && (_s[k + 1] == 'X' || _s[k + 1] == 'x') && _s[k + 2] == '0' && _s[k + 3] == '\\')
            {
                k += 4;
            }
            else
            {
                Warn("Dãy \\X2\\ không có dấu kết thúc \\X0\\ — đọc tới chỗ hết chữ số hex.");
            }
            // Resume after the terminator, or where the hex digits stopped when it is missing.
            _i = k;
            return true;
        }

        // \P…\  code page directive — drop the control bytes, keep going.
        if ((code == 'P' || code == 'p') && _i + 3 < _s.Length && _s[_i + 3] == '\\')
        {
            _i += 4;
            return true;
        }

        // ReadText then appends the backslash and continues with the next character.
        return false;
    }

    // ─────────────────────────── scanner helpers ───────────────────────────

    private bool Peek(char c) => _i < _s.Length && _s[_i] == c;

    /// <summary>Letters, digits, underscore, hyphen (ISO-10303-21 identifier).</summary>
    private string ReadKeyword()
    {
        int start = _i;
        while (_i < _s.Length)
        {
            char c = _s[_i];
            // A hyphen is allowed so "ISO-10303-21" and "END-ISO-10303-21" each read as one
            // keyword.
            if (!char.IsAsciiLetterOrDigit(c) && c != '_' && c != '-')
            {
                break;
            }
            _i++;
        }
        return _s[start.._i];
    }

    /// <returns>0 when no digits (caller decides if that matters).</returns>
    private int ReadInteger()
    {
        SkipTrivia();
        int start = _i;
        while (_i < _s.Length && char.IsAsciiDigit(_s[_i]))
        {
            _i++;
        }
        if (start == _i)
        {
            return 0; // caller decides; never throw on local damage.
        }
        // A digit run that overflows int also yields 0.
        return int.TryParse(_s[start.._i], NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : 0;
    }

    /// <summary>Skips whitespace and /* block comments */.</summary>
    private void SkipTrivia()
    {
        while (_i < _s.Length)
        {
            char c = _s[_i];
            if (char.IsWhiteSpace(c))
            {
                _i++;
                continue;
            }
            if (c == '/' && _i + 1 < _s.Length && _s[_i + 1] == '*')
            {
                int end = _s.IndexOf("*/", _i + 2, StringComparison.Ordinal);
                // An unterminated comment consumes the rest of the text.
                _i = end < 0 ? _s.Length : end + 2;
                continue;
            }
            break;
        }
    }

    /// <summary>Error recovery: next row, never a hard stop. String-aware, so a ';' inside quotes does not end the recovery.</summary>
    private void SkipToSemicolon()
    {
        while (_i < _s.Length)
        {
            char c = _s[_i];
            if (c == '\'')
            {
                // ReadText consumes the whole quoted run, so a ';' inside quotes is passed over.
                ReadText(); // balanced quotes; escapes already handled
                continue;
            }
            if (c == '/' && _i + 1 < _s.Length && _s[_i + 1] == '*')
            {
                SkipTrivia();
                continue;
            }
            _i++;
            // The ';' itself is consumed, so the next record starts right after it.
            if (c == ';')
            {
                return;
            }
        }
    }

    private void Warn(string message)
    {
        // The first MaxWarnings messages are kept verbatim; later ones are only counted.
        if (_warnings.Count < MaxWarnings)
        {
            _warnings.Add(message);
        }
        else
        {
            _suppressed++;
        }
    }
}
