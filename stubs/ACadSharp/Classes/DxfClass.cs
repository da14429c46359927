// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
namespace ACadSharp.Classes;

/// <summary>A class declared in the CLASSES section.</summary>
public sealed class DxfClass
{
    public string DxfName { get; set; } = "";
    public string CppClassName { get; set; } = "";
    public string ApplicationName { get; set; } = "ObjectDBX Classes";
    public ProxyFlags ProxyFlags { get; set; }
    public int InstanceCount { get; set; }
    public bool WasZombie { get; set; }
    public bool IsAnEntity { get; set; }
    public short ItemClassId { get; set; }
}

/// <summary>What an application may do with objects of a class it does not know (group 90).</summary>
[Flags]
public enum ProxyFlags : ushort
{
    None = 0, EraseAllowed = 1, TransformAllowed = 2, ColorChangeAllowed = 4, LayerChangeAllowed = 8,
    LinetypeChangeAllowed = 16, LinetypeScaleChangeAllowed = 32, VisibilityChangeAllowed = 64, CloningAllowed = 128,
    LineweightChangeAllowed = 256, PlotStyleNameChangeAllowed = 512, DisablesProxyWarningDialog = 1024, R13FormatProxy = 32768,
}

/// <summary>The CLASSES section, by DXF name.</summary>
public sealed class DxfClassCollection : IEnumerable<DxfClass>
{
    private readonly List<DxfClass> _classes = new();
    public int Count => _classes.Count;

    public void AddOrUpdate(DxfClass c)
    {
        _classes.RemoveAll(x => string.Equals(x.DxfName, c.DxfName, StringComparison.OrdinalIgnoreCase));
        _classes.Add(c);
    }

    public bool Contains(string dxfName) => _classes.Any(x => string.Equals(x.DxfName, dxfName, StringComparison.OrdinalIgnoreCase));
    public IEnumerator<DxfClass> GetEnumerator() => _classes.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
