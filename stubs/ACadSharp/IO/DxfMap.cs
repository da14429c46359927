// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using System.Globalization;
using System.Text;
using CSMath;

namespace ACadSharp.IO;

/// <summary>
/// One mapping for both ways: each class lists its DXF groups once as <c>X = m.D(code, X)</c>.
/// Writing, the call writes the pair and returns the value; reading, it takes the next value
/// read under that group code (in the order written) or keeps the current value when absent.
/// </summary>
internal sealed class DxfMap
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private readonly StringBuilder? _out;
    private readonly Dictionary<int, Queue<string>> _q = new();

    public bool Reading => _out is null;
    /// <summary>Writing for the DWG stand-in, which also writes what the exchange adds to DXF text itself.</summary>
    public bool Dwg { get; init; }
    public CadDocument Document { get; }
    /// <summary>Reading: the object's groups in file order (after the common head, before X-Data).</summary>
    public List<(int Code, string Value)> Pairs { get; } = new();
    private readonly Dictionary<ulong, CadObject>? _byHandle;

    public DxfMap(StringBuilder output, CadDocument doc) { _out = output; Document = doc; }

    public DxfMap(IEnumerable<(int Code, string Value)> pairs, CadDocument doc, Dictionary<ulong, CadObject> byHandle)
    {
        Document = doc;
        _byHandle = byHandle;
        foreach (var (c, v) in pairs)
        {
            Pairs.Add((c, v));
            if (!_q.TryGetValue(c, out var q)) _q[c] = q = new Queue<string>();
            q.Enqueue(v);
        }
    }

    public void Write(int code, string value) =>
        _out!.Append(code.ToString(Inv).PadLeft(3)).Append('\n').Append(value).Append('\n');

    public static string Real(double v)
    {
        string s = v.ToString("R", Inv);
        return s.Contains('.') || s.Contains('E') || s.Contains('N') || s.Contains('∞') ? s : s + ".0";
    }

    public static string Hex(ulong h) => h.ToString("X", Inv);

    public bool Has(int code) => _q.TryGetValue(code, out var q) && q.Count > 0;

    private string? Take(int code) => _q.TryGetValue(code, out var q) && q.Count > 0 ? q.Dequeue() : null;

    public string S(int code, string? v)
    {
        if (Reading) return Take(code) ?? v ?? "";
        Write(code, v ?? "");
        return v ?? "";
    }

    /// <summary>A string written only when it is not empty.</summary>
    public string? Opt(int code, string? v)
    {
        if (Reading) return Take(code) ?? v;
        if (!string.IsNullOrEmpty(v)) Write(code, v);
        return v;
    }

    public double D(int code, double v)
    {
        if (!Reading) { Write(code, Real(v)); return v; }
        var s = Take(code);
        return s != null && double.TryParse(s.Trim(), NumberStyles.Float, Inv, out var d) ? d : v;
    }

    public long L(int code, long v)
    {
        if (!Reading) { Write(code, v.ToString(Inv)); return v; }
        var s = Take(code);
        return s != null && double.TryParse(s.Trim(), NumberStyles.Float, Inv, out var d) ? (long)d : v;
    }

    public int I(int code, int v) => (int)L(code, v);
    public short Sh(int code, short v) => (short)L(code, v);
    public bool B(int code, bool v) => L(code, v ? 1 : 0) != 0;
    public T E<T>(int code, T v) where T : struct, Enum =>
        (T)Enum.ToObject(typeof(T), L(code, Convert.ToInt64(v, Inv)));

    public XYZ P(int code, XYZ v) => new(D(code, v.X), D(code + 10, v.Y), D(code + 20, v.Z));
    public XY P2(int code, XY v) => new(D(code, v.X), D(code + 10, v.Y));

    /// <summary>A reference by handle; reading, resolved among the objects of the file.</summary>
    public T? H<T>(int code, T? v) where T : CadObject
    {
        if (!Reading)
        {
            if (v != null) Write(code, Hex(v.Handle));
            return v;
        }
        var s = Take(code);
        if (s == null) return v;
        return ulong.TryParse(s.Trim(), NumberStyles.HexNumber, Inv, out var h)
            && _byHandle!.TryGetValue(h, out var o) && o is T t ? t : v;
    }

    /// <summary>Reading: the object of the file with this handle (hex text), if any.</summary>
    public CadObject? Object(string hex) =>
        ulong.TryParse(hex.Trim(), NumberStyles.HexNumber, Inv, out var h) && _byHandle!.TryGetValue(h, out var o) ? o : null;

    /// <summary>Values of a list, after their count.</summary>
    public void Values<T>(int countCode, IList<T> list, Func<T, T> map)
    {
        int n = I(countCode, list.Count);
        if (!Reading) { foreach (var t in list) map(t); return; }
        list.Clear();
        for (int i = 0; i < n; i++) list.Add(map(default!));
    }

    /// <summary>Objects of a list, after their count; reading, each is made then mapped.</summary>
    public void Items<T>(int countCode, IList<T> list, Func<T> make, Action<T> map)
    {
        int n = I(countCode, list.Count);
        if (!Reading) { foreach (var t in list) map(t); return; }
        list.Clear();
        for (int i = 0; i < n; i++) { var t = make(); map(t); list.Add(t); }
    }
}
