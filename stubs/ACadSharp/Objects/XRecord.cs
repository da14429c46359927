// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.IO;

namespace ACadSharp.Objects;

/// <summary>Arbitrary group code / value data (XRECORD).</summary>
[Attributes.DxfName("XRECORD")]
public sealed class XRecord : NonGraphicalObject
{
    public XRecord() { }
    public XRecord(string name) : base(name) { }

    public List<Entry> Entries { get; } = new();

    public void CreateEntry(int code, object value) => Entries.Add(new Entry(code, value));

    public sealed class Entry(int code, object value)
    {
        public int Code { get; } = code;
        public object Value { get; } = value;
    }

    internal override void Map(DxfMap m)
    {
        m.S(100, "AcDbXrecord");
        m.I(280, 1);
        if (!m.Reading)
        {
            foreach (var e in Entries) m.Write(e.Code, DxfCodes.Format(e.Value));
            return;
        }
        Entries.Clear();
        foreach (var (c, v) in m.Pairs.SkipWhile(p => p.Code is 100 or 280)) Entries.Add(new Entry(c, DxfCodes.Parse(c, v)));
    }
}
