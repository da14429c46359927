// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.IO;

namespace ACadSharp.Tables;

/// <summary>A named entry of a symbol table (subclass AcDbSymbolTableRecord).</summary>
public abstract class TableEntry : CadObject
{
    protected TableEntry(string name) => Name = name;
    public string Name { get; set; }
    /// <summary>Group 70.</summary>
    internal int StandardFlags { get; set; }

    internal override void Map(DxfMap m)
    {
        m.S(100, "AcDbSymbolTableRecord");
        m.S(100, SubclassMarker);
        Name = m.S(2, Name);
        StandardFlags = m.I(70, StandardFlags);
    }

    internal abstract string SubclassMarker { get; }
}
