// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.IO;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities;

/// <summary>A block reference (INSERT), followed by its ATTRIBs and a SEQEND when it has attributes.</summary>
[Attributes.DxfName("INSERT")]
public class Insert : Entity
{
    internal Insert() => Attributes = new CadObjectCollection<AttributeEntity>(this);
    public Insert(BlockRecord block) : this() => Block = block;

    public BlockRecord? Block { get; internal set; }
    public XYZ InsertPoint { get; set; }
    public double XScale { get; set; } = 1;
    public double YScale { get; set; } = 1;
    public double ZScale { get; set; } = 1;
    /// <summary>Radians (degrees in the file).</summary>
    public double Rotation { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    public CadObjectCollection<AttributeEntity> Attributes { get; }
    internal override string SubclassMarker => "AcDbBlockReference";

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        if (m.Reading ? m.Has(66) : Attributes.Count > 0) m.I(66, 1);
        var name = m.S(2, Block?.Name);
        if (m.Reading) Block = m.Document.BlockRecords.Named(name);
        InsertPoint = m.P(10, InsertPoint);
        XScale = m.D(41, XScale);
        YScale = m.D(42, YScale);
        ZScale = m.D(43, ZScale);
        Rotation = m.D(50, Rotation * 180 / Math.PI) * Math.PI / 180;
        m.I(70, 0);
        m.I(71, 0);
        Normal = m.P(210, Normal);
    }

    internal override IEnumerable<CadObject> Children() => Attributes;
    internal override bool StartsSequence(List<(int Code, string Value)> pairs) => pairs.Any(p => p.Code == 66 && p.Value.Trim() == "1");
    internal override void AddToSequence(Entity e) { if (e is AttributeEntity a) Attributes.Add(a); }
}
