// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.IO;
using CSMath;

namespace ACadSharp.Entities;

[Flags]
public enum LwPolylineFlags : short { Default = 0, Closed = 1, Plinegen = 128 }

/// <summary>A 2D polyline with bulges and widths (LWPOLYLINE).</summary>
[Attributes.DxfName("LWPOLYLINE")]
public sealed class LwPolyline : Entity
{
    public LwPolyline() { }
    public LwPolyline(IEnumerable<XY> points) => Vertices.AddRange(points.Select(p => new Vertex(p)));

    public List<Vertex> Vertices { get; } = new();
    public LwPolylineFlags Flags { get; set; }
    public double ConstantWidth { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;

    public bool IsClosed
    {
        get => Flags.HasFlag(LwPolylineFlags.Closed);
        set => Flags = value ? Flags | LwPolylineFlags.Closed : Flags & ~LwPolylineFlags.Closed;
    }

    public sealed class Vertex
    {
        public Vertex() { }
        public Vertex(XY location) => Location = location;
        public XY Location { get; set; }
        public double Bulge { get; set; }
        public double StartWidth { get; set; }
        public double EndWidth { get; set; }
    }

    internal override string SubclassMarker => "AcDbPolyline";

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        // Elevation (38) and thickness (39) are neither read nor written in this stub, though the
        // library's LwPolyline keeps both.
        int n = m.I(90, Vertices.Count);
        Flags = m.E(70, Flags);
        ConstantWidth = m.D(43, ConstantWidth);
        if (!m.Reading)
        {
            foreach (var v in Vertices)
            {
                m.P2(10, v.Location);
                m.D(40, v.StartWidth);
                m.D(41, v.EndWidth);
                m.D(42, v.Bulge);
            }
        }
        else
        {
            // Per-vertex groups are optional in other writers' files, so they are read in order.
            Vertices.Clear();
            Vertex? cur = null;
            foreach (var (c, s) in m.Pairs)
            {
                double d = double.TryParse(s.Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var x) ? x : 0;
                switch (c)
                {
                    case 10: Vertices.Add(cur = new Vertex(new XY(d, 0))); break;
                    case 20 when cur != null: cur.Location = cur.Location with { Y = d }; break;
                    case 40 when cur != null: cur.StartWidth = d; break;
                    case 41 when cur != null: cur.EndWidth = d; break;
                    case 42 when cur != null: cur.Bulge = d; break;
                }
            }
        }
        Normal = m.P(210, Normal);
    }
}

[Flags]
public enum PolylineFlags : short
{
    Default = 0, ClosedPolylineOrMeshInMDirection = 1, SplineFit = 4, Polyline3D = 8, ContinuousLinetypePattern = 128,
}

[Flags]
public enum VertexFlags : short { Default = 0, SplineFrameControlPoint = 16 }

/// <summary>A vertex of a POLYLINE (VERTEX).</summary>
[Attributes.DxfName("VERTEX")]
public class Vertex : Entity
{
    /// <summary>
    /// This vertex is concrete in the stub and serves every heavy polyline, whereas the library
    /// uses separate vertex types such as 2D and 3D vertices.
    /// </summary>
    public XYZ Location { get; set; }
    public double StartWidth { get; set; }
    public double EndWidth { get; set; }
    public double Bulge { get; set; }
    public VertexFlags Flags { get; set; }
    internal override string SubclassMarker => "AcDbVertex";

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        Location = m.P(10, Location);
        StartWidth = m.D(40, StartWidth);
        EndWidth = m.D(41, EndWidth);
        Bulge = m.D(42, Bulge);
        Flags = m.E(70, Flags);
    }
}

/// <summary>The old heavy polyline (POLYLINE with VERTEX records and a SEQEND).</summary>
public abstract class Polyline : Entity
{
    public override string ObjectName => "POLYLINE";
    public List<Vertex> Vertices { get; } = new();
    public PolylineFlags Flags { get; set; }
    public double StartWidth { get; set; }
    public double EndWidth { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;

    public bool IsClosed
    {
        get => Flags.HasFlag(PolylineFlags.ClosedPolylineOrMeshInMDirection);
        set => Flags = value ? Flags | PolylineFlags.ClosedPolylineOrMeshInMDirection : Flags & ~PolylineFlags.ClosedPolylineOrMeshInMDirection;
    }

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        m.I(66, 1);
        // The elevation point is written as zero and ignored on reading, so the polyline's
        // elevation is lost here, unlike in the library.
        m.P(10, XYZ.Zero);
        Flags = m.E(70, Flags);
        StartWidth = m.D(40, StartWidth);
        EndWidth = m.D(41, EndWidth);
        Normal = m.P(210, Normal);
    }

    internal override IEnumerable<CadObject> Children() => Vertices;
    internal override bool StartsSequence(List<(int Code, string Value)> pairs) => true;
    internal override void AddToSequence(Entity e) { if (e is Vertex v) { v.Owner = this; Vertices.Add(v); } }
}

public sealed class Polyline2D : Polyline
{
    internal override string SubclassMarker => "AcDb2dPolyline";
}

public sealed class Polyline3D : Polyline
{
    public Polyline3D() => Flags = PolylineFlags.Polyline3D;
    internal override string SubclassMarker => "AcDb3dPolyline";
}
