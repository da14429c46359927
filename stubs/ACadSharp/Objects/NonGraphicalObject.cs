// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.IO;

namespace ACadSharp.Objects;

/// <summary>An object of the OBJECTS section, named by the dictionary entry that holds it.</summary>
public abstract class NonGraphicalObject : CadObject
{
    protected NonGraphicalObject() { }
    protected NonGraphicalObject(string name) => Name = name;
    public string Name { get; set; } = "";
}

/// <summary>Group 281 of a dictionary: what a deep clone does with an entry already there.</summary>
public enum DictionaryCloningFlags : short
{
    NotApplicable = 0, KeepExisting = 1, UseClone = 2, XrefName = 3, Name = 4, UnmangleName = 5,
}

/// <summary>A dictionary of named objects (DICTIONARY).</summary>
[Attributes.DxfName("DICTIONARY")]
public class CadDictionary : NonGraphicalObject, IEnumerable<NonGraphicalObject>
{
    public const string Root = "";
    private readonly List<NonGraphicalObject> _entries = new();

    public CadDictionary() { }
    public CadDictionary(string name) : base(name) { }

    /// <summary>Entries are written with group 360 (hard owner) instead of 350.</summary>
    public bool HardOwnerFlag { get; set; }
    public DictionaryCloningFlags ClonningFlags { get; set; } = DictionaryCloningFlags.KeepExisting;

    public void Add(NonGraphicalObject value)
    {
        if (ContainsKey(value.Name)) throw new ArgumentException($"'{value.Name}' is already in the dictionary.");
        value.Owner = this;
        Document?.Register(value);
        _entries.Add(value);
    }

    internal void Clear() => _entries.Clear();
    public bool ContainsKey(string name) => TryGetEntry<NonGraphicalObject>(name, out _);

    public bool TryGetEntry<T>(string name, out T value) where T : NonGraphicalObject
    {
        value = _entries.OfType<T>().FirstOrDefault(e => string.Equals(e.Name, name, StringComparison.OrdinalIgnoreCase))!;
        return value != null;
    }

    internal override void Map(DxfMap m)
    {
        m.S(100, "AcDbDictionary");
        HardOwnerFlag = m.B(280, HardOwnerFlag);
        ClonningFlags = m.E(281, ClonningFlags);
        if (!m.Reading)
        {
            foreach (var e in _entries) { m.Write(3, e.Name); m.Write(HardOwnerFlag ? 360 : 350, DxfMap.Hex(e.Handle)); }
            return;
        }
        // Entries pair a name (3) with the next handle (350 or 360); an unknown object is left out.
        string? name = null;
        foreach (var (c, v) in m.Pairs)
        {
            if (c == 3) name = v;
            else if ((c == 350 || c == 360) && name != null && m.Object(v) is NonGraphicalObject o)
            {
                o.Name = name;
                if (!ContainsKey(name)) Add(o);
                name = null;
            }
        }
    }

    internal override IEnumerable<CadObject> Children() => _entries;
    public IEnumerator<NonGraphicalObject> GetEnumerator() => _entries.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
