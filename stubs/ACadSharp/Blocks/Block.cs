// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.Entities;
using ACadSharp.IO;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Blocks;

/// <summary>The BLOCK that opens a block's entities in the BLOCKS section.</summary>
[Attributes.DxfName("BLOCK")]
public sealed class Block : Entity
{
    internal Block(BlockRecord record) => Owner = record;
    internal BlockRecord BlockOwner => (BlockRecord)Owner!;
    public XYZ BasePoint { get; set; }
    /// <summary>The drawing file of an external reference (group 1).</summary>
    public string XRefPath { get; set; } = "";
    internal override string SubclassMarker => "AcDbBlockBegin";

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        BlockOwner.Name = m.S(2, BlockOwner.Name);
        BlockOwner.Flags = m.E(70, BlockOwner.Flags);
        BasePoint = m.P(10, BasePoint);
        m.S(3, BlockOwner.Name);
        XRefPath = m.S(1, XRefPath);
    }
}

/// <summary>The ENDBLK that closes a block.</summary>
[Attributes.DxfName("ENDBLK")]
public sealed class BlockEnd : Entity
{
    internal BlockEnd(BlockRecord record) => Owner = record;
    internal override string SubclassMarker => "AcDbBlockEnd";
}

/// <summary>Group 70 of a BLOCK.</summary>
[Flags]
public enum BlockTypeFlags : short
{
    None = 0, Anonymous = 1, NonConstantAttributeDefinitions = 2, XRef = 4, XRefOverlay = 8, XRefDependent = 16,
    XRefResolved = 32, Referenced = 64,
}
