// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.IO;
using CSMath;

namespace ACadSharp.Tables;

/// <summary>A viewport configuration (VPORT table); "*Active" is the current view.</summary>
[Attributes.DxfName("VPORT")]
public sealed class VPort : TableEntry
{
    internal const string DefaultName = "*Active";
    public VPort() : this(DefaultName) { }
    public VPort(string name) : base(name) { }

    /// <summary>View centre, relative to <see cref="Target"/>.</summary>
    public XY Center { get; set; }
    public XYZ Direction { get; set; } = XYZ.AxisZ;
    public XYZ Target { get; set; }
    /// <summary>0 when the drawing keeps no view.</summary>
    public double ViewHeight { get; set; }
    public double AspectRatio { get; set; } = 1;
    /// <summary>Radians (degrees in the file).</summary>
    public double TwistAngle { get; set; }
    internal override string SubclassMarker => "AcDbViewportTableRecord";

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        Center = m.P2(12, Center);
        Direction = m.P(16, Direction);
        Target = m.P(17, Target);
        ViewHeight = m.D(40, ViewHeight);
        AspectRatio = m.D(41, AspectRatio);
        TwistAngle = m.D(51, TwistAngle * 180 / Math.PI) * Math.PI / 180;
    }
}
