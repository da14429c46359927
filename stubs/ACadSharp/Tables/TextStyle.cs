// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.IO;

namespace ACadSharp.Tables;

/// <summary>A text style (STYLE table).</summary>
[Attributes.DxfName("STYLE")]
public sealed class TextStyle : TableEntry
{
    internal const string DefaultName = "Standard";
    public TextStyle() : this(DefaultName) { }
    public TextStyle(string name) : base(name) { }

    public string Filename { get; set; } = "";
    public string BigFontFilename { get; set; } = "";
    public double Height { get; set; }
    public double Width { get; set; } = 1.0;
    /// <summary>Radians (degrees in the file).</summary>
    public double ObliqueAngle { get; set; }
    internal override string SubclassMarker => "AcDbTextStyleTableRecord";

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        Height = m.D(40, Height);
        Width = m.D(41, Width);
        ObliqueAngle = m.D(50, ObliqueAngle * 180 / Math.PI) * Math.PI / 180;
        m.I(71, 0);
        m.D(42, Height);
        Filename = m.S(3, Filename);
        BigFontFilename = m.S(4, BigFontFilename);
    }
}
