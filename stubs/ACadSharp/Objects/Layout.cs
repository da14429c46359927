// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.IO;
using ACadSharp.Tables;

namespace ACadSharp.Objects;

/// <summary>A model or paper space tab (LAYOUT) and the block that holds its entities.</summary>
[Attributes.DxfName("LAYOUT")]
public sealed class Layout : NonGraphicalObject
{
    public const string ModelLayoutName = "Model";
    public Layout() { }
    public Layout(string name) : base(name) { }

    public BlockRecord? AssociatedBlock { get; set; }
    public int TabOrder { get; set; }

    internal override void Map(DxfMap m)
    {
        m.S(100, "AcDbLayout");
        Name = m.S(1, Name);
        TabOrder = m.I(71, TabOrder);
        AssociatedBlock = m.H(330, AssociatedBlock);
        if (m.Reading && AssociatedBlock != null) AssociatedBlock.Layout = this;
    }
}
