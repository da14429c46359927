// Stand-in for the ACadSharp library: written from its callers in 003_GalbeLixIO, not from the library.
using ACadSharp.IO;
using CSMath;

namespace ACadSharp.Entities;

/// <summary>How fit points are spaced in parameter (flag bits 1024, 2048, 4096 of group 70).</summary>
public enum KnotParametrization : short { Chord = 0, SquareRoot = 1, Uniform = 2, Custom = 15 }

[Flags]
public enum SplineFlags : short { None = 0, Closed = 1, Rational = 4, Planar = 8 }

/// <summary>A NURBS curve, by control points or by fit points (SPLINE).</summary>
[Attributes.DxfName("SPLINE")]
public sealed class Spline : Entity
{
    public SplineFlags Flags { get; set; } = SplineFlags.Planar;
    public int Degree { get; set; } = 3;
    public List<double> Knots { get; } = new();
    public List<double> Weights { get; } = new();
    public List<XYZ> ControlPoints { get; } = new();
    public List<XYZ> FitPoints { get; } = new();
    public XYZ StartTangent { get; set; }
    public XYZ EndTangent { get; set; }
    public double FitTolerance { get; set; } = 1e-10;
    public KnotParametrization KnotParametrization { get; set; }
    public XYZ Normal { get; set; } = XYZ.AxisZ;

    public bool IsClosed
    {
        get => Flags.HasFlag(SplineFlags.Closed);
        set => Flags = value ? Flags | SplineFlags.Closed : Flags & ~SplineFlags.Closed;
    }

    internal override void Map(DxfMap m)
    {
        base.Map(m);
        Normal = m.P(210, Normal);
        // This stub sets the Rational flag by itself when writing whenever there are weights;
        // ACadSharp's own Spline handling of this flag is not shown here.
        if (!m.Reading && Weights.Count > 0) Flags |= SplineFlags.Rational;
        int p = KnotParametrization switch { KnotParametrization.Chord => 1024, KnotParametrization.SquareRoot => 2048, KnotParametrization.Uniform => 4096, _ => 0 };
        int f = m.I(70, (int)Flags | (FitPoints.Count > 0 ? p : 0));
        Flags = (SplineFlags)(f & 31);
        if (m.Reading) KnotParametrization = (f & 4096) != 0 ? KnotParametrization.Uniform : (f & 2048) != 0 ? KnotParametrization.SquareRoot : KnotParametrization.Chord;
        Degree = m.I(71, Degree);
        int nk = m.I(72, Knots.Count), nc = m.I(73, ControlPoints.Count), nf = m.I(74, FitPoints.Count);
        // This stub writes a fixed 1e-7 for the knot and control point tolerances (groups 42 and
        // 43) and discards the values it reads, whereas ACadSharp keeps them on the spline as
        // KnotTolerance and ControlPointTolerance.
        m.D(42, 1e-7);
        m.D(43, 1e-7);
        FitTolerance = m.D(44, FitTolerance);
        if (m.Reading ? m.Has(12) : StartTangent != default) StartTangent = m.P(12, StartTangent);
        if (m.Reading ? m.Has(13) : EndTangent != default) EndTangent = m.P(13, EndTangent);
        List(m, nk, Knots, k => m.D(40, k));
        List(m, Weights.Count > 0 || m.Reading && m.Has(41) ? nc : 0, Weights, w => m.D(41, w));
        List(m, nc, ControlPoints, c => m.P(10, c));
        List(m, nf, FitPoints, c => m.P(11, c));
    }

    private static void List<T>(DxfMap m, int n, List<T> list, Func<T, T> map)
    {
        if (!m.Reading) { foreach (var t in list) map(t); return; }
        list.Clear();
        for (int i = 0; i < n; i++) list.Add(map(default!));
    }
}
