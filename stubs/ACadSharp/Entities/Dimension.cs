// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.IO;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities;

/// <summary>
/// A dimension (DIMENSION; group 70 bits 0–2 give the kind). The stand-in writes no dimension
/// block: readers draw the dimension from its points and style.
/// </summary>
public abstract class Dimension : Entity
{
    public override string ObjectName => "DIMENSION";
    public XYZ DefinitionPoint { get; set; }
    public XYZ TextMiddlePoint { get; set; }
    public bool IsTextUserDefinedLocation { get; set; }
    public AttachmentPointType AttachmentPoint { get; set; } = AttachmentPointType.MiddleCenter;
    /// <summary>The text override; "" or "&lt;&gt;" shows the measurement.</summary>
    public string Text { get; set; } = "";
    public DimensionStyle? Style { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    /// <summary>The measured value: a length, or an angle in radians.</summary>
    public abstract double Measurement { get; }
    /// <summary>The kind in group 70.</summary>
    internal abstract int Kind { get; }
    internal override string SubclassMarker => "AcDbDimension";

    /// <summary>The class for the kind in group 70 of a DIMENSION record.</summary>
    internal static Type TypeOf(int flags) => (flags & 7) switch
    {
        1 => typeof(DimensionAligned), 2 => typeof(DimensionAngular2Line), 3 => typeof(DimensionDiameter),
        4 => typeof(DimensionRadius), 5 => typeof(DimensionAngular3Pt), 6 => typeof(DimensionOrdinate),
        _ => typeof(DimensionLinear),
    };

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        m.Opt(2, null);
        DefinitionPoint = m.P(10, DefinitionPoint);
        TextMiddlePoint = m.P(11, TextMiddlePoint);
        int flags = m.I(70, Kind | (IsTextUserDefinedLocation ? 128 : 0) | Flags);
        IsTextUserDefinedLocation = (flags & 128) != 0;
        Flags = flags & 64;
        AttachmentPoint = m.E(71, AttachmentPoint);
        Text = m.S(1, Text);
        if (!m.Reading) { try { m.D(42, Measurement); } catch (InvalidOperationException) { } }
        var style = m.S(3, Style?.Name ?? DimensionStyle.DefaultName);
        if (m.Reading) Style = m.Document.DimensionStyles.Named(style);
        Normal = m.P(210, Normal);
    }

    /// <summary>Bit 64 of group 70 (ordinate along X).</summary>
    private protected int Flags { get; set; }

    private protected static double Angle(XYZ a, XYZ b)
    {
        double la = Math.Sqrt(a.X * a.X + a.Y * a.Y), lb = Math.Sqrt(b.X * b.X + b.Y * b.Y);
        if (la < 1e-12 || lb < 1e-12) throw new InvalidOperationException("An arm of the angle has no length.");
        return Math.Acos(Math.Clamp((a.X * b.X + a.Y * b.Y) / (la * lb), -1, 1));
    }

    private protected static XYZ Sub(XYZ a, XYZ b) => new(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    private protected static double Dist(XYZ a, XYZ b) => Math.Sqrt(Math.Pow(a.X - b.X, 2) + Math.Pow(a.Y - b.Y, 2) + Math.Pow(a.Z - b.Z, 2));
}

/// <summary>The distance between two extension line origins.</summary>
public class DimensionAligned : Dimension
{
    public DimensionAligned() { }
    public DimensionAligned(XYZ firstPoint, XYZ secondPoint) { FirstPoint = firstPoint; SecondPoint = secondPoint; }
    public XYZ FirstPoint { get; set; }
    public XYZ SecondPoint { get; set; }
    public override double Measurement => Dist(FirstPoint, SecondPoint);
    internal override int Kind => 1;

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        m.S(100, "AcDbAlignedDimension");
        FirstPoint = m.P(13, FirstPoint);
        SecondPoint = m.P(14, SecondPoint);
    }
}

/// <summary>The distance along <see cref="Rotation"/> (radians; degrees in the file).</summary>
public sealed class DimensionLinear : DimensionAligned
{
    public double Rotation { get; set; }
    public override double Measurement =>
        Math.Abs((SecondPoint.X - FirstPoint.X) * Math.Cos(Rotation) + (SecondPoint.Y - FirstPoint.Y) * Math.Sin(Rotation));
    internal override int Kind => 0;

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        Rotation = m.D(50, Rotation * 180 / Math.PI) * Math.PI / 180;
        m.S(100, "AcDbRotatedDimension");
    }
}

/// <summary>A radius: centre in <see cref="Dimension.DefinitionPoint"/>, the point on the curve in <see cref="AngleVertex"/>.</summary>
public sealed class DimensionRadius : Dimension
{
    public XYZ AngleVertex { get; set; }
    public double LeaderLength { get; set; }
    public override double Measurement => Dist(DefinitionPoint, AngleVertex);
    internal override int Kind => 4;

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        m.S(100, "AcDbRadialDimension");
        AngleVertex = m.P(15, AngleVertex);
        LeaderLength = m.D(40, LeaderLength);
    }
}

/// <summary>A diameter between <see cref="Dimension.DefinitionPoint"/> and <see cref="AngleVertex"/>.</summary>
public sealed class DimensionDiameter : Dimension
{
    public XYZ AngleVertex { get; set; }
    public double LeaderLength { get; set; }
    public override double Measurement => Dist(DefinitionPoint, AngleVertex);
    internal override int Kind => 3;

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        m.S(100, "AcDbDiametricDimension");
        AngleVertex = m.P(15, AngleVertex);
        LeaderLength = m.D(40, LeaderLength);
    }
}

/// <summary>The angle between the lines first→second and vertex→definition point, with the arc through <see cref="DimensionArc"/>.</summary>
public sealed class DimensionAngular2Line : Dimension
{
    public XYZ FirstPoint { get; set; }
    public XYZ SecondPoint { get; set; }
    public XYZ AngleVertex { get; set; }
    public XYZ DimensionArc { get; set; }
    public override double Measurement => Angle(Sub(SecondPoint, FirstPoint), Sub(DefinitionPoint, AngleVertex));
    internal override int Kind => 2;

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        m.S(100, "AcDb2LineAngularDimension");
        FirstPoint = m.P(13, FirstPoint);
        SecondPoint = m.P(14, SecondPoint);
        AngleVertex = m.P(15, AngleVertex);
        DimensionArc = m.P(16, DimensionArc);
    }
}

/// <summary>The angle at <see cref="AngleVertex"/> from the first point to the second.</summary>
public sealed class DimensionAngular3Pt : Dimension
{
    public XYZ FirstPoint { get; set; }
    public XYZ SecondPoint { get; set; }
    public XYZ AngleVertex { get; set; }
    public override double Measurement => Angle(Sub(FirstPoint, AngleVertex), Sub(SecondPoint, AngleVertex));
    internal override int Kind => 5;

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        m.S(100, "AcDb3PointAngularDimension");
        FirstPoint = m.P(13, FirstPoint);
        SecondPoint = m.P(14, SecondPoint);
        AngleVertex = m.P(15, AngleVertex);
    }
}

/// <summary>The X or Y distance of a feature from the origin in <see cref="Dimension.DefinitionPoint"/>.</summary>
public sealed class DimensionOrdinate : Dimension
{
    public XYZ FeatureLocation { get; set; }
    public XYZ LeaderEndpoint { get; set; }
    public bool IsOrdinateTypeX { get => Flags == 64; set => Flags = value ? 64 : 0; }
    public override double Measurement => Math.Abs(IsOrdinateTypeX ? FeatureLocation.X - DefinitionPoint.X : FeatureLocation.Y - DefinitionPoint.Y);
    internal override int Kind => 6;

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        m.S(100, "AcDbOrdinateDimension");
        FeatureLocation = m.P(13, FeatureLocation);
        LeaderEndpoint = m.P(14, LeaderEndpoint);
    }
}

/// <summary>An arc length dimension (ARC_DIMENSION) over the arc about <see cref="CenterPoint"/>.</summary>
[Attributes.DxfName("ARC_DIMENSION")]
public sealed class DimensionArc : Dimension
{
    public override string ObjectName => "ARC_DIMENSION";
    public XYZ FirstPoint { get; set; }
    public XYZ SecondPoint { get; set; }
    public XYZ CenterPoint { get; set; }
    /// <summary>Radians.</summary>
    public double StartAngle { get; set; }
    public double EndAngle { get; set; }
    public bool IsPartial { get; set; }
    public bool HasLeader { get; set; }
    public XYZ LeaderPoint1 { get; set; }
    public XYZ LeaderPoint2 { get; set; }
    public override double Measurement
    {
        get
        {
            double sweep = EndAngle - StartAngle;
            while (sweep <= 0) sweep += 2 * Math.PI;
            return Dist(CenterPoint, FirstPoint) * sweep;
        }
    }
    internal override int Kind => 5;

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        m.S(100, "AcDbArcDimension");
        FirstPoint = m.P(13, FirstPoint);
        SecondPoint = m.P(14, SecondPoint);
        CenterPoint = m.P(15, CenterPoint);
        StartAngle = m.D(40, StartAngle);
        EndAngle = m.D(41, EndAngle);
        IsPartial = m.B(70, IsPartial);
        HasLeader = m.B(71, HasLeader);
        LeaderPoint1 = m.P(16, LeaderPoint1);
        LeaderPoint2 = m.P(17, LeaderPoint2);
    }
}
