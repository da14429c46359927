// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.IO;

namespace ACadSharp.Tables;

/// <summary>A layer (LAYER table).</summary>
[Attributes.DxfName("LAYER")]
public sealed class Layer : TableEntry
{
    internal const string DefaultName = "0";
    public Layer() : this(DefaultName) { }
    public Layer(string name) : base(name) { }

    public Color Color { get; set; } = new(7);
    public LineType? LineType { get; set; }
    public LineWeightType LineWeight { get; set; } = LineWeightType.Default;
    public bool PlotFlag { get; set; } = true;
    /// <summary>A negative colour index in the file means the layer is off.</summary>
    public bool IsOn { get; set; } = true;
    /// <summary>The layer's bits of group 70.</summary>
    public LayerFlags Flags { get => (LayerFlags)StandardFlags; set => StandardFlags = (int)value; }
    internal override string SubclassMarker => "AcDbLayerTableRecord";

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        var c = Color.Map(m, IsOn || Color.IsTrueColor ? Color : new Color((short)-Color.Index));
        if (m.Reading) { IsOn = c.IsTrueColor || c.Index >= 0; Color = IsOn ? c : new Color((short)-c.Index); }
        var lt = m.S(6, LineType?.Name ?? "Continuous");
        if (m.Reading) LineType = m.Document.LineTypes.Named(lt);
        PlotFlag = m.B(290, PlotFlag);
        LineWeight = m.E(370, LineWeight);
    }
}

[Flags]
public enum LayerFlags : short { None = 0, Frozen = 1, Locked = 4 }
