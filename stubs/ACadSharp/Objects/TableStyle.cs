// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.IO;

namespace ACadSharp.Objects;

/// <summary>A table style (TABLESTYLE); tables name it by handle.</summary>
[Attributes.DxfName("TABLESTYLE")]
public sealed class TableStyle : NonGraphicalObject
{
    internal const string DefaultName = "Standard";
    public TableStyle() { }
    public TableStyle(string name) : base(name) { }

    public string Description { get; set; } = "";

    internal override void Map(DxfMap m)
    {
        m.S(100, "AcDbTableStyle");
        Description = m.S(3, Description);
        m.I(70, 0);
    }
}

/// <summary>Keeps a dynamic block's data when the block is purged (ACDB_DYNAMICBLOCKPURGEPREVENTER_VERSION).</summary>
[Attributes.DxfName("ACDB_DYNAMICBLOCKPURGEPREVENTER_VERSION")]
public sealed class DynamicBlockPurgePreventer : NonGraphicalObject
{
    public short Version { get; set; }

    internal override void Map(DxfMap m)
    {
        m.S(100, "AcDbDynamicBlockPurgePreventer");
        Version = m.Sh(70, Version);
    }
}
