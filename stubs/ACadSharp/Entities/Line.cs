// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.IO;
using CSMath;

namespace ACadSharp.Entities;

[Attributes.DxfName("LINE")]
public sealed class Line : Entity
{
    public Line() { }
    public Line(XYZ start, XYZ end) { StartPoint = start; EndPoint = end; }
    public XYZ StartPoint { get; set; }
    public XYZ EndPoint { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        // Thickness (group 39) is neither read nor written in this stub, unlike the library's
        // Line; the same holds for Point and Circle below.
        StartPoint = m.P(10, StartPoint);
        EndPoint = m.P(11, EndPoint);
        Normal = m.P(210, Normal);
    }
}

[Attributes.DxfName("POINT")]
public sealed class Point : Entity
{
    public Point() { }
    public Point(XYZ location) => Location = location;
    public XYZ Location { get; set; }
    internal override void Map(DxfMap m) { base.Map(m); Location = m.P(10, Location); }
}

[Attributes.DxfName("CIRCLE")]
public class Circle : Entity
{
    public XYZ Center { get; set; }
    public double Radius { get; set; } = 1;
    public XYZ Normal { get; set; } = XYZ.AxisZ;

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        Center = m.P(10, Center);
        Radius = m.D(40, Radius);
        Normal = m.P(210, Normal);
    }
}

/// <summary>Angles in radians (degrees in the file), counter-clockwise.</summary>
[Attributes.DxfName("ARC")]
public sealed class Arc : Circle
{
    public Arc() { }
    public Arc(XYZ center, double radius, double startAngle, double endAngle)
    {
        Center = center;
        Radius = radius;
        StartAngle = startAngle;
        EndAngle = endAngle;
    }

    public double StartAngle { get; set; }
    public double EndAngle { get; set; } = Math.PI;
    internal override string SubclassMarker => "AcDbCircle";

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        m.S(100, "AcDbArc");
        StartAngle = m.D(50, StartAngle * 180 / Math.PI) * Math.PI / 180;
        EndAngle = m.D(51, EndAngle * 180 / Math.PI) * Math.PI / 180;
    }
}

/// <summary>Parameters in radians.</summary>
[Attributes.DxfName("ELLIPSE")]
public sealed class Ellipse : Entity
{
    public XYZ Center { get; set; }
    /// <summary>The end of the major axis, relative to the centre.</summary>
    public XYZ MajorAxisEndPoint { get; set; } = new(1, 0, 0);
    public double RadiusRatio { get; set; } = 1;
    public double StartParameter { get; set; }
    public double EndParameter { get; set; } = 2 * Math.PI;
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    /// <summary>The length of the major semi-axis.</summary>
    public double MajorAxis => Math.Sqrt(MajorAxisEndPoint.X * MajorAxisEndPoint.X + MajorAxisEndPoint.Y * MajorAxisEndPoint.Y + MajorAxisEndPoint.Z * MajorAxisEndPoint.Z);
    public double MinorAxis => MajorAxis * RadiusRatio;

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        Center = m.P(10, Center);
        MajorAxisEndPoint = m.P(11, MajorAxisEndPoint);
        Normal = m.P(210, Normal);
        RadiusRatio = m.D(40, RadiusRatio);
        StartParameter = m.D(41, StartParameter);
        EndParameter = m.D(42, EndParameter);
    }
}

[Attributes.DxfName("SOLID")]
public sealed class Solid : Entity
{
    public XYZ FirstCorner { get; set; }
    public XYZ SecondCorner { get; set; }
    public XYZ ThirdCorner { get; set; }
    public XYZ FourthCorner { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    internal override string SubclassMarker => "AcDbTrace";

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        FirstCorner = m.P(10, FirstCorner);
        SecondCorner = m.P(11, SecondCorner);
        ThirdCorner = m.P(12, ThirdCorner);
        FourthCorner = m.P(13, FourthCorner);
        Normal = m.P(210, Normal);
    }
}

[Attributes.DxfName("3DFACE")]
public sealed class Face3D : Entity
{
    public XYZ FirstCorner { get; set; }
    public XYZ SecondCorner { get; set; }
    public XYZ ThirdCorner { get; set; }
    public XYZ FourthCorner { get; set; }
    internal override string SubclassMarker => "AcDbFace";

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        // The invisible-edge flags (group 70) are not mapped, so they are lost here, unlike in the
        // library's Face3D.
        FirstCorner = m.P(10, FirstCorner);
        SecondCorner = m.P(11, SecondCorner);
        ThirdCorner = m.P(12, ThirdCorner);
        FourthCorner = m.P(13, FourthCorner);
    }
}

/// <summary>A paper space viewport; the exchange only recognises it.</summary>
[Attributes.DxfName("VIEWPORT")]
public sealed class Viewport : Entity
{
    /// <summary>
    /// Only the common entity data is read or written; the centre, size and view settings that the
    /// library's Viewport carries are lost in this stub.
    /// </summary>
    internal override void Map(DxfMap m) => base.Map(m);
}

/// <summary>An entity of a type the stand-in does not read; only its common properties and DXF name are kept.</summary>
public sealed class UnknownEntity : Entity
{
    private readonly string _name;
    internal UnknownEntity(string name) => _name = name;
    public override string ObjectName => _name;
    internal override void Map(DxfMap m) => base.Map(m);
}
