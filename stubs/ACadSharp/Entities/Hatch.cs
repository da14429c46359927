// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.IO;
using CSMath;

namespace ACadSharp.Entities;

public enum HatchPatternType : short { UserDefined = 0, PreDefined = 1, Custom = 2 }

/// <summary>Group 75: which islands are filled.</summary>
public enum HatchStyleType : short { Normal = 0, Outer = 1, Ignore = 2 }

[Flags]
public enum BoundaryPathFlags : int { Default = 0, External = 1, Polyline = 2 }

/// <summary>A named line pattern: angles in radians (degrees in the file).</summary>
public sealed class HatchPattern
{
    public HatchPattern(string name) => Name = name;
    public string Name { get; set; }
    public List<Line> Lines { get; } = new();

    public sealed class Line
    {
        public double Angle { get; set; }
        public XY BasePoint { get; set; }
        public XY Offset { get; set; }
        public List<double> DashLengths { get; } = new();
    }
}

/// <summary>A colour stop of a gradient.</summary>
public sealed class GradientColor
{
    public double Value { get; set; }
    public Color Color { get; set; }
}

/// <summary>A gradient fill (groups 450–470).</summary>
public sealed class HatchGradientPattern
{
    public HatchGradientPattern() { }
    public HatchGradientPattern(string name) => Name = name;
    public string? Name { get; set; } = "LINEAR";
    public bool Enabled { get; set; }
    public int Reserved { get; set; }
    /// <summary>Radians.</summary>
    public double Angle { get; set; }
    public double Shift { get; set; }
    public bool IsSingleColorGradient { get; set; }
    public double ColorTint { get; set; }
    public List<GradientColor> Colors { get; } = new();
}

/// <summary>A filled or patterned area bounded by loops (HATCH).</summary>
[Attributes.DxfName("HATCH")]
public sealed class Hatch : Entity
{
    public XYZ Normal { get; set; } = XYZ.AxisZ;
    public HatchPattern Pattern { get; set; } = new("SOLID");
    public bool IsSolid { get; set; } = true;
    public List<BoundaryPath> Paths { get; } = new();
    public HatchStyleType Style { get; set; }
    public HatchPatternType PatternType { get; set; } = HatchPatternType.PreDefined;
    /// <summary>Radians (degrees in the file).</summary>
    public double PatternAngle { get; set; }
    public double PatternScale { get; set; } = 1;
    public bool IsDouble { get; set; }
    public List<XY> SeedPoints { get; } = new();
    public HatchGradientPattern GradientColor { get; set; } = new();

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        // The elevation point is written as zero and its value is discarded on reading, so a hatch
        // loses any elevation in this stub, whereas the library's Hatch keeps it.
        m.P(10, XYZ.Zero);
        Normal = m.P(210, Normal);
        Pattern.Name = m.S(2, Pattern.Name);
        IsSolid = m.B(70, IsSolid);
        // The associativity flag is always written as 0 and ignored on reading here, unlike the
        // library's Hatch, which keeps it.
        m.I(71, 0);
        m.Items(91, Paths, () => new BoundaryPath(), p => p.Map(m));
        Style = m.E(75, Style);
        PatternType = m.E(76, PatternType);
        if (m.Reading ? m.Has(78) : !IsSolid)
        {
            PatternAngle = m.D(52, PatternAngle * 180 / Math.PI) * Math.PI / 180;
            PatternScale = m.D(41, PatternScale);
            IsDouble = m.B(77, IsDouble);
            m.Items(78, Pattern.Lines, () => new HatchPattern.Line(), l =>
            {
                l.Angle = m.D(53, l.Angle * 180 / Math.PI) * Math.PI / 180;
                l.BasePoint = new XY(m.D(43, l.BasePoint.X), m.D(44, l.BasePoint.Y));
                l.Offset = new XY(m.D(45, l.Offset.X), m.D(46, l.Offset.Y));
                m.Values(79, l.DashLengths, d => m.D(49, d));
            });
        }
        // The pixel size is always written as 0 and ignored on reading in this stub.
        m.D(47, 0);
        m.Values(98, SeedPoints, p => m.P2(10, p));
        // The DXF writer leaves the gradient to the exchange, which adds it after the seeds; the
        // DWG stand-in writes it itself.
        if (m.Reading ? m.Has(450) : m.Dwg && GradientColor.Enabled)
        {
            var g = GradientColor;
            g.Enabled = m.B(450, g.Enabled);
            g.Reserved = m.I(451, g.Reserved);
            g.Angle = m.D(460, g.Angle);
            g.Shift = m.D(461, g.Shift);
            g.IsSingleColorGradient = m.B(452, g.IsSingleColorGradient);
            g.ColorTint = m.D(462, g.ColorTint);
            m.Items(453, g.Colors, () => new GradientColor(), c =>
            {
                c.Value = m.D(463, c.Value);
                c.Color = Color.Map(m, c.Color, 63);
            });
            g.Name = m.S(470, g.Name);
        }
    }

    /// <summary>A boundary loop: a polyline with bulges, or edges.</summary>
    public sealed class BoundaryPath
    {
        public BoundaryPathFlags Flags { get; set; } = BoundaryPathFlags.External;
        public List<Edge> Edges { get; } = new();

        internal void Map(DxfMap m)
        {
            if (!m.Reading && Edges.Count == 1 && Edges[0] is Polyline) Flags |= BoundaryPathFlags.Polyline;
            Flags = m.E(92, Flags);
            if (Flags.HasFlag(BoundaryPathFlags.Polyline))
            {
                var pl = m.Reading ? new Polyline() : (Polyline)Edges[0];
                pl.Map(m);
                if (m.Reading) { Edges.Clear(); Edges.Add(pl); }
            }
            else
            {
                int n = m.I(93, Edges.Count);
                if (!m.Reading) foreach (var e in Edges) e.Map(m);
                else
                {
                    // Edges are made by their type (group 72) as they are read.
                    Edges.Clear();
                    for (int i = 0; i < n; i++)
                    {
                        Edge e = m.I(72, 1) switch { 2 => new Arc(), 3 => new Ellipse(), 4 => new Spline(), _ => new Line() };
                        e.MapData(m);
                        Edges.Add(e);
                    }
                }
            }
            // Source boundary objects are written as a count of 0, and any that are read are
            // dropped, so paths lose the links to boundary entities that the library's
            // BoundaryPath keeps.
            m.I(97, 0);
        }

        /// <summary>One edge of a loop; group 72 gives its type.</summary>
        public abstract class Edge
        {
            internal abstract int Type { get; }
            internal abstract void MapData(DxfMap m);
            internal void Map(DxfMap m) { m.I(72, Type); MapData(m); }
        }

        public sealed class Polyline : Edge
        {
            /// <summary>X, Y and the bulge in Z.</summary>
            public List<XYZ> Vertices { get; } = new();
            public bool IsClosed { get; set; } = true;
            public bool HasBulge => Vertices.Any(v => v.Z != 0);
            internal override int Type => 0;
            internal override void MapData(DxfMap m) { }

            internal new void Map(DxfMap m)
            {
                bool bulge = m.B(72, HasBulge);
                IsClosed = m.B(73, IsClosed);
                m.Values(93, Vertices, v => new XYZ(m.D(10, v.X), m.D(20, v.Y), bulge ? m.D(42, v.Z) : 0));
            }
        }

        public sealed class Line : Edge
        {
            public XY Start { get; set; }
            public XY End { get; set; }
            internal override int Type => 1;
            internal override void MapData(DxfMap m) { Start = m.P2(10, Start); End = m.P2(11, End); }
        }

        /// <summary>Angles in radians (degrees in the file).</summary>
        public sealed class Arc : Edge
        {
            public XY Center { get; set; }
            public double Radius { get; set; }
            public double StartAngle { get; set; }
            public double EndAngle { get; set; }
            public bool CounterClockWise { get; set; } = true;
            internal override int Type => 2;

            internal override void MapData(DxfMap m)
            {
                Center = m.P2(10, Center);
                Radius = m.D(40, Radius);
                StartAngle = m.D(50, StartAngle * 180 / Math.PI) * Math.PI / 180;
                EndAngle = m.D(51, EndAngle * 180 / Math.PI) * Math.PI / 180;
                CounterClockWise = m.B(73, CounterClockWise);
            }
        }

        /// <summary>Angles in radians (degrees in the file); the major axis end relative to the centre.</summary>
        public sealed class Ellipse : Edge
        {
            public XY Center { get; set; }
            public XY MajorAxisEndPoint { get; set; }
            public double RadiusRatio { get; set; } = 1;
            public double StartAngle { get; set; }
            public double EndAngle { get; set; } = 2 * Math.PI;
            public bool CounterClockWise { get; set; } = true;
            internal override int Type => 3;

            internal override void MapData(DxfMap m)
            {
                Center = m.P2(10, Center);
                MajorAxisEndPoint = m.P2(11, MajorAxisEndPoint);
                RadiusRatio = m.D(40, RadiusRatio);
                StartAngle = m.D(50, StartAngle * 180 / Math.PI) * Math.PI / 180;
                EndAngle = m.D(51, EndAngle * 180 / Math.PI) * Math.PI / 180;
                CounterClockWise = m.B(73, CounterClockWise);
            }
        }

        /// <summary>Control points carry their weight in Z.</summary>
        public sealed class Spline : Edge
        {
            public int Degree { get; set; } = 3;
            public bool IsRational { get; set; }
            public bool Periodic { get; set; }
            public List<double> Knots { get; } = new();
            public List<XYZ> ControlPoints { get; } = new();
            public List<XY> FitPoints { get; } = new();
            public XY StartTangent { get; set; }
            public XY EndTangent { get; set; }
            internal override int Type => 4;

            internal override void MapData(DxfMap m)
            {
                Degree = m.I(94, Degree);
                IsRational = m.B(73, IsRational);
                Periodic = m.B(74, Periodic);
                m.Values(95, Knots, k => m.D(40, k));
                m.Values(96, ControlPoints, p => new XYZ(m.D(10, p.X), m.D(20, p.Y), m.D(42, p.Z == 0 && !m.Reading ? 1 : p.Z)));
                m.Values(97, FitPoints, p => m.P2(11, p));
                StartTangent = m.P2(12, StartTangent);
                EndTangent = m.P2(13, EndTangent);
            }
        }
    }
}
