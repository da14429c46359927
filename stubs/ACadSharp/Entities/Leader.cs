// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.IO;
using ACadSharp.Objects;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Entities;

/// <summary>The old leader (LEADER): a path of vertices with an optional arrowhead.</summary>
[Attributes.DxfName("LEADER")]
public sealed class Leader : Entity
{
    public List<XYZ> Vertices { get; set; } = new();
    public bool ArrowHeadEnabled { get; set; } = true;
    public double TextHeight { get; set; }
    public DimensionStyle? Style { get; set; }
    /// <summary>The annotation (MTEXT, block ...) the leader points out.</summary>
    public Entity? AssociatedAnnotation { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        var style = m.S(3, Style?.Name ?? DimensionStyle.DefaultName);
        if (m.Reading) Style = m.Document.DimensionStyles.Named(style);
        ArrowHeadEnabled = m.B(71, ArrowHeadEnabled);
        m.I(72, 0);
        m.I(73, AssociatedAnnotation is MText ? 0 : 3);
        TextHeight = m.D(40, TextHeight);
        m.Values(76, Vertices, v => m.P(10, v));
        AssociatedAnnotation = m.H(340, AssociatedAnnotation);
        Normal = m.P(210, Normal);
    }
}

/// <summary>Which multileader properties override its style (group 90).</summary>
[Flags]
public enum MultiLeaderPropertyOverrideFlags : int
{
    None = 0, EnableLanding = 16, LandingGap = 32, EnableDogleg = 64, LandingDistance = 128, ArrowheadSize = 512,
    ContentType = 1024, TextHeight = 65536,
}

/// <summary>A multileader (MULTILEADER): leader branches to one content, described by its context data.</summary>
[Attributes.DxfName("MULTILEADER")]
public sealed class MultiLeader : Entity
{
    public LeaderContentType ContentType { get; set; } = LeaderContentType.MText;
    public bool EnableLanding { get; set; } = true;
    public bool EnableDogleg { get; set; } = true;
    public double LandingDistance { get; set; }
    public double ArrowheadSize { get; set; }
    public double ScaleFactor { get; set; } = 1;
    public MultiLeaderPropertyOverrideFlags PropertyOverrideFlags { get; set; }
    public MultiLeaderObjectContextData ContextData { get; } = new();
    internal override string SubclassMarker => "AcDbMLeader";

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        m.I(270, 2);
        ContextData.Map(m);
        PropertyOverrideFlags = m.E(90, PropertyOverrideFlags);
        ContentType = m.E(172, ContentType);
        EnableLanding = m.B(290, EnableLanding);
        EnableDogleg = m.B(291, EnableDogleg);
        LandingDistance = m.D(43, LandingDistance);
        ArrowheadSize = m.D(42, ArrowheadSize);
        ScaleFactor = m.D(45, ScaleFactor);
    }
}
