// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.IO;

namespace ACadSharp.Objects;

/// <summary>An annotation scale (SCALE) of the scale list.</summary>
[Attributes.DxfName("SCALE")]
public sealed class Scale : NonGraphicalObject
{
    public Scale() { }
    public Scale(string name) : base(name) { }

    public double PaperUnits { get; set; } = 1;
    public double DrawingUnits { get; set; } = 1;

    internal override void Map(DxfMap m)
    {
        m.S(100, "AcDbScale");
        m.I(70, 0);
        Name = m.S(300, Name);
        PaperUnits = m.D(140, PaperUnits);
        DrawingUnits = m.D(141, DrawingUnits);
        m.B(290, PaperUnits == DrawingUnits);
    }
}
