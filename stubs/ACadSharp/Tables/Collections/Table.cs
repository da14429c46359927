// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.IO;

namespace ACadSharp.Tables.Collections;

/// <summary>A symbol table: entries by name, names compared without case.</summary>
public class Table<T> : CadObject, IEnumerable<T>, ITable where T : TableEntry
{
    private readonly List<T> _entries = new();
    private readonly Func<string, T> _make;
    internal Table(string name, Func<string, T> make) { TableName = name; _make = make; }

    /// <summary>The table's DXF name (VPORT, LTYPE, LAYER ...).</summary>
    public string TableName { get; }
    TableEntry ITable.Named(string name) => Named(name);
    public override string ObjectName => "TABLE";
    public int Count => _entries.Count;
    public T this[string name] => TryGetValue(name, out var e) ? e : throw new KeyNotFoundException(name);

    public void Add(T entry)
    {
        if (Contains(entry.Name)) throw new ArgumentException($"'{entry.Name}' is already in the table.");
        entry.Owner = this;
        Document?.Register(entry);
        _entries.Add(entry);
    }

    public bool Contains(string name) => TryGetValue(name, out _);

    public bool TryGetValue(string name, out T entry)
    {
        entry = _entries.FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))!;
        return entry != null;
    }

    /// <summary>The named entry, added when missing (a reader looking a name up).</summary>
    internal T Named(string? name)
    {
        if (string.IsNullOrEmpty(name)) name = "0";
        if (!TryGetValue(name, out var e)) Add(e = _make(name));
        return e;
    }

    internal override void Map(DxfMap m)
    {
        m.S(100, "AcDbSymbolTable");
        m.I(70, Count);
    }

    internal override IEnumerable<CadObject> Children() => _entries;
    public IEnumerator<T> GetEnumerator() => _entries.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

/// <summary>A table whatever its entry type, for the reader and writer.</summary>
internal interface ITable
{
    string TableName { get; }
    TableEntry Named(string name);
}
