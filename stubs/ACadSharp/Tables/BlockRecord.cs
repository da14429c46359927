// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.Blocks;
using ACadSharp.Entities;
using ACadSharp.IO;

namespace ACadSharp.Tables;

/// <summary>A block (BLOCK_RECORD table) with its BLOCK, entities and ENDBLK.</summary>
[Attributes.DxfName("BLOCK_RECORD")]
public sealed class BlockRecord : TableEntry
{
    public const string ModelSpaceName = "*Model_Space";
    internal const string PaperSpaceName = "*Paper_Space";

    public BlockRecord() : this("") { }

    public BlockRecord(string name) : base(name)
    {
        BlockEntity = new Block(this);
        BlockEnd = new BlockEnd(this);
        Entities = new CadObjectCollection<Entity>(this);
        if (name.StartsWith('*') && !name.Equals(ModelSpaceName, StringComparison.OrdinalIgnoreCase)
            && !name.Equals(PaperSpaceName, StringComparison.OrdinalIgnoreCase))
            Flags = BlockTypeFlags.Anonymous;
    }

    /// <summary>An external reference to <paramref name="xrefFile"/>, attached or overlaid.</summary>
    public BlockRecord(string name, string xrefFile, bool isOverlay = false) : this(name)
    {
        BlockEntity.XRefPath = xrefFile;
        Flags = BlockTypeFlags.XRef | BlockTypeFlags.XRefResolved | (isOverlay ? BlockTypeFlags.XRefOverlay : 0);
    }

    public Block BlockEntity { get; }
    public BlockEnd BlockEnd { get; }
    public CadObjectCollection<Entity> Entities { get; }
    public BlockTypeFlags Flags { get; set; }
    /// <summary>The layout of a paper space block.</summary>
    public Objects.Layout? Layout { get; internal set; }
    internal override string SubclassMarker => "AcDbBlockTableRecord";

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        Layout = m.H(340, Layout);
    }
}
