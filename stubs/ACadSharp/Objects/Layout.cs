// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.IO;
using ACadSharp.Tables;

namespace ACadSharp.Objects;

/// <summary>A model or paper space tab (LAYOUT) and the block that holds its entities.</summary>
[Attributes.DxfName("LAYOUT")]
public sealed class Layout : NonGraphicalObject
{
    internal const string ModelLayoutName = "Model";
    public Layout() { }
    public Layout(string name) : base(name) { }

    public BlockRecord? AssociatedBlock { get; set; }

    internal override void Map(DxfMap m)
    {
        m.S(100, "AcDbLayout");
        if (!m.Reading) m.Write(1, Name);
        else
        {
            // Other writers put the plot settings (with their own group 1) before the layout's name.
            int at = m.Pairs.FindIndex(p => p.Code == 100 && p.Value.Trim() == "AcDbLayout");
            Name = m.Pairs.Skip(at + 1).FirstOrDefault(p => p.Code == 1).Value ?? Name;
        }
        AssociatedBlock = m.H(330, AssociatedBlock);
        if (m.Reading && AssociatedBlock != null) AssociatedBlock.Layout = this;
    }
}
