// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
namespace ACadSharp.Classes;

/// <summary>A class declared in the CLASSES section.</summary>
public sealed class DxfClass
{
    public string DxfName { get; set; } = "";
    public string CppClassName { get; set; } = "";
    public string ApplicationName { get; set; } = "ObjectDBX Classes";
    public ProxyFlags ProxyFlags { get; set; }
    public bool IsAnEntity { get; set; }
    public short ItemClassId { get; set; }
}

/// <summary>What an application may do with objects of a class it does not know (group 90).</summary>
[Flags]
public enum ProxyFlags : ushort { None = 0, EraseAllowed = 1, CloningAllowed = 128, DisablesProxyWarningDialog = 1024 }

/// <summary>The CLASSES section, by DXF name.</summary>
public sealed class DxfClassCollection : IEnumerable<DxfClass>
{
    private readonly List<DxfClass> _classes = new();

    public void AddOrUpdate(DxfClass c)
    {
        _classes.RemoveAll(x => string.Equals(x.DxfName, c.DxfName, StringComparison.OrdinalIgnoreCase));
        _classes.Add(c);
    }

    public IEnumerator<DxfClass> GetEnumerator() => _classes.GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}
