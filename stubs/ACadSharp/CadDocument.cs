// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.Classes;
using ACadSharp.Entities;
using ACadSharp.Header;
using ACadSharp.Objects;
using ACadSharp.Tables;
using ACadSharp.Tables.Collections;

namespace ACadSharp;

/// <summary>A drawing: header, classes, tables, blocks, entities and objects, with the defaults every drawing has.</summary>
public sealed class CadDocument
{
    public CadDocument()
    {
        RootDictionary = new CadDictionary();
        Register(RootDictionary);
        Layers = Table("LAYER", n => new Layer(n));
        LineTypes = Table("LTYPE", n => new LineType(n));
        TextStyles = Table("STYLE", n => new TextStyle(n));
        DimensionStyles = Table("DIMSTYLE", n => new DimensionStyle(n));
        AppIds = Table("APPID", n => new AppId(n));
        VPorts = Table("VPORT", n => new VPort(n));
        BlockRecords = Table("BLOCK_RECORD", n => new BlockRecord(n));
        Layouts = new(this, "ACAD_LAYOUT");
        Scales = new(this, "ACAD_SCALELIST");
        ImageDefinitions = new(this, "ACAD_IMAGE_DICT");
        TableStyles = new(this, "ACAD_TABLESTYLE");

        VPorts.Add(new VPort());
        foreach (var n in new[] { LineType.ByLayerName, LineType.ByBlockName, LineType.ContinuousName })
            LineTypes.Add(new LineType(n));
        Layers.Add(new Layer { LineType = LineTypes[LineType.ContinuousName] });
        TextStyles.Add(new TextStyle { Filename = "arial.ttf" });
        AppIds.Add(new AppId("ACAD"));
        DimensionStyles.Add(new DimensionStyle());
        BlockRecords.Add(new BlockRecord(BlockRecord.ModelSpaceName));
        BlockRecords.Add(new BlockRecord(BlockRecord.PaperSpaceName));
        RootDictionary.Add(new CadDictionary("ACAD_GROUP"));
        Layouts.Add(new Layout(Layout.ModelLayoutName) { AssociatedBlock = ModelSpace });
        Layouts.Add(new Layout("Layout1") { AssociatedBlock = PaperSpace });
        Scales.Add(new Scale("1:1"));
        TableStyles.Add(new TableStyle(TableStyle.DefaultName));
        foreach (var l in Layouts) l.AssociatedBlock!.Layout = l;
    }

    private Table<T> Table<T>(string name, Func<string, T> make) where T : TableEntry
    {
        var t = new Table<T>(name, make);
        Register(t);
        return t;
    }

    /// <summary>Gives an object added to the drawing its handle, as the drawing's objects get theirs when added.</summary>
    internal void Register(CadObject o)
    {
        o.Document = this;
        if (o.Handle == 0) o.Handle = Header.HandleSeed++;
        if (o.XDictionary != null) Register(o.XDictionary);
        foreach (var c in o.Children()) Register(c);
        if (o is BlockRecord b) { Register(b.BlockEntity); Register(b.BlockEnd); foreach (var e in b.Entities) Register(e); }
    }

    public CadHeader Header { get; } = new();
    public DxfClassCollection Classes { get; } = new();
    public Table<Layer> Layers { get; }
    public Table<LineType> LineTypes { get; }
    public Table<TextStyle> TextStyles { get; }
    public Table<DimensionStyle> DimensionStyles { get; }
    public Table<AppId> AppIds { get; }
    public Table<VPort> VPorts { get; }
    public Table<BlockRecord> BlockRecords { get; }
    public CadDictionary RootDictionary { get; }
    public ObjectDictionaryCollection<Layout> Layouts { get; }
    public ObjectDictionaryCollection<Scale> Scales { get; }
    public ObjectDictionaryCollection<ImageDefinition> ImageDefinitions { get; }
    public ObjectDictionaryCollection<TableStyle> TableStyles { get; }
    public BlockRecord ModelSpace => BlockRecords[BlockRecord.ModelSpaceName];
    public BlockRecord PaperSpace => BlockRecords[BlockRecord.PaperSpaceName];
    /// <summary>The model space entities.</summary>
    public CadObjectCollection<Entity> Entities => ModelSpace.Entities;

    /// <summary>The tables in the order of the TABLES section.</summary>
    internal IEnumerable<CadObject> Tables => [VPorts, LineTypes, Layers, TextStyles, AppIds, DimensionStyles, BlockRecords];
}
