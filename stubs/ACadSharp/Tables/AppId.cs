// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
namespace ACadSharp.Tables;

/// <summary>A registered application name (APPID table), the key of X-Data.</summary>
[Attributes.DxfName("APPID")]
public sealed class AppId : TableEntry
{
    public AppId() : this("") { }
    public AppId(string name) : base(name) { }
    internal override string SubclassMarker => "AcDbRegAppTableRecord";
}
