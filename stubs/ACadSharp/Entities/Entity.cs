// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.IO;
using ACadSharp.Tables;

namespace ACadSharp.Entities;

/// <summary>The common properties of every graphical object (subclass AcDbEntity).</summary>
public abstract class Entity : CadObject
{
    public Layer? Layer { get; set; }
    public LineType? LineType { get; set; }
    public Color Color { get; set; } = Color.ByLayer;
    public LineWeightType LineWeight { get; set; } = LineWeightType.ByLayer;
    public double LineTypeScale { get; set; } = 1.0;
    public Transparency Transparency { get; set; } = Transparency.ByLayer;
    public bool IsInvisible { get; set; }

    internal override void Map(DxfMap m)
    {
        m.S(100, "AcDbEntity");
        var layer = m.S(8, Layer?.Name ?? "0");
        if (m.Reading) Layer = m.Document.Layers.Named(layer);
        var ltype = m.Opt(6, LineType?.Name);
        if (m.Reading && ltype != null) LineType = m.Document.LineTypes.Named(ltype);
        Color = Color.Map(m, Color);
        LineWeight = m.E(370, LineWeight);
        LineTypeScale = m.D(48, LineTypeScale);
        Transparency = Transparency.Map(m, Transparency);
        if (m.Reading ? m.Has(60) : IsInvisible) IsInvisible = m.B(60, IsInvisible);
        m.S(100, SubclassMarker);
    }

    /// <summary>Reading: whether ATTRIB or VERTEX records follow this entity until a SEQEND.</summary>
    internal virtual bool StartsSequence(List<(int Code, string Value)> pairs) => false;
    internal virtual void AddToSequence(Entity e) { }

    /// <summary>The entity's own subclass marker (group 100) before its data.</summary>
    internal virtual string SubclassMarker => "AcDb" + GetType().Name;
}
