// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.IO;
using ACadSharp.Tables;
using CSMath;

namespace ACadSharp.Objects;

/// <summary>
/// Only None and MText are defined in this stub; ACadSharp's LeaderContentType also has
/// BlockContent (1) and Tolerance (3).
/// </summary>
public enum LeaderContentType : short { None = 0, MText = 2 }

/// <summary>The geometry of a multileader (its CONTEXT_DATA{ ... } groups).</summary>
public sealed class MultiLeaderObjectContextData
{
    public double ScaleFactor { get; set; } = 1;
    public XYZ ContentBasePoint { get; set; }
    public double TextHeight { get; set; }
    public double ArrowheadSize { get; set; }
    public double LandingGap { get; set; }
    public bool HasTextContents { get; set; }
    public string TextLabel { get; set; } = "";
    public XYZ TextLocation { get; set; }
    public TextStyle? TextStyle { get; set; }
    public XYZ BasePoint { get; set; }
    public List<LeaderRoot> LeaderRoots { get; } = new();

    public sealed class LeaderRoot
    {
        public bool ContentValid { get; set; }
        public XYZ ConnectionPoint { get; set; }
        public XYZ Direction { get; set; }
        public int LeaderIndex { get; set; }
        public double LandingDistance { get; set; }
        public List<LeaderLine> Lines { get; } = new();
    }

    public sealed class LeaderLine
    {
        public List<XYZ> Points { get; } = new();
        public int Index { get; set; }
    }

    internal void Map(DxfMap m)
    {
        m.S(300, "CONTEXT_DATA{");
        ScaleFactor = m.D(40, ScaleFactor);
        ContentBasePoint = m.P(10, ContentBasePoint);
        TextHeight = m.D(41, TextHeight);
        ArrowheadSize = m.D(140, ArrowheadSize);
        LandingGap = m.D(145, LandingGap);
        HasTextContents = m.B(290, HasTextContents);
        TextLabel = m.S(304, TextLabel);
        TextLocation = m.P(12, TextLocation);
        TextStyle = m.H(340, TextStyle);
        BasePoint = m.P(110, BasePoint);
        m.Items(95, LeaderRoots, () => new LeaderRoot(), r =>
        {
            m.S(302, "LEADER{");
            r.ContentValid = m.B(290, r.ContentValid);
            r.ConnectionPoint = m.P(10, r.ConnectionPoint);
            r.Direction = m.P(11, r.Direction);
            r.LeaderIndex = m.I(90, r.LeaderIndex);
            r.LandingDistance = m.D(40, r.LandingDistance);
            m.Items(96, r.Lines, () => new LeaderLine(), l =>
            {
                m.S(304, "LEADER_LINE{");
                m.Values(97, l.Points, p => m.P(10, p));
                l.Index = m.I(91, l.Index);
                m.S(305, "}");
            });
            m.S(303, "}");
        });
        m.S(301, "}");
    }
}
