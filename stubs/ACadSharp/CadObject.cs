// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.Attributes;
using ACadSharp.IO;
using ACadSharp.Objects;
using ACadSharp.XData;

namespace ACadSharp;

/// <summary>Anything with a handle in a drawing: entities, table entries and objects.</summary>
public abstract class CadObject
{
    /// <summary>0 until the object is written or read; then its DXF group 5.</summary>
    public ulong Handle { get; internal set; }
    /// <summary>The DXF type name (group 0), from the class's <see cref="DxfNameAttribute"/>.</summary>
    public virtual string ObjectName => DxfNameAttribute.Of(GetType());
    public CadObject? Owner { get; internal set; }
    public CadDocument? Document { get; internal set; }
    public CadDictionary? XDictionary { get; private set; }
    public ExtendedDataDictionary ExtendedData { get; } = new();

    public CadDictionary CreateExtendedDictionary()
    {
        XDictionary ??= new CadDictionary { Owner = this };
        return XDictionary;
    }

    internal void SetXDictionary(CadDictionary? d)
    {
        XDictionary = d;
        if (d != null) d.Owner = this;
    }

    /// <summary>Writes or reads the groups after the common head (handle, dictionary, owner).</summary>
    internal abstract void Map(DxfMap m);

    /// <summary>Objects this one holds that are written with it (attributes, vertices, dictionaries' entries...).</summary>
    internal virtual IEnumerable<CadObject> Children() => [];
}
