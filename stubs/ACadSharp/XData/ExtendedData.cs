// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.IO;
using ACadSharp.Tables;

namespace ACadSharp.XData;

/// <summary>The X-Data of one application on an object (groups 1000–1071 after its 1001).</summary>
public sealed class ExtendedData
{
    public ExtendedData() { }
    public ExtendedData(IEnumerable<ExtendedDataRecord> records) => Records.AddRange(records);
    public List<ExtendedDataRecord> Records { get; } = new();
}

/// <summary>An object's X-Data by application.</summary>
public sealed class ExtendedDataDictionary : IEnumerable<KeyValuePair<AppId, ExtendedData>>
{
    private readonly Dictionary<AppId, ExtendedData> _data = new();

    public void Add(AppId app, ExtendedData data) => _data.Add(app, data);
    public bool ContainsKey(AppId app) => _data.ContainsKey(app);
    public bool Remove(AppId app) => _data.Remove(app);
    public ExtendedData Get(AppId app) => _data[app];

    public bool TryGet(string appName, out ExtendedData data)
    {
        foreach (var kv in _data)
            if (string.Equals(kv.Key.Name, appName, StringComparison.OrdinalIgnoreCase)) { data = kv.Value; return true; }
        data = null!;
        return false;
    }

    public IEnumerator<KeyValuePair<AppId, ExtendedData>> GetEnumerator() => _data.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    internal void Write(DxfMap m)
    {
        foreach (var (app, data) in _data)
        {
            m.Write(1001, app.Name);
            foreach (var r in data.Records) m.Write(r.Code, r.Text);
        }
    }

    /// <summary>Reads groups from 1001 on; unknown applications are added to the document's AppIds.</summary>
    internal void Read(CadDocument doc, IEnumerable<(int Code, string Value)> pairs)
    {
        ExtendedData? cur = null;
        foreach (var (c, v) in pairs)
        {
            if (c == 1001)
            {
                if (!doc.AppIds.TryGetValue(v, out var app)) doc.AppIds.Add(app = new AppId(v));
                _data[app] = cur = new ExtendedData();
            }
            else if (cur != null && ExtendedDataRecord.Parse(c, v) is { } r) cur.Records.Add(r);
        }
    }
}

/// <summary>One X-Data value.</summary>
public abstract class ExtendedDataRecord
{
    internal abstract int Code { get; }
    internal abstract string Text { get; }

    /// <summary>
    /// Codes 1003, 1004 and 1010 to 1013 give null here, so those values are dropped on reading,
    /// and 1041 and 1042 become a real that is written back as 1040; ACadSharp has separate record
    /// classes for layer names, binary chunks, points, distances and scale factors that keep their
    /// own codes.
    /// </summary>
    internal static ExtendedDataRecord? Parse(int c, string v)
    {
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        double D() => double.TryParse(v.Trim(), System.Globalization.NumberStyles.Float, inv, out var d) ? d : 0;
        return c switch
        {
            1000 => new ExtendedDataString(v),
            1002 => new ExtendedDataControlString(v.Trim() == "}"),
            1005 => new ExtendedDataHandle(ulong.TryParse(v.Trim(), System.Globalization.NumberStyles.HexNumber, inv, out var h) ? h : 0),
            1040 or 1041 or 1042 => new ExtendedDataReal(D()),
            1070 => new ExtendedDataInteger16((short)D()),
            1071 => new ExtendedDataInteger32((int)D()),
            _ => null,
        };
    }
}

public sealed class ExtendedDataString(string value) : ExtendedDataRecord
{
    public string Value { get; set; } = value;
    internal override int Code => 1000;
    internal override string Text => Value;
}

/// <summary>"{" opens a list, "}" closes it.</summary>
public sealed class ExtendedDataControlString(bool isClosing) : ExtendedDataRecord
{
    public bool IsClosing { get; } = isClosing;
    internal override int Code => 1002;
    internal override string Text => IsClosing ? "}" : "{";
}

public sealed class ExtendedDataHandle(ulong value) : ExtendedDataRecord
{
    public ulong Value { get; set; } = value;
    internal override int Code => 1005;
    internal override string Text => DxfMap.Hex(Value);
}

public sealed class ExtendedDataReal(double value) : ExtendedDataRecord
{
    public double Value { get; set; } = value;
    internal override int Code => 1040;
    internal override string Text => DxfMap.Real(Value);
}

public sealed class ExtendedDataInteger16(short value) : ExtendedDataRecord
{
    public short Value { get; set; } = value;
    internal override int Code => 1070;
    internal override string Text => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}

public sealed class ExtendedDataInteger32(int value) : ExtendedDataRecord
{
    public int Value { get; set; } = value;
    internal override int Code => 1071;
    internal override string Text => Value.ToString(System.Globalization.CultureInfo.InvariantCulture);
}
